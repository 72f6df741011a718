namespace Jalranor.BrowserTray;

/// <summary>The one factory that decides what the "may profile X also reach these hosts?"
/// question is, and whether any question is asked at all.</summary>
public static class ProfileWidenPrompts
{
    /// <summary>Null when nothing can present the question; then no widening is asked.</summary>
    public static Func<IProfileWidenPrompt>? Default { get; set; }
}
