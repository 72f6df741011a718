/*
 * Builds per-user, per-home-folder names: an 8-hex-character tag from the normalized root path,
 * used in a pipe name and a session-local mutex name.
 */
namespace Jalranor.BrowserTray;

public static class InstanceNames
{
    public static string HomeTag(string root) =>
        Hashing.Sha256Hex(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant())[..8];

    public static string Pipe(string user, string homeTag) => $"jalranor-browser-tray.{user}.{homeTag}";
    public static string Mutex(string user, string homeTag) => $@"Local\jalranor-browser-tray.{user}.{homeTag}";
}
