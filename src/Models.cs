using System;
using System.Collections.Generic;

namespace Belvetra.Launcher;

public sealed record JoinLink(string Token, string Server, Guid Match)
{
    public static JoinLink Parse(string value)
    {
        if (value.Length > 512
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != "belvetra"
            || uri.Host != "join"
            || uri.UserInfo != ""
            || uri.Port != -1
            || uri.Fragment != ""
            || (uri.AbsolutePath != "" && uri.AbsolutePath != "/"))
            throw new ArgumentException("El enlace de partida no es válido.");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in uri.Query.TrimStart('?').Split('&'))
        {
            var parts = pair.Split('=', 2);
            // TryAdd fails on a repeated key, so token=a&token=b is rejected. A pair without "="
            // is also rejected, including the single empty pair from an empty query.
            if (parts.Length != 2 || !values.TryAdd(parts[0], Uri.UnescapeDataString(parts[1])))
                throw new ArgumentException("El enlace tiene parámetros inválidos o repetidos.");
        }
        // A count of three plus the three lookups means no extra keys are accepted.
        if (values.Count != 3
            || !values.TryGetValue("token", out string? token)
            || !System.Text.RegularExpressions.Regex.IsMatch(token, "^[A-Za-z0-9_-]{43}$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            || !values.TryGetValue("server", out string? server)
            || !System.Text.RegularExpressions.Regex.IsMatch(server,
                "^(?=.{1,260}$)[a-z0-9]+(?:[.-][a-z0-9]+)*:[0-9]{4,5}$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            || !values.TryGetValue("match", out string? match)
            || !Guid.TryParseExact(match, "D", out Guid matchId))
            throw new ArgumentException("El ticket o el servidor de partida no son válidos.");
        // The regex already limits the port to 4–5 digits, so 99999 gets here and is refused by
        // the range check.
        if (!int.TryParse(server[(server.LastIndexOf(':') + 1)..], out int port)
            || port is < 1024 or > 65535)
            throw new ArgumentException("El puerto del servidor no es válido.");
        return new JoinLink(token, server, matchId);
    }
}
public sealed record AccountUser(string Id, string Email, string Username,
    string Role, string Activation, bool EmailVerified,
    bool EmailVerificationRequired);
public sealed record AccountResponse(AccountUser User, bool? VerificationEmailSent);
public sealed record PlayerStats(int Kills, int Deaths, int Headshots, int Seconds);
public sealed record WeaponFinish(string Id, string Name, string MinimumTier,
    string[] Weapons, bool Unlocked);
public sealed record PlayerGame(string Tier, string Skin, PlayerStats Stats,
    WeaponFinish[] Finishes);
