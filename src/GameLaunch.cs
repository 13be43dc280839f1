/*
 * Builds process start settings that run the game executable from its install folder, with fixed
 * game arguments, a launcher version tag and a server to connect to. One path uses a join ticket's
 * token and server, and the other uses the community server.
 */
using System.Diagnostics;

namespace Belvetra.Launcher;

public static class GameLaunch
{
    public const string CommunityServer = "cs1.esports.example:27025";

    public static ProcessStartInfo CreateGuestStartInfo(GameInstallation installation)
    {
        var startInfo = new ProcessStartInfo(installation.Executable)
        {
            UseShellExecute = false,
            WorkingDirectory = installation.Directory
        };

        foreach (var argument in new[] { "-game", "cstrike", "+setinfo", "_belvetra", "", "+setinfo", "_nv", LauncherPolicy.CurrentVersion, "+connect", CommunityServer })
            startInfo.ArgumentList.Add(argument);

        return startInfo;
    }

    public static ProcessStartInfo CreateStartInfo(GameInstallation installation, JoinLink ticket)
    {
        var startInfo = new ProcessStartInfo(installation.Executable)
        {
            UseShellExecute = false,
            WorkingDirectory = installation.Directory
        };

        // ArgumentList passes each entry as its own argument, so values such as the ticket token
        // need no manual quoting.
        foreach (var argument in new[]
        {
            "-game", "cstrike",
            "+setinfo", "_belvetra", ticket.Token,
            "+setinfo", "_nv", LauncherPolicy.CurrentVersion,
            "+connect", ticket.Server
        })
            startInfo.ArgumentList.Add(argument);

        return startInfo;
    }
}
