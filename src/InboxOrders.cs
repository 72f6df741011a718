/*
 * Decides whether a received share may become an order, turns its decrypted text into an order,
 * picks the browser profile the order runs in, and formats the run's reply. WhyIgnore screens a
 * share's metadata. Parse reads the JSON and takes parameters, reply target, notify flag and
 * bridge only from an enclosure. RecipeFolder and RemoteRecipe validate the recipe itself.
 * ChooseProfile matches the recipe's hosts against the profile allowlists, and Fresh,
 * SuggestedProfile and IsProfileName name any new profile. ReplyText builds the reply, using Clip
 * to shorten oversized strings; refusals come back as Danish text.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jalranor.BrowserTray;

/// <summary>
/// Shapes a received Agent Share into a runnable order, and a run into a reply. The code that
/// decides whether an order may drive the browser, and where an order may read its
/// parameters, lives here.
/// </summary>
public static partial class InboxOrders
{
    /// <summary>
    /// The largest order text accepted. A larger one is refused before it is parsed.
    /// </summary>
    public const int MaxBytes = 262144;

    /// <summary>The prefix a profile created for a recipe is given.</summary>
    public const string FreshPrefix = "offentlig-";

    /// <summary>
    /// How old a received share may be and still count as an order: an item that has been
    /// waiting overnight is stale as an instruction to fill in a form.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    /// <summary>
    /// Why this share is not an order, or null when it is one, in the words the refusal is
    /// shown in. Which profile the order runs in is decided from the recipe itself, below.
    /// </summary>
    public static string? WhyIgnore(InboxShare share, DateTimeOffset now)
    {
        // A null direction passes; only a set direction other than "to_agent" is refused.
        if (share.Direction is not null and not "to_agent")
            return "det er trayens eget svar, ikke en ordre";
        // Any non-empty provider refuses the share, whatever its value.
        if (!string.IsNullOrEmpty(share.Provider))
            return $"den kom fra en webhook ({share.Provider}), og en webhook kan ikke bestille en kørsel";
        // A blocklist: every other kind, null included, goes on to the next check.
        if (share.Kind is "event" or "stream" or "task")
            return $"en share af slagsen '{share.Kind}' er ikke en opskrift";
        if (share.Held)
            return "den står tilbageholdt i Agent Share";
        // An anonymous code carries no name and no proof, so nothing about who sent it can be
        // checked — an order is only taken from someone the hub will name.
        if (share.SenderRef?.StartsWith("anon:", StringComparison.Ordinal) == true)
            return "afsenderen er anonym";
        // Age is now minus ReceivedAt, so a share received 25 hours ago is refused. One received
        // exactly 24 hours ago is not greater than MaxAge and passes, and a future ReceivedAt
        // gives a negative age that passes too.
        if (now - share.ReceivedAt > MaxAge)
            return $"den er ældre end {MaxAge.TotalHours:0} timer";
        return null;
    }

    /// <summary>
    /// Whether the share's payload looks like it arrived: a positive size and a file name.
    /// </summary>
    public static bool HasPayload(InboxShare share) =>
        share.Size > 0 && !string.IsNullOrEmpty(share.Filename);

    /// <summary>
    /// Turns the decrypted share into an order, or says in plain language why it isn't one.
    /// `params` values may be any JSON value; anything but a string is passed on as its JSON text.
    /// </summary>
    public static (InboxOrder? Order, string? Error) Parse(InboxShare share, string text)
    {
        // The limit counts UTF-8 bytes, not characters, so æ, ø and å each count twice. 262144 /
        // 1024 shows as 256 KB in the refusal.
        if (Encoding.UTF8.GetByteCount(text) > MaxBytes)
            return (null, $"opskriften er over {MaxBytes / 1024} KB");

        JsonNode? parsed;
        try { parsed = JsonNode.Parse(text); }
        catch (JsonException ex) { return (null, $"teksten er ikke JSON: {ex.Message}"); }
        // Arrays, scalars and a literal null all fail this pattern, because JsonNode.Parse("null")
        // returns a null node.
        if (parsed is not JsonObject root)
            return (null, "teksten er ikke et JSON-objekt");

        // `recipe` is an enclosure; without one the object itself must be a recipe, which is
        // the shape a person pastes. An enclosure also carries the order's parameters and the
        // reply address, so those are only read out of one.
        var isEnclosure = root["recipe"] is JsonObject;
        // Both branches yield a JsonObject, so recipe holds either the enclosure's inner object or
        // the pasted root itself.
        var recipe = (isEnclosure ? root["recipe"] : root) as JsonObject;

        // Keys compare ordinally, so "Name" and "name" are two different parameters.
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        string? replyTo = null;
        var notify = true;
        // Where this order's page is steered to; unset unless the enclosure names it.
        BridgeRequest? bridge = null;
        if (isEnclosure)
        {
            // Parameters arrive as text and leave as text: that is exactly how the recipe
            // substitutes them (`{{ name }}` is always a string), so a `true` and a `"true"`
            // mean the same thing downstream. Anything else is kept as its JSON text.
            if (root["params"] is JsonObject prm)
                foreach (var (key, value) in prm)
                {
                    // A JSON null parameter is dropped rather than stored as "null". For example,
                    // {"a":null,"b":true,"c":"x","d":[1]} yields b="true", c="x" and d="[1]".
                    if (value is null) continue;
                    parameters[key] = value is JsonValue jv && jv.GetValueKind() == JsonValueKind.String
                        ? jv.GetValue<string>()
                        : value.ToJsonString();
                }
            else if (root["params"] is not null)
                return (null, "'params' skal være et objekt");

            // A replyTo that is present but not a string is ignored rather than refused, unlike a
            // bad params or notify.
            if (root["replyTo"] is JsonValue rt && rt.GetValueKind() == JsonValueKind.String)
            {
                var target = rt.GetValue<string>().Trim();
                // The trimmed id is validated by handing Delivery.Parse the same "share:" form a
                // delivery target takes. Only the bare id is stored.
                if (Delivery.Parse("share:" + target).Value is null)
                    return (null, $"'replyTo' er ikke et Agent Share-indbakke-id: '{target}'");
                replyTo = target;
            }

            // `notify`, when present, must be a boolean.
            if (root["notify"] is JsonValue nt && nt.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                notify = nt.GetValue<bool>();
            else if (root["notify"] is not null)
                return (null, "'notify' skal være true eller false");

            // The bridge is read after params, replyTo and notify, so an error in any of those is
            // reported first.
            var b = BridgeRequest.Parse(root["bridge"]);
            if (b.Error is not null) return (null, b.Error);   // already in plain language
            bridge = b.Request;
        }

        // Only a string name counts; a numeric or missing name leaves null, and Slug then builds
        // the slug from the share id.
        var name = (recipe?["name"] as JsonValue) is { } nameNode
                   && nameNode.GetValueKind() == JsonValueKind.String
            ? nameNode.GetValue<string>()
            : null;
        var slug = Slug(name, share.Id);
        // The recipe is serialized back to text so that RecipeFolder parses it exactly as it
        // parses a file. The "agent-share:<id>" label marks where it came from.
        var (local, localError) = RecipeFolder.Parse(
            (recipe ?? root).ToJsonString(), slug, $"agent-share:{share.Id}");
        if (local is null) return (null, localError);
        // A login recipe keeps its tokens in the person's own folder, so it is never taken
        // from an inbox; the message says where the recipe has to be placed instead.
        if (local.OAuth is not null)
            return (null, "en login-opskrift (oauth) kan kun køres fra mappen — dens tokens hører ikke til i en indbakke");

        // Checked against the recipe's own declaration, once, here.
        var problem = RemoteRecipe.CheckParams(local, parameters);
        if (problem is not null) return (null, problem);

        // The order keeps the share, so the reply and any later lookups can refer back to it.
        return (new InboxOrder(share, local, parameters, replyTo, notify, bridge), null);
    }

    /// <summary>
    /// The profile an order runs in, or why one can't be chosen. Three cases, in this order:
    ///
    /// 1. the recipe declares a profile — it runs there if it exists, otherwise a fresh one is
    ///    created under that name from the recipe's hosts (or refused when it names none);
    /// 2. exactly one existing profile can reach every host the recipe can steer to — it runs
    ///    there;
    /// 3. otherwise a fresh profile is created, named from the recipe's slug
    ///    (`offentlig-<slug>`) with the recipe's hosts in it.
    ///
    /// folderExists asks whether a profile's browser folder is already on disk — a folder can
    /// hold a login the settings file doesn't know, which creating from scratch must not touch.
    /// </summary>
    public static ProfileChoice ChooseProfile(
        LocalRecipe recipe,
        IReadOnlyDictionary<string, string[]> allowlistByProfile,
        Func<string, bool>? folderExists = null)
    {
        // Everywhere the recipe can reach: literal goto hosts, and the declared hosts.
        var needed = RecipeFolder.Hosts(recipe.Document).Concat(recipe.DeclaredHosts)
            .Distinct(StringComparer.Ordinal).ToList();

        // Case 1: a declared profile takes precedence over any host matching.
        if (!string.IsNullOrWhiteSpace(recipe.DeclaredProfile))
        {
            var declared = recipe.DeclaredProfile!;
            // An existing declared profile is used without comparing its allowlist with the needed
            // hosts.
            if (allowlistByProfile.ContainsKey(declared)) return ProfileChoice.Use(declared);
            // A profile a recipe only names can be one that does not exist here. When the
            // recipe also says which hosts it needs, a profile is built fresh from those.
            // Without a host list there is nothing to build from, so the recipe is refused.
            if (needed.Count == 0)
                return ProfileChoice.Cannot(
                    $"opskriften beder om profilen '{declared}', som ikke findes, og nævner ingen værter den kan oprettes med. " +
                    "Skriv \"hosts\": [\"eksempel.dk\"] i opskriftens rod.");
            // A declared name still goes through every naming check in Fresh.
            return Fresh(declared, needed, allowlistByProfile, folderExists);
        }
        if (needed.Count == 0)
            return ProfileChoice.Cannot(
                "opskriften nævner ingen værter, så ingen profil kan vælges for den. " +
                "Skriv \"hosts\": [\"eksempel.dk\"] i opskriftens rod, eller \"profile\": \"<navn>\".");

        // A profile with an empty allowlist never counts as reaching. Each needed host must match
        // at least one allowlist entry through Guards.HostMatches. Sorting keeps the list in the
        // refusal stable.
        var reaching = allowlistByProfile
            .Where(p => p.Value.Length > 0 && needed.All(h => p.Value.Any(s => Guards.HostMatches(h, s))))
            .Select(p => p.Key).OrderBy(p => p, StringComparer.Ordinal).ToList();
        if (reaching.Count == 1) return ProfileChoice.Use(reaching[0]);
        // Example: if a.dk is needed and profiles work [a.dk] and home [a.dk, b.dk] both reach it,
        // the recipe is refused and asked to name one of them.
        if (reaching.Count > 1)
            return ProfileChoice.Cannot(
                $"flere profiler kan køre den ({string.Join(", ", reaching)}). Skriv \"profile\": \"<navn>\" i opskriftens rod.");

        // Example: slug "bestil-mad" suggests "offentlig-bestil-mad".
        var suggested = SuggestedProfile(recipe.Slug);
        // A profile with that name but not these hosts is someone's working profile, and it is
        // not widened by a recipe that never named it.
        if (allowlistByProfile.ContainsKey(suggested))
            return ProfileChoice.Cannot(
                $"profilen '{suggested}' findes allerede med andre værter, og en profil opskriften ikke selv nævner, udvides ikke. " +
                $"Skriv \"profile\": \"{suggested}\" i opskriften for at blive spurgt, eller giv den sit eget navn.");
        return Fresh(suggested, needed, allowlistByProfile, folderExists);
    }

    /// <summary>
    /// A fresh profile for what the recipe needs — or a reason it cannot have one. The name is
    /// checked against the same rules as any other profile name.
    /// </summary>
    private static ProfileChoice Fresh(
        string name,
        List<string> hosts,
        IReadOnlyDictionary<string, string[]> allowlistByProfile,
        Func<string, bool>? folderExists)
    {
        // Three refusals, in order: an invalid name, a case-only clash, then a browser folder
        // already on disk.
        if (!IsProfileName(name))
            return ProfileChoice.Cannot(
                $"'{name}' kan ikke bruges som profilnavn — kun a-z, 0-9, punktum, bindestreg og understreg, højst 64 tegn");
        // A name that differs from an existing profile only in letter case is refused rather
        // than created as a new profile.
        var clash = allowlistByProfile.Keys
            .FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
        // OrdinalIgnoreCase, so "Work" clashes with an existing "work".
        if (clash is not null)
            return ProfileChoice.Cannot(
                $"'{name}' er profilen '{clash}' med andre bogstaver, og den genbruges ikke som en ny profil");
        // Naming a new profile after a login folder that is already on disk would hand that
        // folder to a fresh allowlist.
        if (folderExists is { } exists && exists(name))
            return ProfileChoice.Cannot(
                $"der ligger allerede en browsermappe for profilen '{name}' på maskinen, men profilen står ikke i settings.json. " +
                "Mappen kan bære et login, så den genbruges ikke som en ny, tom profil.");
        // The new profile's allowlist is exactly the needed host list, with no widening.
        return ProfileChoice.Create(name, hosts);
    }

    /// <summary>The same rule the tray applies to every profile name a person writes down.</summary>
    public static bool IsProfileName(string name) =>
        ProfileName().IsMatch(name) && !name.Contains("..", StringComparison.Ordinal) && !name.EndsWith('.');

    /// <summary>
    /// The name a recipe's own profile is given: the recipe's slug, with æ, ø and å folded,
    /// anything else outside a profile name turned into a hyphen, under the FreshPrefix, and
    /// cut to 64 characters.
    /// </summary>
    public static string SuggestedProfile(string slug)
    {
        // Only lowercase æ, ø and å are folded, which fits slugs from Slug because they are
        // already lowercase. Example: "blåbær" becomes "blaabaer".
        var folded = slug.Replace("æ", "ae").Replace("ø", "oe").Replace("å", "aa");
        // NotProfileChars has no IgnoreCase, so uppercase letters become hyphens too. Leading and
        // trailing hyphens, dots and underscores are then trimmed.
        var core = NotProfileChars().Replace(folded, "-").Trim('-', '.', '_');
        if (core.Length == 0) core = "opskrift";
        var name = FreshPrefix + core;
        // FreshPrefix is 10 characters, so at most 54 come from the slug. Trimming after the cut
        // stops the name from ending in a separator.
        return name.Length <= 64 ? name : name[..64].TrimEnd('-', '.', '_');
    }

    /// <summary>
    /// Whether a browser folder for this profile already exists under any owner folder in the
    /// sessions folder.
    /// </summary>
    public static bool ProfileFolderExists(string sessionsDir, string name) =>
        Directory.Exists(sessionsDir)
        && Directory.EnumerateDirectories(sessionsDir)
                   .Any(owner => Directory.Exists(Path.Combine(owner, "profiles", name)));

    /// <summary>
    /// What goes back into the sender's Inbox: the run's headline and detail, and the result
    /// itself as the JSON document found under `result` in the result file.
    /// </summary>
    public static string ReplyText(LocalRunOutcome outcome, string? resultFile)
    {
        // The headline always comes first; the detail follows only when it has visible text.
        var text = new StringBuilder(outcome.Headline);
        if (!string.IsNullOrWhiteSpace(outcome.Detail)) text.Append("\n\n").Append(outcome.Detail);

        JsonNode? result = null;
        try
        {
            // A missing file, or a document with no "result" key, simply leaves out the result
            // section without a message.
            if (resultFile is not null && File.Exists(resultFile))
                result = JsonNode.Parse(File.ReadAllText(resultFile))?["result"];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only IO, JSON and access errors are caught here; any other exception propagates out
            // of ReplyText.
            text.Append("\n\n(resultatfilen kunne ikke læses: ").Append(ex.Message).Append(')');
        }

        if (result is not null)
        {
            // Each string is capped at 20,000 characters first, then the whole text at 60,000. A
            // single huge value therefore can't hide the rest of the result.
            result = Clip(result);
            var pretty = result.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // The cut counts UTF-16 characters and can fall mid-structure, so the truncated text
            // need not be valid JSON.
            if (pretty.Length > MaxReplyChars) pretty = pretty[..MaxReplyChars] + "\n… (afkortet — hele resultatet ligger i den vedhæftede resultatfil)";
            text.Append("\n\nresult:\n").Append(pretty);
        }
        return text.ToString();
    }

    /// <summary>The longest a reply's result text may get.</summary>
    public const int MaxReplyChars = 60_000;

    /// <summary>A single text value's share of it — one runaway string can't eat the whole reply.</summary>
    public const int MaxReplyValueChars = 20_000;

    /// <summary>
    /// A copy of the result with oversized text values cut down. Only string values are cut;
    /// the structure is untouched.
    /// </summary>
    private static JsonNode Clip(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
            {
                var copy = new JsonObject();
                // Null members stay null. Every non-null child is rebuilt, so no node in the copy
                // still belongs to the parsed document.
                foreach (var (k, v) in obj) copy[k] = v is null ? null : Clip(v);
                return copy;
            }
            case JsonArray arr:
            {
                var copy = new JsonArray();
                foreach (var v in arr) copy.Add(v is null ? null : Clip(v));
                return copy;
            }
            // Example: a 25,000-character string keeps its first 20,000 characters plus a note
            // giving "25000 tegn i alt".
            case JsonValue val when val.GetValueKind() == JsonValueKind.String
                                    && val.GetValue<string>() is { } s && s.Length > MaxReplyValueChars:
                return JsonValue.Create(s[..MaxReplyValueChars] + $" … (afkortet, {s.Length} tegn i alt — se resultatfilen)");
            default:
                // A JsonNode that already has a parent can't be added to another node, so every
                // leaf is cloned rather than reused.
                return node.DeepClone();
        }
    }

    /// <summary>
    /// With IgnoreCase, uppercase letters pass, so a name is 1 to 64 characters and starts with a
    /// letter or digit. IsProfileName separately refuses ".." and a trailing dot.
    /// </summary>
        private static Regex ProfileName() => new(@"^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.IgnoreCase);

    /// <summary>What falls outside a profile name, for deriving one from a slug.</summary>
        private static Regex NotProfileChars() => new(@"[^a-z0-9._-]+");

    /// <summary>
    /// The recipe's name folded into a slug: lowercase, anything else a hyphen, at most 60
    /// characters; without a usable name, one is made from the share id.
    /// </summary>
    public static string Slug(string? name, string shareId)
    {
        // Lowercasing comes before the replace, so uppercase letters survive as lowercase.
        // Example: "Bestil Mad!" becomes "bestil-mad-" and is trimmed to "bestil-mad".
        var s = SlugChars().Replace((name ?? "").Trim().ToLowerInvariant(), "-").Trim('-');
        // Trimming again after the 60-character cut can leave the slug shorter than 60.
        if (s.Length > 60) s = s[..60].Trim('-');
        // The share id is not lowercased, so its uppercase letters become hyphens just like other
        // disallowed characters.
        return s.Length > 0 ? s : "share-" + SlugChars().Replace(shareId, "-");
    }

    /// <summary>
    /// Dots are not slug characters, but æ, ø, å and underscore are.
    /// </summary>
        private static Regex SlugChars() => new(@"[^a-z0-9æøå_-]+");
}
