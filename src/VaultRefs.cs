/*
 * Validates automation recipes whose parameters take their values from a password-vault item, and
 * builds the receipt lines shown before a run. Of checks each vault-backed parameter, then the
 * recipe as a whole, and returns on the first error it finds. Its two recursive walks scan the
 * steps for misuse. CheckItemHosts is meant to run after Of succeeds and the item's fields have
 * been fetched, and compares the refs against the item's own hosts list. ReceiptLines calls Of
 * again without a profile allowlist and turns the result into text.
 */
namespace Jalranor.BrowserTray;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Når en opskrifts værdi kommer fra ét altavex-vault-emne frem for fra
/// params. Koden sikrer at værdien holdes hemmelig og kun skrives på de
/// angivne værter.
/// </summary>
public static class VaultRefs {
    /// <summary>
    /// The same key names the recipe's top-level host list, each parameter's host list and the
    /// vault item's own hosts field, so it can never be requested as a value.
    /// </summary>
    public const string HostsField = "hosts";

    /// <summary>
    /// Vault and item ids need their prefix, a timestamp-shaped middle and 16 to 32 lowercase hex
    /// characters.
    /// </summary>
    private static readonly Regex VaultId = new("^vlt_\\d{8}T\\d{6}Z-[0-9a-f]{16,32}$");
    private static readonly Regex ItemId = new("^itm_\\d{8}T\\d{6}Z-[0-9a-f]{16,32}$");
    private static readonly Regex Name = new("^[A-Za-z0-9_-]+$");
    /// <summary>
    /// Lowercase letters, digits, dots and hyphens only, so a scheme, a port, a path or uppercase
    /// letters all fail.
    /// </summary>
    private static readonly Regex HostName = new("^[a-z0-9.-]+$");
    /// <summary>
    /// Captures the inner text of every {{...}} in a string, so one string can yield several refs.
    /// </summary>
    private static readonly Regex ParamRef = new("\\{\\{([^}]+)\\}\\}");
    /// <summary>
    /// Matches only when the whole string is a single ref, allowing spaces inside the braces: "{{
    /// pw }}" matches, "x{{pw}}" does not.
    /// </summary>
    private static readonly Regex WholeRef = new("^\\{\\{\\s*([A-Za-z0-9_-]+)\\s*\\}\\}$");
    private static readonly HashSet<string> Loopback = new(StringComparer.Ordinal)
        { "localhost", "127.0.0.1", "::1", "[::1]" };

    // Nøgler hvis værdi er et bart navn frem for en {{ref}}.
    private static readonly HashSet<string> BareNameKeys = new(StringComparer.Ordinal)
        { "in", "data", "as", "itemVar", "knownIn" };

    // En kode-opskrifts eneste vej til en tast er en kendt, godkendt tast.
    private static readonly HashSet<string> PressKeys = new(StringComparer.Ordinal)
        { "Enter", "Tab", "Escape" };

    /// <summary>
    /// Finder vault-refs, hvis der er nogen.
    /// </summary>
    public static (IReadOnlyList<VaultRef> refs, string? error) Of(
        JsonNode document, string[] profileAllowlist) {
        var refs = new List<VaultRef>();
        // A missing or non-object params node means no vault refs and no error.
        if (document?["params"] is not JsonObject ps) {
            return (refs, null);
        }

        // Only string entries of the top-level hosts array are kept; without that array the set is
        // empty, so every vault host fails the check further down.
        var allowedHosts = document[HostsField] is JsonArray hs
            ? hs.Select(h => h is JsonValue v && v.GetValueKind() == JsonValueKind.String
                    ? v.GetValue<string>() : null)
              .Where(h => h is not null)
              .Cast<string>()
              .ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>();

        foreach (var (name, node) in ps) {
            // Parameters without a vault key are ordinary and skipped here, though their secret
            // flag still counts later.
            if (node is not JsonObject p || !p.ContainsKey("vault")) {
                continue;
            }
            // Errors up to the loop's end return the refs gathered so far, so callers must check
            // the error before using the list.
            if (p["vault"] is not JsonObject vs) {
                return (refs, $"'{name}': 'vault' skal være et objekt med vault, item og field");
            }

            var vault = Str(vs["vault"]);
            var item = Str(vs["item"]);
            var field = Str(vs["field"]);
            if (vault is null || item is null
                || !VaultId.IsMatch(vault) || !ItemId.IsMatch(item)) {
                return (refs, $"'{name}' peger ikke på et vault-id (vlt_…/itm_…) — udfyld id'erne fra 'vault item show'");
            }
            if (string.IsNullOrEmpty(field)) {
                return (refs, $"'{name}' siger ikke hvilket felt i vault-emnet der skal bruges ('field')");
            }
            if (field == HostsField) {
                return (refs, $"'{name}': feltet '{HostsField}' er emnets egen liste over værter og kan ikke hentes som værdi");
            }
            if (!Name.IsMatch(name)) {
                return (refs, $"'{name}' kommer fra vaulten, så navnet må kun have bogstaver, tal, _ og -");
            }
            if (!IsTrue(p["secret"])) {
                return (refs, $"'{name}' kommer fra vaulten og skal have \"secret\": true");
            }
            if (p.ContainsKey("default")) {
                return (refs, $"'{name}' kommer fra vaulten og kan ikke have en standardværdi");
            }
            // Only the field named password must be bound to password inputs; other fields such as
            // a user name may go into visible fields.
            if (field == "password" && !IsTrue(p["passwordInput"])) {
                return (refs, $"'{name}' er en adgangskode og skal have \"passwordInput\": true, så den kun skrives i et kodeordsfelt");
            }
            if (p[HostsField] is not JsonArray w || w.Count == 0) {
                return (refs, $"'{name}' kommer fra vaulten og skal sige hvor den må skrives ('hosts')");
            }
            var hosts = new List<string>();
            foreach (var hostNode in w) {
                var host = Str(hostNode);
                if (host is null || !HostName.IsMatch(host)) {
                    return (refs, $"'{name}': '{hostNode}' er ikke et bart værtsnavn (små bogstaver, intet skema, ingen port)");
                }
                if (Loopback.Contains(host)) {
                    // Loopback er aldrig et login-sted, jf. profilhåndhævelsen.
                    return (refs, $"'{name}' må ikke bindes til {host}");
                }
                // Each bound host must also appear in the recipe's top-level hosts, since the
                // receipt lists hosts from the bound lists.
                if (!allowedHosts.Contains(host)) {
                    return (refs, $"'{name}' må skrives på {host}, men opskriftens 'hosts' nævner den ikke — så ville kvitteringen ikke vise den");
                }
                // A null allowlist skips the profile check; a host passes if Guards.HostMatches
                // accepts it for any listed suffix.
                if (profileAllowlist is not null
                    && !profileAllowlist.Any(suffix => Guards.HostMatches(host, suffix))) {
                    return (refs, $"'{name}' må skrives på {host}, men profilen må ikke nå den — kør opskriften fra trayens menu, så spørger den om profilen må udvides");
                }
                hosts.Add(host);
            }
            refs.Add(new VaultRef(
                name, vault, item, field, hosts, IsTrue(p["passwordInput"])));
        }
        if (refs.Count == 0) {
            return (refs, null);
        }
        // Every ref must share one (vault, item) pair; two parameters pointing at different items
        // reject the recipe.
        if (refs.Select(r => (r.Vault, r.Item)).Distinct().Count() > 1) {
            return ([], "opskriften henter fra flere vault-emner; den kan kun hente fra ét");
        }
        // From here on, errors return an empty list rather than partial refs.
        if (document["oauth"] is not null) {
            return ([], "opskriften er både et login ('oauth') og henter fra vaulten — vælg én");
        }

        var names = refs.Select(r => r.Param).ToHashSet(StringComparer.Ordinal);
        if (document["result"] is JsonArray result) {
            // A vault parameter's name listed as a plain string in result is rejected.
            var escaping = result.Select(Str).FirstOrDefault(n => n is not null && names.Contains(n));
            if (escaping is not null) {
                return ([], $"'{escaping}' kommer fra vaulten og kan ikke stå i 'result'");
            }
        }
        if (FirstMisuse(document["steps"], names, null, null) is { } misuse) {
            return ([], $"'{misuse.name}' kommer fra vaulten og må kun bruges som hele value i et fill-trin (fundet i trin '{misuse.step}', felt '{misuse.key}')");
        }

        // Unlike the names set, this includes every parameter marked secret, vault-backed or not.
        var secretParams = ps.Where(p =>
                p.Value is JsonObject o && IsTrue(o["secret"]))
            .Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        var refusal = FirstStepRefusal(document["steps"], secretParams);
        if (refusal is not null) {
            return ([], refusal);
        }

        return (refs, null);
    }

    /// <summary>
    /// Tjekker at vault-emnet har de felter refferne bruger, og at emnets
    /// 'hosts' tillader hver vært de skal skrives på.
    /// </summary>
    public static string? CheckItemHosts(
        IReadOnlyList<VaultRef> refs, IReadOnlyDictionary<string, string> fields) {
        // The item's hosts value is a comma-separated string; a missing or blank value rejects the
        // item outright.
        if (!fields.TryGetValue(HostsField, out var allowedRaw) || string.IsNullOrWhiteSpace(allowedRaw)) {
            return "vault-emnet har intet 'hosts'-felt, så det er ikke sagt hvor det må skrives — tilføj fx hosts=idmsa.apple.com";
        }
        // Entries are trimmed and lowercased so they compare with recipe hosts, which the regex
        // already forces to lowercase: " Example.org, a.example.org " gives {example.org,
        // a.example.org}.
        var allowed = allowedRaw.Split(',').Select(h => h.Trim()).Where(h => h != "")
            .Select(h => h.ToLowerInvariant())
            .ToHashSet(StringComparer.Ordinal);
        foreach (var r in refs) {
            // Each ref's field must exist in the item and be non-empty.
            if (!fields.TryGetValue(r.Field, out var value) || string.IsNullOrEmpty(value)) {
                return $"vault-emnet har intet '{r.Field}'-felt ('{r.Param}')";
            }
            if (r.Hosts.FirstOrDefault(h => !allowed.Contains(h)) is { } extra) {
                return $"'{r.Param}' vil skrives på {extra}, men vault-emnet tillader kun {string.Join(", ", allowed)}";
            }
        }
        return null;
    }

    /// <summary>
    /// Walks the steps tree and carries along the nearest enclosing step (an object with a string
    /// do) and the key under which a value sits. Array elements inherit the key of the array, so
    /// human.data entries are checked with key data.
    /// </summary>
    private static (string name, string step, string key)? FirstMisuse(
        JsonNode? node, HashSet<string> names, JsonObject? step, string? key) {
        switch (node) {
            case JsonArray arr:
                foreach (var child in arr) {
                    if (FirstMisuse(child, names, step, key) is { } hit) {
                        return hit;
                    }
                }
                return null;
            case JsonObject obj: {
                // Et trins id og comment er ikke skærmindhold.
                var isStep = obj["do"] is JsonValue doValue
                    && doValue.GetValueKind() == JsonValueKind.String;
                // Nested objects without their own do stay attributed to the enclosing step, so
                // the step id in the message is that step's.
                var owningStep = isStep ? obj : step;
                foreach (var (k, child) in obj) {
                    // Only the step object's own id and comment are skipped; keys with those names
                    // in nested objects are still scanned.
                    if (ReferenceEquals(obj, owningStep) && (k == "id" || k == "comment")) {
                        continue;
                    }
                    if (FirstMisuse(child, names, owningStep, k) is { } hit) {
                        return hit;
                    }
                }
                return null;
            }
            case JsonValue v when v.GetValueKind() == JsonValueKind.String:
                var text = v.GetValue<string>();
                var stepId = Str(step?["id"]) ?? "?";
                foreach (var name in names) {
                    var wholeFromRef = WholeRef.Match(text);
                    // The only allowed use is a fill step whose value is exactly one ref to this
                    // name: {"do":"fill","value":"{{ pw }}"} passes, while "{{pw}}" under a type
                    // step or "pre{{pw}}" under fill does not.
                    var whole = Str(step?["do"]) == "fill" && key == "value"
                        && wholeFromRef.Success && wholeFromRef.Groups[1].Value == name;
                    // Dotted access such as {{pw.length}} also counts as a use of pw.
                    var inParam = ParamRef.Matches(text).Cast<Match>().Any(m => {
                        var inner = m.Groups[1].Value.Trim();
                        return inner == name || inner.StartsWith(name + ".", StringComparison.Ordinal);
                    });
                    // Keys in BareNameKeys hold a plain parameter name, so "pw" there is a use
                    // even without braces.
                    var bare = key is not null && BareNameKeys.Contains(key) && text == name;
                    if (!whole && (inParam || bare)) {
                        return (name, stepId, key ?? "?");
                    }
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Første trin der trykker en ikke-godkendt tast eller sender en hemmelig
    /// param videre via human.data eller watch.as.
    /// </summary>
    private static string? FirstStepRefusal(JsonNode? node, HashSet<string> secrets) {
        // Applies to every step of a recipe that has vault refs, including steps already checked
        // by FirstMisuse.
        switch (node) {
            case JsonArray arr:
                foreach (var child in arr) {
                    if (FirstStepRefusal(child, secrets) is { } hit) {
                        return hit;
                    }
                }
                return null;
            case JsonObject obj: {
                var stepId = Str(obj["id"]) ?? "?";
                if (Str(obj["do"]) == "press") {
                    // A press step without a key presses Enter; a key that is present but not a
                    // string becomes null and is refused.
                    var pressed = obj.ContainsKey("key") ? Str(obj["key"]) : "Enter";
                    if (pressed is null || !PressKeys.Contains(pressed)) {
                        return $"trin '{stepId}' trykker '{obj["key"]}', men en opskrift med et login fra vaulten må kun trykke Enter, Tab eller Escape";
                    }
                }
                if (Str(obj["do"]) == "human") {
                    // Only plain string entries are compared against secret parameter names.
                    if (obj["data"] is JsonArray data) {
                        var leak = data.Select(Str).FirstOrDefault(d => d is not null && secrets.Contains(d));
                        if (leak is not null) {
                            return $"trin '{stepId}' sender '{leak}' med i human.data, men den er hemmelig";
                        }
                    }
                    var watchAs = Str(obj["watch"]?["as"]);
                    if (watchAs is not null && secrets.Contains(watchAs)) {
                        return $"trin '{stepId}' lægger watch.as i '{watchAs}', men den er hemmelig";
                    }
                }
                // Recurses into every child, so step objects nested inside other steps are checked
                // as well.
                foreach (var (_, child) in obj) {
                    if (FirstStepRefusal(child, secrets) is { } hit) {
                        return hit;
                    }
                }
                return null;
            }
            default:
                return null;
        }
    }

    /// <summary>Kvitteringen siger hvem teksten kommer fra og hvor den må skrives.</summary>
    public static IEnumerable<string> ReceiptLines(JsonNode document) {
        // The profile allowlist is not passed, so the receipt can show a recipe that a run would
        // still reject for profile reasons.
        var (refs, error) = Of(document, null);
        if (error is not null) {
            yield return "Vault      : AFVISES — " + error;
            yield break;
        }
        if (refs.Count == 0) {
            yield break;
        }
        // All refs share one item by the check in Of, so the first ref's item id stands for all of
        // them.
        var itemId = refs[0].Item;
        // Only the last eight characters are shown: an id ending in 0123456789abcdef prints as
        // itm_…89abcdef.
        var shortId = itemId.Length > 8 ? itemId[^8..] : itemId;
        yield return "Vault      : itm_…" + shortId + " → " + string.Join(", ",
            refs.Select(r => $"{r.Param} ({r.Field}, {(r.PasswordInput ? "kun kodeordsfelt" : "synligt felt")})"));
        // Hosts are merged across refs and duplicates dropped, keeping first-seen order.
        yield return "             skrives KUN på " + string.Join(", ",
            refs.SelectMany(r => r.Hosts).Distinct(StringComparer.Ordinal)) + " · du godkender hver kørsel på telefonen";
    }

    /// <summary>
    /// Only JSON strings yield text; numbers, booleans, objects and missing nodes give null.
    /// </summary>
    private static string? Str(JsonNode? node) {
        return node is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>() : null;
    }

    /// <summary>
    /// Only the JSON literal true counts; the string "true" or the number 1 is false.
    /// </summary>
    private static bool IsTrue(JsonNode? node) {
        return node is JsonValue v && v.GetValueKind() == JsonValueKind.True;
    }
}
