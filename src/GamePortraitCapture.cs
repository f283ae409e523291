/*
 * Copies a bundled two-file add-on into the client's AddOns folder and decodes screenshots of its
 * panel. Read takes a centered square 0.68 of the screenshot height and reads 48 coloured marks on
 * one row near its top. The first 16 marks must match a fixed signature, the next 32 form the
 * pose, and the panel interior is cropped as the portrait.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace IxdaRo.Launcher;

static class GamePortraitCapture
{
    const string Addon = "MellaRioPortrait";

    const uint Signature = 42349u;

    internal static void Install(string gameFolder)
    {
        var gameRoot = Path.Combine(gameFolder, "_retail_");
        if (!File.Exists(Path.Combine(gameRoot, "Wow.exe")))
            throw new IOException("Клиент WoW не найден.");
        var target = Path.Combine(gameRoot, "Interface", "AddOns", Addon);
        Directory.CreateDirectory(target);
        foreach (var file in new[] { "MellaRioPortrait.toc", "Portrait.lua" })
        {
            var resource = Application.GetResourceStream(
                new Uri($"pack://application:,,,/{typeof(GamePortraitCapture).Assembly.GetName().Name};component/Assets/{Addon}/{file}"))?.Stream
                ?? throw new IOException("Файл дополнения отсутствует в сборке.");
            using var input = resource;
            // File.Create truncates an existing file, so reinstalling overwrites both files.
            using var output = File.Create(Path.Combine(target, file));
            input.CopyTo(output);
        }
    }

    internal static (uint Pose, BitmapSource Portrait)? Read(BitmapSource screenshot)
    {
        // At 1920×1080 the panel is round(734.4) = 734 pixels with left 593 and top 173, so the
        // mark row is 173 + (int)12.478 = 185.
        var panel = (int)Math.Round(screenshot.PixelHeight * 0.68);
        var left = (screenshot.PixelWidth - panel) / 2;
        var top = (screenshot.PixelHeight - panel) / 2;
        if (left < 0 || panel < 192) return null;
        var identityRow = new CroppedBitmap(
            screenshot, new Int32Rect(left, top + (int)(panel * 0.017), panel, 1));
        var converted = new FormatConvertedBitmap(
            identityRow, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var pixels = new byte[panel * 4];
        converted.CopyPixels(pixels, pixels.Length, 0);

        uint signature = 0, pose = 0;
        for (var bit = 0; bit < 48; bit++)
        {
            // Each mark is sampled at the middle of its 1/48 slice. With a 734-pixel panel, bit 0
            // reads pixel (int)7.6 = 7, which is byte offset 28.
            var offset = (int)((bit + 0.5) * panel / 48d) * 4;
            byte green = pixels[offset + 1], red = pixels[offset + 2];
            // Mostly green reads as 1 and mostly red as 0. Any other colour rejects the whole
            // screenshot.
            var value = green > 160 && red < 100 ? 1u
                : red > 160 && green < 100 ? 0u
                : uint.MaxValue;
            if (value == uint.MaxValue) return null;
            if (bit < 16)
                signature = signature << 1 | value;
            else
                pose = pose << 1 | value;
            // The check runs right after the 16th bit, so reading stops before the pose when the
            // signature differs.
            if (bit == 15 && signature != Signature) return null;
        }

        if (pose == 0) return null;

        // A 734-pixel panel gets a border of ceil(29.36) = 30, leaving a 674-pixel interior that
        // is not scaled. Interiors wider than 768 are scaled to 768 on each axis.
        var border = (int)Math.Ceiling(panel * 0.04);
        var interior = new CroppedBitmap(screenshot, new Int32Rect(
            left + border, top + border, panel - border * 2, panel - border * 2));
        BitmapSource portrait = interior.PixelWidth <= 768
            ? interior
            : new TransformedBitmap(interior, new System.Windows.Media.ScaleTransform(
                768d / interior.PixelWidth, 768d / interior.PixelHeight));
        // A frozen bitmap is read-only and can be used from other threads.
        portrait.Freeze();
        return (pose, portrait);
    }
}
