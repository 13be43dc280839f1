/*
 * Adds .NET Framework 4.8 versions of newer startup and library calls, so calling code keeps the
 * newer call forms; the Path and MailAddress helpers are static members attached to those types
 * through extension blocks.
 */
using System.Net.Mail;

namespace Belvetra.Launcher;

/// <summary>
/// What the WinForms generator and newer .NET give, written for .NET Framework 4.8.
/// </summary>
static class ApplicationConfiguration
{
    /// <summary>
    /// Call once before any window is created, since SetCompatibleTextRenderingDefault throws after
    /// one exists.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

static class FrameworkCompatibility
{
    extension(Path)
    {
        // Where '/' is the separator, only a leading '/' counts. Otherwise "C:\a", "C:/a" and
        // "\\server\share" are full, while "C:a" and "\a" are not.
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/' ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/'
                  || path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/';
    }

    extension(MailAddress)
    {
        public static bool TryCreate(string address, out MailAddress? result)
        {
            // Null, empty or malformed input returns false with a null result, because
            // ArgumentNullException derives from ArgumentException; any other exception
            // propagates.
            try { result = new MailAddress(address); }
            catch (Exception ex) when (ex is FormatException or ArgumentException) { result = null; }
            return result is not null;
        }
    }
}
