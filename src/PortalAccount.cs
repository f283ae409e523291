/*
 * Keeps one signed-in session to the community site for the launcher's lifetime and exposes the
 * profile, portrait, roles and game account read through it. SignInAsync builds a fresh client
 * with its own cookie jar and proves it by logging in and reading the profile, portrait and game
 * account. Only after that does it clear the old state and install the new client. RefreshAsync
 * rereads the same data through the current client. The crash report and avatar upload copy a CSRF
 * cookie from the shared jar into a header, and Dispose clears all session state at once.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace IxdaRo.Launcher;

/// Учётная запись сайта с сессией, ограниченной процессом лаунчера.
internal sealed class PortalAccount : IDisposable
{
    /// <summary>
    /// Base address of every client, the origin an avatar URL must match, and the URI the CSRF
    /// cookie is looked up for.
    /// </summary>
    static readonly Uri Site = new("https://game-portal.example/");

    /// <summary>
    /// Null until a sign-in succeeds and again after Dispose; RefreshAsync compares against it to
    /// notice a replaced login.
    /// </summary>
    private HttpClient? session;
    /// <summary>
    /// The jar wired into session's handler, read for the tof_csrf cookie before each
    /// CSRF-protected POST.
    /// </summary>
    private System.Net.CookieContainer? cookies;
    /// Действующий пароль нужен только для создания игровой пары после повторного входа.
    private string? password;
    /// Прикрепление аватара идемпотентно, но не должно повторяться тем же файлом.
    private readonly Dictionary<string, DateTime> uploadedPortraits = new();
    public string? Identifier { get; private set; }
    public string? Username { get; private set; }
    /// <summary>
    /// Deduplicated by Code with the first occurrence kept; empty rather than null when signed out.
    /// </summary>
    public PortalRole[] Roles { get; private set; } = [];
    public BitmapSource? Portrait { get; private set; }
    public GameCabinet? Cabinet { get; private set; }
    /// Classes the site grants for character creation; null until read, as the cabinet.
    public IReadOnlySet<int>? GrantedClasses { get; private set; }
    /// The message of the last refresh or avatar upload; null after a success.
    public string? Error { get; private set; }
    /// Пароль не сохраняется на диске: лаунчер использует его один раз, чтобы защитный слой игры получил свой вход.
    internal (string Login, string Password)? GameCredentials =>
        Cabinet is { Linked: true, Account.Email: { Length: > 0 } login } && password is not null ? (login, password) : null;

    /// Вход проверяет новый внешний сеанс сначала здесь и только после подтверждения заменяет активный вход лаунчера.
    public async Task<string?> SignInAsync(string identifier, string secret, CancellationToken cancellation)
    {
        System.Net.CookieContainer jar = new();
        // Redirects are off, so a 3xx reply to the login is not followed and fails the success
        // check below.
        HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = jar }) { BaseAddress = Site, Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            using HttpResponseMessage response = await client.PostAsJsonAsync("api/auth/login", new { identifier, password = secret, remember = false }, cancellation);
            if (!response.IsSuccessStatusCode)
            {
                // Only 2xx counts as success; any status not listed, a 3xx included, gets the
                // generic message.
                return response.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized => "Проверьте логин или почту и пароль.",
                    System.Net.HttpStatusCode.Forbidden => "Доступ к аккаунту ограничен.",
                    System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.Locked
                        => "Слишком много попыток. Попробуйте позже.",
                    _ => "Сайт не смог выполнить вход."
                };
            }

            // A non-success status here throws HttpRequestException; the finally disposes the new
            // client and the old session is untouched.
            Profile? profile = await ReadProfileAsync(client, cancellation);
            if (profile is null)
            {
                return "Сайт не вернул профиль. Попробуйте войти в браузере.";
            }
            BitmapSource portrait = await LoadPortraitAsync(client, profile, cancellation);
            GameCabinet? cabinet = await ReadOptionalAsync<GameCabinet>(client, "api/game/account", cancellation);
            CreationRoster? roster = await ReadOptionalAsync<CreationRoster>(client, "api/game/creation-roster", cancellation);
            // Checked after every read and before the swap, so a cancelled sign-in never replaces
            // the active login.
            cancellation.ThrowIfCancellationRequested();
            // Clears the previous login first, which also makes an in-flight RefreshAsync discard
            // its results.
            Dispose();
            session = client;
            cookies = jar;
            password = secret;
            Identifier = identifier;
            Username = profile.Username;
            Roles = (profile.Roles ?? []).DistinctBy(static role => role.Code).ToArray();
            Portrait = portrait;
            Cabinet = cabinet;
            GrantedClasses = roster?.Classes?.ToHashSet();
            return null;
        }
        finally
        {
            // True on every path that returns or throws before the swap, so only an installed
            // client survives.
            if (session != client)
            {
                client.Dispose();
            }
        }
    }

    /// Профиль уже после выбора аватара может расходиться с тем, что увидел этот лаунчер при входе.
    public async Task<bool> RefreshAsync(CancellationToken cancellation)
    {
        // Captured once so the check below can tell whether Dispose or a new sign-in swapped the
        // session during the awaits.
        HttpClient? client = session;
        if (client is null)
        {
            return false;
        }
        Profile? profile;
        BitmapSource portrait;
        GameCabinet? cabinet;
        CreationRoster? roster;
        try
        {
            profile = await ReadProfileAsync(client, cancellation);
            if (profile is null)
            {
                Error = "Сайт не вернул профиль. Попробуйте войти снова.";
                return false;
            }
            portrait = await LoadPortraitAsync(client, profile, cancellation);
            cabinet = await ReadOptionalAsync<GameCabinet>(client, "api/game/account", cancellation);
            roster = await ReadOptionalAsync<CreationRoster>(client, "api/game/creation-roster", cancellation);
        }
        catch (Exception error) when (error is HttpRequestException or JsonException or InvalidDataException or NotSupportedException
                                          || error is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
            Error = "Не удалось обновить профиль. Проверьте подключение.";
            return false;
        }
        // Отмена старого обновления не должна уничтожать вход, на который пользователь мог уже переключиться.
        cancellation.ThrowIfCancellationRequested();
        if (session != client)
        {
            return false;
        }
        Error = null;
        Username = profile.Username;
        Roles = (profile.Roles ?? []).DistinctBy(static role => role.Code).ToArray();
        Portrait = portrait;
        // ReadOptionalAsync returns null on a failed read, so the last known cabinet is kept.
        Cabinet = cabinet ?? Cabinet;
        GrantedClasses = roster?.Classes?.ToHashSet() ?? GrantedClasses;
        return true;
    }

    /// Отчёт уходит тем же сеансом, что и вход: строгий CSRF-метод использует этот вход и не требует отдельного API-ключа.
    internal async Task<bool> ReportGameCrashAsync(GameCrashReport.Evidence evidence, CancellationToken cancellation)
    {
        // Returns false without sending anything when signed out, when the game account isn't
        // linked, or when there is no non-empty tof_csrf cookie.
        if (session is null || Cabinet is not { Linked: true } || cookies?.GetCookies(Site)["tof_csrf"]?.Value is not { Length: > 0 } csrf)
        {
            return false;
        }
        using HttpRequestMessage request = new(HttpMethod.Post, "api/game/crash-reports");
        request.Headers.Add("x-csrf-token", csrf);
        request.Content = JsonContent.Create(evidence);
        using HttpResponseMessage response = await session.SendAsync(request, cancellation);
        // Network errors and cancellation from SendAsync propagate instead of becoming false.
        return response.IsSuccessStatusCode;
    }

    /// Сохранение и видимость доверяются серверу: отказ не создаёт ложное подтверждение локального мира.
    public async Task<CharacterAppearance?> ReadAppearanceAsync(string guid, CancellationToken cancellation)
    {
        // The id must parse as a nonzero uint, so only digits reach the path: "42" requests
        // characters/42/appearance, while "0", "-1" or "abc" return null.
        if (session is null || !uint.TryParse(guid, out uint id) || id == 0)
        {
            return null;
        }
        using HttpResponseMessage response = await session.GetAsync($"api/game/characters/{id}/appearance", cancellation);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        // Not found yields null above; any other non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CharacterAppearance>(cancellation);
    }

    /// Сообщение об ошибке возвращается null при успехе.
    public async Task<string?> UploadAvatarAsync(string path, CancellationToken cancellation)
    {
        if (session is null || cookies?.GetCookies(Site)["tof_csrf"]?.Value is not { Length: > 0 } csrf)
        {
            return Error = "Сеанс истёк. Войдите снова.";
        }
        DateTime written = File.GetLastWriteTimeUtc(path);
        if (uploadedPortraits.TryGetValue(path, out DateTime sent) && sent == written)
        {
            return Error = null;
        }
        await using FileStream file = File.OpenRead(path);
        // 8_388_608 is 8 × 1024 × 1024 bytes; empty files are rejected too, before any request.
        if (file.Length > 8_388_608 || file.Length == 0)
        {
            return Error = "Выберите изображение размером до 8 МБ.";
        }
        using HttpRequestMessage request = new(HttpMethod.Post, "api/profile/avatar");
        using MultipartFormDataContent form = new();
        // Sent as multipart field "file" with only the file name, not the local directory.
        form.Add(new StreamContent(file), "file", Path.GetFileName(path));
        request.Content = form;
        request.Headers.Add("x-csrf-token", csrf);
        using HttpResponseMessage response = await session.SendAsync(request, cancellation);
        // 200 or 201 means accepted; 401 or 403 reads as an expired session, anything else as a
        // rejected image.
        if (response.StatusCode is System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.Created)
        {
            uploadedPortraits[path] = written;
            return Error = null;
        }
        return Error = response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
            ? "Сеанс истёк. Войдите снова."
            : "Сайт не принял изображение. Выберите PNG, JPG, WebP или GIF до 8 МБ.";
    }

    private static async Task<Profile?> ReadProfileAsync(HttpClient client, CancellationToken cancellation)
    {
        ProfileResponse? body = await client.GetFromJsonAsync<ProfileResponse>("api/auth/me", cancellation);
        // A null body, a null User or a blank username all count as no profile, which fails
        // sign-in and makes refresh a no-op.
        return string.IsNullOrWhiteSpace(body?.User?.Username) ? null : body.User;
    }

    private static async Task<BitmapSource> LoadPortraitAsync(HttpClient client, Profile profile, CancellationToken cancellation)
    {
        Uri? avatar = null;
        // A relative AvatarUrl resolves against Site; an absolute one is kept only if scheme, host
        // and port match Site, otherwise null is passed on.
        if (Uri.TryCreate(Site, profile.AvatarUrl, out Uri? value)
            && value.GetLeftPart(UriPartial.Authority) == Site.GetLeftPart(UriPartial.Authority))
        {
            if (value.AbsolutePath.StartsWith("/api/profile/avatar/", StringComparison.Ordinal))
            {
                string query = value.Query.TrimStart('?');
                // Avatar endpoint URLs ask for PNG: "/api/profile/avatar/7?v=3" gets
                // "?v=3&format=png", one without a query gets "?format=png".
                value = new UriBuilder(value) { Query = query.Length == 0 ? "format=png" : query + "&format=png" }.Uri;
            }
            avatar = value;
        }
        // When the loader yields null, the default portrait for the username is used.
        return await AccountPortrait.LoadAsync(client, avatar, cancellation) ?? AccountPortrait.Default(profile.Username);
    }

    /// Промежуточный сбой входа не удаляет уже известную карточку аккаунта.
    private static async Task<T?> ReadOptionalAsync<T>(HttpClient client, string path, CancellationToken cancellation) where T : class
    {
        try
        {
            // The filter swallows HTTP and JSON failures and cancellations the caller did not
            // request, such as the client's 15-second timeout; the caller's own cancellation still
            // propagates.
            return await client.GetFromJsonAsync<T>(path, cancellation);
        }
        catch (Exception error) when (error is HttpRequestException or JsonException
                                          || error is OperationCanceledException && !cancellation.IsCancellationRequested)
        {
            return null;
        }
    }

    /// API одновременно сообщает факт входа и профиль. Отдельной просроченной cookie без этого ответа недостаточно для сессии.
    private sealed record ProfileResponse(Profile User);

    private sealed record CreationRoster(int[] Classes);

    private sealed record Profile(string Username, string? AvatarUrl, PortalRole[]? Roles);

    /// <summary>
    /// Called by SignInAsync before installing a new client; clearing password and Cabinet also
    /// makes GameCredentials null.
    /// </summary>
    public void Dispose()
    {
        session?.Dispose();
        session = null;
        uploadedPortraits.Clear();
        cookies = null;
        password = null;
        Username = null;
        Identifier = null;
        Roles = [];
        Portrait = null;
        Cabinet = null;
        GrantedClasses = null;
        Error = null;
    }
}
