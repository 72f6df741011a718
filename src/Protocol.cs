/*
 * Parses, validates and builds links of the tray's custom scheme, and registers that scheme for
 * the current user. TryParse trims and length-checks the raw argument, reads the action from the
 * host or path, and splits the query with Query. It then checks owner, repo, slug, sha, the
 * p.-parameters and an optional to= value in that order, returning a request or the first error
 * met. Link writes the same shape TryParse reads, escaping each value so Query's plus-to-space
 * step leaves it unchanged. Register writes the keys that make Windows start this exe with the
 * link as its argument, and RegisteredCommand reads that command back.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Jalranor.BrowserTray;

/// <summary>
/// Browserpluginens protokol: den ene måde en *webside* må bede trayen om at gøre noget.
///
/// <para>Linket: <c>jalranor-browser://{install|run}?owner=…&amp;repo=…&amp;slug=…&amp;sha=…</c>,
/// eventuelt med <c>p.&lt;navn&gt;=…</c>-parametre og <c>to=…</c>. <c>sha</c> er obligatorisk og skal
/// være en fuld 40-tegns commit-sha, så linket peger på præcis én commit.</para>
///
/// <para>Skemaet ligger som <c>HKCU\Software\Classes\&lt;scheme&gt;</c>: <c>URL Protocol</c> +
/// <c>shell\open\command</c> → tray-exe'en.</para>
/// </summary>
public static class Protocol
{
    public const string Scheme = "jalranor-browser";

    // Grænser for et link: samlet længde, antal parametre og længden af hver parameterværdi.
    const int MaxUriLength = 2048;
    /// <summary>
    /// MaxParams is checked once after all p.-values are collected, and MaxParamLength applies to
    /// the unescaped value, so a value escaped into more than 1000 characters can still pass.
    /// </summary>
    const int MaxParams = 8;
    const int MaxParamLength = 1000;

    /// <summary>Et navn der bruges som del af en filsti: kun ASCII-bogstaver, cifre, '-', '_' og '.',
    /// og aldrig "." eller "..".</summary>
    static bool IsSafeSegment(string value, int maxLength = 100)
    {
        // Every caller here uses the default maxLength of 100; IsAsciiLetterOrDigit rejects
        // non-ASCII letters, so a name containing 'æ' fails.
        if (value.Length == 0 || value.Length > maxLength) return false;
        if (value == "." || value == "..") return false;   // de to `..` Path.Combine lader gå igennem
        foreach (var c in value)
            if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' || c == '.')) return false;
        return true;
    }

    const string KeyPath = @"Software\Classes\" + Scheme;

    /// <summary>
    /// The prefix match is case-insensitive and needs only 'scheme:', so 'JALRANOR-BROWSER:' and the
    /// triple-slash form both pass; null gives false.
    /// </summary>
    public static bool IsProtocolArg(string arg) =>
        arg != null && arg.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase);

    /// <summary>Forstår trayen linket, og hvad vil det? <c>Error</c> forklarer hvorfor ikke.</summary>
    public static (ProtocolRequest? Request, string? Error) TryParse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (null, "tom adresse");
        // Trimming happens before the length check, so leading and trailing whitespace does not
        // count toward MaxUriLength.
        raw = raw.Trim();
        if (raw.Length > MaxUriLength) return (null, "adressen er for lang");
        if (!IsProtocolArg(raw)) return (null, $"adressen er ikke en {Scheme}://-adresse");
        // The prefix check runs first, so a valid URI of another scheme gets the scheme message
        // rather than being parsed.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return (null, "adressen kan ikke læses");

        // jalranor-browser://install?…   → host er handlingen; jalranor-browser:///install?… også.
        var head = string.IsNullOrEmpty(uri.Host) ? uri.AbsolutePath : uri.Host;
        var action = head.Trim('/').ToLowerInvariant() switch
        {
            "install" => ProtocolAction.Install,
            "run"     => ProtocolAction.Run,
            _ => (ProtocolAction?)null,
        };
        if (action == null) return (null, $"ukendt handling '{head.Trim('/')}' — kender 'install' og 'run'");

        // Query keys are case-insensitive, so 'Owner=' counts as owner, and a repeated key keeps
        // its first value.
        var query = Query(uri.Query);
        if (!query.TryGetValue("owner", out var owner) || !IsSafeSegment(owner))
            return (null, "'owner' mangler eller er ikke et gyldigt GitHub-navn");
        if (!query.TryGetValue("repo", out var repo) || !IsSafeSegment(repo))
            return (null, "'repo' mangler eller er ikke et gyldigt GitHub-navn");
        if (!query.TryGetValue("slug", out var slug) || !IsSafeSegment(slug))
            return (null, "'slug' mangler eller er ikke et gyldigt opskriftsnavn");

        // `sha` er obligatorisk: linket skal pege på præcis én commit, ikke på "den seneste".
        if (!query.TryGetValue("sha", out var sha) || !IsSha(sha))
            return (null, "'sha' mangler eller er ikke en fuld 40-tegns commit-sha");

        // `<slug>.result` og `<slug>.seen` er mappens egne filer, så en opskrift må ikke hedde sådan.
        if (slug.EndsWith(".result", StringComparison.OrdinalIgnoreCase)
            || slug.EndsWith(".seen", StringComparison.OrdinalIgnoreCase))
            return (null, $"'{slug}' er reserveret — mappen bruger .result og .seen til sine egne filer");

        // `p.<navn>` er en parameterværdi til opskriften: navnet skal være gyldigt, værdien kort og
        // uden kontroltegn, og der må højst være MaxParams af dem.
        var @params = new Dictionary<string, string>(StringComparer.Ordinal);
        // Because Query already merged keys case-insensitively, 'p.X' and 'P.x' cannot both arrive
        // here; the prefix test also accepts 'P.'.
        foreach (var (key, value) in query)
            if (key.StartsWith("p.", StringComparison.OrdinalIgnoreCase))
            {
                // The name is the key minus its two-character prefix: 'p.city' gives 'city', and a
                // bare 'p.' gives an empty name, which IsParamName rejects.
                var name = key[2..];
                if (!IsParamName(name)) return (null, $"'{key}' er ikke et gyldigt parameternavn");
                if (value.Length > MaxParamLength) return (null, $"parameteren '{name}' er for lang");
                // Example: a value holding U+202E (right-to-left override, Format category) or a
                // newline is rejected.
                if (value.Any(IsHiddenOrBreaking)) return (null, $"parameteren '{name}' indeholder kontroltegn");
                @params[name] = value;
            }
        if (@params.Count > MaxParams) return (null, $"højst {MaxParams} parametre");

        Delivery? deliver = null;
        // An empty to= is treated as no to= at all; otherwise Delivery.Parse returns a target, or
        // null with its message in Error, which becomes this call's error.
        if (query.TryGetValue("to", out var toRaw) && toRaw.Length > 0)
        {
            var parsed = Delivery.Parse(toRaw);
            deliver = parsed.Value;
            if (deliver == null) return (null, parsed.Error);
        }
        // IsSha accepts either case, and lowercasing here makes upper- and lowercase sha links
        // produce the same request.
        return (new ProtocolRequest(action.Value, owner, repo, slug, sha.ToLowerInvariant())
        {
            Params = @params,
            Deliver = deliver,
        }, null);
    }

    /// <summary>Et tegn der kan skjule eller bryde teksten på modtagerens skærm: kontroltegn,
    /// formattegn (fx Bidi-overstyringer og zero-width-tegn) samt linje- og afsnitsskift.</summary>
    static bool IsHiddenOrBreaking(char c)
    {
        // char.IsControl also covers tab, CR and LF, so any of these in a value is rejected.
        var category = char.GetUnicodeCategory(c);
        // Kontroltegn, linje-/afsnitsskift og formattegn (herunder Bidi-overstyringer).
        return char.IsControl(c)
            || category is System.Globalization.UnicodeCategory.LineSeparator or System.Globalization.UnicodeCategory.ParagraphSeparator
            || category == System.Globalization.UnicodeCategory.Format;
    }

    /// <summary>Et parameternavn: 1–40 tegn, kun ASCII-bogstaver, cifre, '-' og '_'.</summary>
    static bool IsParamName(string name) =>
        name.Length is > 0 and <= 40 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// The value must be exactly 40 hex digits in either case; 39 or 41 characters, or a 'g'
    /// anywhere, fail.
    /// </summary>
    static bool IsSha(string value) =>
        value.Length == 40 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    /// <summary>Første forekomst vinder pr. navn.</summary>
    static Dictionary<string, string> Query(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // A pair with no '=' (eq -1) or starting with '=' (eq 0) is dropped; 'a=' keeps key
            // 'a' with an empty value.
            var eq = pair.IndexOf('=');
            if (eq <= 0) continue;
            // '+' becomes a space before unescaping, so a literal plus must arrive as %2B, which
            // is exactly what Uri.EscapeDataString in Link produces.
            var key = Uri.UnescapeDataString(pair[..eq].Replace('+', ' '));
            var value = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            // First occurrence wins: 'sha=a…&sha=b…' keeps the first sha.
            if (!values.ContainsKey(key)) values[key] = value;
        }
        return values;
    }

    /// <summary>
    /// Skriver skemaet pr. bruger (HKCU — ingen rettigheder) og lader det pege på <i>denne</i> exe.
    /// </summary>
    public static (bool Ok, string? Error) Register()
    {
        // The check runs first, so on other systems the registry is never touched and the caller
        // gets a message instead.
        if (!OperatingSystem.IsWindows()) return (false, "protokolregistrering findes kun på Windows");
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return (false, "kan ikke finde stien til trayens egen exe");

        try
        {
            // CreateSubKey opens the key if it exists, so running this again overwrites the values
            // and repoints the scheme at the current exe path.
            using var root = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
            if (root == null) return (false, $@"kunne ikke åbne HKCU\{KeyPath}");

            root.SetValue(null, "URL:Jalranor browser-tray");
            // The empty 'URL Protocol' value is what marks the key as a URL scheme handler for
            // Windows.
            root.SetValue("URL Protocol", string.Empty);
            using (var icon = root.CreateSubKey("DefaultIcon", writable: true))
                icon?.SetValue(null, $"{exe},0");
            // Adressen gives videre som argument til exe'en.
            using (var command = root.CreateSubKey(@"shell\open\command", writable: true))
                command?.SetValue(null, $"\"{exe}\" \"%1\"");
            return (true, null);
        }
        catch (Exception e) { return (false, e.Message); }
    }

    /// <summary>Hvad registreringen peger på, eller <c>null</c>.</summary>
    public static string? RegisteredCommand()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // This reads the default value of the command key; the result is null when the key is
            // absent, the value is not a string, or the read throws.
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath + @"\shell\open\command");
            return key?.GetValue(null) as string;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Bygger et gyldigt link i samme form som <see cref="TryParse"/> læser.</summary>
    public static string Link(ProtocolAction action, string owner, string repo, string slug,
                              string sha, IReadOnlyDictionary<string, string>? parameters = null,
                              Delivery? deliver = null)
    {
        // Any action other than Install is written as 'run'.
        var verb = action == ProtocolAction.Install ? "install" : "run";
        var query = new System.Text.StringBuilder()
            .Append("owner=").Append(Uri.EscapeDataString(owner))
            .Append("&repo=").Append(Uri.EscapeDataString(repo))
            .Append("&slug=").Append(Uri.EscapeDataString(slug))
            .Append("&sha=").Append(Uri.EscapeDataString(sha));
        // A null dictionary adds no p.-entries; the 'p.' prefix is added here, so callers pass
        // bare names, and each name and value is escaped separately.
        foreach (var (name, value) in parameters ?? new Dictionary<string, string>())
            query.Append("&p.").Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
        // `to=` kommer kun med, når der er en modtager.
        if (deliver != null) query.Append("&to=").Append(Uri.EscapeDataString(deliver.ToString()));
        // Using the host form means TryParse reads the verb back from uri.Host.
        return $"{Scheme}://{verb}?{query}";
    }
}
