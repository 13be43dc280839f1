/*
 * Saves the chosen executable path as JSON, and on load checks it again through
 * GameInstallation.Resolve, so a moved or deleted install fails there. Save writes to a uniquely
 * named temporary file and moves it over the target. If either step fails, it deletes the leftover
 * temporary file.
 */
using System.Text.Json;

namespace Belvetra.Launcher;

public sealed record LauncherSettings(string GameExecutable);

public static class LauncherConfiguration
{
    public static GameInstallation Load(string path)
    {
        var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path))
            ?? throw new InvalidOperationException("Elegí tu instalación de Counter-Strike 1.6.");
        return GameInstallation.Resolve(settings.GameExecutable);
    }

    public static void Save(string path, GameInstallation installation)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(new LauncherSettings(installation.Executable)));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
