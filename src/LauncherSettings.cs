/*
 * Pairs a release URL with a public key file path.
 */
namespace IxdaRo.Launcher;

internal sealed record LauncherSettings(string ReleaseUrl, string PublicKeyFile);
