// Stand-in for the BELVETRA web API (api.game-portal.example and api.portal.example), for running and testing the launcher here.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;

var app = WebApplication.Create(args);
var cfg = app.Configuration;
var users = new List<U>();
var sessions = new ConcurrentDictionary<string, U>();
var matches = new ConcurrentDictionary<Guid, string>();
const string Cookie = "belvetra_session";
var cookie = new CookieOptions { Path = "/", Secure = true, HttpOnly = true, SameSite = SameSiteMode.Unspecified };
var api = app.MapGroup("/api/v1");

string Token() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
bool Same(string a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
IResult Err(int status, string message) => Results.Json(new { message }, statusCode: status);
U? Me(HttpContext c) => c.Request.Cookies.TryGetValue(Cookie, out var t) && sessions.TryGetValue(t!, out var u) ? u : null;
IResult Auth(HttpContext c, Func<U, object> f) => Me(c) is not { } u ? Err(401, "Tu sesión venció. Ingresá de nuevo.")
    : f(u) switch { IResult r => r, var o => Results.Ok(o) };
object Account(U u) => new { id = u.Id, email = u.Email, username = u.Username, role = "player", activation = "active", emailVerified = u.Verified, emailVerificationRequired = true };
IResult SignIn(HttpContext c, U u, bool? sent)
{
    var t = Token();
    sessions[t] = u;
    c.Response.Cookies.Append(Cookie, t, cookie);
    return Results.Ok(new { user = Account(u), verificationEmailSent = sent });
}
void NewCode(U u)
{
    u.Code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
    // This stub prints the code to its console output instead of emailing it, though the launcher
    // tells the player it was sent by email; StandInTests reads it back from the API log.
    Console.WriteLine($"Código de verificación para {u.Email}: {u.Code}");
}
F[] Finishes() => cfg.GetSection("Finishes").Get<F[]>() ?? [];
bool Unlocked(F f, U u)
{
    var tiers = cfg.GetSection("Tiers").Get<string[]>() ?? [];
    return Array.IndexOf(tiers, f.MinimumTier) <= Array.IndexOf(tiers, u.Tier);
}
object Game(U u)
{
    var fs = Finishes();
    return new
    {
        tier = u.Tier, skin = u.Skin ?? fs.FirstOrDefault()?.Id, stats = u.Stats,
        finishes = fs.Select(f => new { f.Id, f.Name, f.MinimumTier, f.Weapons, unlocked = Unlocked(f, u) })
    };
}
object Profile(U u) => new { profile = new { nickname = u.Nick ?? u.Username, avatar = "", @public = u.Public } };

api.MapGet("auth/session", (HttpContext c) => new { user = Me(c) is { } u ? Account(u) : null });
api.MapPost("auth/register", (HttpContext c, Register r) =>
{
    if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrWhiteSpace(r.Username) || string.IsNullOrEmpty(r.Password))
        return Err(400, "Completá correo, usuario y contraseña.");
    U u;
    lock (users)
    {
        if (users.Any(x => Same(x.Email, r.Email) || Same(x.Username, r.Username)))
            return Err(409, "Ese correo o usuario ya está registrado.");
        var p = cfg.GetSection("Player");
        users.Add(u = new U { Email = r.Email, Username = r.Username, Password = r.Password, Tier = p["Tier"] ?? "", Stats = p.Get<Stats>()! });
    }
    NewCode(u);
    return SignIn(c, u, true);
});
api.MapPost("auth/login", (HttpContext c, Login r) =>
{
    U? u;
    lock (users) u = users.FirstOrDefault(x => Same(x.Email, r.Email) && x.Password == r.Password);
    return u is null ? Err(401, "El correo o la contraseña no son correctos.") : SignIn(c, u, null);
});
api.MapPost("auth/logout", (HttpContext c) =>
{
    if (c.Request.Cookies.TryGetValue(Cookie, out var t)) sessions.TryRemove(t!, out _);
    c.Response.Cookies.Delete(Cookie, cookie);
    return Results.NoContent();
});
api.MapPost("auth/email-verification/resend", (HttpContext c) => Auth(c, u =>
{
    NewCode(u);
    return new { verificationEmailSent = true };
}));
api.MapPost("auth/email-verification/launcher-code", (HttpContext c, Verify r) => Auth(c, u =>
{
    if (r.Code?.Trim() != u.Code) return Err(400, "El código no es correcto.");
    u.Verified = true;
    return new { user = Account(u) };
}));

api.MapGet("community/server", () =>
{
    var s = cfg.GetSection("Server");
    return new { state = s["State"], address = s["Address"], info = new { name = s["Name"], map = s["Map"], players = s.GetValue<int>("Players"), maxPlayers = s.GetValue<int>("MaxPlayers") } };
});
api.MapGet("community/me/game", (HttpContext c) => Auth(c, Game));
api.MapPost("community/me/weapon-finish", (HttpContext c, Equip r) => Auth(c, u =>
{
    var f = Finishes().FirstOrDefault(f => f.Id == r.Skin);
    if (f is null) return Err(400, "Ese acabado no existe.");
    if (!Unlocked(f, u)) return Err(400, "Ese acabado todavía está bloqueado para tu nivel.");
    u.Skin = f.Id;
    return Game(u);
}));
api.MapPost("community/link-code", (HttpContext c) => Auth(c, _ =>
    new { code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8), expiresAt = DateTimeOffset.UtcNow.AddMinutes(10) }));
api.MapPost("community/join-token", (HttpContext c) => Auth(c, _ =>
{
    var match = Guid.NewGuid();
    var server = matches[match] = cfg["Server:Address"] ?? "";
    return new { launchUrl = $"belvetra://join?token={Token()}&server={Uri.EscapeDataString(server)}&match={match:D}", expiresAt = DateTimeOffset.UtcNow.AddMinutes(2) };
}));
api.MapGet("community/rankings", () =>
{
    lock (users)
        return users.Where(u => u.Public).OrderByDescending(u => u.Stats.Kills)
            .Select(u => new { nickname = u.Nick ?? u.Username, u.Stats.Kills, u.Stats.Deaths, u.Stats.Headshots, u.Stats.Seconds }).ToArray();
});
api.MapGet("community/me", (HttpContext c) => Auth(c, Profile));
api.MapPost("community/me", (HttpContext c, SaveProfile r) => Auth(c, u =>
{
    if (r.Nickname?.Trim() is not { Length: >= 3 and <= 24 } nickname) return Err(400, "El apodo debe tener entre 3 y 24 caracteres.");
    u.Nick = nickname;
    u.Public = r.IsPublic;
    return Profile(u);
}));

api.MapGet("game/matches/{id:guid}/launcher-policy", (Guid id) => matches.TryGetValue(id, out var server)
    ? Results.Ok(new
    {
        enabled = true, server, minimumVersion = cfg["Policy:MinimumVersion"], mandatory = cfg.GetValue<bool>("Policy:Mandatory"),
        message = cfg["Policy:Message"], downloadUrl = "https://portal.example/descargas"
    })
    : Results.NotFound());

app.Run();

class U
{
    public string Id = Guid.NewGuid().ToString(), Email = "", Username = "", Password = "", Tier = "", Code = "";
    public string? Nick, Skin;
    public bool Verified, Public = true;
    public Stats Stats = new(0, 0, 0, 0);
}
record Stats(int Kills, int Deaths, int Headshots, int Seconds);
record F(string Id, string Name, string MinimumTier, string[] Weapons);
record Register(string? Email, string? Username, string? Password);
record Login(string? Email, string? Password);
record Verify(string? Code);
record Equip(string? Skin);
record SaveProfile(string? Nickname, string? FavoriteTeamColor, bool IsPublic);
