/*
 * Represents a Counter-Strike 1.6 executable that has passed a chain of checks. The private
 * constructor makes Resolve the only way to create one, and Resolve throws
 * InvalidOperationException with a user-facing message at the first failed check.
 */
namespace Belvetra.Launcher;

/// <summary>
/// Validates a local Counter-Strike 1.6 executable without trusting a shortcut.
/// </summary>
public sealed record GameInstallation
{
    public string Executable { get; }
    public string Directory { get; }

    /// <summary>
    /// Matched case-insensitively. Discovery also uses these names for its probe paths and process
    /// names.
    /// </summary>
    public static IReadOnlyList<string> ExecutableNames { get; } = Array.AsReadOnly(new[]
    {
        "hl.exe", "cstrike.exe", "cs.exe", "Counter-Strike.exe", "Counter Strike.exe",
        "CounterStrike.exe", "Counter-Strike 1.6.exe", "Counter Strike 1.6.exe"
    });

    private GameInstallation(string executable, string directory)
    {
        Executable = executable;
        Directory = directory;
    }

    /// <summary>
    /// The checks run in this order: path shape, file name, existence, network drive,
    /// cstrike\liblist.gam beside the executable, then the file header. Errors raised by the drive
    /// and header reads themselves propagate unconverted.
    /// </summary>
    public static GameInstallation Resolve(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !Path.IsPathFullyQualified(executablePath)
            || executablePath.Any(char.IsControl) || executablePath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Seleccioná el ejecutable de una instalación local de Counter-Strike 1.6.");
        }

        var executable = Path.GetFullPath(executablePath);
        var fileName = Path.GetFileName(executable);
        if (!ExecutableNames.Contains(fileName, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Seleccioná hl.exe, cstrike.exe, cs.exe o el ejecutable Counter-Strike de tu instalación. No selecciones un acceso directo, instalador o servidor dedicado.");
        }
        if (!File.Exists(executable))
        {
            throw new InvalidOperationException("El ejecutable configurado ya no existe. Elegí nuevamente tu instalación de Counter-Strike 1.6.");
        }

        var directory = Path.GetDirectoryName(executable)!;
        var drive = new DriveInfo(Path.GetPathRoot(executable)!);
        if (drive.DriveType == DriveType.Network)
        {
            throw new InvalidOperationException("Seleccioná una instalación guardada en un disco local.");
        }
        if (!System.IO.Directory.Exists(Path.Combine(directory, "cstrike"))
            || !File.Exists(Path.Combine(directory, "cstrike", "liblist.gam")))
        {
            throw new InvalidOperationException("El ejecutable debe estar junto a la carpeta cstrike del juego (con liblist.gam). Revisá el destino del acceso directo que usás para abrir CS 1.6.");
        }
        if (!IsWindowsExecutable(executable))
        {
            throw new InvalidOperationException("El archivo seleccionado no es un ejecutable válido de Windows.");
        }

        return new GameInstallation(executable, directory);
    }

    /// <summary>
    /// Reads the PE layout: the MZ signature, the header offset at byte 60, the PE signature there,
    /// and the characteristics 22 bytes later. The image must be flagged executable and must not be
    /// a DLL. The upper bound leaves 24 bytes; for a 1,000-byte file the offset must be 64 to 976.
    /// </summary>
    private static bool IsWindowsExecutable(string path)
    {
        using var file = File.OpenRead(path);
        if (file.Length < 64) return false;
        using var reader = new BinaryReader(file);
        if (reader.ReadUInt16() != 0x5A4D) return false;
        file.Position = 60;
        int headerOffset = reader.ReadInt32();
        if (headerOffset < 64 || headerOffset > file.Length - 24) return false;
        file.Position = headerOffset;
        if (reader.ReadUInt32() != 0x00004550) return false;
        file.Position = headerOffset + 22;
        var characteristics = reader.ReadUInt16();
        return (characteristics & 0x0002) != 0 && (characteristics & 0x2000) == 0;
    }
}
