/*
 * Checks the launcher's local pieces against real files on disk: join link parsing and its error
 * messages, validation of a chosen game executable, reading Steam library folder lists, discovery
 * in a searched folder, the configuration round trip, and the command lines for joining and guest
 * play. Install builds a game folder that the installation tests then resolve.
 */
using Xunit;

namespace Belvetra.Launcher.Tests;

public class GameTests
{
    /// <summary>
    /// 43 characters; the short-token case shows that a much shorter one is refused.
    /// </summary>
    const string Token = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJ0123456";
    const string Match = "0f8fad5b-d9cb-469f-a165-70867728950e";

    /// <summary>
    /// Creates root/cstrike, optionally with a liblist.gam, and copies an existing assembly in as
    /// the executable: the launcher's own by default, or the given source file.
    /// </summary>
    static string Install(string root, string name = "hl.exe", bool liblist = true, string? source = null)
    {
        Directory.CreateDirectory(Path.Combine(root, "cstrike"));
        if (liblist) File.WriteAllText(Path.Combine(root, "cstrike", "liblist.gam"), "game \"Counter-Strike\"\n");
        var executable = Path.Combine(root, name);
        File.Copy(source ?? typeof(JoinLink).Assembly.Location, executable, true);
        return executable;
    }

    /// <summary>
    /// Only builds a unique path; Install creates the folder, and nothing deletes it afterwards.
    /// </summary>
    static string TemporaryFolder() => Path.Combine(Path.GetTempPath(), "belvetra-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void ParsesAJoinLink()
    {
        var link = JoinLink.Parse($"belvetra://join?token={Token}&server=cs1.esports.example:27025&match={Match}");
        Assert.Equal(new JoinLink(Token, "cs1.esports.example:27025", Guid.Parse(Match)), link);
    }

    [Theory]
    [InlineData("https://join?token=" + Token + "&server=cs.example:27015&match=" + Match, "El enlace de partida no es válido.")]
    [InlineData("belvetra://join?token=" + Token + "&token=" + Token + "&match=" + Match, "El enlace tiene parámetros inválidos o repetidos.")]
    [InlineData("belvetra://join?token=short&server=cs.example:27015&match=" + Match, "El ticket o el servidor de partida no son válidos.")]
    [InlineData("belvetra://join?token=" + Token + "&server=cs.example:0080&match=" + Match, "El puerto del servidor no es válido.")]
    public void RefusesABadJoinLink(string link, string message) =>
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => JoinLink.Parse(link)).Message);

    [Fact]
    public void AcceptsTheGameLayout()
    {
        var executable = Install(TemporaryFolder());
        var installation = GameInstallation.Resolve(executable);
        Assert.Equal(executable, installation.Executable);
        Assert.Equal(Path.GetDirectoryName(executable), installation.Directory);
    }

    [Theory]
    [InlineData("launcher.exe", true, false, "Seleccioná hl.exe")]
    [InlineData("hl.exe", false, false, "El ejecutable debe estar junto a la carpeta cstrike")]
    [InlineData("hl.exe", true, true, "El archivo seleccionado no es un ejecutable válido de Windows.")]
    public void RefusesWhatIsNotTheGame(string name, bool liblist, bool library, string message)
    {
        // The library case copies the xUnit assembly under the name hl.exe, which Resolve must
        // refuse as not a valid Windows executable; StartsWith lets the messages continue with
        // more text.
        var executable = Install(TemporaryFolder(), name, liblist, library ? typeof(FactAttribute).Assembly.Location : null);
        Assert.StartsWith(message, Assert.Throws<InvalidOperationException>(() => GameInstallation.Resolve(executable)).Message);
    }

    [Fact]
    public void ReadsSteamLibraryFolders()
    {
        // Of the three entries only the absolute path survives: the relative library path is
        // dropped and the top-level contentid key is not a library.
        var folders = GameDiscovery.ParseSteamLibraryFolders(
            "\"libraryfolders\"\n{\n \"0\" { \"path\" \"/srv/steam\" }\n \"1\" { \"path\" \"relative/steam\" }\n \"contentid\" \"/not/a/library\"\n}");
        Assert.Equal(new[] { "/srv/steam" }, folders);
    }

    [Fact]
    public void FindsAGameWhereItSearches()
    {
        // Uses the real local application data folder because discovery searches there; the
        // finally block deletes this folder recursively, whatever it held before.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CS1.6");
        try
        {
            var executable = Install(root);
            Assert.Contains(GameDiscovery.FindInstalledGames(), game => game.Installation.Executable == executable && game.Source == "CS instalado");
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void SavesAndLoadsTheChosenGame()
    {
        var folder = TemporaryFolder();
        var installation = GameInstallation.Resolve(Install(folder));
        LauncherConfiguration.Save(Path.Combine(folder, "config.json"), installation);
        Assert.Equal(installation, LauncherConfiguration.Load(Path.Combine(folder, "config.json")));
    }

    [Fact]
    public void StartsTheGameWithTheTicketOrAsGuest()
    {
        var installation = GameInstallation.Resolve(Install(TemporaryFolder()));
        var match = GameLaunch.CreateStartInfo(installation, new JoinLink(Token, "cs.example:27015", Guid.Parse(Match)));
        // The join command carries the ticket and the match server; the guest one sends an empty
        // quoted ticket and targets cs1.esports.example:27025.
        Assert.Equal($"-game cstrike +setinfo _belvetra {Token} +setinfo _nv 1.2.0 +connect cs.example:27015", match.Arguments);
        Assert.Equal(installation.Directory, match.WorkingDirectory);
        var guest = GameLaunch.CreateGuestStartInfo(installation);
        Assert.Equal("-game cstrike +setinfo _belvetra \"\" +setinfo _nv 1.2.0 +connect cs1.esports.example:27025", guest.Arguments);
    }
}
