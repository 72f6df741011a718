/*
 * Names a recipe by owner, repo, slug and commit, and derives from them the raw file URL at that
 * commit, a page URL and a short source label.
 */
namespace Jalranor.BrowserTray;

public sealed record ProtocolRequest(
    ProtocolAction Action,
    string Owner,
    string Repo,
    string Slug,
    string Sha)
{
    public IReadOnlyDictionary<string, string> Params { get; init; } =
        new Dictionary<string, string>();

    public Delivery Deliver { get; init; }

    public string BytesUrl =>
        $"https://raw.githubusercontent.com/{Owner}/{Repo}/{Sha}/recipes/{Slug}.json";

    public string PageUrl => "https://jalranor.example/browser/recipes/" + Owner + "/" + Repo;

    /// <summary>
    /// Sha needs at least seven characters, or the range throws.
    /// </summary>
    public string ShortSha => Sha[..7];

    public string Source => $"{Owner}/{Repo} @ {ShortSha}";
}
