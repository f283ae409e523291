/*
 * Checks that GameLaunch.StartAsync rewrites Config.wtf under _retail_/WTF before launching. The
 * accountList line is removed only when the portal setting is "realm.example"; otherwise the file
 * stays as written, and no temporary file is left. Each launch is cancelled after 500 ms.
 */
using System.Diagnostics;

namespace IxdaRo.Launcher.Tests;

public sealed class GameLaunchTests : IDisposable
{
    /// <summary>
    /// The portal value is formatted into {0} for each case.
    /// </summary>
    const string Config = "SET locale \"ruRU\"\nSET accountList \"!first|second|\"\nSET portal \"{0}\"\n";
    readonly string folder = Directory.CreateTempSubdirectory("ixdaro-launch-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Theory]
    [InlineData("realm.example", "SET locale \"ruRU\"\nSET portal \"realm.example\"\n")]
    [InlineData("other.example", null)]
    public async Task StartingTheGameHidesTheRememberedAccountsOnlyForTheExpectedPortal(string portal, string? expected)
    {
        var config = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "_retail_", "WTF")).FullName, "Config.wtf");
        var original = string.Format(Config, portal);
        File.WriteAllText(config, original);
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

        // No game window can appear here, so the launch waits until it is cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            GameLaunch.StartAsync(new ProcessStartInfo("true"), folder, null, cancellation.Token));

        // A null expectation means the file must be unchanged.
        Assert.Equal(expected ?? original, File.ReadAllText(config));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(config)!));
    }
}
