/*
 * The launcher's main window. It loads the saved theme, music and volume, stages a launcher update
 * in the background, installs or updates the game and starts it with the account's login, reports
 * a native crash and imports character portraits from the screenshots taken while it ran, and
 * lists the account's characters with their portraits and appearance export. Errors meant for
 * people are shown in the status line.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace IxdaRo.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Per-user folder for the preferences and for the crash records that GameCrashReport writes.
    /// </summary>
    static readonly string StateFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaRo");
    static readonly string GameFolder = Path.Combine(AppContext.BaseDirectory, "Game");
    /// <summary>
    /// Account_Click tells AccountWindow whether this key file is missing.
    /// </summary>
    static readonly string KeyFile = Path.Combine(AppContext.BaseDirectory, "release-public.pem");
    readonly LauncherSettings settings = new("https://downloads.example/game-dist/game-manifest.json", KeyFile);
    readonly PortalAccount account = new();
    readonly BackgroundMusic music = new();
    /// <summary>
    /// Cancelled when the window closes, so a pending install, music download, game wait or account
    /// call ends with OperationCanceledException, which ForPeople turns into a status message.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Loaded in a field initializer, before the constructor body runs, so the controls can be
    /// filled from it there.
    /// </summary>
    LauncherPreferences preferences = LauncherPreferences.Load(StateFolder);
    /// <summary>Off while the controls are filled from the preferences, so nothing is saved then.</summary>
    bool ready;

    /// <summary>
    /// Setting SelectedItem, SelectedValue and Volume.Value raises the change handlers, and they
    /// return early while ready is false. ShowTheme and ApplyMusic are therefore called explicitly
    /// once ready is set.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Themes.ItemsSource = LauncherTheme.All;
        // A saved theme id that no longer exists falls back to the first theme.
        Themes.SelectedItem = LauncherTheme.All.FirstOrDefault(theme => theme.Id == preferences.Theme) ?? LauncherTheme.All[0];
        // The keys are what SelectedValue yields in Music_Changed: "off" first, one id per track,
        // then "local", which opens a file dialog.
        Music.ItemsSource = new[] { new KeyValuePair<string, string>("off", "Без музыки") }
            .Concat(WarcraftSoundtrack.Tracks.Select(track => new KeyValuePair<string, string>(WarcraftSoundtrack.Id(track.File), track.Name)))
            .Append(new("local", "Свой файл…")).ToArray();
        // Normalize turns an older setting such as "stormwind" into its track id.
        Music.SelectedValue = WarcraftSoundtrack.Normalize(preferences.Music, null);
        Volume.Value = preferences.Volume;
        ready = true;
        ShowTheme();
        ApplyMusic();
        ShowAccount();
    }

    /// <summary>
    /// Only these exception types have their messages shown in the status line. Any other type is
    /// not caught by the handlers below.
    /// </summary>
    static bool ForPeople(Exception exception) => exception is IOException or InvalidDataException or HttpRequestException
        or UnauthorizedAccessException or Win32Exception or CryptographicException or JsonException or FormatException
        or NotSupportedException or ArgumentException or OperationCanceledException;

    /// <summary>
    /// StageAsync returning true means an update is staged, and the window closes so it can run.
    /// </summary>
    async void Main_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // A staged update runs once this launcher has exited.
            if (await LauncherUpdater.StageAsync(lifetime.Token)) Close();
        }
        catch (Exception exception) when (ForPeople(exception)) { Status.Text = exception.Message; }
    }

    void Main_Closed(object? sender, EventArgs e)
    {
        // Cancels first so awaiting handlers stop, then releases music playback and the account.
        lifetime.Cancel();
        music.Dispose();
        account.Dispose();
    }

    /// <summary>Artwork builds a new image on each read, so it is read only when the theme changes.</summary>
    void ShowTheme() => Artwork.ImageSource = (Themes.SelectedItem as LauncherTheme ?? LauncherTheme.All[0]).Artwork;

    /// <summary>Available looks for every track on disk, so it is counted only at start and after a download.</summary>
    void ApplyMusic()
    {
        music.Apply(preferences);
        DownloadMusic.Visibility = WarcraftSoundtrack.Available < WarcraftSoundtrack.Tracks.Length ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The new preferences are applied to the music before the write, so a failed save still
    /// changes playback for this session and only reports the error.
    /// </summary>
    void Save(LauncherPreferences changed)
    {
        preferences = changed;
        music.Apply(preferences);
        try { preferences.Save(StateFolder); }
        catch (Exception exception) when (ForPeople(exception)) { Status.Text = exception.Message; }
    }

    void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the selection events raised while the constructor fills the box.
        if (!ready || Themes.SelectedItem is not LauncherTheme theme) return;
        ShowTheme();
        Save(preferences with { Theme = theme.Id });
    }

    void Music_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!ready || Music.SelectedValue is not string choice) return;
        if (choice != "local")
        {
            Save(preferences with { Music = choice });
            return;
        }
        // If the dialog is cancelled, the box goes back to the saved choice and MusicFile keeps
        // its old path.
        var dialog = new OpenFileDialog { Filter = "Музыка|*.mp3;*.wma;*.wav;*.m4a|Все файлы|*.*" };
        if (dialog.ShowDialog(this) == true)
            Save(preferences with { Music = "local", MusicFile = dialog.FileName });
        else
            Music.SelectedValue = WarcraftSoundtrack.Normalize(preferences.Music, null);
    }

    void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Each value change of the slider writes the preferences file again.
        if (ready) Save(preferences with { Volume = Volume.Value });
    }

    async void DownloadMusic_Click(object sender, RoutedEventArgs e)
    {
        // Disabled so a second click cannot start another download. The finally block re-enables
        // it even after a failure.
        DownloadMusic.IsEnabled = false;
        try
        {
            Status.Text = "Загружаем музыку...";
            await WarcraftSoundtrack.DownloadMissingAsync(lifetime.Token);
            Status.Text = "";
            // The recount hides the download button once every track is on disk.
            ApplyMusic();
        }
        catch (Exception exception) when (ForPeople(exception)) { Status.Text = exception.Message; }
        finally { DownloadMusic.IsEnabled = true; }
    }

    async void Play_Click(object sender, RoutedEventArgs e)
    {
        Play.IsEnabled = false;
        // The lines are shuffled once per click, and the stopwatch picks which one shows. For
        // example, at 9.5 s with five lines, index (9 / 4) % 5 = 2 is shown.
        var flavor = DownloadFlavor.Shuffle();
        var clock = Stopwatch.StartNew();
        try
        {
            // Progress<T> created here posts each report back to the UI thread, which is why the
            // callback may set Status and Progress directly.
            var release = await new GameInstaller(settings, null).InstallPackageAsync(GameFolder, new Progress<InstallProgress>(step =>
            {
                // While a file downloads, a new joke line follows every four seconds.
                var line = step.Downloading ? flavor[(int)(clock.Elapsed.TotalSeconds / 4) % flavor.Length] + "\n" : "";
                // Whole-megabyte integer division: 200004 bytes shows as 0, and 3 MB plus a few
                // bytes shows as 3.
                Status.Text = $"{line}{step.Message} · {step.Bytes / 1048576} из {step.Total / 1048576} МБ · версия {step.Version}";
                // Guards an empty release whose total is 0, which would otherwise give NaN.
                Progress.Value = step.Total > 0 ? (double)step.Bytes / step.Total : 0;
            }), lifetime.Token);
            // Runs on every Play, after all files are verified and before the game starts.
            GamePortraitCapture.Install(GameFolder);
            CharacterCreationRoster.Apply(GameFolder, account.GrantedClasses);

            // The executable and working directory come from the signed release and are relative
            // to GameFolder. A null WorkingDirectory means GameFolder itself.
            var start = new ProcessStartInfo(Path.Combine(GameFolder, release.Executable))
            {
                WorkingDirectory = Path.Combine(GameFolder, release.WorkingDirectory ?? "")
            };
            // ArgumentList passes each signed argument as its own entry, with no manual quoting.
            foreach (var argument in release.Arguments ?? []) start.ArgumentList.Add(argument);
            var characters = account.Cabinet?.Characters ?? [];
            // Keeps the character Guids that parse as nonzero uint: "42" gives 42, while "abc" and
            // "0" are dropped. ImportPortraits accepts only these ids.
            var allowed = characters.Select(character => uint.TryParse(character.Guid, out var id) ? id : 0).Where(id => id != 0).ToHashSet();
            Status.Text = "Запускаем игру...";
            // Credentials are passed only when the account has them. They carry their own
            // int-parsed set of the same character ids, built by the same rule.
            var processId = await GameLaunch.StartAsync(start, GameFolder,
                account.GameCredentials is var (login, password)
                    ? (login, password, characters.Select(character => int.TryParse(character.Guid, out var id) ? id : 0).Where(id => id != 0).ToHashSet())
                    : null,
                lifetime.Token);

            // GetProcessById throws ArgumentException when the process has already exited, and
            // ForPeople reports that.
            using var game = Process.GetProcessById(processId);
            // Converted to UTC because ImportPortraits compares it with GetLastWriteTimeUtc. The
            // crash report receives it too.
            var startedAt = game.StartTime.ToUniversalTime();
            Status.Text = "Игра запущена.";
            await game.WaitForExitAsync(lifetime.Token);
            // A failed crash report throws into the catch below, so portraits from that session
            // are not imported.
            if (GameCrashReport.RecordIfNativeCrash(StateFolder, GameFolder, game, startedAt) is { } evidence)
                await account.ReportGameCrashAsync(evidence, lifetime.Token);
            // The import comes before ShowAccount, so the refreshed list reads the new portraits.
            ImportPortraits(startedAt, allowed);
            Status.Text = "";
            ShowAccount();
        }
        catch (Exception exception) when (ForPeople(exception)) { Status.Text = exception.Message; }
        finally { Play.IsEnabled = true; }
    }

    /// <summary>
    /// Reads every screenshot written since the game started for a portrait panel of one of the
    /// account's characters: the one on demand, then the quiet one that the saved records place.
    /// </summary>
    static void ImportPortraits(DateTime startedAt, HashSet<uint> allowed)
    {
        var retail = Path.Combine(GameFolder, "_retail_");
        var accounts = Path.Combine(retail, "WTF", "Account");
        // Gathers records from every account folder's saved-variables file that exists. With no
        // Account folder the list is empty, but screenshots are still scanned.
        var records = (Directory.Exists(accounts) ? Directory.EnumerateDirectories(accounts) : [])
            .Select(folder => Path.Combine(folder, "SavedVariables", "MellaRioPortrait.lua"))
            .Where(File.Exists)
            .SelectMany(file => QuietPortraitCapture.Parse(File.ReadAllText(file), allowed))
            .ToList();
        var screenshots = Path.Combine(retail, "Screenshots");
        if (!Directory.Exists(screenshots)) return;
        foreach (var file in Directory.EnumerateFiles(screenshots))
        {
            var written = File.GetLastWriteTimeUtc(file);
            // Only screenshots written at or after the game's start are considered.
            if (written < startedAt) continue;
            BitmapSource screenshot;
            // Only undecodable images are skipped. Other failures, such as an IOException on a
            // locked file, end the import and reach Play_Click's catch.
            try
            {
                using var stream = File.OpenRead(file);
                screenshot = ImagePreview.Load(stream);
                screenshot.Freeze();
            }
            catch (Exception exception) when (exception is NotSupportedException or FileFormatException) { continue; }
            // A single screenshot may yield both a panel portrait and a quiet capture. The panel
            // result is checked against allowed here, while the records were already parsed with
            // allowed.
            if (GamePortraitCapture.Read(screenshot) is var (pose, portrait) && allowed.Contains(pose))
                CharacterPortrait.ImportCaptured(pose, portrait, written);
            if (QuietPortraitCapture.Read(screenshot, written, records) is var (id, render))
                CharacterPortrait.ImportCaptured(id, render, written);
        }
    }

    void Account_Click(object sender, RoutedEventArgs e)
    {
        // Modal; the account is shown again after the dialog closes, and ShowAccount is also
        // handed over as a callback.
        new AccountWindow(account, !File.Exists(KeyFile), GameFolder, OpenSite, ShowAccount) { Owner = this }.ShowDialog();
        ShowAccount();
    }

    void OpenSite()
    {
        // Shell execute opens the address with the system's default handler. The returned Process,
        // if any, is only disposed.
        try { Process.Start(new ProcessStartInfo("https://game-portal.example/") { UseShellExecute = true })?.Dispose(); }
        catch (Win32Exception exception) { Status.Text = exception.Message; }
    }

    void ShowAccount()
    {
        // With no username the header shows the sign-in label instead.
        Username.Text = account.Username ?? "Войти";
        Portrait.Source = account.Portrait;
        // Reassigning the list reads each character's portrait again.
        Characters.ItemsSource = null;
        Characters.ItemsSource = account.Cabinet?.Characters;
    }

    void ChoosePortrait_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the character row it sits in.
        var character = (GameCharacter)((FrameworkElement)sender).DataContext;
        var dialog = new OpenFileDialog { Filter = "Изображения|*.png;*.jpg;*.jpeg;*.gif;*.bmp" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // A captured picture takes priority over an imported one, so it goes first.
            if (CharacterPortrait.CaptureFile(character.Guid) is { } capture) File.Delete(capture);
            CharacterPortrait.Import(character.Guid, dialog.FileName);
            ShowAccount();
        }
        catch (Exception exception) when (ForPeople(exception)) { Status.Text = exception.Message; }
    }

    async void ExportAppearance_Click(object sender, RoutedEventArgs e)
    {
        var character = (GameCharacter)((FrameworkElement)sender).DataContext;
        try
        {
            // Null either when the account gives no appearance or when no model-viewer file comes
            // from it.
            var file = (await account.ReadAppearanceAsync(character.Guid, lifetime.Token))?.ToModelViewerFile();
            if (file is null)
            {
                Status.Text = "Облик персонажа недоступен.";
                return;
            }
            // The character name becomes the suggested file name.
            var dialog = new SaveFileDialog { FileName = character.Name + ".xml", Filter = "XML|*.xml" };
            if (dialog.ShowDialog(this) == true) file.Save(dialog.FileName);
        }
        catch (Exception exception) when (ForPeople(exception)) { Status.Text = exception.Message; }
    }
}
