/*
 * Installs or updates a folder from a signed release list. The list is read from the settings'
 * URL, verified against the public key, and each listed file is kept when its size and SHA-256
 * already match, or downloaded into a temporary file beside it, checked and moved over it.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxdaRo.Launcher;

/// <summary>
/// Takes an optional HttpClient and creates its own when none is given. All requests for one
/// install, the release list and every file body, go through that one client.
/// </summary>
internal sealed class GameInstaller(LauncherSettings settings, HttpClient? http)
{
    /// <summary>
    /// Web defaults match property names without regard to case and use camel case. The tests
    /// serialize releases with the same options, so the names agree on both sides.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient client = http ?? new HttpClient();

    /// <summary>
    /// Returns the release only after every listed file on disk matches its signed size and hash.
    /// Any failure throws and stops the loop, so files already placed stay while later ones are
    /// untouched.
    /// </summary>
    internal async Task<Release> InstallPackageAsync(string folder, IProgress<InstallProgress> progress, CancellationToken cancellation)
    {
        progress.Report(new("Проверяем список поставки...", 0, 0, ""));
        var signed = await client.GetFromJsonAsync<SignedRelease>(settings.ReleaseUrl, Json, cancellation)
            ?? throw new InvalidDataException("Пустой список поставки.");
        // The file list is parsed only from what Verify returns. A release signed by another key,
        // or with a key under 2048 bits, throws InvalidDataException before any file is touched.
        var release = JsonSerializer.Deserialize<Release>(signed.Verify(settings.PublicKeyFile), Json)
            ?? throw new InvalidDataException("Пустой список поставки.");
        // The trailing separator makes the prefix check exact: with root "C:\Game\", a resolved
        // path such as "C:\GameOther\x" fails StartsWith, while a bare "C:\Game" prefix would let
        // it through.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        // The total comes from the signed sizes, not from response lengths: two files of 4 and
        // 200000 bytes give 200004.
        var total = release.Files.Sum(file => file.Size);
        long done = 0;
        foreach (var file in release.Files)
        {
            // GetFullPath resolves ".." first, so "../outside.bin" lands beside the folder and is
            // refused before any directory or file is created.
            var target = Path.GetFullPath(Path.Combine(root, file.Path));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Файл поставки ведёт за пределы папки: " + file.Path);
            if (!await MatchesAsync(target, file, cancellation))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The temporary name sits in the target's own directory with a random part, so a
                // half-written download never replaces the real file and two runs never share a
                // name.
                var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // ResponseHeadersRead streams the body in 80 KB chunks instead of buffering
                    // all of it.
                    using (var response = await client.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, cancellation))
                    {
                        response.EnsureSuccessStatusCode();
                        await using var input = await response.Content.ReadAsStreamAsync(cancellation);
                        await using var output = File.Create(temporary);
                        var buffer = new byte[81920];
                        long received = 0;
                        while (await input.ReadAsync(buffer, cancellation) is var read and > 0)
                        {
                            // The signed size bounds the body, so an overlong download stops here.
                            received += read;
                            if (received > file.Size) throw new InvalidDataException("Размер файла поставки превышает ожидаемый: " + file.Path);
                            await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                            progress.Report(new("Загружаем " + file.Path, done + received, total, release.Version, true));
                        }
                    }
                    // The hash is taken only after the using block has closed both streams, so the
                    // whole body is flushed and the file is free to be moved.
                    if (!await MatchesAsync(temporary, file, cancellation))
                        throw new InvalidDataException("Контрольная сумма файла поставки не совпадает: " + file.Path);
                    File.Move(temporary, target, true);
                }
                finally
                {
                    // After a successful move the temporary file is gone, and File.Delete ignores it.
                    File.Delete(temporary);
                }
            }
            // Counted once per file whether it was kept or downloaded, so the last report's Bytes
            // equals total.
            done += file.Size;
            progress.Report(new("Проверено " + file.Path, done, total, release.Version));
        }
        return release;
    }

    /// <summary>
    /// The &amp;&amp; skips hashing when the size already differs. The hex comparison ignores case
    /// because ToHexString gives upper case.
    /// </summary>
    static async Task<bool> MatchesAsync(string path, GameFile file, CancellationToken cancellation)
    {
        if (!File.Exists(path)) return false;
        await using var stream = File.OpenRead(path);
        return stream.Length == file.Size && Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation))
            .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
