using System.Text.RegularExpressions;
using Xunit;

namespace Belvetra.Launcher.Tests;

/// <summary>
/// LauncherClient and LauncherPolicy against the API stand-in that stubs/setup.sh starts.
/// </summary>
public class StandInTests
{
    const string Password = "clave-segura-1";

    /// <summary>
    /// A fresh path on each call, so a client built on it starts with no saved session.
    /// </summary>
    static string SessionPath() => Path.Combine(Path.GetTempPath(), "belvetra-" + Guid.NewGuid().ToString("N"), "session.bin");

    /// <summary>
    /// keep is true, so the session is written to the returned path, whose deletion LogsOut checks.
    /// </summary>
    static async Task<(LauncherClient Client, string Email, string Username, string SessionPath)> Registered()
    {
        var username = "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
        var sessionPath = SessionPath();
        var client = new LauncherClient(sessionPath);
        await client.Register(username + "@example.com", username, Password, keep: true);
        return (client, username + "@example.com", username, sessionPath);
    }

    /// <summary>
    /// Takes the last code printed for that email because resending replaces the earlier one: after
    /// Register and Resend the log holds two codes and only the second still confirms.
    /// </summary>
    static string PrintedCode(string email) =>
        Regex.Matches(File.ReadAllText("/tmp/belvetra-api.log"), $"Código de verificación para {Regex.Escape(email)}: (\\d+)")
            .Cast<Match>().Last().Groups[1].Value;

    [Fact]
    public async Task RegistersAndVerifiesWithThePrintedCode()
    {
        var (client, email, username, _) = await Registered();
        var user = (await client.Session())!;
        Assert.Equal(username, user.Username);
        Assert.True(user.EmailVerificationRequired && !user.EmailVerified);
        await client.Resend();
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConfirmCode("000000x"));
        await client.ConfirmCode(PrintedCode(email));
        Assert.True((await client.Session())!.EmailVerified);
        // A second registration with the same email and username, from a client without a session,
        // is refused as already taken.
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => new LauncherClient(SessionPath()).Register(email, username, Password, true));
        Assert.NotEmpty(taken.Message);
    }

    [Fact]
    public async Task LogsInAndRestoresTheSavedSession()
    {
        var (_, email, username, _) = await Registered();
        var sessionPath = SessionPath();
        var response = await new LauncherClient(sessionPath).Login(email, Password, keep: true);
        Assert.Equal(username, response!.User.Username);
        var restored = new LauncherClient(sessionPath);
        Assert.Equal(email, (await restored.Session())!.Email);
        // A failed login must leave the saved session in place, which the last line checks with
        // yet another client on the same path.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => restored.Login(email, "otra-clave-mala", true));
        Assert.Equal("El correo o la contraseña no son correctos.", refused.Message);
        Assert.Equal(email, (await new LauncherClient(sessionPath).Session())!.Email);
    }

    [Fact]
    public async Task RefusesInvalidCredentialsBeforeSending()
    {
        var client = new LauncherClient(SessionPath());
        Assert.Equal("Ingresá un correo electrónico válido.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => client.Login("no-es-un-correo", Password, true))).Message);
        Assert.Equal("La contraseña debe tener entre 8 y 128 caracteres.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => client.Login("a@example.com", "corta", true))).Message);
    }

    [Fact]
    public async Task LogsOut()
    {
        var (client, _, _, sessionPath) = await Registered();
        await client.Logout();
        Assert.False(File.Exists(sessionPath));
        Assert.Null(await client.Session());
    }

    [Fact]
    public async Task ShowsTheCommunityServer()
    {
        var server = (await new LauncherClient(SessionPath()).Server())!;
        Assert.Equal(GameLaunch.CommunityServer, server.Address);
        Assert.True(server.Info!.MaxPlayers >= server.Info.Players);
    }

    [Fact]
    public async Task EquipsAnUnlockedFinishOnly()
    {
        var (client, _, _, _) = await Registered();
        var game = (await client.Game())!;
        // A new player wears the first finish, so the configuration needs a later unlocked finish
        // as well as a locked one for these steps to work.
        var unlocked = game.Finishes.Last(finish => finish.Unlocked);
        Assert.NotEqual(unlocked.Id, game.Skin);
        Assert.Equal(unlocked.Id, (await client.Equip(unlocked.Id))!.Skin);
        var locked = game.Finishes.First(finish => !finish.Unlocked);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.Equip(locked.Id));
        // The refused equip leaves the skin that was set before.
        Assert.Equal(unlocked.Id, (await client.Game())!.Skin);
    }

    [Fact]
    public async Task HandsOutALinkCode()
    {
        var (client, _, _, _) = await Registered();
        var link = (await client.Link())!;
        Assert.NotEmpty(link.Code);
        Assert.True(link.ExpiresAt > DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task JoinsAMatchThatThePolicyValidates()
    {
        var (client, _, _, _) = await Registered();
        var ticket = JoinLink.Parse((await client.Join())!.LaunchUrl);
        var policy = await LauncherPolicy.Fetch(ticket);
        Assert.Equal(ticket.Server, policy.Server);
        Assert.False(policy.RequiresUpdate);
    }

    [Fact]
    public async Task RefusesThePolicyOfAnUnknownMatch()
    {
        var ticket = new JoinLink("abcdefghijklmnopqrstuvwxyzABCDEFGHIJ0123456", GameLaunch.CommunityServer, Guid.NewGuid());
        await Assert.ThrowsAsync<InvalidOperationException>(() => LauncherPolicy.Fetch(ticket));
    }

    [Fact]
    public async Task SavesTheProfileAndRanksPublicPlayers()
    {
        var (client, _, username, _) = await Registered();
        // A new profile uses the username as nickname and is public, so the player is ranked.
        Assert.Equal(username, (await client.Profile())!.Profile.Nickname);
        Assert.Contains((await client.Rankings())!, player => player.Nickname == username);
        await client.SaveProfile("Apodo" + username, isPublic: false);
        var profile = (await client.Profile())!.Profile;
        Assert.Equal(("Apodo" + username, false), (profile.Nickname, profile.Public));
        // EndsWith matches both the old and the new nickname, so the player is absent under either
        // name.
        Assert.DoesNotContain((await client.Rankings())!, player => player.Nickname.EndsWith(username));
    }
}
