/*
 * Drives a borderless sign-in and profile window over one shared account object. When signed out
 * it shows the login form, prefilled from the saved entry if one reads back, and signs in from
 * typed or saved credentials. When signed in it shows the profile, re-fetched every 30 seconds and
 * after an avatar change, plus the roles and a horizontally scrolled character rail. An animated
 * backdrop is built on first load. Closing the window cancels any pending request and clears both
 * password fields.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace IxdaRo.Launcher;

public partial class AccountWindow : Window
{
    private readonly PortalAccount account;
    private readonly bool preview;
    /// <summary>
    /// Its token is passed to every account request, so closing the window cancels work that is
    /// still in flight.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly string gameFolder;
    private readonly Action openBrowser;
    private readonly Action accountChanged;
    /// <summary>
    /// Set while a refresh or avatar upload runs, so timer ticks and avatar changes never overlap.
    /// </summary>
    private bool updatingProfile;

    internal AccountWindow(PortalAccount account, bool preview, string gameFolder, Action openBrowser, Action accountChanged)
    {
        this.account = account;
        this.preview = preview;
        this.gameFolder = gameFolder;
        this.openBrowser = openBrowser;
        this.accountChanged = accountChanged;
        InitializeComponent();
        refreshTimer.Tick += RefreshTimer_Tick;
        // Prefilling happens only in the live window with nobody signed in; a read failure leaves
        // the fields empty and shows a message instead.
        if (!preview && account.Username is null)
        {
            try
            {
                if (SavedAccount.Read("IxdaRo/briberen.ru") is var (identifier, password))
                {
                    Identifier.Text = identifier;
                    Secret.Password = password;
                    Remember.IsChecked = true;
                }
            }
            catch (Win32Exception)
            {
                Feedback.Text = "Не удалось открыть сохранённый пароль.";
            }
        }
        // Sets visibility and texts before the first render.
        Refresh();
    }

    private void Account_Loaded(object sender, RoutedEventArgs e)
    {
        // Preview windows never start the timer, so they never contact the server.
        if (!preview) refreshTimer.Start();
        if (account.Username is not null && !preview) _ = UpdateProfileAsync();
        // Skips the backdrop when the system disables client-area animation, and when sparks
        // exist, so a repeated Loaded event adds no duplicates.
        if (!SystemParameters.ClientAreaAnimation || GateSparks.Children.Count > 0) return;
        GateZoom.BeginAnimation(ScaleTransform.ScaleXProperty, GateMotion(1.01, 1.055, 14.0));
        GateZoom.BeginAnimation(ScaleTransform.ScaleYProperty, GateMotion(1.01, 1.055, 14.0));
        GateGlow.BeginAnimation(OpacityProperty, GateMotion(0.16, 0.53, 2.7));

        // A fixed seed gives the same spark layout and timing on every open.
        var random = new Random(38);
        var color = (Brush)FindResource("Gold");
        for (var index = 0; index < 14; index++)
        {
            var size = 1.0 + random.NextDouble() * 1.8;
            var offset = new TranslateTransform();
            var spark = new Ellipse { Width = size, Height = size, Fill = color, Opacity = 0, RenderTransform = offset };
            // Sparks start between 15% and 85% of the scene width and between 62% and 87% of its
            // height, measured once at load.
            Canvas.SetLeft(spark, GateScene.ActualWidth * (0.15 + 0.7 * random.NextDouble()));
            Canvas.SetTop(spark, GateScene.ActualHeight * (0.62 + 0.25 * random.NextDouble()));
            GateSparks.Children.Add(spark);
            var seconds = 3.6 + random.NextDouble() * 3.0;
            var delay = TimeSpan.FromSeconds(random.NextDouble() * 4.0);
            // Each spark rises 55 to 113 pixels over 3.6 to 6.6 seconds after a 0 to 4 second
            // delay, then repeats.
            var rise = new DoubleAnimation(0, -55 - random.NextDouble() * 58, TimeSpan.FromSeconds(seconds)) { BeginTime = delay, RepeatBehavior = RepeatBehavior.Forever };
            var fade = new DoubleAnimationUsingKeyFrames { BeginTime = delay, RepeatBehavior = RepeatBehavior.Forever };
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Opacity peaks at 0.35 to 0.85 at 30% of the rise and fades to zero by its end.
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(.35 + random.NextDouble() * .5, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds * .3))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds))));
            offset.BeginAnimation(TranslateTransform.YProperty, rise);
            spark.BeginAnimation(OpacityProperty, fade);
        }
    }

    private static DoubleAnimation GateMotion(double from, double to, double seconds) => new(from, to, TimeSpan.FromSeconds(seconds)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };

    private void Refresh()
    {
        var signed = account.Username is not null;
        Heading.Text = signed ? "Привет, " + account.Username : "Вход в аккаунт";
        // Signed in, the first non-empty of these wins: the linked login e-mail, the cabinet's own
        // message, a prompt to link when the cabinet is enabled, then an unavailable notice.
        Hint.Text = signed
            ? account.Cabinet is { Linked: true, Account.Email: { Length: > 0 } login } ? "Логин для входа в WoW: " + login
            : account.Cabinet?.Message is { Length: > 0 } message ? message : account.Cabinet is { Enabled: true } ? "Игровой аккаунт ещё не привязан. Открой кабинет на сайте." : "Данные игрового аккаунта сейчас недоступны."
            : preview ? "Демонстрация окна входа. Для авторизации открой боевую сборку." : "Используй логин или почту своего аккаунта на briberen.ru.";
        Fields.Visibility = Enter.Visibility = signed ? Visibility.Collapsed : Visibility.Visible;
        Enter.IsEnabled = !preview;
        ProfilePanel.Visibility = Forget.Visibility = AvatarButton.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        AvatarButton.Tag = account.Portrait;
        // Item sources are replaced only when their contents differ, so a periodic refresh with
        // unchanged data does not regenerate the lists.
        if (!((Roles.ItemsSource as PortalRole[] ?? []).SequenceEqual(account.Roles))) Roles.ItemsSource = account.Roles;
        var characters = account.Cabinet?.Characters ?? [];
        if (!((Characters.ItemsSource as GameCharacter[] ?? []).SequenceEqual(characters))) Characters.ItemsSource = characters;
        // The status is empty only for a linked account with characters, and an empty status is
        // collapsed.
        CharacterStatus.Text = account.Cabinet is { Linked: true, Characters: { Length: > 0 } } ? "" : account.Cabinet?.Linked == true ? "Персонажей пока нет." : "Список появится после подключения игрового аккаунта.";
        CharacterStatus.Visibility = CharacterStatus.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void RefreshTimer_Tick(object? sender, EventArgs e) { if (account.Username is not null) await UpdateProfileAsync(); }

    private void NextCharacter_Click(object sender, RoutedEventArgs e) => CharacterRail.ScrollToHorizontalOffset(CharacterRail.HorizontalOffset + 215);

    private void PreviousCharacter_Click(object sender, RoutedEventArgs e) => CharacterRail.ScrollToHorizontalOffset(CharacterRail.HorizontalOffset - 215);

    private void CharacterRail_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (CharacterRail.ScrollableWidth <= 0) return;
        // A wheel notch scrolls the rail sideways (positive delta moves left). Marking it handled
        // keeps the outer page from scrolling too; with nothing to scroll, the method returns
        // first, so the page scrolls instead.
        CharacterRail.ScrollToHorizontalOffset(CharacterRail.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private void CharacterRail_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        PreviousCharacter.IsEnabled = e.HorizontalOffset > 0;
        NextCharacter.IsEnabled = e.HorizontalOffset < CharacterRail.ScrollableWidth;
    }

    private void SwitchAccount_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var menu = new ContextMenu { PlacementTarget = SwitchAccount };
            foreach (var name in SavedAccount.List())
            {
                // The current account is listed but disabled; names compare case-insensitively.
                var item = new MenuItem { Header = name, IsEnabled = !string.Equals(name, account.Identifier, StringComparison.OrdinalIgnoreCase) };
                item.Click += async (_, _) =>
                {
                    try
                    {
                        // Falls back to the fixed saved entry, and signs in only if that entry
                        // belongs to the clicked name. A switch always keeps the password saved.
                        if ((SavedAccount.ReadSaved(name) ?? SavedAccount.Read("IxdaRo/briberen.ru")) is var (identifier, password) && string.Equals(identifier, name, StringComparison.OrdinalIgnoreCase))
                            await SignInAsync(identifier, password, true);
                    }
                    catch (Win32Exception) { Feedback.Text = "Не удалось прочитать сохранённый аккаунт."; }
                };
                menu.Items.Add(item);
            }
            var another = new MenuItem { Header = "Войти в другой аккаунт…" };
            another.Click += (_, _) =>
            {
                // Drops the current session and returns the window to an empty login form.
                account.Dispose();
                accountChanged();
                Identifier.Clear();
                Secret.Clear();
                Revealed.Clear();
                Remember.IsChecked = false;
                Feedback.Text = "";
                Refresh();
                Identifier.Focus();
            };
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            menu.Items.Add(another);
            menu.IsOpen = true;
        }
        catch (Win32Exception) { Feedback.Text = "Не удалось открыть список сохранённых аккаунтов."; }
    }

    private async void Avatar_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Выбрать аватар", Filter = "Изображения (*.png;*.jpg;*.jpeg;*.webp;*.gif)|*.png;*.jpg;*.jpeg;*.webp;*.gif" };
        // The timer stays stopped while the dialog and the upload run. The finally restarts it
        // unless the window has closed meanwhile.
        refreshTimer.Stop();
        try
        {
            if (dialog.ShowDialog(this) == true) await UpdateProfileAsync(dialog.FileName);
        }
        finally
        {
            if (!lifetime.IsCancellationRequested) refreshTimer.Start();
        }
    }

    private async Task UpdateProfileAsync(string? avatarPath = null)
    {
        // A chosen avatar waits for a refresh already in flight instead of being dropped; closing
        // the window ends the wait.
        while (avatarPath is not null && updatingProfile && !lifetime.IsCancellationRequested) await Task.Delay(50);
        if (account.Username is null || updatingProfile || lifetime.IsCancellationRequested) return;
        updatingProfile = true;
        Feedback.Text = "";
        try
        {
            var refreshed = await account.RefreshAsync(lifetime.Token);
            // The upload runs only after a successful refresh.
            if (refreshed && avatarPath is not null) await account.UploadAvatarAsync(avatarPath, lifetime.Token);
        }
        // Closing the window cancels the requests; the closed window has nothing left to update.
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        updatingProfile = false;
        Refresh();
        // Only avatar changes report errors; silent timer refreshes leave Feedback empty.
        if (avatarPath is not null && account.Error is { Length: > 0 } error) Feedback.Text = error;
    }

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        var reveal = Revealed.Visibility != Visibility.Visible;
        // The password lives in one box at a time; the hidden box is cleared on every switch.
        if (reveal) { Revealed.Text = Secret.Password; Secret.Clear(); }
        else { Secret.Password = Revealed.Text; Revealed.Clear(); }
        Revealed.Visibility = EyeSlash.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed;
        Secret.Visibility = reveal ? Visibility.Collapsed : Visibility.Visible;
        RevealButton.ToolTip = reveal ? "Скрыть пароль" : "Показать пароль";
        // Keeps the screen-reader name in step with the tooltip.
        AutomationProperties.SetName(RevealButton, (string)RevealButton.ToolTip);
        if (reveal) { Revealed.Focus(); Revealed.CaretIndex = Revealed.Text.Length; }
        else Secret.Focus();
    }

    private async void Enter_Click(object sender, RoutedEventArgs e)
    {
        // Enter is the default button, so the Enter key reaches here too; the guard stops presses
        // in preview mode.
        if (preview || !Enter.IsEnabled) return;
        var identifier = Identifier.Text.Trim();
        // Reads whichever box currently holds the password. Only the identifier is trimmed.
        var password = Revealed.Visibility == Visibility.Visible ? Revealed.Text : Secret.Password;
        if (identifier.Length == 0 || password.Length == 0) { Feedback.Text = "Укажи логин или почту и пароль."; return; }
        await SignInAsync(identifier, password, Remember.IsChecked == true);
    }

    private async Task SignInAsync(string identifier, string password, bool remember)
    {
        var failure = await account.SignInAsync(identifier, password, lifetime.Token);
        // A non-null result is the error text to show; null means success.
        if (failure is not null) { Feedback.Text = failure; return; }
        try
        {
            // Unticked, any saved password for this identifier is removed.
            if (remember) SavedAccount.Save("IxdaRo/briberen.ru", identifier, password);
            else SavedAccount.Forget(identifier);
        }
        catch (Win32Exception)
        {
            Feedback.Text = "Вход выполнен, но Windows не смогла сохранить пароль.";
            // A failed save does not undo the sign-in: the window still closes with a positive
            // result.
            DialogResult = true;
            Close();
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Browser_Click(object sender, RoutedEventArgs e)
    {
        openBrowser();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Account_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void Forget_Click(object sender, RoutedEventArgs e)
    {
        // The identifier is captured before the account is disposed and the change is reported.
        var savedIdentifier = account.Identifier;
        account.Dispose();
        accountChanged();
        Remember.IsChecked = false;
        try
        {
            if (savedIdentifier is not null) SavedAccount.Forget(savedIdentifier);
            Feedback.Text = "";
        }
        catch (Win32Exception) { Feedback.Text = "Windows не смогла удалить сохранённый пароль."; }
        Refresh();
    }

    protected override void OnClosed(EventArgs e)
    {
        refreshTimer.Stop();
        // Cancelling aborts pending refreshes and sign-ins before the token source is disposed.
        lifetime.Cancel();
        lifetime.Dispose();
        Secret.Clear();
        Revealed.Clear();
        base.OnClosed(e);
    }
}
