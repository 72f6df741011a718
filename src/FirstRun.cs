/*
 * What a fresh machine needs before the first command: the tray folder, a settings file with the
 * defaults, an empty log, the recipes folder and a short readme that says where things are. Explain
 * turns a failed run into a hint the user can act on.
 */
namespace Jalranor.BrowserTray;

public static class FirstRun
{
    /// <summary>Creates only what is missing; existing files are left as they are.</summary>
    public static void Ensure(string root, string settingsFile, string logFile, string readmeFile, string recipesDir)
    {
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(recipesDir);
        if (!File.Exists(settingsFile)) new TraySettings().Save();
        if (!File.Exists(logFile)) File.WriteAllText(logFile, "");
        if (!File.Exists(readmeFile))
            File.WriteAllText(readmeFile,
                "Browser-trayen kører opskrifter i en lokal browser på denne maskine.\r\n\r\n" +
                $"Opskrifter  : læg dem i {recipesDir}\r\n" +
                $"Indstillinger: {settingsFile}\r\n" +
                $"Log         : {logFile}\r\n");
    }

    /// <summary>En fejl fra en kørsel, sagt så brugeren ved hvad der kan gøres.</summary>
    public static string Explain(Exception ex, string browserServer) => ex switch
    {
        HttpRequestException => $"Motoren svarer ikke på {browserServer}. Kører trayen? ({ex.Message})",
        TaskCanceledException => $"Motoren på {browserServer} svarede ikke i tide.",
        _ => "Kørslen fejlede: " + ex.Message,
    };
}
