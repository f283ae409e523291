/*
 * Runs GameInstaller against a local ReleaseServer and a fresh 2048-bit key whose public PEM lies
 * beside the game folder. Serve registers a body and returns its GameFile entry, whose size or
 * hash can be overridden. Publish serializes the release, signs it with SHA-256 and PKCS#1, and
 * serves both in Base64 as the signed list. The tests check a full install and a rerun that
 * downloads nothing, refusal of bad hash, size, signature or path with no file left, and rejection
 * of a weak key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxdaRo.Launcher.Tests;

public sealed class GameInstallerTests : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly string directory = Directory.CreateTempSubdirectory("ixdaro-install-").FullName;
    readonly ReleaseServer server = new();
    readonly RSA key = RSA.Create(2048);
    string Folder => Path.Combine(directory, "Game");
    string KeyFile => Path.Combine(directory, "release-public.pem");

    public GameInstallerTests() => File.WriteAllText(KeyFile, key.ExportSubjectPublicKeyInfoPem());

    public void Dispose()
    {
        server.Dispose();
        key.Dispose();
        Directory.Delete(directory, true);
    }

    sealed class Recorder : IProgress<InstallProgress>
    {
        public readonly List<InstallProgress> Seen = [];
        public void Report(InstallProgress value) => Seen.Add(value);
    }

    GameFile Serve(string path, byte[] body, long? size = null, string? sha256 = null)
    {
        server.Files["/files/" + path] = body;
        return new(path, server.Url + "files/" + path, size ?? body.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(body)));
    }

    void Publish(Release release, RSA signer)
    {
        // The same Web options as the installer, so the signed payload parses there.
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, Json);
        var signature = signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        server.Files["/release.json"] = JsonSerializer.SerializeToUtf8Bytes(
            new SignedRelease(Convert.ToBase64String(payload), Convert.ToBase64String(signature)), Json);
    }

    Task<Release> InstallAsync(IProgress<InstallProgress>? progress = null) =>
        new GameInstaller(new LauncherSettings(server.Url + "release.json", KeyFile), null)
            .InstallPackageAsync(Folder, progress ?? new Recorder(), CancellationToken.None);

    [Fact]
    public async Task InstallsTheSignedReleaseAndKeepsFilesThatAlreadyMatch()
    {
        // Arguments are version, executable path and file list.
        Publish(new("1.2.0", "_retail_/Wow.exe",
            [Serve("_retail_/Wow.exe", "game"u8.ToArray()), Serve("_retail_/Data/base.bin", new byte[200_000])]), key);
        var progress = new Recorder();

        var release = await InstallAsync(progress);

        Assert.Equal("_retail_/Wow.exe", release.Executable);
        Assert.Equal("game", File.ReadAllText(Path.Combine(Folder, "_retail_", "Wow.exe")));
        Assert.Equal(200_000, new FileInfo(Path.Combine(Folder, "_retail_", "Data", "base.bin")).Length);
        // 4 bytes of "game" plus 200000 give the total of 200004.
        Assert.Contains(progress.Seen, step => step.Downloading && step.Version == "1.2.0" && step.Total == 200_004);
        Assert.Equal(200_004, progress.Seen[^1].Bytes);

        // On the second run both files match already, so the only request is for the release list.
        var requests = server.Requests;
        await InstallAsync();
        Assert.Equal(requests + 1, server.Requests);
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("size")]
    [InlineData("signature")]
    [InlineData("path")]
    public async Task RefusesAReleaseThatDoesNotMatchAndLeavesNoFile(string fault)
    {
        var body = "payload"u8.ToArray();
        // "hash" serves a hash of zeros, "size" claims 3 bytes for a 7-byte body, and "path"
        // points one level above the game folder.
        var file = fault switch
        {
            "hash" => Serve("game.bin", body, sha256: new string('0', 64)),
            "size" => Serve("game.bin", body, size: 3),
            "path" => Serve("../outside.bin", body),
            _ => Serve("game.bin", body)
        };
        using var stranger = RSA.Create(2048);
        // Only the "signature" case signs with a key that the key file does not hold.
        Publish(new("1.0.0", "game.bin", [file]), fault == "signature" ? stranger : key);

        await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync());

        // Only the key file may remain, so no game file, no temporary file and no escaped
        // "outside.bin" beside it.
        Assert.Equal([KeyFile], Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void VerifyRefusesAKeyUnder2048Bits()
    {
        // A correct signature made with a 1024-bit key must still be refused.
        using var weak = RSA.Create(1024);
        File.WriteAllText(KeyFile, weak.ExportSubjectPublicKeyInfoPem());
        var payload = Encoding.UTF8.GetBytes("{}");
        var signed = new SignedRelease(Convert.ToBase64String(payload),
            Convert.ToBase64String(weak.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));

        Assert.Throws<InvalidDataException>(() => signed.Verify(KeyFile));
    }
}
