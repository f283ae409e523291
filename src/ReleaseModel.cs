/*
 * Holds release data records; only SignedRelease has behaviour: Verify checks the signature with a
 * PEM public key and returns the decoded payload bytes.
 */
using System.IO;
using System.Security.Cryptography;

namespace IxdaRo.Launcher;

internal sealed record SignedRelease(string Payload, string Signature)
{
    /// <summary>
    /// Throws InvalidDataException for keys under 2048 bits or signatures failing SHA-256 with
    /// PKCS#1 v1.5 padding; bad Base64 throws FormatException instead.
    /// </summary>
    internal byte[] Verify(string keyPath)
    {
        var payload = Convert.FromBase64String(Payload);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(keyPath));
        // a weak key with a valid signature is otherwise one factorization away from forgery
        if (rsa.KeySize < 2048 || !rsa.VerifyData(payload,
            Convert.FromBase64String(Signature),
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Подпись списка поставки не прошла проверку.");
        return payload;
    }
}

internal sealed record Release(string Version, string Executable, GameFile[] Files,
    string? WorkingDirectory = null, string[]? Arguments = null);

internal sealed record GameFile(string Path, string Url, long Size, string Sha256);

internal sealed record InstallProgress(string Message, long Bytes, long Total, string Version,
    bool Downloading = false);
