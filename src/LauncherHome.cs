/*
 * Builds the launcher's main window out of panels whose visibility follows the signed-in state. A
 * sign-in and registration panel, an account panel with verification, play, link code and logout,
 * and a community panel with finishes, rankings and profile share one LauncherClient, which is
 * disposed when the form closes. Every button runs its action through Run, which turns exceptions
 * into message boxes. On first showing, the window settles the game location, then loads the
 * server status and tries to restore the saved session.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;

namespace Belvetra.Launcher;

/// <summary>
/// The launcher's main window: the BELVETRA account, the community server, the player's game,
/// rankings and profile, and the ways into Counter-Strike.
/// </summary>
sealed class LauncherHome : Form
{
    private readonly LauncherClient client = new(Path.Combine(LauncherRuntime.DirectoryPath, "session.bin"));
    /// <summary>
    /// server and game are 40 pixels high so their two-line texts fit.
    /// </summary>
    private readonly Label account = Caption("", 760), server = Caption("", 420, 40), game = Caption("", 430, 40), link = Caption("", 300);
    /// <summary>
    /// signedOut and signedIn sit at the same spot; ShowAccount shows only one of them at a time.
    /// </summary>
    private readonly Panel signedOut = new() { Size = new Size(340, 400) };
    private readonly Panel signedIn = new() { Size = new Size(340, 400) };
    private readonly Panel verification = new() { Size = new Size(300, 100) };
    private readonly Panel community = new() { Size = new Size(450, 390) };
    private readonly TextBox email = new() { Width = 300 }, password = new() { Width = 300, UseSystemPasswordChar = true },
        username = new() { Width = 300 }, code = new() { Width = 120 }, nickname = new() { Width = 200 };
    private readonly CheckBox keep = new() { Text = "Mantener la sesión iniciada", Width = 300, Checked = true },
        isPublic = new() { Text = "Perfil público", Width = 150 };
    private readonly ListBox finishes = new() { Size = new Size(430, 80) }, rankings = new() { Size = new Size(430, 90) };
    /// <summary>
    /// Kept in step with the items of finishes, so an index selected in the list box is the index
    /// of the finish here.
    /// </summary>
    private WeaponFinish[] finishList = [];

    public LauncherHome(bool configureAtStart, bool firstRun)
    {
        Text = "Belvetra Match";
        ClientSize = new Size(800, 560);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        signedOut.Controls.AddRange(new Control[]
        {
            Caption("Correo electrónico", 300).withPosition(20, 0), email.withPosition(20, 20),
            Caption("Contraseña", 300).withPosition(20, 50), password.withPosition(20, 70),
            keep.withPosition(20, 95),
            Command("Ingresar", async () => await ShowAccount((await client.Login(email.Text.Trim(), password.Text, keep.Checked))!.User)).withPosition(20, 125),
            Caption("Usuario, para crear tu cuenta", 300).withPosition(20, 175), username.withPosition(20, 195),
            Command("Crear cuenta", async () => await ShowAccount((await client.Register(email.Text.Trim(), username.Text.Trim(), password.Text, keep.Checked))!.User)).withPosition(20, 225)
        });
        verification.Controls.AddRange(new Control[]
        {
            Caption("Confirmá tu correo con el código que te enviamos.", 300).withPosition(0, 0), code.withPosition(0, 25),
            Command("Confirmar", async () =>
            {
                await client.ConfirmCode(code.Text.Trim());
                // Reloads the session after confirming so ShowAccount sees the verified flag and
                // hides the verification panel.
                await ShowAccount(await client.Session());
            }, 170).withPosition(130, 23),
            Command("Reenviar código", async () =>
            {
                await client.Resend();
                Notify("Te enviamos un código nuevo a tu correo.");
            }).withPosition(0, 60)
        });
        signedIn.Controls.AddRange(new Control[]
        {
            verification.withPosition(20, 0),
            Command("Jugar", async () =>
            {
                // Starts the launcher's own executable with the join link as its only argument,
                // not the game itself; ArgumentList passes the link as one argument whatever
                // characters it holds.
                var start = new ProcessStartInfo(LauncherRuntime.ExecutablePath) { UseShellExecute = false, WorkingDirectory = LauncherRuntime.DirectoryPath };
                start.ArgumentList.Add((await client.Join())!.LaunchUrl);
                // The using only releases the process handle; the started process keeps running.
                using var process = Process.Start(start) ?? throw new InvalidOperationException("No pudimos abrir la partida. Volvé a intentarlo.");
            }).withPosition(20, 110),
            Command("Generar código de vinculación", async () =>
            {
                var linkCode = (await client.Link())!;
                link.Text = $"Código {linkCode.Code}, vence a las {linkCode.ExpiresAt.ToLocalTime():HH:mm}";
            }).withPosition(20, 150), link.withPosition(20, 182),
            Command("Mi cuenta", LauncherRuntime.OpenAccount).withPosition(20, 210),
            Command("Cerrar sesión", async () =>
            {
                await client.Logout();
                // Passing null resets the window to the signed-out panels without asking the
                // server again.
                await ShowAccount(null);
            }).withPosition(20, 250)
        });
        community.Controls.AddRange(new Control[]
        {
            game.withPosition(10, 0),
            Caption("Acabados de armas", 430).withPosition(10, 45), finishes.withPosition(10, 65),
            Command("Equipar acabado", async () =>
            {
                // With nothing selected the click does nothing; otherwise the game state returned
                // by the equip call redraws the skin and finishes.
                if (finishes.SelectedIndex >= 0) ShowGame((await client.Equip(finishList[finishes.SelectedIndex].Id))!);
            }).withPosition(10, 150),
            Caption("Rankings", 430).withPosition(10, 190), rankings.withPosition(10, 210),
            Caption("Apodo", 200).withPosition(10, 305), nickname.withPosition(10, 325), isPublic.withPosition(230, 323),
            Command("Guardar perfil", async () =>
            {
                await client.SaveProfile(nickname.Text.Trim(), isPublic.Checked);
                // Rankings are reloaded because the new nickname and public flag change who
                // appears there and under what name.
                await ShowRankings();
                Notify("Guardamos tu perfil.");
            }).withPosition(10, 355)
        });
        Controls.AddRange(new Control[]
        {
            new Label { Text = "BELVETRA MATCH", AutoSize = true, Font = new Font(Font.FontFamily, 16, FontStyle.Bold) }.withPosition(20, 12),
            account.withPosition(20, 48), server.withPosition(360, 75),
            signedOut.withPosition(0, 75), signedIn.withPosition(0, 75), community.withPosition(350, 125),
            Command("Jugar como invitado", () =>
            {
                GameInstallation? installation;
                try { installation = LauncherConfiguration.Load(LauncherRuntime.ConfigPath); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
                {
                    // A missing or broken configuration opens the game chooser; a null result ends
                    // the guest launch.
                    installation = Program.Configure();
                }
                if (installation is null) return;
                using var process = Process.Start(GameLaunch.CreateGuestStartInfo(installation))
                    ?? throw new InvalidOperationException("No se pudo iniciar Counter-Strike.");
            }, 200).withPosition(20, 520),
            Command("Elegir juego", () => Program.Configure(), 200).withPosition(240, 520)
        });
        // With a null user ShowAccount returns before its first await, so the signed-out panels
        // are set synchronously before the form is shown.
        _ = ShowAccount(null);
        FormClosed += (_, _) => client.Dispose();
        Shown += async (_, _) =>
        {
            // The game location is settled first, then the server status and the session load,
            // each in its own Run so a failed server call does not keep the session from being
            // restored.
            if (configureAtStart) Program.Configure();
            else if (firstRun && !File.Exists(LauncherRuntime.ConfigPath))
            {
                // On a first run without a configuration file, the first detected installation is
                // saved without asking; the chooser opens only when none is found.
                var detected = GameDiscovery.FindInstalledGames().FirstOrDefault();
                if (detected is null) Program.Configure();
                else await Run(() => { LauncherConfiguration.Save(LauncherRuntime.ConfigPath, detected.Installation); return Task.CompletedTask; });
            }
            await Run(ShowServer);
            await Run(async () => await ShowAccount(await client.Session()));
        };
    }

    /// <summary>
    /// Returns right after switching the panels when signed out; signed in, it loads game, profile
    /// and rankings in turn, and any failure propagates to the caller's Run with the panels already
    /// switched.
    /// </summary>
    private async Task ShowAccount(AccountUser? user)
    {
        account.Text = user is null ? "Ingresá o creá tu cuenta BELVETRA." : $"Hola, {user.Username} ({user.Email})";
        signedOut.Visible = user is null;
        signedIn.Visible = community.Visible = user is not null;
        if (user is null) return;
        // Shown only when the account requires a confirmed email and has not confirmed it yet.
        verification.Visible = user.EmailVerificationRequired && !user.EmailVerified;
        ShowGame((await client.Game())!);
        var profile = (await client.Profile())!.Profile;
        nickname.Text = profile.Nickname;
        isPublic.Checked = profile.Public;
        await ShowRankings();
    }

    private async Task ShowServer()
    {
        var status = (await client.Server())!;
        // The second line with name, map and player count is added only when the status carries
        // server info.
        server.Text = $"Servidor de la comunidad: {status.State} · {status.Address}" +
            (status.Info is { } info ? $"\n{info.Name} · {info.Map} · {info.Players}/{info.MaxPlayers} jugadores" : "");
    }

    private void ShowGame(PlayerGame player)
    {
        // Total hours are truncated and minutes are the remainder: 5430 seconds gives 1 h 30 min.
        var played = TimeSpan.FromSeconds(player.Stats.Seconds);
        // The skin is shown by the name of the matching finish, or by its raw id when no finish
        // has that id.
        game.Text = $"Nivel {player.Tier} · Skin: {player.Finishes.FirstOrDefault(finish => finish.Id == player.Skin)?.Name ?? player.Skin}\n" +
            $"Bajas {player.Stats.Kills} · Muertes {player.Stats.Deaths} · Headshots {player.Stats.Headshots} · {(int)played.TotalHours} h {played.Minutes} min jugados";
        // finishList and the list box items are replaced together so their indices stay aligned.
        finishList = player.Finishes;
        finishes.Items.Clear();
        finishes.Items.AddRange(finishList.Select(finish => $"{finish.Name} · {string.Join(", ", finish.Weapons)} · desde {finish.MinimumTier} · " +
            (finish.Unlocked ? "desbloqueado" : "bloqueado")).ToArray());
    }

    private async Task ShowRankings()
    {
        rankings.Items.Clear();
        // Positions are numbered from 1 in the order the server returns the players.
        rankings.Items.AddRange((await client.Rankings())!.Select((player, index) =>
            $"{index + 1}. {player.Nickname} · {player.Kills} bajas · {player.Deaths} muertes · {player.Headshots} headshots").ToArray());
    }

    /// <summary>
    /// Never rethrows, so the async click handlers built by Command cannot pass an exception on to
    /// the window.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex)
        {
            // ArgumentException and InvalidOperationException carry messages meant for the player
            // and are shown as they are; any other exception gets a generic message asking the
            // player to check the connection.
            Notify(ex is ArgumentException or InvalidOperationException ? ex.Message
                : "No pudimos completar la acción. Revisá tu conexión e intentá nuevamente.");
        }
    }

    private void Notify(string message) =>
        MessageBox.Show(this, message, "BELVETRA MATCH", MessageBoxButtons.OK, MessageBoxIcon.Information);

    private Button Command(string text, Func<Task> action, int width = 300)
    {
        var button = new Button { Text = text, Width = width, Height = 28 };
        button.Click += async (_, _) => await Run(action);
        return button;
    }

    /// <summary>
    /// Adapts a synchronous action; it runs inside the delegate that Run awaits, so its exceptions
    /// are caught there too.
    /// </summary>
    private Button Command(string text, Action action, int width = 300) =>
        Command(text, () => { action(); return Task.CompletedTask; }, width);

    private static Label Caption(string text, int width, int height = 20) => new() { Text = text, Width = width, Height = height };
}
