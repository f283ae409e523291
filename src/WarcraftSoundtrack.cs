/*
 * Lists a fixed set of music tracks, maps music settings to track ids and locates each track's
 * file on disk. Normalize turns a setting into an id built by Id. Find turns an id back into a
 * path, checking the install folder before the per-user cache. Available counts the tracks Find
 * can locate. DownloadMissingAsync runs a package install into the cache only when a key file
 * exists and at least one track is missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
namespace IxdaRo.Launcher;
internal static class WarcraftSoundtrack
{
    internal static string InstallFolder => Path.Combine(AppContext.BaseDirectory, "Soundtrack");
    internal static string CacheFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaRo", "Soundtrack");
    /// <summary>
    /// Order matters because Normalize picks entries by index, so inserting or reordering entries
    /// changes which files older settings map to.
    /// </summary>
    internal static readonly (string File, string Name)[] Tracks = { ("01. Main Title - Legends of Azeroth.mp3", "01 · Легенды Азерота"), ("02. Exclusive Track - The Shaping of the World.mp3", "02 · Сотворение мира"), ("03. Exclusive Track - Legacy.mp3", "03 · Наследие"), ("04. Exclusive Track - Song of Elune.mp3", "04 · Песнь Элуны"), ("05. Exclusive Track - Echoes of the Past.mp3", "05 · Эхо прошлого"), ("06. A Call to Arms.mp3", "06 · Призыв к оружию"), ("07. Intro Movie - Seasons of War.mp3", "07 · Времена войны"), ("08. Stormwind.mp3", "08 · Штормград"), ("09. Orgrimmar.mp3", "09 · Оргриммар"), ("10. The Undercity.mp3", "10 · Подгород"), ("11. Thunder Bluff.mp3", "11 · Громовой Утёс"), ("12. Darnassus.mp3", "12 · Дарнас"), ("13. Ironforge.mp3", "13 · Стальгорн"), ("14. Elwynn Forest.mp3", "14 · Элвиннский лес"), ("15. Duskwood.mp3", "15 · Сумеречный лес"), ("16. Dun Morogh.mp3", "16 · Дун Морог"), ("17. Burning Steppes.mp3", "17 · Пылающие степи"), ("18. Shimmering Flats.mp3", "18 · Мерцающая равнина"), ("19. Felwood.mp3", "19 · Осквернённый лес"), ("20. Stranglethorn Vale.mp3", "20 · Тернистая долина"), ("21. Tanaris.mp3", "21 · Танарис"), ("22. Teldrassil.mp3", "22 · Тельдрассил"), ("23. Tavern.mp3", "23 · Таверна"), ("24. Moonfall.mp3", "24 · Закат луны"), ("25. Ruins.mp3", "25 · Руины"), ("26. Temple.mp3", "26 · Храм"), ("27. Lurking.mp3", "27 · Затаившаяся угроза"), ("28. Sacred.mp3", "28 · Святыня"), ("29. Graveyard.mp3", "29 · Кладбище"), ("30. War.mp3", "30 · Война") };
    internal static string Id(string fileName) => "wow:" + fileName;
    internal static string Normalize(string music, string? musicFile)
    {
        string? name = music switch
        {
            "stormwind" => Tracks[7].File,
            "durotar" => Tracks[8].File,
            "tavern" => Tracks[22].File,
            "local" when musicFile != null => Path.GetFileName(musicFile),
            _ => null
        };
        // A failed match yields a default tuple with a null File, and a null name never matches.
        // Example: "local" with "D:\m\08. STORMWIND.mp3" matches case-insensitively and returns
        // the id spelled with the list's casing.
        var file = Tracks.FirstOrDefault(track => string.Equals(track.File, name, StringComparison.OrdinalIgnoreCase)).File;
        // Unmatched values, including ids that were already normalized, come back unchanged.
        return file is null ? music : Id(file);
    }
    internal static string? Find(string id)
    {
        // Unlike Normalize, this comparison is exact and case-sensitive.
        var file = Tracks.FirstOrDefault(track => Id(track.File) == id).File;
        if (file is null) return null;
        var local = Path.Combine(InstallFolder, file);
        // An installed copy takes precedence over a cached one.
        if (File.Exists(local)) return local;
        var cached = Path.Combine(CacheFolder, file);
        return File.Exists(cached) ? cached : null;
    }
    /// <summary>
    /// Each read runs Find for every track, which means up to two File.Exists calls per track.
    /// </summary>
    internal static int Available => Tracks.Count(track => Find(Id(track.File)) != null);
    internal static async Task DownloadMissingAsync(CancellationToken cancellation)
    {
        var publicKey = Path.Combine(AppContext.BaseDirectory, "release-public.pem");
        // Both early exits return silently, with no result or error to the caller.
        if (!File.Exists(publicKey) || Available == Tracks.Length) return;
        var installer = new GameInstaller(new LauncherSettings("https://updates.example/game-dist/launcher/soundtrack-manifest.json", publicKey), null);
        // The progress object has no handler attached, so progress reports go nowhere.
        await installer.InstallPackageAsync(CacheFolder, new Progress<InstallProgress>(), cancellation);
    }
}
