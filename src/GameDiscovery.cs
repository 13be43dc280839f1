/*
 * Finds local Counter-Strike 1.6 installations by gathering candidate executables from running
 * processes, Steam registry values and library files, Windows uninstall entries, and a fixed list
 * of folder names under common roots. Each candidate goes through GameInstallation.Resolve, so
 * only executables that pass its checks are reported, deduplicated by full path in the order
 * found. Fixed caps on roots, directories, registry entries and file sizes bound the work. Listed
 * filesystem, registry and regex errors are swallowed, so a failing source leaves a shorter list
 * instead of stopping the scan.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace Belvetra.Launcher;

public static class GameDiscovery
{
    private static readonly string[] CommonFolders =
    {
        "Counter-Strike 1.6",
        "Counter Strike 1.6",
        "Counter-Strike",
        "Counter Strike",
        "CS 1.6",
        "CS1.6",
        "CounterStrike",
        "CS 1.6 OptiClient V2",
        "CS 1.6 OptiClient",
        @"Steam/steamapps/common/Half-Life",
        @"SteamLibrary/steamapps/common/Half-Life"
    };

    /// <summary>
    /// Caps: 16 Steam roots, 16 libraries per root, 120 distinct probed directories, 500 uninstall
    /// subkeys per key, and 1,048,576 for any VDF or manifest read.
    /// </summary>
    private const int MaximumLibraryFolders = 16;
    private const int MaximumCandidates = 120;
    private const int MaximumRegistryEntries = 500;
    private const long MaximumVdfBytes = 1024 * 1024;
    /// <summary>
    /// Matches a quoted key followed by a quoted value, allowing backslash escapes, and ignores the
    /// brace nesting; e.g. "path" "D:\\Lib" yields key path and raw value D:\\Lib. A match taking
    /// over 250 ms throws RegexMatchTimeoutException, which callers catch.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VdfPairs = new(
        @"""(?<key>(?:[^""\\]|\\.)*)""\s*""(?<value>(?:[^""\\]|\\.)*)""",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(250));


    /// <summary>
    /// The sources run in a fixed order: running games, Steam, uninstall entries, then common
    /// folders. The first hit for an executable wins, so a running Steam copy keeps the
    /// running-game label.
    /// </summary>
    public static IReadOnlyList<DetectedGame> FindInstalledGames()
    {
        var found = new List<DetectedGame>();
        var seenExecutables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidateDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void addInstallation(GameInstallation installation, string source)
        {
            // Keyed on the resolved full path, case-insensitively, so later sources never
            // overwrite an earlier title or source.
            if (!seenExecutables.Add(installation.Executable)) return;
            var title = source == "Steam"
                ? "Counter-Strike 1.6 · Steam"
                : "Counter-Strike 1.6";
            found.Add(new DetectedGame(installation, title, source));
        }

        void addDirectory(string directory, string source)
        {
            // The cap is checked before adding, so at most 120 directories are ever probed.
            if (candidateDirectories.Count >= MaximumCandidates || !IsLocalAbsolute(directory)) return;
            directory = Path.GetFullPath(directory);
            // Normalizing before the set lookup makes C:\CS\..\CS and c:\cs count as one
            // directory.
            if (!candidateDirectories.Add(directory)) return;
            // Each directory is probed directly and in its csdata subfolder for all 8 accepted
            // names, 16 existence checks in all.
            foreach (var root in new[] { directory, Path.Combine(directory, "csdata") })
            foreach (var executable in GameInstallation.ExecutableNames)
            {
                // Resolve throws InvalidOperationException for an existing file that fails
                // validation, such as one with no cstrike\liblist.gam beside it; that candidate is
                // skipped and the scan goes on.
                try
                {
                    var path = Path.Combine(root, executable);
                    if (File.Exists(path)) addInstallation(GameInstallation.Resolve(path), source);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
                {
                }
            }
        }

        foreach (var installation in RunningGames()) addInstallation(installation, "Juego abierto");

        // Distinct runs before Take, so duplicate roots do not use up the 16-root cap.
        foreach (var steam in SteamRoots().Distinct(StringComparer.OrdinalIgnoreCase).Take(MaximumLibraryFolders))
        {
            addDirectory(Path.Combine(steam, "steamapps", "common", "Half-Life"), "Steam");
            foreach (var library in ReadSteamLibraryFolders(steam).Take(MaximumLibraryFolders))
            {
                // Falls back to Half-Life when the manifest gives no usable folder name.
                var installDir = ReadManifestInstallDirectory(library);
                addDirectory(Path.Combine(library, "steamapps", "common", installDir), "Steam");
            }
        }

        foreach (var path in UninstallLocations().Take(32)) addDirectory(path, "CS instalado");

        // GetFolderPath can return an empty string, which the Where filter drops before any
        // combining.
        var commonRoots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        }.Concat(FixedDriveRoots()).Where(root => !string.IsNullOrWhiteSpace(root)).Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var root in commonRoots)
        {
            foreach (var name in CommonFolders)
            {
                addDirectory(Path.Combine(root, name), "CS instalado");
                if (candidateDirectories.Count >= MaximumCandidates) break;
            }
            // The inner break only ends one root, so this second check is what stops the outer
            // loop at the cap.
            if (candidateDirectories.Count >= MaximumCandidates) break;
        }

        return found.AsReadOnly();
    }

    /// <summary>
    /// Matches on the executable or on the install folder, so another accepted executable running
    /// from the same folder counts. Each call lists processes again.
    /// </summary>
    public static bool IsRunning(GameInstallation installation) =>
        RunningGames().Any(game => game.Executable.Equals(installation.Executable, StringComparison.OrdinalIgnoreCase)
            || game.Directory.Equals(installation.Directory, StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<GameInstallation> RunningGames()
    {
        // Process names are the accepted file names without extension, e.g. hl.exe becomes hl.
        var names = GameInstallation.ExecutableNames
            .Select(Path.GetFileNameWithoutExtension)!
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var processName in names)
        {
            Process[] processes;
            try { processes = Process.GetProcessesByName(processName); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { continue; }
            foreach (var process in processes)
            {
                GameInstallation? installation = null;
                // The installation is yielded after the using block and outside the try, because
                // C# forbids yield return inside a try that has a catch.
                using (process)
                {
                    try
                    {
                        // Processes whose module cannot be read, and paths Resolve rejects, are
                        // skipped.
                        var path = process.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(path)) installation = GameInstallation.Resolve(path);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException
                        or UnauthorizedAccessException or Win32Exception or NotSupportedException) { }
                }
                if (installation is not null) yield return installation;
            }
        }
    }

    /// <summary>
    /// Yields Steam roots in priority order: registry values first, then Steam under both program
    /// files folders, then Steam and Games\Steam on each fixed drive. Only registry values are
    /// filtered here; later reads and addDirectory check the rest.
    /// </summary>
    private static IEnumerable<string> SteamRoots()
    {
        var registryCandidates = new (RegistryKey Hive, string Key, string Value)[]
        {
            (Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
            (Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath")
        };

        foreach (var registry in registryCandidates)
        {
            string? value = null;
            try
            {
                using var key = registry.Hive.OpenSubKey(registry.Key);
                value = key?.GetValue(registry.Value) as string;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
            }
            // A value that is not a string, or not a local absolute path, is skipped.
            if (value is not null && IsLocalAbsolute(value)) yield return value;
        }

        foreach (var basePath in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        })
        {
            if (!string.IsNullOrEmpty(basePath)) yield return Path.Combine(basePath, "Steam");
        }

        foreach (var root in FixedDriveRoots())
        {
            yield return Path.Combine(root, "Steam");
            yield return Path.Combine(root, "Games", "Steam");
        }
    }

    /// <summary>
    /// Input over 1,048,576 characters gives an empty list. On a regex timeout, the paths collected
    /// so far are returned.
    /// </summary>
    public static IReadOnlyList<string> ParseSteamLibraryFolders(string text)
    {
        if (text.Length > MaximumVdfBytes) return Array.Empty<string>();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (System.Text.RegularExpressions.Match match in VdfPairs.Matches(text))
            {
                var key = match.Groups["key"].Value;
                // Pairs keyed path or by an integer are candidates. Numeric keys whose values are
                // not absolute paths are then rejected by IsLocalAbsolute.
                if (key != "path" && !int.TryParse(key, out _)) continue;
                var value = DecodeVdf(match.Groups["value"].Value);
                if (IsLocalAbsolute(value)) result.Add(Path.GetFullPath(value));
                if (result.Count >= MaximumLibraryFolders) break;
            }
        }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { }
        return result.ToArray();
    }

    private static IEnumerable<string> ReadSteamLibraryFolders(string steam)
    {
        var vdf = ReadSmallFile(Path.Combine(steam, "steamapps", "libraryfolders.vdf"));
        return vdf is null ? Array.Empty<string>() : ParseSteamLibraryFolders(vdf);
    }

    /// <summary>
    /// The first installdir value of 1 to 99 characters, other than . or .., and free of invalid
    /// file-name characters, is returned, so it names a single folder under steamapps\common. A
    /// missing manifest, no such value, or a timeout gives Half-Life.
    /// </summary>
    private static string ReadManifestInstallDirectory(string library)
    {
        var manifest = ReadSmallFile(Path.Combine(library, "steamapps", "appmanifest_10.acf"));
        if (manifest is not null)
        {
            try
            {
                foreach (System.Text.RegularExpressions.Match match in VdfPairs.Matches(manifest))
                {
                    if (match.Groups["key"].Value != "installdir") continue;
                    var installDir = DecodeVdf(match.Groups["value"].Value);
                    if (installDir.Length > 0
                        && installDir.Length < 100
                        && installDir is not "." and not ".."
                        && installDir.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                        return installDir;
                }
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { }
        }
        return "Half-Life";
    }

    /// <summary>
    /// Returns null for a non-local path, a missing file, a file over 1 MiB, or an IO or access
    /// error.
    /// </summary>
    private static string? ReadSmallFile(string path)
    {
        if (!IsLocalAbsolute(path)) return null;
        try { return File.Exists(path) && new FileInfo(path).Length <= MaximumVdfBytes ? File.ReadAllText(path) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Undoes the escapes the regex allows, e.g. C:\\Steam becomes C:\Steam.
    /// </summary>
    private static string DecodeVdf(string value) =>
        value.Replace(@"\\", @"\").Replace("\\\"", "\"");

    private static IEnumerable<string> FixedDriveRoots() =>
        DriveInfo.GetDrives()
        .Where(drive => drive.DriveType == DriveType.Fixed)
        .Take(8)
        .Select(drive => drive.RootDirectory.FullName);

    /// <summary>
    /// Rejects blank, relative and \\-prefixed paths, paths with control characters, network
    /// drives, and roots DriveInfo cannot query. For example, D:\Games passes when D: is local,
    /// while \\host\share fails.
    /// </summary>
    private static bool IsLocalAbsolute(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal) || path.Any(char.IsControl)) return false;
        try { return new DriveInfo(Path.GetPathRoot(path)!).DriveType != DriveType.Network; }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Yields InstallLocation from uninstall entries whose DisplayName contains both Counter and
    /// Strike, searching both hives under their native and WOW6432Node keys.
    /// </summary>
    private static IEnumerable<string> UninstallLocations()
    {
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            foreach (var path in new[]
            {
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            })
            {
                // Locations are buffered and yielded after the try, since yield return cannot sit
                // in a try with a catch. An access error keeps what was gathered for that key.
                var locations = new List<string>();
                try
                {
                    using var uninstall = root.OpenSubKey(path);
                    if (uninstall is null) continue;
                    foreach (var childName in uninstall.GetSubKeyNames().Take(MaximumRegistryEntries))
                    {
                        using var child = uninstall.OpenSubKey(childName);
                        var displayName = child?.GetValue("DisplayName") as string;
                        if (displayName is null || !displayName.Contains("Counter", StringComparison.OrdinalIgnoreCase)
                            || !displayName.Contains("Strike", StringComparison.OrdinalIgnoreCase)) continue;
                        var location = child?.GetValue("InstallLocation") as string;
                        if (location is not null && IsLocalAbsolute(location)) locations.Add(location);
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
                foreach (var location in locations) yield return location;
            }
        }
    }
}

/// <summary>
/// Holds a validated installation, its display title and the label of the first source that found
/// it.
/// </summary>
public sealed record DetectedGame(GameInstallation Installation, string Title, string Source);
