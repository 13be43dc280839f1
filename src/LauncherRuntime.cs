/*
 * Makes the launcher run from a fixed per-user folder under local application data and registers
 * it as the handler of the belvetra URL scheme. When started from anywhere else,
 * EnsureInstalledAndRegistered copies the running executable into that folder if the file is
 * missing or differs. It then registers the scheme, starts the deployed copy with the same
 * arguments and returns true. When already running from the folder, it only refreshes the
 * registration and returns false. OpenAccount opens the account page in the default browser.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Belvetra.Launcher;

/// <summary>
/// The launcher copies itself into one per-user folder. Registration always points to that
/// deployed copy, never to a temporary download location.
/// </summary>
static class LauncherRuntime
{
    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvetra", "Launcher");
    public static string ExecutablePath { get; } = Path.Combine(DirectoryPath, "Belvetra.Launcher.exe");
    public static string ConfigPath { get; } = Path.Combine(DirectoryPath, "config.json");
    public const string AccountUrl = "https://portal.example/dashboard";

    public static bool EnsureInstalledAndRegistered(string[] arguments)
    {
        // A null entry assembly or location ends the setup with a user-facing error.
        var current = System.Reflection.Assembly.GetEntryAssembly()?.Location ??
            throw new InvalidOperationException("No pudimos preparar el launcher. Volvé a descargarlo desde BELVETRA.");
        // The path is normalized so that relative segments do not defeat the case-insensitive
        // comparison with ExecutablePath.
        current = Path.GetFullPath(current);
        if (!current.Equals(ExecutablePath, StringComparison.OrdinalIgnoreCase))
        {
            // Deployment is refused when Belvetra.Launcher.dll sits in the running copy's base
            // directory.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "Belvetra.Launcher.dll")))
                throw new InvalidOperationException("Abrí el launcher que descargaste desde la página de BELVETRA.");
            Directory.CreateDirectory(DirectoryPath);
            // Copying is skipped when the deployed file already has identical bytes, so an
            // unchanged launcher is not rewritten.
            if (!File.Exists(ExecutablePath) || !SameContent(current, ExecutablePath))
            {
                // A unique temporary name keeps concurrent launches from clashing. The copy is
                // then moved over the target, so the executable is never left half-written.
                var temporary = Path.Combine(DirectoryPath, $"launcher-{Guid.NewGuid():N}.tmp");
                try
                {
                    File.Copy(current, temporary);
                    File.Move(temporary, ExecutablePath, overwrite: true);
                }
                catch (IOException)
                {
                    // Any IOException during the copy or the move is reported as the file being in
                    // use by another window.
                    throw new InvalidOperationException("Cerrá las otras ventanas de Belvetra Match y volvé a abrirlo.");
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            RegisterProtocol(ExecutablePath);
            var start = new ProcessStartInfo(ExecutablePath) { UseShellExecute = false, WorkingDirectory = DirectoryPath };
            // ArgumentList quotes each argument on its own, so a deep-link URL reaches the new
            // process intact.
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start)
                ?? throw new InvalidOperationException("No pudimos abrir el launcher. Volvé a intentarlo.");
            return true;
        }
        // Registering on every run from the deployed path keeps the registry entry pointing at it
        // even if the entry was removed or changed.
        RegisterProtocol(ExecutablePath);
        return false;
    }

    private static bool SameContent(string first, string second)
    {
        // Files of different sizes are reported as different without hashing.
        if (new FileInfo(first).Length != new FileInfo(second).Length) return false;
        using var a = File.OpenRead(first);
        using var b = File.OpenRead(second);
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(a), SHA256.HashData(b));
    }

    private static void RegisterProtocol(string executable)
    {
        // The per-user classes key needs no elevation. The empty "URL Protocol" value below marks
        // the key as a URL scheme.
        using var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\belvetra")!;
        protocol.SetValue("", "URL:Belvetra Match");
        protocol.SetValue("URL Protocol", "", RegistryValueKind.String);
        using var command = protocol.CreateSubKey(@"shell\open\command")!;
        // Windows substitutes the full link for %1. Quoting both parts keeps paths and links that
        // contain spaces as single arguments.
        command.SetValue("", $"\"{executable}\" \"%1\"");
        using var icon = protocol.CreateSubKey("DefaultIcon")!;
        // The suffix ",0" selects the first icon resource in the executable.
        icon.SetValue("", $"\"{executable}\",0");
    }

    public static void OpenAccount()
    {
        // UseShellExecute hands the URL to the default browser. Any returned process handle is
        // disposed immediately.
        using var process = Process.Start(new ProcessStartInfo(AccountUrl) { UseShellExecute = true })
            ?? throw new InvalidOperationException("Abrí portal.example en tu navegador.");
    }
}
