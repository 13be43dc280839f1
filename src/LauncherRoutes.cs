/*
 * Recognizes the community-home deep link, with or without a trailing slash, in any letter case.
 */
namespace Belvetra.Launcher;

public static class LauncherRoutes
{
    public static bool IsCommunityHome(string value) =>
        value.Equals("belvetra://community", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("belvetra://community/", StringComparison.OrdinalIgnoreCase);
}
