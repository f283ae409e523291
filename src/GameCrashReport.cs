/*
 * Checks after the game exits whether it crashed, by exit code or by a crash text file from its
 * run, and saves a small JSON report. RecordIfNativeCrash combines FindCrashFileTime and
 * IsNativeCrash, writes through a temp file, and returns the same facts as Evidence.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxdaRo.Launcher;

internal static class GameCrashReport
{
    internal static Evidence? RecordIfNativeCrash(string stateDirectory, string gameFolder,
        Process game, DateTime startedAtUtc)
    {
        // The unchecked cast maps a negative exit code to its unsigned form, e.g. -1073741819
        // becomes 0xC0000005.
        uint code = unchecked((uint)game.ExitCode);
        var errors = Path.Combine(gameFolder, "_retail_", "Errors");
        var exitedAtUtc = game.ExitTime.ToUniversalTime();
        DateTime? crashedAtUtc = FindCrashFileTime(errors, game.Id, startedAtUtc, exitedAtUtc);
        // A matching crash file alone is enough, even with exit code zero.
        if (!IsNativeCrash(code) && crashedAtUtc is null) return null;
        var evidence = new Evidence(crashedAtUtc ?? exitedAtUtc, $"0x{code:X8}", crashedAtUtc.HasValue);
        var diagnostics = Path.Combine(stateDirectory, "Diagnostics");
        Directory.CreateDirectory(diagnostics);
        var report = new
        {
            exitedAtUtc,
            crashedAtUtc = evidence.CrashedAtUtc,
            processId = game.Id,
            exitCode = evidence.ExitCode,
            crashFileFound = evidence.CrashFileFound
        };
        var target = Path.Combine(diagnostics, "LastWowCrash.json");
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(report));
            File.Move(temp, target, true);
        }
        finally
        {
            // Clears a temp left by a failed write or move; File.Delete ignores a missing path.
            File.Delete(temp);
        }

        return evidence;
    }

    internal static bool IsNativeCrash(uint code) =>
        code is 0xC0000005U or 0xC0000409U or 0xC000001DU or 0xC00000FDU or 0xC0000374U;

    /// <summary>
    /// Files count only if non-empty and both times fall between start and five seconds past exit;
    /// the earliest creation time wins, or null if none match.
    /// </summary>
    internal static DateTime? FindCrashFileTime(string errors, int processId,
        DateTime start, DateTime exit) => Directory.Exists(errors)
        ? new DirectoryInfo(errors)
            .EnumerateFiles($"* Crash - {processId}.txt")
            .Where(file => file.Length > 0 && file.CreationTimeUtc >= start &&
                file.CreationTimeUtc <= exit.AddSeconds(5) &&
                file.LastWriteTimeUtc >= start && file.LastWriteTimeUtc <= exit.AddSeconds(5))
            .Select(file => (DateTime?)file.CreationTimeUtc)
            .Min()
        : null;

    internal sealed record Evidence(DateTime CrashedAtUtc, string ExitCode, bool CrashFileFound);
}
