/*
 * Reads a publish target from JSON as either a news target or a stakeholders target, and keeps any
 * task handoff inside it or marks it unreadable. Also defines local recipes, listings of working
 * and broken recipes, and the conversion of a recipe into a job. ProfileChoice can use, create or
 * decline a profile. Apply records a profile to be created in the tray settings, and Describe
 * prints the choice.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>
/// Hvor en publicering hører hjemme.
/// </summary>
public sealed record PublishTarget
{
    public PublishKind Kind { get; init; }

    /// <summary>Den publicerings-flade der eksisterer; kun for <see cref="PublishKind.News"/>.</summary>
    public required string Audience { get; init; }

    public required string Url { get; init; }

    /// <summary>
    /// Opgaven recepten er knyttet til — den samling og den kolonne der hører til. <c>null</c> når
    /// oplægget ikke hører til en opgave.
    /// </summary>
    public TaskHandoff Handoff { get; init; }

    /// <summary>
    /// <c>true</c> når der <i>stod</i> en opgave, men den ikke kunne læses. Den må ikke blive til
    /// «ingen opgave».
    /// </summary>
    public bool HandoffUnreadable { get; init; }

    public static PublishTarget FromJson(JsonNode node)
    {
        // Any kind other than the exact string "stakeholders" becomes News, including a missing
        // kind or a null node.
        var kind = node?["kind"]?.GetValue<string>() == "stakeholders"
                       ? PublishKind.Stakeholders
                       : PublishKind.News;
        var audience = node?["audience"]?.GetValue<string>();
        var url = node?["url"]?.GetValue<string>();
        // Stakeholders targets are never rejected. Audience and url are ignored and stored as
        // empty strings. A handoff node that is present but fails to parse, such as
        // {"assemblyLineId": 5}, sets HandoffUnreadable.
        if (kind == PublishKind.Stakeholders)
            return new PublishTarget
            {
                Kind = kind,
                Audience = "",
                Url = "",
                Handoff = TaskHandoff.FromJson(node?["handoff"]),
                HandoffUnreadable = node?["handoff"] is not null && TaskHandoff.FromJson(node?["handoff"]) is null,
            };

        // A news target needs both audience and url to be non-blank. A url of "  " returns null
        // instead of a half-filled target.
        if (string.IsNullOrWhiteSpace(audience) || string.IsNullOrWhiteSpace(url)) return null;
        var handoffNode = node?["handoff"];
        var handoff = TaskHandoff.FromJson(handoffNode);
        return new PublishTarget
        {
            Kind = kind,
            Audience = audience,
            Url = url,
            Handoff = handoff,
            HandoffUnreadable = handoffNode is not null && handoff is null,
        };
    }
}

/// <summary>En samling og en kolonne — hvad en recept skal lande i.</summary>
public sealed record TaskHandoff
{
    public required string AssemblyLineId { get; init; }

    public required string ColumnId { get; init; }

    public static TaskHandoff FromJson(JsonNode node)
    {
        // Null, arrays and plain values all yield null, so the caller's unreadable check sees them
        // as broken handoffs.
        if (node is not JsonObject o) return null;
        var line = Text(o["assemblyLineId"]);
        var column = Text(o["columnId"]);
        // Both ids must be non-blank JSON strings. A numeric columnId such as 3 fails in Text and
        // rejects the whole handoff.
        if (string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(column)) return null;
        return new TaskHandoff { AssemblyLineId = line, ColumnId = column };
    }

    /// <summary>
    /// Kun en rigtig JSON-<i>streng</i> tæller; alt andet giver <c>null</c>.
    /// </summary>
    static string Text(JsonNode node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
}

public static class JobOutcomeExtensions
{
    /// <summary>
    /// Every outcome other than Success maps to "failure".
    /// </summary>
    public static string Wire(this JobOutcome outcome) => outcome == JobOutcome.Success ? "success" : "failure";
}

/// <summary>En lokal opskrift fra disken.</summary>
public sealed record LocalRecipe
{
    public required string Slug { get; init; }

    public required string Path { get; init; }

    public required string Title { get; init; }

    public string Description { get; init; }

    public required JsonNode Document { get; init; }

    public BridgeRequest Bridge { get; init; }

    public string DeclaredProfile { get; init; }

    public IReadOnlyList<string> DeclaredHosts { get; init; } = Array.Empty<string>();

    public OAuthSpec OAuth { get; init; }

    /// <summary>
    /// The job id is the slug with a "lokal:" prefix, so slug "login" gives "lokal:login". The job
    /// has no task id and no publish target.
    /// </summary>
    public RecipeJob AsJob(string profile, string channel) => new()
    {
        JobId = "lokal:" + Slug,
        RunId = "lokal",
        Document = Document,
        Profile = profile,
        Channel = channel,
        TaskId = null,
        Publish = null,
    };
}

/// <summary>
/// En forvist opskrift og hvorfor den forsvandt.
/// </summary>
public sealed record BrokenRecipe(string Path, string Reason);

/// <summary>Opskrifterne og de forvistes.</summary>
public sealed record RecipeListing(IReadOnlyList<LocalRecipe> Recipes, IReadOnlyList<BrokenRecipe> Broken);

/// <summary>
/// Hvilken profil-navneplads en recept taler under — og hvad det koster, eller ikke koster, at bruge den.
/// </summary>
public sealed record ProfileChoice(string Profile, string Reason)
{
    /// <summary>Vært-lister der skal på en profil der <i>oprettes</i>.</summary>
    public IReadOnlyList<string> NewHosts { get; init; }

    /// <summary>Vært-lister hos en <i>eksisterende</i> profil der mangler.</summary>
    public IReadOnlyList<string> WidenHosts { get; init; }

    /// <summary>
    /// Use and Create leave Reason null, and Cannot leaves Profile null. Apply and Describe branch
    /// on those nulls.
    /// </summary>
    public static ProfileChoice Use(string profile) => new(profile, null);

    public static ProfileChoice Create(string profile, IReadOnlyList<string> hosts) => new(profile, null) { NewHosts = hosts };

    public static ProfileChoice Cannot(string reason) => new(null, reason);

    /// <summary>Optager en profil der skal oprettes i <see cref="TraySettings.Profiles"/>; en eksisterende profil røres ikke.</summary>
    public TraySettings Apply(TraySettings settings)
    {
        // Settings come back unchanged when there is nothing to create, no profile, or the profile
        // already exists. WidenHosts is never applied here.
        if (NewHosts is null || Profile is null || settings.Profiles.ContainsKey(Profile)) return settings;
        // The profile map is copied before the new entry is added, so the incoming settings object
        // keeps its old map.
        var profiles = new Dictionary<string, string[]>(settings.Profiles) { [Profile] = NewHosts.ToArray() };
        return settings with { Profiles = profiles };
    }

    /// <summary>
    /// NewHosts takes priority over WidenHosts, then the plain name. Create("work", ["a.com",
    /// "b.com"]) gives "work (ny — oprettes med adgang til a.com, b.com)", and Cannot gives "kan
    /// ikke vælges".
    /// </summary>
    public string Describe() => NewHosts is not null ? $"{Profile} (ny — oprettes med adgang til {string.Join(", ", NewHosts)})"
                              : WidenHosts is not null ? $"{Profile} (mangler {string.Join(", ", WidenHosts)} — du spørges før den udvides)"
                              : Profile ?? "kan ikke vælges";
}
