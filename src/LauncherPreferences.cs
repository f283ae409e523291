/*
 * Loads and saves theme, music and volume settings as JSON in a given directory, falling back to
 * the defaults when the file cannot be used.
 */
using System.IO;
using System.Text.Json;

namespace IxdaRo.Launcher;

sealed record LauncherPreferences(
    string Theme = "standard", string Music = "off", double Volume = 0.35,
    string? MusicFile = null)
{
    internal static LauncherPreferences Load(string directory)
    {
        try
        {
            var path = Path.Combine(directory, "launcher-preferences.json");
            // A missing file, a JSON null, or an IO, access or JSON error all give the defaults.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LauncherPreferences>(File.ReadAllBytes(path))
                    ?? new LauncherPreferences()
                : new LauncherPreferences();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LauncherPreferences();
        }
    }

    internal void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, "launcher-preferences.json");
        var temporary = Path.Combine(
            directory, $"{Guid.NewGuid():N}.preferences.tmp");
        try
        {
            // Writing to a uniquely named temp file and then moving it over the target leaves the
            // old settings intact if the write fails.
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(this));
            File.Move(temporary, destination, true);
        }
        finally
        {
            // After a successful move the temp file is gone, and File.Delete does nothing for a
            // missing file.
            File.Delete(temporary);
        }
    }
}
