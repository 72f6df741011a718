/*
 * Decides whether a recipe that a profile cannot run would run once the profile's allowlist is
 * widened, asks the user, and writes accepted hosts into settings.json. Missing gathers every host
 * the recipe reaches from its URLs and vault refs and keeps those the profile does not match. It
 * answers with them only when each qualifies as a plain host and a trial widening built by With
 * passes both Guards.CheckHosts and VaultRefs. AskAndPersistAsync shows AskText through the
 * prompt, and on a yes Persist has Merge append the hosts to the profile's array, then replaces
 * the file through a temporary copy.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>An "ask" that may widen a profile's allowlist, because the recipe did something the
/// profile cannot do.</summary>
public static class ProfileWidening
{
    /// <summary>The options settings.json is written back with: indented, and non-ASCII text
    /// kept as it is.</summary>
    static readonly JsonSerializerOptions Written = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>What the profile is missing, when the only thing missing is allowed to be
    /// added: null means "no" and the recipe goes nowhere.</summary>
    public static IReadOnlyList<string>? Missing(
        LocalRecipe recipe,
        string? profile,
        IReadOnlyDictionary<string, string[]> allowlistByProfile)
    {
        if (string.IsNullOrWhiteSpace(profile) || !allowlistByProfile.TryGetValue(profile, out var allowed))
            return null;    // no profile, or one the file does not name: nothing to widen
        // This first pass is made with no host list, and only an error in the refs stops here; the
        // last line repeats the call against the widened list.
        var (refs, error) = VaultRefs.Of(recipe.Document, null);
        if (error != null)
            return null;    // a vault ref that does not say where it may be used

        // Everything the recipe reaches: every URL in it and every host a ref may be sent for.
        var hosts = new List<string>();
        // Keeps hosts in order of first appearance with no duplicates, so two URLs on one host
        // give a single entry.
        static void Add(List<string> into, string host)
        {
            if (!into.Contains(host))
                into.Add(host);
        }
        foreach (var url in Guards.UrlsIn(Guards.WithoutParamPatterns(recipe.Document)))
        {
            // A relative URL or a scheme such as ftp makes the whole answer null rather than
            // skipping that URL.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("https" or "http"))
                return null;    // odd schemes are the recipe's problem, not ours to widen for
            // Uri gives http(s) hosts in lower case, which matters for the lowercase-only pattern
            // in Qualifies.
            Add(hosts, uri.Host);
        }
        foreach (var host in refs.SelectMany(r => r.Hosts))
            Add(hosts, host);
        // A host counts as met when any allowed entry matches it through Guards.HostMatches; unmet
        // keeps the first-appearance order.
        var unmet = hosts.Where(h => !allowed.Any(suffix => Guards.HostMatches(h, suffix))).ToList();
        if (unmet.Count == 0)
            return null;        // the profile was not what was missing: the old message stands

        // Widened to everything the recipe reaches, not only to the part that failed. A host
        // that does not qualify as a pattern: the recipe goes nowhere.
        if (unmet.Any(h => !Qualifies(h)))
            return null;
        // Only a trial copy; nothing is written until the user says yes and Persist runs.
        var widened = With(allowlistByProfile, profile, unmet);
        // Without a passing verdict the recipe still has nowhere to go and "yes" would end in
        // a second refusal.
        var verdict = Guards.CheckHosts(recipe.AsJob(profile, null), widened);
        if (!verdict.Allowed)
            return null;
        // The returned list is exactly what AskText shows and Persist adds.
        return VaultRefs.Of(recipe.Document, widened[profile]).error is null ? unmet : null;
    }

    /// <summary>The allowlist map with the profile's list extended by exactly the listed
    /// hosts.</summary>
    public static Dictionary<string, string[]> With(
        IReadOnlyDictionary<string, string[]> allowlistByProfile,
        string profile,
        IReadOnlyList<string> hosts)
    {
        var widened = allowlistByProfile.ToDictionary(
            p => p.Key, p => p.Value, StringComparer.Ordinal);
        // A profile absent from the map starts from an empty list.
        var current = widened.GetValueOrDefault(profile) ?? [];
        // Existing entries come first, then hosts not already present; with current ["a.com"] and
        // hosts ["a.com", "b.com"] the result is ["a.com", "b.com"].
        widened[profile] = [.. current,
            .. hosts.Where(h => !current.Contains(h, StringComparer.Ordinal))];
        return widened;
    }

    /// <summary>Plain registrable-looking hosts: at least one dot (never a bare TLD), not an IP
    /// address, no all-digit last label, and nothing that is a local zone.</summary>
    public static bool Qualifies(string host)
    {
        // The pattern wants lower-case labels of letters, digits and inner hyphens, at least two
        // of them, so "Example.com" and "-a.com" both fail.
        if (host.Length is < 4 or > 253 || !Exact.IsMatch(host))
            return false;
        if (System.Net.IPAddress.TryParse(host, out _) || host[(host.LastIndexOf('.') + 1)..].All(char.IsAsciiDigit))
            return false;
        // Only the ending counts: "printer.lan" fails, while "lan.example.com" passes.
        return host != "localhost"
            && !LocalSuffixes.Any(s => host.EndsWith(s, StringComparison.Ordinal));
    }

    static readonly System.Text.RegularExpressions.Regex Exact = new(
        @"^(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$");

    static readonly string[] LocalSuffixes =
        [".localhost", ".local", ".internal", ".lan", ".home.arpa", ".intranet"];

    /// <summary>The question put to the user: which recipe, which profile and exactly the
    /// hosts it would be widened by.</summary>
    public static string AskText(string recipeTitle, string profile, IReadOnlyList<string> hosts) =>
        $"Opskriften «{OneLine(recipeTitle)}» vil bruge profilen «{profile}», " +
        $"som ikke må nå:\n{string.Join("\n", hosts.Select(h => "   • " + h))}\n\n" +
        $"Må profilen fremover også nå {(hosts.Count == 1 ? "den vært" : "de værter")}? " +
        "Profilen kan have logins — sig kun ja hvis du kender opskriften.";

    /// <summary>A title can carry a right-to-left override (U+202E); control and directional
    /// formatting characters are dropped so the line reads as written.</summary>
    static string OneLine(string value) => new(
        value.Where(c => !char.IsControl(c) && c is not (
            '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E'
            or '\u2066' or '\u2067' or '\u2068' or '\u2069')).ToArray());

    /// <summary>The hosts added to the profile's array in settings.json. Returns the new text,
    /// or in <c>Moved</c> why the file is left alone: unreadable, not an object, no profiles
    /// table or no array for the profile. The value is re-serialised.</summary>
    public static (string? Text, string? Moved) Merge(
        string json,
        string profile,
        IReadOnlyList<string> hosts)
    {
        // Comments and trailing commas are tolerated, as in a hand-edited file.
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json, default(JsonNodeOptions?), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
        }
        catch (JsonException error)
        {
            // On a parse error the file is left as it is and the reason is returned.
            return (null, $"settings.json kan ikke læses ({error.Message}) og røres derfor ikke");
        }
        if (root is not JsonObject document)
            return (null, "settings.json er ikke et JSON-objekt og røres derfor ikke");
        // The profiles key is found case-insensitively, so "Profiles" works; when several keys
        // match, the first in document order wins.
        var profilesName = document.Select(p => p.Key).FirstOrDefault(
            k => string.Equals(k, "profiles", StringComparison.OrdinalIgnoreCase));
        if (profilesName is null || document[profilesName] is not JsonObject profiles)
            return (null, "settings.json har ingen profiler");
        // The profile name must match its key exactly, and a profile missing from the file is not
        // created.
        if (profiles[profile] is not JsonArray profileHosts)
            return (null,
                $"profilen '{profile}' står ikke i settings.json — en udvidelse opretter den ikke");
        // Non-string entries are ignored for the comparison but stay in the array.
        var present = profileHosts.Select(n => n is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>() : null).Where(h => h != null).ToHashSet(StringComparer.Ordinal);
        // Distinct keeps a host that appears twice in the input from being appended twice.
        var missing = hosts.Where(h => !present.Contains(h)).Distinct(StringComparer.Ordinal).ToList();
        if (missing.Count == 0)
            return (json, null);
        foreach (var host in missing)
            profileHosts.Add(host);
        // Re-serialising drops the file's comments and re-indents the whole document.
        return (root.ToJsonString(Written), null);
    }

    /// <summary>What the user said yes to, written back to settings.json. Returns null when
    /// written or when nothing was missing, otherwise why the file was not changed; the caller
    /// says so and stops.</summary>
    public static string? Persist(string settingsFile, string profile, IReadOnlyList<string> hosts)
    {
        try
        {
            if (!File.Exists(settingsFile))
                return $"{settingsFile} findes ikke";
            var json = File.ReadAllText(settingsFile);
            var (text, refused) = Merge(json, profile, hosts);
            if (refused != null)
                return refused;
            if (text == json)
                return null;     // nothing to add
            // temp + move: the user's file is never left half-written.
            var temporary = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(settingsFile))!, $".settings-{Guid.NewGuid():N}.tmp");
            try
            {
                // The temporary file sits in the settings file's own directory, so the move
                // replaces the file within one folder.
                File.WriteAllText(temporary, text!);
                File.Move(temporary, settingsFile, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is gone; this only removes it when
                // the write or the move failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            return null;
        }
        // IOException is not UnauthorizedAccessException (a read-only settings.json
        // throws the latter directly): either one names a file nothing was written to.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Any other exception type goes on to the caller.
            return $"settings.json kunne ikke skrives: {error.Message}";
        }
    }

    /// <summary>Asks the user and, on a yes, writes the widened profile. True only when the
    /// profile was widened; every outcome is logged.</summary>
    public static async Task<bool> AskAndPersistAsync(
        IProfileWidenPrompt? prompt,
        string settingsFile,
        string recipeTitle,
        string profile,
        IReadOnlyList<string> hosts,
        Action<string> log,
        CancellationToken ct)
    {
        // With no prompt nothing is asked or logged, and the profile stays as it is.
        if (prompt is null)
            return false;
        if (!await prompt.AskAsync(AskText(recipeTitle, profile, hosts), ct))
        {
            log($"profilen '{profile}' blev ikke udvidet — du sagde nej");
            return false;
        }
        // Persist also returns null when every host was already present, so that case is logged as
        // widened and returns true.
        var failure = Persist(settingsFile, profile, hosts);
        if (failure != null)
        {
            log($"profilen '{profile}' kunne ikke udvides — {failure}");
            return false;
        }
        log($"profil udvidet: {profile} må nu også nå {string.Join(", ", hosts)}");
        return true;
    }
}
