/*
 * Vets a recipe job before the tray runs it. Each Check method returns a Verdict that is either Ok
 * or a refusal with a Danish reason. CheckAll runs six of them in a fixed order and stops at the
 * first refusal. Host checks walk the recipe JSON for strings containing "://" and match their
 * hosts by domain suffix against the profile's allowlist, and CheckParams fills {{name}}
 * placeholders in the steps with the job's values and checks the resulting URLs again. CheckVault,
 * CheckPublish and CheckHandoff are not among the checks CheckAll runs.
 */
namespace Jalranor.BrowserTray;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class Guards
{
    /// <summary>
    /// Upper bound on a parameter value's length in UTF-16 chars; CheckParams refuses longer
    /// values.
    /// </summary>
    public const int MaxParamLength = 2048;

    /// <summary>
    /// Verbs that only observe the page; CheckHumanGate lets these through without a prior "human"
    /// step, and the comparison ignores case, so "GOTO" counts too.
    /// </summary>
    public static readonly HashSet<string> ReadVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "goto", "collect", "scrollCollect", "readFrame", "screenshot", "assert",
        "waitForUrl", "waitForText", "human", "wait", "openEach", "expand", "media",
        "forEach"
    };

    /// <summary>
    /// CheckHumanGate refuses any verb outside ReadVerbs before a human step either way; this set
    /// only picks which refusal message is used.
    /// </summary>
    public static readonly HashSet<string> WriteVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "click", "fill", "type", "press", "download", "upload"
    };

    /// <summary>
    /// Captures a placeholder name without surrounding whitespace: the leading \s* eats spaces
    /// before it and the lazy group stops before trailing ones, so "{{ q }}" captures "q".
    /// </summary>
    private static readonly Regex ParamRef = new(@"\{\{\s*([^}]+?)\s*\}\}");

    /// <summary>
    /// Result of one check: Allowed with a null Reason, or refused with a readable reason.
    /// </summary>
    public sealed record Verdict(bool Allowed, string? Reason)
    {
        public static Verdict No(string reason) => new(false, reason);

        public static readonly Verdict Ok = new(true, null);
    }

    public static Verdict CheckHosts(RecipeJob job, IReadOnlyDictionary<string, string[]> allowlistByProfile)
    {
        if (string.IsNullOrWhiteSpace(job.Profile))
            return Verdict.No("opskriften har ingen profil, så der er ingen allowlist at holde den mod");
        if (!allowlistByProfile.TryGetValue(job.Profile, out var suffixes) || suffixes.Length == 0)
            return Verdict.No($"profilen '{job.Profile}' har ingen domæne-allowlist på denne maskine "
                              + "— installér opskriften fra opskriftssiden én gang, så følger profilen med");

        // Patterns are stripped first because a regex in a parameter spec can contain "://"
        // without being a URL.
        foreach (var url in UrlsIn(WithoutParamPatterns(job.Document)))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return Verdict.No($"kan ikke læse URL'en '{url}' — afvises frem for at gættes på");
            if (uri.Scheme != "https" && uri.Scheme != "http")
                return Verdict.No($"'{url}' er hverken http eller https");
            if (!suffixes.Any(suffix => HostMatches(uri.Host, suffix)))
                return Verdict.No($"profilen '{job.Profile}' må ikke nå {uri.Host}");
        }
        return Verdict.Ok;
    }

    /// <summary>Sletter patterns i opskriftens parameterbeskrivelser — et regulært udtryk er ikke et domæne.</summary>
    internal static JsonNode WithoutParamPatterns(JsonNode document)
    {
        // Without a params object there is nothing to strip, and the original node is returned
        // uncopied.
        if (document["params"] is not JsonObject) return document;
        // Works on a clone so the job's document keeps its patterns, which CheckParams still reads
        // from the original.
        var copy = document.DeepClone();
        foreach (var (_, spec) in (JsonObject)copy["params"]!)
            if (spec is JsonObject o) o.Remove("pattern");
        return copy;
    }

    /// <summary>
    /// Accepts parameter values only if each is declared, not secret, not a watermark, a string of
    /// at most MaxParamLength chars with no control or direction characters, and matches its
    /// declared pattern if one exists. Then it substitutes the values into the step strings and
    /// checks each filled URL against the profile allowlist and the recipe's own hosts list. A job
    /// with no params is Ok without that URL check.
    /// </summary>
    public static Verdict CheckParams(RecipeJob job, IReadOnlyDictionary<string, string[]> allowlistByProfile)
    {
        var given = job.Params;
        if (given is null || given.Count == 0) return Verdict.Ok;

        var declared = job.Document["params"] as JsonObject;
        // Names of watermark parameters; per the refusal below, the tray writes these itself, so a
        // job may not supply them.
        var watermarks = Watermarks.Of(job.Document).Select(w => w.Param).ToHashSet(StringComparer.Ordinal);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var (name, node) in given)
        {
            if (declared is null || !declared.ContainsKey(name))
                return Verdict.No($"parameteren '{name}' er ikke erklæret i opskriften");
            // Only a literal JSON true marks a secret; "secret": "yes" does not.
            if ((declared[name]?["secret"] as JsonValue)?.GetValueKind() == JsonValueKind.True)
                return Verdict.No($"parameteren '{name}' er hemmelig og kan ikke sættes af et job");
            if (watermarks.Contains(name))
                return Verdict.No($"parameteren '{name}' er et vandmærke, og det skriver trayen selv");
            if (node is not JsonValue val || val.GetValueKind() != JsonValueKind.String)
                return Verdict.No($"parameteren '{name}' er ikke en streng");

            var text = val.GetValue<string>();
            if (text.Length > MaxParamLength)
                return Verdict.No($"parameteren '{name}' er længere end {MaxParamLength} tegn");
            // Besides char.IsControl, rejects the Unicode bidi embedding, override and isolate
            // marks and the line and paragraph separators, which can make displayed text differ
            // from its logical order.
            if (text.Any(c => char.IsControl(c) || c is '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E'
                                                     or '\u2066' or '\u2067' or '\u2068' or '\u2069' or '\u2028' or '\u2029'))
                return Verdict.No($"parameteren '{name}' indeholder kontroltegn");

            if ((declared[name]?["pattern"] as JsonValue)?.GetValueKind() == JsonValueKind.String)
            {
                bool matches;
                // The 200 ms timeout bounds matching, and a bad pattern or a timeout refuses the
                // job instead of skipping the check. The pattern is unanchored, so "\d+" accepts
                // "a1b".
                try { matches = Regex.IsMatch(text, (string)(declared[name]!["pattern"]!), RegexOptions.None, TimeSpan.FromMilliseconds(200)); }
                catch (Exception ex) when (ex is ArgumentException or RegexMatchTimeoutException)
                { return Verdict.No($"mønsteret for parameteren '{name}' kan ikke bruges: {ex.Message}"); }
                if (!matches) return Verdict.No($"parameteren '{name}' passer ikke til opskriftens mønster");
            }
            // Only values that passed every check above are used for substitution below.
            values[name] = text;
        }

        // A missing profile or allowlist leaves suffixes null, which refuses any filled URL below
        // but lets the job pass when no step string uses a parameter.
        allowlistByProfile.TryGetValue(job.Profile ?? "", out var suffixes);
        // Non-string and blank entries of the recipe's hosts array are dropped; an absent or empty
        // list turns off the second host test.
        var hosts = (job.Document["hosts"] as JsonArray)
            ?.Select(h => h is JsonValue hv && hv.GetValueKind() == JsonValueKind.String ? hv.GetValue<string>() : null)
            .Where(h => !string.IsNullOrWhiteSpace(h)).Cast<string>().ToArray()
            ?? Array.Empty<string>();
        foreach (var (kind, value) in FilledStrings(job.Document["steps"], values))
        {
            // A filled string counts as a URL if its key is "url" in any case or it contains
            // "://"; e.g. {"url": "{{q}}"} with q = "shop.example" is not an absolute URI and is
            // refused.
            if (!string.Equals(kind, "url", StringComparison.OrdinalIgnoreCase)
                && !value.Contains("://", StringComparison.Ordinal)) continue;
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && uri.Scheme != "http"))
                return Verdict.No($"'{value}' er ikke en http(s)-adresse");
            if (suffixes is null || !suffixes.Any(suffix => HostMatches(uri.Host, suffix)))
                return Verdict.No($"profilen '{job.Profile}' må ikke nå {uri.Host}");
            if (hosts.Length > 0 && !hosts.Any(suffix => HostMatches(uri.Host, suffix)))
                return Verdict.No($"opskriften erklærer ikke {uri.Host} blandt sine hosts");
        }
        return Verdict.Ok;
    }

    /// <summary>
    /// Recursively yields, for each string leaf with at least one known placeholder, the nearest
    /// object key above it and the string with known placeholders replaced; unknown names stay as
    /// {{name}}. Array items inherit the array's key, so {"url": ["{{a}}"]} yields ("url", value of
    /// a).
    /// </summary>
    private static IEnumerable<(string Key, string Value)> FilledStrings(JsonNode? node, Dictionary<string, string> values, string? key = null)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (childKey, child) in o) foreach (var pair in FilledStrings(child, values, childKey)) yield return pair;
                break;
            case JsonArray a:
                foreach (var child in a) foreach (var pair in FilledStrings(child, values, key)) yield return pair;
                break;
            case JsonValue v when v.GetValueKind() == JsonValueKind.String:
                var text = v.GetValue<string>();
                // Set inside the replacement callback so strings where nothing was substituted are
                // skipped; CheckHosts already covered them as written.
                var touched = false;
                var filled = ParamRef.Replace(text, m =>
                {
                    if (!values.TryGetValue(m.Groups[1].Value, out var value)) return m.Value;
                    touched = true;
                    return value;
                });
                if (touched) yield return (key!, filled);
                break;
        }
    }

    /// <summary>
    /// Case-insensitive suffix match that ignores trailing dots on both sides and leading dots on
    /// the suffix; the "." prefix keeps "badexample.com" from matching "example.com", while
    /// "a.example.com" and "example.com" both match.
    /// </summary>
    public static bool HostMatches(string host, string suffix)
    {
        host = host.TrimEnd('.').ToLowerInvariant();
        suffix = suffix.TrimStart('.').TrimEnd('.').ToLowerInvariant();
        return host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal);
    }

    public static Verdict CheckApproval(RecipeJob job, IApprovalStore approvals)
    {
        // Looks up the job's fingerprint in the approval store; a refusal shows its first 12
        // characters.
        var fingerprint = job.Fingerprint();
        if (!approvals.IsApproved(fingerprint))
            return Verdict.No($"opskriften er ikke godkendt på denne maskine (aftryk {fingerprint[..12]})");
        return Verdict.Ok;
    }

    /// <summary>Et job må intet skrive, før stakeholderen har set siden med egne øjne.</summary>
    public static Verdict CheckHumanGate(RecipeJob job)
    {
        // VaultRefs.Of is called with null suffixes here; any problem it reports refuses the job.
        var (refs, refProblem) = VaultRefs.Of(job.Document, null);
        if (refProblem is not null) return Verdict.No(refProblem);
        var seenHuman = refs.Count > 0;                      // søg-/åbn-trinnet ER stakeholderens blik
        // Verbs arrive in VerbsIn's depth-first order, so a "human" step must come before a
        // non-read verb in that walk; once one is seen, every later verb passes, and unknown verbs
        // are treated like writes.
        foreach (var verb in VerbsIn(job.Document))
        {
            if (string.Equals(verb, "human", StringComparison.OrdinalIgnoreCase)) { seenHuman = true; continue; }
            if (ReadVerbs.Contains(verb)) continue;
            if (seenHuman) continue;
            return WriteVerbs.Contains(verb)
                ? Verdict.No($"'{verb}' handler, og der står intet 'human'-trin før det")
                : Verdict.No($"verbet '{verb}' er ukendt for denne tray og regnes derfor som handlende — intet 'human' før det");
        }
        return Verdict.Ok;
    }

    public static Verdict CheckAll(RecipeJob job, IReadOnlyDictionary<string, string[]> allowlistByProfile,
                                   IApprovalStore approvals)
    {
        // The checks run one at a time in this order and the first refusal is returned, so the
        // approval lookup only happens once all the others pass.
        foreach (var check in new Func<Verdict>[] {
            () => CheckNoVault(job),
            () => CheckNoCapture(job),
            () => CheckHosts(job, allowlistByProfile),
            () => CheckParams(job, allowlistByProfile),
            () => CheckHumanGate(job),
            () => CheckApproval(job, approvals),
        })
            { var verdict = check(); if (!verdict.Allowed) return verdict; }
        return Verdict.Ok;
    }

    /// <summary>Et platform-job må ikke hente et login fra vaulten — det kan kun trayen selv.</summary>
    public static Verdict CheckNoVault(RecipeJob job)
    {
        // A parameter spec object with a "vault" key refuses the job, whatever the key's value.
        if (job.Document["params"] is JsonObject ps
            && ps.Any(p => p.Value is JsonObject o && o.ContainsKey("vault")))
            return Verdict.No("opskriften henter et login fra vaulten og kan kun køres fra trayens menu, " +
                              "indbakke eller en kvittering — ikke som platform-job");
        return Verdict.Ok;
    }

    public static Verdict CheckVault(RecipeJob job, IReadOnlyDictionary<string, string[]> allowlistByProfile)
    {
        // Unlike CheckHumanGate, this passes the profile's allowlist, or an empty array when there
        // is none, to VaultRefs.Of and turns any problem it reports into a refusal.
        allowlistByProfile.TryGetValue(job.Profile ?? "", out var suffixes);
        var (_, problem) = VaultRefs.Of(job.Document, suffixes ?? Array.Empty<string>());
        if (problem is not null) return Verdict.No(problem);
        return Verdict.Ok;
    }

    /// <summary>
    /// True if the key appears as a property name at any depth inside objects or arrays.
    /// </summary>
    private static bool HasKey(JsonNode? node, string key) => node switch
    {
        JsonObject o => o.Any(p => p.Key == key || HasKey(p.Value, key)),
        JsonArray a => a.Any(item => HasKey(item, key)),
        _ => false,
    };

    public static Verdict CheckNoCapture(RecipeJob job)
    {
        // A top-level "oauth" set to JSON null reads as C# null here, so it counts as absent.
        if (job.Document is JsonObject page && page["oauth"] is not null)
            return Verdict.No("opskriften er et login ('oauth') og kan kun køres fra trayens egen menu");
        // A "capture" key anywhere in the document refuses the job, whatever its value.
        return HasKey(job.Document, "capture")
            ? Verdict.No("opskriften fanger et login ('capture') og kan kun køres fra trayens egen menu")
            : Verdict.Ok;
    }

    /// <summary>
    /// A null target passes. Stakeholder targets skip the URL checks and only validate the handoff;
    /// other kinds need an absolute https URL under an allowed publish host, then get the same
    /// handoff check.
    /// </summary>
    public static Verdict CheckPublish(PublishTarget? publish, string[] allowedPublishHosts)
    {
        if (publish is null) return Verdict.Ok;
        if (publish.Kind == PublishKind.Stakeholders) return CheckHandoff(publish);
        if (!Uri.TryCreate(publish.Url, UriKind.Absolute, out var uri))
            return Verdict.No($"ulæselig afleveringsadresse '{publish.Url}'");
        if (uri.Scheme != "https") return Verdict.No("afleveringen skal gå over https");
        if (!allowedPublishHosts.Any(suffix => HostMatches(uri.Host, suffix)))
            return Verdict.No($"trayen afleverer ikke til {uri.Host}");
        return CheckHandoff(publish);
    }

    public static Verdict CheckHandoff(PublishTarget publish)
    {
        // HandoffUnreadable is refused before Handoff is read; a target with no handoff at all
        // passes.
        if (publish.HandoffUnreadable)
            return Verdict.No("jobbet har en 'publish.handoff' uden både 'assemblyLineId' og 'columnId' — en halv "
                              + "handoff afvises frem for at blive sprunget over i tavshed");
        if (publish.Handoff is not { } handoff) return Verdict.Ok;
        // SafeId allows 1 to 100 ASCII letters, digits, '-', '_' or '.', but not "." or ".."; so
        // "a..b" passes while "a/b" and "" fail.
        if (!SafeId(handoff.AssemblyLineId))
            return Verdict.No($"handoff'ens linje-id '{handoff.AssemblyLineId}' er ikke et id trayen tør lægge i en URL-sti");
        if (!SafeId(handoff.ColumnId))
            return Verdict.No($"handoff'ens kolonne-id '{handoff.ColumnId}' er ikke et id trayen tør lægge i en URL-sti");
        return Verdict.Ok;
    }

    /// <summary>Et id i en URL-sti må kun være bogstaver, tal, '-', '_' og '.' — intet stipas, ingen prikspring.</summary>
    public static bool SafeId(string value) =>
        value.Length is > 0 and <= 100 && value is not ("." or "..")
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Yields every string value at any depth that contains "://", in document order; other
    /// strings, numbers and booleans are ignored.
    /// </summary>
    public static IEnumerable<string> UrlsIn(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (_, child) in o)
                {
                    if (child is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                    {
                        var childText = v.GetValue<string>();
                        if (childText.Contains("://", StringComparison.Ordinal)) yield return childText;
                    }
                    else foreach (var url in UrlsIn(child)) yield return url;
                }
                break;
            case JsonArray a:
                foreach (var child in a) foreach (var url in UrlsIn(child)) yield return url;
                break;
            case JsonValue v when v.GetValueKind() == JsonValueKind.String:
                var text = v.GetValue<string>();
                if (text.Contains("://", StringComparison.Ordinal)) yield return text;
                break;
        }
    }

    /// <summary>
    /// Yields each string "do" value depth-first, with an object's own verb before those nested in
    /// its other properties; a "do" holding an object or array is not descended into.
    /// </summary>
    public static IEnumerable<string> VerbsIn(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                if (obj.TryGetPropertyValue("do", out var verb)
                    && verb is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                    yield return v.GetValue<string>();
                foreach (var (key, child) in obj) if (key != "do") foreach (var inner in VerbsIn(child)) yield return inner;
                break;
            case JsonArray arr:
                foreach (var item in arr) foreach (var inner in VerbsIn(item)) yield return inner;
                break;
        }
    }
}
