/*
 * Routes the command-line arguments of a Windows Forms launcher. No argument, "--configure" or a
 * community-home route opens the launcher window. Any other single argument is parsed as a join
 * link, checked against a fetched version policy, and used to start the game with a loaded or
 * newly configured installation. Each launching path first calls
 * LauncherRuntime.EnsureInstalledAndRegistered and stops if it returns true.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Belvetra.Launcher;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        try
        {
            if (args.Length == 0 || (args.Length == 1 && args[0] == "--configure"))
            {
                if (LauncherRuntime.EnsureInstalledAndRegistered(args)) return;
                // configureAtStart is true only for "--configure", since the empty case has zero
                // arguments.
                Application.Run(new LauncherHome(configureAtStart: args.Length == 1,
                    firstRun: true));
                return;
            }

            if (args.Length == 1 && LauncherRoutes.IsCommunityHome(args[0]))
            {
                if (LauncherRuntime.EnsureInstalledAndRegistered(args)) return;
                Application.Run(new LauncherHome(false, firstRun: true));
                return;
            }

            if (args.Length != 1)
                throw new ArgumentException("Abrí el launcher desde Entrar al partido en la web BELVETRA.");
            // Parsing comes before the install check, so a malformed link is reported before any
            // installation or registration work.
            var ticket = JoinLink.Parse(args[0]);
            if (LauncherRuntime.EnsureInstalledAndRegistered(args)) return;
            // Main is synchronous, so it blocks on the policy fetch.
            var policy = LauncherPolicy.Fetch(ticket).GetAwaiter().GetResult();
            if (policy.RequiresUpdate)
            {
                var updateMessage = $"Esta partida recomienda Belvetra Match {policy.MinimumVersion}. Tenés {LauncherPolicy.CurrentVersion}.\n" +
                    $"{policy.Message}\n\nAbrí la descarga oficial para actualizar.";
                // A mandatory update offers no choice and ends the launch after opening the
                // download page. An optional one ends it only on Yes, and No continues to join.
                if (policy.Mandatory)
                {
                    MessageBox.Show(updateMessage, "Actualizar Belvetra Match", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Process.Start(new ProcessStartInfo(LauncherPolicy.OfficialDownload) { UseShellExecute = true });
                    return;
                }
                if (MessageBox.Show(updateMessage + "\n¿Querés actualizar ahora?", "Belvetra Match",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    Process.Start(new ProcessStartInfo(LauncherPolicy.OfficialDownload) { UseShellExecute = true });
                    return;
                }
            }

            GameInstallation installation;
            // If the config cannot be read, the first discovered game is used, or else the dialog
            // in joining mode. Cancelling ends quietly, and any result is saved for the next
            // launch.
            try { installation = LauncherConfiguration.Load(LauncherRuntime.ConfigPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
            {
                var detected = GameDiscovery.FindInstalledGames().FirstOrDefault()?.Installation;
                installation = detected ?? Configure(true)!;
                if (installation == null) return;
                LauncherConfiguration.Save(LauncherRuntime.ConfigPath, installation);
            }
            if (GameDiscovery.IsRunning(installation))
                throw new InvalidOperationException("Cerrá Counter-Strike antes de entrar a la partida.\nDespués, volvé a Mi cuenta y generá un nuevo acceso.");
            // The handle is only disposed, and the launcher does not wait for the game to exit.
            using var process = Process.Start(GameLaunch.CreateStartInfo(installation, ticket))
                ?? throw new InvalidOperationException("No se pudo iniciar Counter-Strike.");
        }
        catch (Exception ex)
        {
            // Only these two exception types show their own message, which is why the code above
            // throws them with user-facing text. Everything else gets the generic message.
            var friendly = ex is ArgumentException or InvalidOperationException;
            MessageBox.Show(friendly ? ex.Message
                : "No se pudo abrir la partida. Revisá la instalación y generá un nuevo ticket desde la web.",
                "BELVETRA MATCH", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    internal static GameInstallation? Configure(bool joining = false)
    {
        using var dialog = new ConfigurationWindow(LauncherRuntime.ConfigPath, joining);
        // Returns null when the dialog closes with any result other than OK.
        return dialog.ShowDialog() == DialogResult.OK ? dialog.Installation : null;
    }
}
