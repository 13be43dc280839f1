/*
 * Lists the installations found by game discovery and keeps the chosen executable path in a text
 * box, prefilled from the saved configuration when it loads. Picking a list entry or browsing for
 * a file only fills the text box, and nothing is checked before Guardar. Guardar resolves the
 * trimmed path, writes it to the configuration file, and only then exposes it through Installation
 * and closes with OK.
 */
using System.Drawing;
using System.Text.Json;

namespace Belvetra.Launcher;

/// <summary>
/// Lets the player choose a detected or browsed Counter-Strike 1.6 executable and saves it once it is valid.
/// </summary>
sealed class ConfigurationWindow : Form
{
    /// <summary>
    /// Read once when the window is built; its order is the order of the list box items, so a list
    /// index picks the same entry here.
    /// </summary>
    private readonly IReadOnlyList<DetectedGame> detected = GameDiscovery.FindInstalledGames();
    private readonly ListBox games = new() { Size = new Size(560, 110) };
    private readonly TextBox executable = new() { Width = 440 };

    /// <summary>
    /// Stays null unless Guardar both resolved and saved a path, so a cancelled or closed window
    /// leaves it null.
    /// </summary>
    public GameInstallation? Installation { get; private set; }

    public ConfigurationWindow(string configPath, bool joining)
    {
        Text = "Elegí Counter-Strike 1.6";
        ClientSize = new Size(600, 280);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        var browse = new Button { Text = "Buscar…", Width = 110 };
        var ok = new Button { Text = "Guardar", Width = 110 };
        var cancel = new Button { Text = "Cancelar", Width = 110, DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[]
        {
            new Label { Text = joining ? "Elegí tu Counter-Strike 1.6 y la partida empieza enseguida." : "Elegí tu Counter-Strike 1.6.", AutoSize = true }.withPosition(20, 15),
            new Label { Text = "Instalaciones encontradas:", AutoSize = true }.withPosition(20, 45),
            games.withPosition(20, 65),
            new Label { Text = "Ejecutable del juego:", AutoSize = true }.withPosition(20, 190),
            executable.withPosition(20, 210), browse.withPosition(470, 208),
            ok.withPosition(350, 245), cancel.withPosition(470, 245)
        });
        AcceptButton = ok;
        CancelButton = cancel;
        games.Items.AddRange(detected.Select(game => $"{game.Title} · {game.Source} · {game.Installation.Executable}").ToArray());
        games.SelectedIndexChanged += (_, _) =>
        {
            if (games.SelectedIndex >= 0) executable.Text = detected[games.SelectedIndex].Installation.Executable;
        };
        // A missing, unreadable or malformed configuration just leaves the box empty; any other
        // exception leaves the constructor.
        try { executable.Text = LauncherConfiguration.Load(configPath).Executable; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException) { }
        // Runs after the selection handler is attached, so a match rewrites the box with the same
        // path. With no match FindIndex gives -1, which selects nothing, and the handler's index
        // check keeps the text.
        games.SelectedIndex = detected.ToList().FindIndex(game => game.Installation.Executable == executable.Text);
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Title = "Elegí el ejecutable de Counter-Strike 1.6", Filter = "Ejecutables (*.exe)|*.exe" };
            if (dialog.ShowDialog(this) == DialogResult.OK) executable.Text = dialog.FileName;
        };
        ok.Click += (_, _) =>
        {
            try
            {
                var installation = GameInstallation.Resolve(executable.Text.Trim());
                // Saving comes before setting Installation, so a failed save leaves Installation
                // null and the window open behind the warning.
                LauncherConfiguration.Save(configPath, installation);
                Installation = installation;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                MessageBox.Show(this, ex.Message, "BELVETRA MATCH", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
    }
}
