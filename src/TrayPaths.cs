/*
 * Central file locations under one root, exposed as static properties so every caller resolves the
 * same paths. The root is recomputed on each access: BROWSER_TRAY_HOME wins when set, otherwise
 * .jalranor\browser-tray under the user profile is used, and every other path is a fixed name under
 * it.
 */
using System.Text.Json;

namespace Jalranor.BrowserTray;

/// <summary>Hvor trayen skriver. Statikere, så kommandolinjen og nativespejlet kan bruge det samme.</summary>
public static class TrayPaths
{
    public static string Root =>
        Environment.GetEnvironmentVariable("BROWSER_TRAY_HOME") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".jalranor", "browser-tray");

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    public static string ApprovalsFile => Path.Combine(Root, "approved-recipes.txt");

    public static string CredentialFile => Path.Combine(Root, "credential.json");

    public static string LogFile => Path.Combine(Root, "tray.log");

    public static string RecipesDir => Path.Combine(Root, "recipes");

    public static string ReadmeFile => Path.Combine(Root, "LÆS-MIG.txt");
}
