/*
 * Describes how an engine start ended; the factories set the flags consistently: Running sets Ok
 * and optionally Adopted, Failed clears both, and PortUnusable additionally sets PortBlocked.
 */
namespace Jalranor.BrowserTray;

// Udfaldet af at starte motoren: kører (evt. en adopteret, allerede kørende motor), fejlede,
// eller porten kunne ikke bruges.
public sealed record EngineStart(bool Ok, bool Adopted = false,
    string? Headline = null, string? Detail = null, bool PortBlocked = false)
{
    public static EngineStart Running(bool adopted) => new(true, adopted);
    public static EngineStart Failed(string headline, string detail) => new(false, false, headline, detail);
    public static EngineStart PortUnusable(string headline, string detail) => new(false, false, headline, detail, true);
}
