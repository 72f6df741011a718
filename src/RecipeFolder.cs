/*
 * Turns recipe JSON text into LocalRecipe values and decides which browser profile runs each one.
 * List walks the recipes folder in sorted order and routes every file through LoadOne and Parse,
 * splitting the results into loaded recipes and broken ones with a reason each. RemoteRecipe also
 * calls Parse directly on downloaded text. ChooseProfile then works from a parsed recipe plus the
 * allowlist per profile, and Hosts supplies the URL hosts used both for creating a profile and for
 * error messages.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>En opskrift hentet fra en adresse, sammen med den tekst den blev hentet som.</summary>
public sealed record FetchedRecipe(ProtocolRequest Request, LocalRecipe Recipe, string Text)
{
    /// <summary>
    /// Fingerprints the job that AsJob builds for the given profile, passing null as its second
    /// argument.
    /// </summary>
    public string Fingerprint(string profile) => Recipe.AsJob(profile, null).Fingerprint();
}

/// <summary>
/// Det der ligger i recipes\. Trayens egne filer (.result og .seen) springes over, og listen
/// sorteres, så status om hvad der ligger i mappen ikke afhænger af filsystemets
/// sorteringsrækkefølge.
/// </summary>
public static class RecipeFolder
{
    public static RecipeListing List(string dir)
    {
        // A missing folder yields an empty listing instead of an exception.
        if (!Directory.Exists(dir))
            return new RecipeListing([], []);

        var kept = new List<LocalRecipe>();
        var broken = new List<BrokenRecipe>();
        // Sorting ordinally and ignoring case fixes the order on every file system, e.g. b.json
        // and A.json always list as A.json, b.json.
        foreach (var path in Directory.EnumerateFiles(dir, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            // GetFileNameWithoutExtension strips only .json, so the slug.result.json written at
            // ResultPath becomes slug.result and is skipped below; slug.seen.json is skipped the
            // same way.
            var name = System.IO.Path.GetFileNameWithoutExtension(path);
            if (name.EndsWith(".result", StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith(".seen", StringComparison.OrdinalIgnoreCase))
                continue;

            // Parse returns an error whenever it returns no recipe, which is why error! holds in
            // the broken branch.
            var (recipe, error) = LoadOne(path);
            if (recipe is not null) kept.Add(recipe);
            else broken.Add(new BrokenRecipe(path, error!));
        }

        return new RecipeListing(kept, broken);
    }

    public static (LocalRecipe? Recipe, string? Error) LoadOne(string path)
    {
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure becomes a broken entry carrying the exception message instead of
            // aborting the whole listing.
            return (null, ex.Message);
        }

        // The file name minus .json becomes the slug, so recipes\foo.json gets slug foo.
        return Parse(text, System.IO.Path.GetFileNameWithoutExtension(path), path);
    }

    public static (LocalRecipe? Recipe, string? Error) Parse(string text, string slug, string path)
    {
        // Checks run in a fixed order and the first failure wins: valid JSON, an object root, a
        // non-empty steps array, watermarks, OAuth, then hosts.
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(text);
        }
        catch (JsonException ex)
        {
            return (null, "ikke gyldig JSON: " + ex.Message);
        }

        if (parsed is not JsonObject doc) return (null, "filen er ikke et JSON-objekt");
        if (doc["steps"] is not JsonArray steps || steps.Count == 0)
            return (null, "opskriften har ingen 'steps'");

        // Each watermark must name a parameter declared under params, and its As name must appear
        // as a string in the result array; otherwise the recipe is rejected.
        foreach (var mark in Watermarks.Of(doc))
        {
            if ((doc["params"] as JsonObject)?[mark.Param] is null)
                return (null, $"trinnet henter 'knownIn': \"{mark.Param}\", men opskriften erklærer ingen parameter med det navn");
            if (doc["result"] is not JsonArray columns ||
                !columns.Any(n => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String && v.GetValue<string>() == mark.As))
                return (null, $"trinnet lægger sin høst i \"{mark.As}\", men 'result' beder ikke om den — så kan vandmærket aldrig flytte sig");
        }

        // OAuthSpec.Parse supplies its own error text, which is passed through unchanged.
        var (oauth, oauthError) = OAuthSpec.Parse(doc, slug);
        if (oauthError is not null) return (null, oauthError);

        var declaredHosts = new List<string>();
        // hosts is optional; when present it must be an array of valid host names, and duplicates
        // are dropped in first-seen order, so ["a.dk","a.dk"] gives ["a.dk"].
        if (doc["hosts"] is { } node)
        {
            if (node is not JsonArray hosts)
                return (null, "'hosts' skal være en liste af værtsnavne");
            foreach (var item in hosts)
            {
                var host = Text(item);
                if (host is null || !IsHostName(host))
                    return (null, $"'hosts' indeholder '{item}', som ikke er et værtsnavn (fx youtube.com)");
                if (!declaredHosts.Contains(host)) declaredHosts.Add(host);
            }
        }

        // The title falls back to the slug when name is missing or not a string.
        return (new LocalRecipe
        {
            Slug = slug,
            Path = path,
            Title = Text(doc["name"]) ?? slug,
            Description = Text(doc["description"]),
            Document = doc.DeepClone(),
            DeclaredProfile = Text(doc["profile"]),
            DeclaredHosts = declaredHosts,
            OAuth = oauth,
        }, null);
    }

    /// <summary>
    /// Vælger profilen opskriften køres med: den filen selv erklærer, ellers den ene profil hvis
    /// allowlist tillader opskriftens værter. Flere mulige eller ingen er ikke et gæt.
    /// </summary>
    public static ProfileChoice ChooseProfile(LocalRecipe recipe, IReadOnlyDictionary<string, string[]> allowlistByProfile)
    {
        if (!string.IsNullOrWhiteSpace(recipe.DeclaredProfile))
        {
            var declared = recipe.DeclaredProfile;
            // A declared profile that exists is used as is, with WidenHosts taken from
            // ProfileWidening.Missing for that profile.
            if (allowlistByProfile.ContainsKey(declared))
                return ProfileChoice.Use(declared) with { WidenHosts = ProfileWidening.Missing(recipe, declared, allowlistByProfile) };

            // A declared but unknown profile can only be created from hosts: those in the
            // document's URLs plus the hosts array, merged without duplicates.
            var wanted = Hosts(recipe.Document)
                .Concat(recipe.DeclaredHosts)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (wanted.Count == 0)
                return ProfileChoice.Cannot("filen beder om profilen '" + declared + "', som ikke findes, og nævner ingen værter den kan oprettes med.\n\nSkriv \"hosts\": [\"eksempel.dk\"] i opskriftens rod.");
            return ProfileChoice.Create(declared, wanted);
        }

        // Without a declared profile, each profile is tested with Guards.CheckHosts; ordinal
        // sorting keeps the list shown in the error message stable.
        var fitting = allowlistByProfile.Keys
            .Where(profile => Guards.CheckHosts(recipe.AsJob(profile, null), allowlistByProfile).Allowed)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();
        // Exactly one fitting profile is used; zero or several produce a Cannot with advice
        // instead of a pick.
        if (fitting.Count == 1)
            return ProfileChoice.Use(fitting[0]);

        var hosts = Hosts(recipe.Document);
        if (fitting.Count == 0)
            return ProfileChoice.Cannot("ingen profil på denne maskine må nå " +
                (hosts.Count == 0 ? "de adresser opskriften bruger" : string.Join(", ", hosts)) +
                ".\n\nRet allowlisten i settings.json, eller skriv \"profile\": \"<navn>\" i opskriften.");

        return ProfileChoice.Cannot("flere profiler kan køre den (" + string.Join(", ", fitting) +
            ").\n\nSkriv \"profile\": \"<navn>\" i opskriftens rod, så er valget filens og ikke et gæt.");
    }

    public static string ResultPath(string dir, string slug) =>
        System.IO.Path.Combine(dir, slug + ".result.json");

    private static bool IsHostName(string host)
    {
        var length = host.Length;
        // Rejects names of three characters or fewer, names over 253, names without a dot, and
        // names with a leading or trailing dot; "a.b" fails on length while "ab.c" passes.
        if (length <= 3 || length > 253 || !host.Contains('.') || host.StartsWith('.') || host.EndsWith('.'))
            return false;

        // Only lowercase ASCII letters, digits, hyphen and dot pass, so "YouTube.com" is refused
        // for its capitals.
        return host.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.');
    }

    /// <summary>
    /// Returns null for anything but a JSON string, so a number or an array counts as absent.
    /// </summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;

    public static List<string> Hosts(JsonNode document)
    {
        var seen = new List<string>();
        // Only absolute URLs count, and hosts keep first-seen order without duplicates.
        foreach (var url in Guards.UrlsIn(document))
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !seen.Contains(uri.Host))
                seen.Add(uri.Host);
        }

        return seen;
    }
}
