/*
 * Ties a child process's life to the tray's: when the tray process ends, the child is killed with
 * it, so no engine or trace viewer is left running without its tray.
 */
using System.Diagnostics;

namespace Jalranor.Services;

public static class JobObject
{
    public static void KillOnTrayExit(Process process)
    {
        // ProcessExit also runs after Ctrl+C, because the tray service turns that into a normal end.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { if (!process.HasExited) process.Kill(); } catch (Exception) { /* allerede væk */ }
        };
    }
}
