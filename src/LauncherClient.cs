/*
 * Wraps an HTTPS JSON API in one HttpClient whose cookie container holds the session cookie. The
 * cookie is kept across runs in a file encrypted with Windows data protection for the current
 * user. The constructor restores any saved cookie, and every endpoint call goes through Send,
 * which checks the path, caps the response size, maps error statuses to messages and deserializes
 * the body. Login and Register set the remember flag, call Send, then save the cookie; a 401
 * outside login, an empty session check or Logout clears the cookie and the file.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Belvetra.Launcher;

/// <summary>
/// HTTPS-only client for BELVETRA's public browser API. Sessions stay in an
/// HttpOnly cookie; no password or bearer token crosses local application state.
/// </summary>
public sealed class LauncherClient : IDisposable
{
    public static readonly Uri Api = new("https://api.game-portal.example/api/v1/");
    private const string Origin = "https://game-portal.example";
    private readonly HttpClient http;
    private readonly CookieContainer cookies = new();
    private readonly string sessionPath;
    private readonly JsonSerializerOptions json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Login and Register overwrite this with the caller's choice before SaveSession reads it.
    /// </summary>
    private bool remember = true;

    public LauncherClient(string sessionPath)
    {
        this.sessionPath = sessionPath;
        // Redirects are not followed, so a 3xx reaches Send as a non-success status and ends in
        // the generic error message.
        http = new HttpClient(new HttpClientHandler { CookieContainer = cookies, UseCookies = true, AllowAutoRedirect = false }) { BaseAddress = Api, Timeout = TimeSpan.FromSeconds(35) };
        http.DefaultRequestHeaders.Add("Origin", Origin);
        http.DefaultRequestHeaders.Add("User-Agent", $"Belvetra-Launcher/{LauncherPolicy.CurrentVersion}");
        // Runs inside the constructor, so a saved cookie is in place before the first request.
        RestoreSession();
    }

    private void RestoreSession()
    {
        try
        {
            // A missing file, or one over 8192 bytes, is skipped and the cookie jar starts empty.
            if (!File.Exists(sessionPath) || new FileInfo(sessionPath).Length > 8192) return;
            // Uses the same entropy bytes and CurrentUser scope as SaveSession; any mismatch makes
            // Unprotect throw CryptographicException, which the catch below swallows.
            string session = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(sessionPath), Encoding.UTF8.GetBytes("BELVETRA Launcher session v1"), DataProtectionScope.CurrentUser));
            // Only a value of exactly 43 letters, digits, underscores or hyphens is restored.
            if (!Regex.IsMatch(session, "^[A-Za-z0-9_-]{43}$")) return;
            cookies.Add(Api, new Cookie("belvetra_session", session, "/") { Secure = true, HttpOnly = true });
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException) { }
    }

    private void SaveSession()
    {
        // With remember off, an older saved file is removed rather than left behind.
        if (!remember) { DeleteSavedSession(); return; }
        string? session = cookies.GetCookies(Api)["belvetra_session"]?.Value;
        if (string.IsNullOrEmpty(session)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
        // Writing to a uniquely named temp file and then moving it over the target means a failed
        // write never leaves a half-written session file; the finally removes the temp file if the
        // move did not happen.
        string temp = sessionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(session), Encoding.UTF8.GetBytes("BELVETRA Launcher session v1"), DataProtectionScope.CurrentUser));
            File.Move(temp, sessionPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private void DeleteSavedSession()
    {
        if (File.Exists(sessionPath)) File.Delete(sessionPath);
    }

    private void ClearSession()
    {
        var cookie = cookies.GetCookies(Api)["belvetra_session"];
        if (cookie is not null) cookie.Expired = true;
        DeleteSavedSession();
    }

    public async Task<T?> Send<T>(string path, object? body = null)
    {
        if (path.StartsWith('/') || path.Contains(":") || path.Contains("..") || path.Contains('#') || path.Any(char.IsControl)) throw new InvalidOperationException("Ruta de BELVETRA inválida.");
        // A body selects POST and no body selects GET, so callers pass new { } to force a POST
        // with an empty JSON object.
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // A declared length over 131072 bytes fails early; the loop below enforces the same cap
        // when the length is absent or understated.
        if (response.Content.Headers.ContentLength > 131072) throw new InvalidOperationException("La respuesta de BELVETRA es demasiado grande.");
        using var stream = await response.Content.ReadAsStreamAsync();
        using MemoryStream data = new();
        byte[] buffer = new byte[4096];
        // Bounds the body read, which continues after the headers have arrived.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // Checked before writing, so a chunk that would push the total to 131073 bytes throws
            // and the buffer never exceeds the cap.
            if (data.Length + read > 131072) throw new InvalidOperationException("La respuesta de BELVETRA es demasiado grande.");
            data.Write(buffer, 0, read);
        }
        if (!response.IsSuccessStatusCode)
        {
            // A 401 on login means wrong credentials, not an expired
            // session, so we must not clear a cookie that may already be set.
            if (response.StatusCode == HttpStatusCode.Unauthorized && path != "auth/login") ClearSession();
            string message = response.StatusCode == HttpStatusCode.Unauthorized ? "El correo o la contraseña no son correctos, o tu sesión venció." : response.StatusCode == (HttpStatusCode)429 ? "Realizaste demasiados intentos. Esperá unos minutos." : response.StatusCode == HttpStatusCode.Conflict ? "Ese correo o usuario ya está registrado." : "No pudimos completar la solicitud. Intentá nuevamente.";
            try
            {
                using JsonDocument document = JsonDocument.Parse(data.ToArray());
                // A server message longer than 350 characters is cut to its first 350; a body that
                // is not JSON keeps the status-based message.
                if (document.RootElement.TryGetProperty("message", out var detail) && detail.ValueKind == JsonValueKind.String) message = detail.GetString()![..Math.Min(detail.GetString()!.Length, 350)];
            }
            catch (JsonException) { }
            throw new InvalidOperationException(message);
        }
        // A 204 returns default without parsing, which is how Logout completes; any other success
        // whose body is JSON null throws below.
        if (response.StatusCode == HttpStatusCode.NoContent) return default;
        return JsonSerializer.Deserialize<T>(data.ToArray(), json) ?? throw new InvalidOperationException("BELVETRA devolvió una respuesta vacía.");
    }

    public async Task<AccountUser?> Session()
    {
        var state = await Send<JsonElement>("auth/session");
        // A missing or null user property means no live session, so the stale cookie and file are
        // dropped and null is returned.
        if (!state.TryGetProperty("user", out var user) || user.ValueKind == JsonValueKind.Null)
        {
            ClearSession();
            return null;
        }
        return JsonSerializer.Deserialize<AccountUser>(user, json);
    }

    public async Task<AccountResponse?> Login(string email, string password, bool keep)
    {
        ValidateCredentials(email, password);
        // SaveSession runs only if Send did not throw, so a failed login leaves any saved file
        // untouched.
        remember = keep;
        var response = await Send<AccountResponse>("auth/login", new { email, password });
        SaveSession();
        return response;
    }

    public async Task<AccountResponse?> Register(string email, string username, string password, bool keep)
    {
        ValidateCredentials(email, password);
        if (!Regex.IsMatch(username, "^[A-Za-z0-9_]{3,24}$")) throw new InvalidOperationException("Usá de 3 a 24 letras, números o guiones bajos para tu usuario.");
        remember = keep;
        var response = await Send<AccountResponse>("auth/register", new { email, username, password });
        SaveSession();
        return response;
    }

    public async Task Logout()
    {
        // The local cookie and file are cleared even when the server call fails.
        try { await Send<object>("auth/logout", new { }); }
        finally { ClearSession(); }
    }

    private static void ValidateCredentials(string email, string password)
    {
        if (email.Length > 254 || !MailAddress.TryCreate(email, out _)) throw new InvalidOperationException("Ingresá un correo electrónico válido.");
        if (password.Length is < 8 or > 128) throw new InvalidOperationException("La contraseña debe tener entre 8 y 128 caracteres.");
    }
    public Task<JsonElement> Resend() => Send<JsonElement>("auth/email-verification/resend", new { });
    public Task<JsonElement> ConfirmCode(string code) => Send<JsonElement>("auth/email-verification/launcher-code", new { code });
    public Task<PublicGameStatus?> Server() => Send<PublicGameStatus>("community/server");
    public Task<PlayerGame?> Game() => Send<PlayerGame>("community/me/game");
    public Task<PlayerGame?> Equip(string skin) => Send<PlayerGame>("community/me/weapon-finish", new { skin });
    public Task<LinkCode?> Link() => Send<LinkCode>("community/link-code", new { });
    public Task<JoinResponse?> Join() => Send<JoinResponse>("community/join-token", new { });
    public Task<LeaderboardPlayer[]?> Rankings() => Send<LeaderboardPlayer[]>("community/rankings");
    public Task<ProfileResponse?> Profile() => Send<ProfileResponse>("community/me");
    /// <summary>
    /// favoriteTeamColor is always sent as "blue"; only nickname and visibility come from the
    /// caller.
    /// </summary>
    public Task<JsonElement> SaveProfile(string nickname, bool isPublic) => Send<JsonElement>("community/me", new { nickname, favoriteTeamColor = "blue", isPublic });
    public void Dispose() => http.Dispose();
}
