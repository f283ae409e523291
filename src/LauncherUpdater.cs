/*
 * Stages and applies launcher self-updates across three process runs. The running launcher fetches
 * a signed notice, downloads and checks the new assembly into a GUID-named folder beside itself,
 * copies its host files there and starts that copy with its process ID. The copy re-checks
 * everything, waits for the original to exit, moves the assembly over the installed DLL and
 * restarts the installed launcher, which deletes the folder by name.
 */
using System.IO;
using System.Net.Http;
using System.Windows;

namespace IxdaRo.Launcher;

/// <summary>
/// Downloads a signed, hash-matched launcher assembly into a staging directory beside the launcher
/// and replaces the launcher DLL once the running launcher has exited.
/// </summary>
internal static class LauncherUpdater
{
    /// <summary>
    /// Stage folders are this prefix plus a GUID in "N" format, the only shape IsStageName accepts.
    /// </summary>
    private const string StagePrefix = ".tof-launcher-update-";
    private const string Exe = "IxdaRo.Launcher.exe", Dll = "IxdaRo.Launcher.dll";
    private const string EnvelopeName = "update.json", Next = "launcher.next";
    /// <summary>
    /// 64 MiB (67,108,864 bytes), the largest size a notice may declare.
    /// </summary>
    private const long MaxUpdate = 64L << 20;
    private const string ManifestUrl = "https://downloads.example/game-dist/tof-launcher-update-manifest.json";
    /// <summary>
    /// Copied into the stage so the staged copy can run on its own; CleanStage deletes these names
    /// too.
    /// </summary>
    private static readonly string[] HostFiles = [Exe, Dll, "IxdaRo.Launcher.deps.json", "IxdaRo.Launcher.runtimeconfig.json"];
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
    /// <summary>
    /// Redirects are not followed, so a 3xx fails EnsureSuccessStatusCode and a download stays on
    /// the URL checked in ReadSignedUpdate.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// Returns false when the key or exe is missing, no notice is reachable or nothing newer is
    /// offered; verification failures throw.
    /// </summary>
    internal static async Task<bool> StageAsync(CancellationToken cancellation)
    {
        var root = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (!File.Exists(Path.Combine(root, "release-public.pem")) || !File.Exists(Path.Combine(root, Exe)))
            return false;
        byte[] envelope;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(7));
            try
            {
                using var response = await Http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return false;
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
                using var output = new MemoryStream();
                // The notice is capped at 32 KiB whatever the server declares.
                await CopyBoundedAsync(input, output, 32 * 1024, timeout.Token);
                envelope = output.ToArray();
            }
            catch (HttpRequestException) { return false; }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return false; }
        }
        var update = ReadSignedUpdate(envelope, root);
        if (Version.Parse(update.Version) <= typeof(LauncherUpdater).Assembly.GetName().Version)
            return false;

        var stage = Path.Combine(root, StagePrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        // Once the staged process runs, the folder is its own and the finally block leaves it.
        var handedOff = false;
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                using var response = await Http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
                await using var target = File.Create(Path.Combine(stage, Next));
                // The signed size is the limit, so an overlong body fails mid-stream; a short one
                // fails VerifyPayload's length check.
                await CopyBoundedAsync(input, target, update.Size, timeout.Token);
            }
            cancellation.ThrowIfCancellationRequested();
            VerifyPayload(stage, update);
            // Saved so the staged copy can verify the notice again from its own files.
            await File.WriteAllBytesAsync(Path.Combine(stage, EnvelopeName), envelope, cancellation);
            foreach (var file in HostFiles) File.Copy(Path.Combine(root, file), Path.Combine(stage, file));
            cancellation.ThrowIfCancellationRequested();
            // The process ID lets the staged copy wait for this launcher to exit.
            var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(stage, Exe))
            {
                ArgumentList = { "--apply-launcher-update", Environment.ProcessId.ToString() },
                WorkingDirectory = stage,
                UseShellExecute = false
            };
            using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("Не удалось запустить обновление лаунчера.");
            handedOff = true;
            return true;
        }
        finally
        {
            if (!handedOff) CleanStage(stage);
        }
    }

    /// <summary>
    /// Runs from the staged copy. Handled failures show a message and still restart the installed
    /// launcher with the stage name; the early version return skips that restart.
    /// </summary>
    internal static void ApplyStagedUpdate(int parentId)
    {
        // The base directory is the stage itself; trimming the separator makes GetFileName return
        // the stage name and GetDirectoryName the install folder.
        var stage = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (!IsStageName(Path.GetFileName(stage))) return;
        var root = Path.GetDirectoryName(stage)!;
        var next = Path.Combine(stage, Next);
        try
        {
            var update = ReadSignedUpdate(File.ReadAllBytes(Path.Combine(stage, EnvelopeName)), root);
            if (Version.Parse(update.Version) <= typeof(LauncherUpdater).Assembly.GetName().Version)
                return;
            VerifyPayload(stage, update);
            // ArgumentException from GetProcessById means no such process, taken as already
            // exited; a 30 s wait without exit becomes an IOException.
            try
            {
                using var parent = System.Diagnostics.Process.GetProcessById(parentId);
                if (!parent.WaitForExit(30000))
                    throw new IOException("Лаунчер не завершился для обновления.");
            }
            catch (ArgumentException) { }
            var target = Path.Combine(root, Dll);
            // Moves only when the installed DLL is older than the notice's version, so a repeated
            // apply never moves in an equal build; a missing DLL throws into the handler.
            if (System.Reflection.AssemblyName.GetAssemblyName(target).Version < Version.Parse(update.Version))
                File.Move(next, target, overwrite: true);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or FormatException or System.Text.Json.JsonException
            or ArgumentException or BadImageFormatException)
        {
            MessageBox.Show("Обновление лаунчера не применилось. " + error.Message, "IxdaRo");
        }
        using var updated = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = Path.Combine(root, Exe), ArgumentList = { "--clean-launcher-update", Path.GetFileName(stage) },
            WorkingDirectory = root, UseShellExecute = false
        });
    }

    /// <summary>
    /// Up to 8 passes 500 ms apart (about 4 s), since the staged process may still hold its files
    /// just after starting this one.
    /// </summary>
    internal static async Task CleanFromStartupAsync(string name)
    {
        if (!IsStageName(name)) return;
        var path = Path.Combine(AppContext.BaseDirectory, name);
        for (var attempt = 0; attempt < 8 && Directory.Exists(path); attempt++)
        {
            CleanStage(path);
            if (Directory.Exists(path)) await Task.Delay(500);
        }
    }

    /// <summary>
    /// Accepts the prefix plus exactly 32 hex digits; separators or extra text fail the GUID parse.
    /// </summary>
    private static bool IsStageName(string name) => name.StartsWith(StagePrefix, StringComparison.Ordinal)
        && Guid.TryParseExact(name[StagePrefix.Length..], "N", out _);

    private static void CleanStage(string path)
    {
        // Reparse points are skipped. Only known names are deleted and Directory.Delete is
        // non-recursive, so a folder with other content stays; failures are swallowed for a later
        // pass.
        if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
        foreach (var file in HostFiles.Append(EnvelopeName).Append(Next))
            try { File.Delete(Path.Combine(path, file)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        try { Directory.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static Update ReadSignedUpdate(byte[] envelope, string root)
    {
        // The envelope is deserialized, checked by Verify against release-public.pem, and its
        // verified content deserialized into Update.
        var update = System.Text.Json.JsonSerializer.Deserialize<Update>(
            (System.Text.Json.JsonSerializer.Deserialize<SignedRelease>(envelope, Json)
             ?? throw new InvalidDataException("Пустой список обновления лаунчера."))
            .Verify(Path.Combine(root, "release-public.pem")), Json);
        // Requires a parseable version, size in 1..MaxUpdate, 64 hex digits of SHA-256, and an
        // absolute HTTPS URL on the expected host without user info.
        if (update is null || !Version.TryParse(update.Version, out _) || update.Size <= 0L || update.Size > MaxUpdate
            || update.Sha256 is not { Length: 64 } || !update.Sha256.All(Uri.IsHexDigit)
            || !Uri.TryCreate(update.Url, UriKind.Absolute, out var downloadUrl) || downloadUrl.Scheme != Uri.UriSchemeHttps
            || !string.Equals(downloadUrl.Host, "downloads.example", StringComparison.OrdinalIgnoreCase) || downloadUrl.UserInfo.Length != 0)
            throw new InvalidDataException("Неверные параметры обновления лаунчера.");
        return update;
    }

    private static void VerifyPayload(string stage, Update update)
    {
        using var payload = File.OpenRead(Path.Combine(stage, Next));
        // ToHexString yields uppercase, so the comparison ignores case.
        if (payload.Length != update.Size
            || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload)).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Контрольная сумма обновления лаунчера не совпадает.");
        // The file must also be an assembly named IxdaRo.Launcher with exactly the notice's
        // version; a non-assembly throws BadImageFormatException.
        var identity = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(stage, Next));
        if (identity.Name != "IxdaRo.Launcher" || identity.Version != Version.Parse(update.Version))
            throw new InvalidDataException("Версия в файле обновления лаунчера не совпадает.");
    }

    private sealed record Update(string Version, string Url, long Size, string Sha256);

    private static async Task CopyBoundedAsync(Stream input, Stream output, long limit, CancellationToken cancellation)
    {
        // Bytes are counted before writing, so with limit 32,768 one 40,000-byte read throws and
        // that chunk is not written.
        var buffer = new byte[64 * 1024];
        long received = 0;
        while (await input.ReadAsync(buffer, cancellation) is var read && read != 0)
        {
            received += read;
            if (received > limit) throw new InvalidDataException("Размер обновления лаунчера превышает ожидаемый.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
        }
    }
}
