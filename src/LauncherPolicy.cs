/*
 * Downloads a match's launcher policy from the web API and checks it against the join ticket
 * before the launcher goes on. Fetch reads a body of at most 8192 bytes, deserializes it into the
 * record and calls Validate. Validate rejects disabled policies, a server or download link that
 * does not match, and missing or oversized messages. Versions are compared as three-part numeric
 * strings, and RequiresUpdate tells whether this build is older than the server's minimum.
 * Network, timeout and JSON failures are rethrown as InvalidOperationException with user-facing
 * text.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Belvetra.Launcher;

/// <summary>
/// Server policy for a match. It can ask for an official newer build, optionally making it
/// mandatory. CurrentVersion must match the launcher assembly.
/// </summary>
public sealed record LauncherPolicy(
    bool Enabled, string Server, string MinimumVersion, bool Mandatory, string Message, string DownloadUrl)
{
    public const string CurrentVersion = "1.2.0";
    public const string OfficialDownload = "https://portal.example/descargas";
    /// <summary>
    /// The result is negative when this build is older: for example, 1.2.0 against a minimum of
    /// 1.3.0 gives -1, so an update is required.
    /// </summary>
    public bool RequiresUpdate => CompareVersions(CurrentVersion, MinimumVersion) < 0;

    public static int CompareVersions(string actual, string minimum)
    {
        // Both strings must be exactly three dot-separated groups of one to three digits.
        // Version.Parse alone would also accept two- or four-part forms.
        if (!Regex.IsMatch(actual, @"^\d{1,3}\.\d{1,3}\.\d{1,3}$") ||
            !Regex.IsMatch(minimum, @"^\d{1,3}\.\d{1,3}\.\d{1,3}$"))
            throw new InvalidOperationException("La política de versiones no es válida. Generá otro acceso desde la web.");
        return Version.Parse(actual).CompareTo(Version.Parse(minimum));
    }

    public void Validate(JoinLink ticket)
    {
        if (!Enabled)
            throw new InvalidOperationException("El acceso a esta partida está deshabilitado o terminó. Revisá tu sala en la web.");
        if (Server != ticket.Server || DownloadUrl != OfficialDownload ||
            Message == null || Message.Length > 500)
            throw new InvalidOperationException("La configuración de acceso no coincide con la partida oficial. Generá un nuevo ticket desde Belvetra.");
        // The result is discarded and the call only checks the format. A malformed MinimumVersion
        // throws here, so RequiresUpdate on a validated policy does not throw.
        CompareVersions(CurrentVersion, MinimumVersion);
    }

    public static async Task<LauncherPolicy> Fetch(JoinLink ticket)
    {
        // Redirects are not followed, so a redirect status fails the success check below.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        try
        {
            using var response = await client.GetAsync(
                $"https://api.portal.example/api/v1/game/matches/{ticket.Match:D}/launcher-policy",
                HttpCompletionOption.ResponseHeadersRead);
            // ContentLength may be absent. The pattern only rejects a declared length above 8192,
            // and the read loop enforces the limit otherwise.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > 8192)
                throw new InvalidOperationException("No pudimos validar el acceso con Belvetra. Volvé a la web y generá un nuevo ticket.");
            using var stream = await response.Content.ReadAsStreamAsync();
            // The buffer has one byte beyond the limit. Filling that byte proves the body is too
            // long without reading the rest of it.
            var buffer = new byte[8193];
            var offset = 0;
            // The body is read after GetAsync returns, so this token puts its own bound on that
            // reading.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            while (offset < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(offset), timeout.Token);
                if (read == 0) break;
                offset += read;
            }
            // The offset reaches 8193 only when the body is over the limit, for example when a
            // server sends 9000 bytes with no length header.
            if (offset > 8192) throw new InvalidOperationException("La configuración recibida es inválida.");
            // Property names match case-insensitively, so camelCase JSON binds to the record's
            // constructor parameters.
            var policy = JsonSerializer.Deserialize<LauncherPolicy>(buffer.AsSpan(0, offset), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (policy == null) throw new InvalidOperationException("La configuración de acceso está vacía.");
            policy.Validate(ticket);
            return policy;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Validate already throws InvalidOperationException, and those exceptions pass through
            // unchanged. Only transport, cancellation and JSON errors are rewritten here.
            throw new InvalidOperationException("No pudimos verificar la partida con Belvetra. Revisá tu conexión y generá otro ticket desde la web.");
        }
    }
}
