/*
 * Finds character portraits in game screenshots. Parse reads capture records from saved text, and
 * Read matches them to a screenshot by time. Read then confirms a pixel marker along the top of
 * the recorded rectangle and crops the portrait below it. Rectangle values are in units of
 * 1/100000 of the screenshot's width or height, so they scale to any resolution.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxdaRo.Launcher
{
    internal static class QuietPortraitCapture
    {
        /// <summary>
        /// Matches a quoted record of six colon-separated numbers: id, a 10-digit Unix time in
        /// seconds, then x, y, width and height.
        /// </summary>
        private static readonly Regex Record = new("\"([0-9]{1,10}):([0-9]{10}):([0-9]{1,6}):([0-9]{1,6}):([0-9]{1,6}):([0-9]{1,6})\"", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        private const uint Signature = 42350;

        internal sealed record Entry(uint Id, DateTime At, int X, int Y, int Width, int Height);

        internal static IEnumerable<Entry> Parse(string saved, HashSet<uint> allowed)
        {
            if (!saved.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith("ToFPortraitCaptures = {", StringComparison.Ordinal))
                yield break;
            // Take runs before the id check, so only the first 12 records are examined, even if
            // some of them are then skipped.
            foreach (Match m in Record.Matches(saved).Take(12))
            {
                // NumberStyles.None accepts digits only. A 10-digit id above uint's maximum fails
                // TryParse and is skipped, not thrown.
                if (!uint.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || !allowed.Contains(id)) continue;
                var at = DateTimeOffset.FromUnixTimeSeconds(long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).UtcDateTime;
                var x = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                var y = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                var width = int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture);
                var height = int.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture);
                // Rejects records before 2020, rectangles reaching past the 100000 scale, and ones
                // narrower than 6% or shorter than 10% of the image.
                if (at.Year >= 2020 && x + width <= 100000 && y + height <= 100000 && width >= 6000 && height >= 10000) yield return new(id, at, x, y, width, height);
            }
        }

        internal static (uint Id, BitmapSource Render)? Read(BitmapSource screenshot, DateTime writtenAt, IReadOnlyList<Entry> entries)
        {
            foreach (var e in entries)
            {
                // Only a record written within 8 seconds either side of the screenshot's time is
                // tried.
                if (Math.Abs((writtenAt - e.At).TotalSeconds) > 8) continue;
                // Example: X 25000 on a 1920-pixel-wide image gives 480.
                var x = (int)Math.Round(e.X / 100000.0 * screenshot.PixelWidth);
                var y = (int)Math.Round(e.Y / 100000.0 * screenshot.PixelHeight);
                var width = (int)Math.Round(e.Width / 100000.0 * screenshot.PixelWidth);
                var height = (int)Math.Round(e.Height / 100000.0 * screenshot.PixelHeight);
                // Rounding can push a rectangle past the image edge, so it is checked again here
                // along with the 144 by 180 pixel minimum.
                if (width < 144 || height < 180 || x + width > screenshot.PixelWidth || y + height > screenshot.PixelHeight) continue;
                var markerFound = false;
                // Tries rows from y+1 up to, but not including, y plus 2% of the height; a
                // 500-pixel height tries rows y+1 to y+9.
                for (var dy = y + 1; dy < y + Math.Max(2, (int)(height * 0.02)); dy++)
                {
                    // Bgra32 makes every pixel four bytes in blue, green, red, alpha order, which
                    // the sampling below indexes.
                    var row = new FormatConvertedBitmap(new CroppedBitmap(screenshot, new Int32Rect(x, dy, width, 1)), PixelFormats.Bgra32, null, 0);
                    var values = new byte[width * 4];
                    row.CopyPixels(values, values.Length, 0);
                    uint first = 0, second = 0;
                    for (var bit = 0; bit < 48; bit++)
                    {
                        // Samples the middle of each of 48 equal segments: at width 192 each
                        // segment is 4 pixels, and bit 0 reads pixel 2.
                        var pixel = (int)((bit + 0.5) * width / 48.0) * 4;
                        var g = values[pixel + 1];
                        // A sample must be near gray, with blue and red within 18 of green, and
                        // green must be 71–135 for a 1 or 8–49 for a 0; anything else abandons the
                        // row.
                        if (Math.Abs(values[pixel] - g) > 18 || Math.Abs(values[pixel + 2] - g) > 18 || (g is < 71 or > 135 && (g < 8 || g > 49))) break;
                        var lit = g >= 71 ? 1u : 0u;
                        if (bit < 16) first = first << 1 | lit; else second = second << 1 | lit;
                        // The first 16 bits must equal Signature and the last 32 the record's id.
                        if (bit == 15 && first != Signature) break;
                        if (bit == 47 && second == e.Id) markerFound = true;
                    }
                    if (markerFound) break;
                }
                if (!markerFound) continue;
                // Drops the top 3% of the height, rounded up, which covers every marker row
                // searched above; a 500-pixel height loses 15.
                var markerBand = (int)Math.Ceiling(height * 0.03);
                var crop = new CroppedBitmap(screenshot, new Int32Rect(x, y + markerBand, width, height - markerBand));
                // Frozen so the bitmap can be used from threads other than the one that created
                // it.
                crop.Freeze();
                return (e.Id, crop);
            }
            return null;
        }
    }
}
