/*
 * Checks the launcher's rules against a fresh temporary folder per test: saving and reloading
 * preferences, falling back to defaults on unreadable JSON, turning soundtrack choices into "wow:"
 * ids and finding them on disk, exporting a character appearance as model-viewer XML, and
 * recording crash evidence after a game process exits.
 */
using System.Diagnostics;
using System.Xml.Linq;

namespace IxdaRo.Launcher.Tests;

public sealed class LauncherRulesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it with everything inside.
    /// </summary>
    readonly string directory = Directory.CreateTempSubdirectory("ixdaro-rules-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void PreferencesRoundTripAndABrokenFileGivesTheDefaults()
    {
        var chosen = new LauncherPreferences("horde", "local", 0.8, "/music/mine.mp3");
        chosen.Save(directory);
        Assert.Equal(chosen, LauncherPreferences.Load(directory));
        // Saving must leave exactly one file behind.
        Assert.Single(Directory.GetFiles(directory));

        // Both truncated JSON and a literal null must give the defaults instead of throwing or
        // returning null.
        foreach (var broken in new[] { "{\"Theme\":", "null" })
        {
            File.WriteAllText(Path.Combine(directory, "launcher-preferences.json"), broken);
            Assert.Equal(new LauncherPreferences(), LauncherPreferences.Load(directory));
        }
    }

    [Fact]
    public void SoundtrackIdsNormalizeAndFindTheInstalledFile()
    {
        // A bare track name or a local path whose file name matches a known track in any casing
        // becomes a "wow:" id with the track's own casing, while an unmatched local path stays
        // "local".
        Assert.Equal("wow:08. Stormwind.mp3", WarcraftSoundtrack.Normalize("stormwind", null));
        Assert.Equal("wow:23. Tavern.mp3", WarcraftSoundtrack.Normalize("local", "/music/23. TAVERN.mp3"));
        Assert.Equal("local", WarcraftSoundtrack.Normalize("local", "/music/mine.mp3"));
        Assert.Equal("wow:09. Orgrimmar.mp3", WarcraftSoundtrack.Normalize("wow:09. Orgrimmar.mp3", null));

        // The file goes into the real install folder, so the finally block removes it.
        var installed = Path.Combine(WarcraftSoundtrack.InstallFolder, "30. War.mp3");
        Directory.CreateDirectory(WarcraftSoundtrack.InstallFolder);
        File.WriteAllText(installed, "");
        try
        {
            Assert.Equal(installed, WarcraftSoundtrack.Find("wow:30. War.mp3"));
            // The lookup is case-sensitive, and ids without the "wow:" prefix give null.
            Assert.Null(WarcraftSoundtrack.Find("wow:30. WAR.mp3"));
            Assert.Null(WarcraftSoundtrack.Find("off"));
        }
        finally
        {
            File.Delete(installed);
        }
    }

    [Fact]
    public void AppearanceExportsTheModelChoicesAndExportedSlots()
    {
        // Race 4 with gender 1 gives the night elf female model, only customization 17=3 survives
        // export, and only the items in slots 7 and 18 come out, as slots 2 and 12.
        var appearance = new CharacterAppearance(4, 1,
            [new(17, 3), new(0, 5), new(18, 0)],
            [new(7, 1001), new(1, 1002), new(0, 0), new(18, 1003)]);

        var file = appearance.ToModelViewerFile()!.Root!;

        Assert.Equal("character/nightelf/female/nightelffemale.m2", file.Element("model")!.Element("file")!.Attribute("name")!.Value);
        Assert.Equal(["17=3"], file.Descendants("customization").Select(c => $"{c.Attribute("id")!.Value}={c.Attribute("value")!.Value}"));
        Assert.Equal(["2:1001", "12:1003"], file.Descendants("item").Select(i => $"{i.Element("slot")!.Attribute("value")!.Value}:{i.Element("id")!.Attribute("value")!.Value}"));
        // An unmapped race or gender gives no file at all.
        Assert.Null((appearance with { RaceId = 12 }).ToModelViewerFile());
        Assert.Null((appearance with { GenderId = 2 }).ToModelViewerFile());
    }

    [Fact]
    public void ACrashFileFromTheGamesRunIsRecordedWhateverTheExitCode()
    {
        var game = Path.Combine(directory, "Game");
        var errors = Directory.CreateDirectory(Path.Combine(game, "_retail_", "Errors")).FullName;
        var started = DateTime.UtcNow.AddSeconds(-1);
        // A clean exit code of 0 shows that recording depends on the crash file, not on the code.
        using var process = Process.Start("sh", ["-c", "exit 0"])!;
        process.WaitForExit();
        var state = Path.Combine(directory, "State");

        // With no crash file present, nothing is recorded.
        Assert.Null(GameCrashReport.RecordIfNativeCrash(state, game, process, started));

        File.WriteAllText(Path.Combine(errors, $"Wow Crash - {process.Id}.txt"), "stack");
        // The neighbouring process id and the other name prefix must both be ignored.
        File.WriteAllText(Path.Combine(errors, $"Wow Crash - {process.Id + 1}.txt"), "another run");
        File.WriteAllText(Path.Combine(errors, $"Old Crash - {process.Id}.txt"), "");
        var evidence = GameCrashReport.RecordIfNativeCrash(state, game, process, started);

        Assert.Equal("0x00000000", evidence?.ExitCode);
        Assert.True(evidence!.CrashFileFound);
        Assert.Contains("\"crashFileFound\":true", File.ReadAllText(Path.Combine(state, "Diagnostics", "LastWowCrash.json")));
        // A time window that lies entirely in the future excludes the file, so the lookup gives
        // null.
        Assert.Null(GameCrashReport.FindCrashFileTime(errors, process.Id, DateTime.UtcNow.AddMinutes(1), DateTime.UtcNow.AddMinutes(2)));
    }
}
