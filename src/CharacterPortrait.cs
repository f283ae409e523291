/*
 * Keeps one imported and one captured PNG portrait per character under the local application data
 * folder, named by the character's numeric id. Load prefers the captured file. ImportCaptured
 * keeps only the newest capture by comparing its time with the stored file's write time. Write
 * saves every portrait through a temporary file that then replaces the target.
 */
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;

namespace IxdaRo.Launcher;

/// <summary>
/// Portrait is stored against the character GUID.
/// </summary>
internal static partial class CharacterPortrait
{
    const long MaxFileSize = 8L * 1024 * 1024;

    static string? GetPath(string guid)
    {
        // Only a nonzero unsigned number is accepted: "42" maps to 42.png, while "0" or "abc" give
        // null and no portrait.
        if (!ulong.TryParse(guid, out var id) || id == 0)
        {
            return null;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxdaRo",
            "CharacterPortraits",
            $"{id}.png");
    }

    internal static BitmapSource? Load(string guid)
    {
        var path = GetPath(guid);
        // A captured image, stored as 42.png.capture.png, takes priority over an imported 42.png.
        if (path != null && File.Exists(path + ".capture.png"))
        {
            path += ".capture.png";
        }
        if (path == null || !File.Exists(path))
        {
            return null;
        }

        try
        {
            return Decode(path);
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or UnauthorizedAccessException or FileFormatException)
        {
            return null;
        }
    }

    internal static void Import(string guid, string source) =>
        Write(GetPath(guid) ?? throw new IOException("Не найден номер персонажа."), Decode(source));

    /// <summary>Сохраняет снимок персонажа, если уже сохранённый снимок не новее.</summary>
    internal static bool ImportCaptured(uint id, BitmapSource image, DateTime capturedAt)
    {
        var path = GetPath(id.ToString(CultureInfo.InvariantCulture));
        if (path == null)
        {
            return false;
        }
        path += ".capture.png";
        // A capture at or before the stored file's write time is skipped and reported as false.
        if (File.Exists(path) && File.GetLastWriteTimeUtc(path) >= capturedAt)
        {
            return false;
        }
        Write(path, image, capturedAt);
        return true;
    }

    internal static string? CaptureFile(string guid)
    {
        var path = GetPath(guid);
        return path == null ? null : path + ".capture.png";
    }

    static void Write(string path, BitmapSource image, DateTime? capturedAt = null)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = File.Create(temporaryPath))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                encoder.Save(stream);
            }
            if (capturedAt is { } timestamp)
            {
                // The time is set on the temporary file before the move, so the stored capture
                // carries it for the next comparison.
                File.SetLastWriteTimeUtc(temporaryPath, timestamp);
            }
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
