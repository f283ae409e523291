/*
 * Starts the game client from one folder and returns the process id of its new window. StartAsync
 * holds a lock file for the whole call, records the ids of Wow processes already running, then
 * polls for a new process that runs this folder's executable and has a window. A login file is
 * written only when the folder's config names the expected portal, and the finally block deletes
 * it however the call ends.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace IxdaRo.Launcher;

static class GameLaunch
{
    internal static async Task<int> StartAsync(
        ProcessStartInfo startInfo,
        string gameFolder,
        (string Username, string Password, IReadOnlySet<int> AvailableCharacterIds)? account,
        CancellationToken cancellation)
    {
        var gamePath = Path.Combine(gameFolder, "_retail_", "Wow.exe");
        var gameDirectory = Path.GetDirectoryName(gamePath)!;
        // FileShare.None makes a second launch for the same folder fail with IOException while
        // this handle stays open, which lasts until the method returns.
        using var launchLock = new FileStream(
            Path.Combine(gameFolder, ".mellario-launcher.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);

        // Ids seen before the start are never reported as the new window, even if those processes
        // open one later.
        HashSet<int> existing = [];
        var hasGameProcess = false;
        foreach (var process in Process.GetProcessesByName("Wow"))
        {
            using (process)
            {
                existing.Add(process.Id);
                hasGameProcess |= IsExpectedProcess(process, gamePath);
            }
        }

        if (hasGameProcess)
            throw new IOException("World of Warcraft уже запущен из этой папки.");

        string? loginFile = null;
        try
        {
            if (IsIxdaRoPortal(gameDirectory))
            {
                SingleAccountDisplay.HideRememberedSelector(gameDirectory);
                if (account is (var username, var password, _))
                {
                    loginFile = TryCreateLoginFile(gameDirectory, (username, password));
                    LaunchReadiness.Record(loginFile is null ? "handoff-not-prepared" : "handoff-prepared");
                }
            }
            else
            {
                LaunchReadiness.Record("handoff-skipped-wrong-portal");
            }

            using var gameProcess = Process.Start(startInfo)
                ?? throw new IOException("Не удалось запустить игру.");

            var deadline = Stopwatch.StartNew();
            while (deadline.Elapsed < TimeSpan.FromSeconds(60))
            {
                cancellation.ThrowIfCancellationRequested();
                var current = FindNewGameWindow(existing, gamePath);
                if (current is { } gameId)
                {
                    // The finally block deletes the login file on return, so this wait keeps it on
                    // disk for ten more seconds after the window appears.
                    if (loginFile is not null)
                        await Task.Delay(TimeSpan.FromSeconds(10), cancellation);
                    return gameId;
                }
                await Task.Delay(400, cancellation);
            }

            // Reached after about 60 seconds of polling every 400 ms. Cancellation throws earlier
            // instead, and the login file is deleted in both cases.
            throw new IOException("Окно World of Warcraft не появилось. Проверьте окно Arctium.");
        }
        finally
        {
            if (loginFile is not null)
                File.Delete(loginFile);
        }
    }

    /// <summary>
    /// True only when Config.wtf has exactly one line like SET portal "value" and that value equals
    /// the expected portal, ignoring case. A missing file, no such line or two such lines all give
    /// false.
    /// </summary>
    static bool IsIxdaRoPortal(string gameDirectory)
    {
        var configPath = Path.Combine(gameDirectory, "WTF", "Config.wtf");
        if (!File.Exists(configPath)) return false;
        var values = File.ReadLines(configPath)
            .Select(line => Regex.Match(
                line, """^\s*SET\s+portal\s+"([^"]+)"\s*$""", RegexOptions.IgnoreCase))
            .Where(match => match.Success)
            .Select(match => match.Groups[1].Value)
            .ToArray();
        return values.Length == 1 &&
            string.Equals(values[0], "realm.example", StringComparison.OrdinalIgnoreCase);
    }

    static string? TryCreateLoginFile(
        string gameDirectory, (string Username, string Password) account)
    {
        // Username and password go on separate lines, so a CR, LF or NUL in either would break
        // that layout, and such input gets no file.
        if (account.Username.IndexOfAny(['\r', '\n', '\0']) >= 0 ||
            account.Password.IndexOfAny(['\r', '\n', '\0']) >= 0)
            return null;
        var path = Path.Combine(gameDirectory, "login.txt");
        if (File.Exists(path)) return null;
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User;
        if (user is null) return null;
        var security = new FileSecurity();
        // Turning protection on without keeping inherited rules leaves the current user's
        // full-control rule as the only entry.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(
            new FileSystemAccessRule(
                user, FileSystemRights.FullControl, AccessControlType.Allow));
        try
        {
            // CreateNew is atomic; ACLs are created with the file, so stale
            // credentials are never briefly readable under an inherited ACL.
            using var stream = new FileInfo(path).Create(
                FileMode.CreateNew, FileSystemRights.Write, FileShare.None,
                bufferSize: 4096, FileOptions.None, security);
            try
            {
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.WriteLine(account.Username);
                writer.WriteLine(account.Password);
            }
            catch
            {
                // The handle is closed first so that the partial file can be deleted before the
                // exception continues.
                stream.Dispose();
                File.Delete(path);
                throw;
            }
            return path;
        }
        catch (IOException) when (File.Exists(path))
        {
            // This returns null only for an IOException while login.txt exists, such as CreateNew
            // finding a file made in between. A failed write has already deleted its file, so that
            // exception propagates.
            return null;
        }
    }

    /// <summary>
    /// Processes that exit or deny access during the check are skipped rather than failing the
    /// poll.
    /// </summary>
    static int? FindNewGameWindow(HashSet<int> existing, string gamePath)
    {
        foreach (var process in Process.GetProcessesByName("Wow"))
        {
            using (process)
            {
                if (existing.Contains(process.Id)) continue;
                try
                {
                    if (process.MainWindowHandle != IntPtr.Zero &&
                        IsExpectedProcess(process, gamePath))
                        return process.Id;
                }
                catch (Exception exception) when (
                    exception is Win32Exception or InvalidOperationException)
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// MainModule can throw for a process that has exited or cannot be inspected, and such a
    /// process counts as not matching.
    /// </summary>
    static bool IsExpectedProcess(Process process, string gamePath)
    {
        try
        {
            return string.Equals(
                process.MainModule?.FileName, gamePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
