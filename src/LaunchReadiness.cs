/*
 * Overwrites launch-readiness.txt under local application data with a UTC round-trip timestamp and
 * the given state; I/O and access failures are swallowed.
 */
using System.IO;

namespace IxdaRo.Launcher;

internal static class LaunchReadiness
{
    internal static void Record(string state)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaRo");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "launch-readiness.txt"), $"{DateTimeOffset.UtcNow:O} {state}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
