/*
 * Runs one saved recipe on this machine and turns the run into a LocalRunOutcome for the tray.
 * RunAsync checks everything before it opens a browser, in this order: the profile allowlist
 * (optionally widened after asking), the human gate, URL-like parameters, and vault references. It
 * then builds the parameters from the watermark, the given values, OAuth values and approved vault
 * values, and drives one browser session, optionally attaching a bridge. After the run it always
 * writes the result file. It then either finishes an OAuth login, keeps failure evidence,
 * downloads media, or advances the harvester's seen mark. The session is closed in a finally block
 * unless a failed visible run is handed back as held.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>Udfaldet af én lokal kørsel, som trayen viser det.</summary>
public sealed record LocalRunOutcome(
    bool Ok, string Headline, string Detail, int Urls, string? ResultPath,
    string? TracePath = null, string? ShotPath = null, string? HeldSessionId = null)
{
    /// <summary>Opskriftens hentede filer (fulde stier). Tom for alt det andet.</summary>
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The refusal every guard in RunAsync returns: not ok, zero URLs and no result path, because
    /// nothing has run yet.
    /// </summary>
    public static LocalRunOutcome Refused(string reason) =>
        new(false, "Spærrerne sagde nej", reason, 0, null);
}

/// <summary>Kører én opskrift lokalt: spærrerne først, så browseren, så resultatet til opskriftsmappen.</summary>
public sealed class LocalRunner
{
    /// <summary>Hvor længe en opskrift med medier mindst må køre.</summary>
    public static readonly TimeSpan MediaWait = TimeSpan.FromHours(4);

    /// <summary>Vinduet for en opskrift, der henter fra vaulten og venter på telefonens godkendelse.</summary>
    public static readonly TimeSpan AttendedWait = TimeSpan.FromMinutes(30);


    private readonly ILocalBrowser browser;
    private readonly TrayConfig config;
    private readonly string recipesDir;
    private readonly ITokenStore? tokens;
    /// <summary>
    /// When this is null, FinishLoginAsync builds its own 30-second client for the exchange and
    /// disposes it afterwards.
    /// </summary>
    private readonly HttpClient? oauthHttp;
    private readonly IVaultReader? vault;
    /// <summary>
    /// Called with the recipe title, profile, the missing allowlist entries and the token; a true
    /// answer widens the allowlist for this run only.
    /// </summary>
    private readonly Func<string, string, IReadOnlyList<string>, CancellationToken, Task<bool>>? widen;
    /// <summary>
    /// Without it, a bridge recipe runs without its hold step, and the attempt to attach becomes a
    /// waiting message instead of an error.
    /// </summary>
    private readonly IBridgeTickets? bridgeTickets;

    /// <summary>
    /// Every dependency after recipesDir is optional. Without tokens, OAuth recipes are refused.
    /// Without vault, recipes with vault references are refused.
    /// </summary>
    public LocalRunner(ILocalBrowser browser, TrayConfig config, string recipesDir, ITokenStore? tokens = null,
        HttpClient? oauthHttp = null, IVaultReader? vault = null,
        Func<string, string, IReadOnlyList<string>, CancellationToken, Task<bool>>? widen = null,
        IBridgeTickets? bridgeTickets = null)
    {
        this.browser = browser;
        this.config = config;
        this.recipesDir = recipesDir;
        this.tokens = tokens;
        this.oauthHttp = oauthHttp;
        this.vault = vault;
        this.widen = widen;
        this.bridgeTickets = bridgeTickets;
    }

    /// <summary>
    /// Any refusal returns before a browser session is opened, so a refused recipe never touches
    /// the browser. The channel falls back to the config default when it is null.
    /// </summary>
    public async Task<LocalRunOutcome> RunAsync(LocalRecipe recipe, string profile, string? channel,
        Action<RunWaiting> onWaiting, CancellationToken ct,
        IReadOnlyDictionary<string, string>? given = null)
    {
        // Profilens allowliste (eventuelt udvidet) og menneske-spærren først.
        var job = recipe.AsJob(profile, channel ?? config.DefaultChannel);
        // Only this local variable is replaced on widening; config.AllowlistByProfile itself is
        // never reassigned.
        var allowlistByProfile = config.AllowlistByProfile;
        if (widen is not null)
        {
            var missing = ProfileWidening.Missing(recipe, profile, allowlistByProfile);
            if (missing is not null && await widen(recipe.Title, profile, missing, ct))
                allowlistByProfile = ProfileWidening.With(allowlistByProfile, profile, missing);
        }
        var hosts = Guards.CheckHosts(job, allowlistByProfile);
        if (!hosts.Allowed) return LocalRunOutcome.Refused(hosts.Reason);
        var human = Guards.CheckHumanGate(job);
        if (!human.Allowed) return LocalRunOutcome.Refused(human.Reason);

        if (given is null)
            given = new Dictionary<string, string>();

        // An unknown profile gives an empty list, so every address parameter is refused and
        // VaultRefs.Of is checked against nothing.
        var granted = allowlistByProfile.GetValueOrDefault(profile) ?? Array.Empty<string>();

        // Parametre, der ser ud som adresser, skal høre under profilens allowliste.
        foreach (var (param, value) in given)
        {
            if (!value.Contains("://", StringComparison.Ordinal)) continue;
            if (!Uri.TryCreate(value, UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http"))
                return LocalRunOutcome.Refused($"parameteren '{param}' er ikke en http(s)-adresse");
            if (!granted.Any(suffix => Guards.HostMatches(u.Host, suffix)))
                return LocalRunOutcome.Refused($"profilen '{profile}' må ikke nå {u.Host} (parameteren '{param}')");
        }

        // Adgangsordene hentes fra vaulten; en opskrift kan ikke både være et login og hente fra vaulten.
        var (vaultRefs, vaultProblem) = VaultRefs.Of(recipe.Document, granted);
        if (vaultProblem is not null) return LocalRunOutcome.Refused(vaultProblem);
        if (vaultRefs.Count > 0)
        {
            if (recipe.OAuth is not null)
                return LocalRunOutcome.Refused(
                    "opskriften er både et login ('oauth') og henter fra vaulten");
            if (vault is null)
                return LocalRunOutcome.Refused("trayen har ingen vault-forbindelse på denne maskine");
            // A vault-backed parameter may not also be given by the caller, so the vault value
            // cannot be overridden.
            var supplied = vaultRefs.FirstOrDefault(r => given!.ContainsKey(r.Param));
            if (supplied is not null)
                return LocalRunOutcome.Refused(
                    $"'{supplied.Param}' hentes fra vaulten og kan ikke gives");
        }

        // Høsterens gemte vandmærke, med de givne parametre ovenpå.
        var marks = Watermarks.Of(recipe.Document);
        var seen = new SeenStore(this.recipesDir);
        // The stored mark is kept per recipe slug and profile, so the same recipe under two
        // profiles harvests independently.
        var parameters = Watermarks.Parameters(marks, seen.Read(recipe.Slug, profile));
        if (given.Count > 0)
        {
            // If the watermark parameters are not a JSON object, a fresh object replaces them. A
            // given key overwrites a watermark key of the same name.
            var withGiven = parameters as JsonObject ?? new JsonObject();
            foreach (var (key, value) in given) withGiven[key] = value;
            parameters = withGiven;
        }

        // OAuth-opskrifter: flowets parametre lægges til kørslen, og tokenet gemmes i denne maskines nøglebutik.
        OAuthFlow? flow = null;
        if (recipe.OAuth is { } spec)
        {
            if (tokens is null)
                return LocalRunOutcome.Refused("der er ingen sikker nøglebutik på denne maskine, så et login kan ikke gemmes");
            flow = OAuthFlow.Begin(spec);
            var oauthParams = parameters as JsonObject ?? new JsonObject();
            // Each value is deep-cloned because a JsonNode that already has a parent cannot be
            // added to another object.
            foreach (var (key, value) in flow.Parameters()) oauthParams[key] = value.DeepClone();
            parameters = oauthParams;
        }

        // vault is known non-null here, since a null vault was refused above. Only the first
        // reference's vault and item are prepared and read; every reference takes its field from
        // that one item's values.
        if (vaultRefs.Count > 0)
        {
            // Telefonen skal godkende vault-adgangen; svarets hosts tjekkes mod opskriften.
            var reason = await vault.PrepareAsync(vaultRefs[0].Vault, vaultRefs[0].Item,
                recipe.Title, ct);
            if (reason is not null) return LocalRunOutcome.Refused(reason);
            // The user is told to approve before ReadAsync is called, because the read waits for
            // the phone.
            onWaiting(new RunWaiting("Godkend vault-adgangen på telefonen (" + recipe.Title + ")", new Dictionary<string, string>()));
            IReadOnlyDictionary<string, string> values;
            try { values = await vault.ReadAsync(vaultRefs[0].Vault, vaultRefs[0].Item, ct); }
            catch (VaultReadException e) { return LocalRunOutcome.Refused(e.Message); }
            // The item's hosts are checked against the references before any secret is placed in
            // the parameters.
            var hostProblem = VaultRefs.CheckItemHosts(vaultRefs, values);
            if (hostProblem is not null) return LocalRunOutcome.Refused(hostProblem);
            var local = parameters as JsonObject ?? new JsonObject();
            foreach (var r in vaultRefs) local[r.Param] = values[r.Field];
            parameters = local;
        }

        // OAuth and vault runs always show the window, whatever ShowBrowser says.
        var show = config.ShowBrowser || flow is not null || vaultRefs.Count > 0;
        string? sessionId = null;
        string? held = null;
        try
        {
            sessionId = await browser.OpenSessionAsync(profile, job.Channel, ct: ct, headed: show);
            // Med en bro får opskriften et hold-trin.
            var hold = recipe.Bridge is not null && bridgeTickets is not null;
            var execute = hold ? recipe.Bridge!.WithHoldStep(recipe.Document) : recipe.Document;
            await browser.StartRunAsync(sessionId, execute, parameters, ct);
            if (recipe.Bridge is { } bridge)
            {
                try
                {
                    // Failing here is caught just below and reported as a waiting message, so the
                    // run itself goes on without the bridge.
                    if (bridgeTickets is null) throw new InvalidOperationException("trayen har ingen agent-share-forbindelse her");
                    var ticket = await bridgeTickets.MintAsync(bridge.Control, $"Browser-tray: {recipe.Title}", ct);
                    await browser.AttachBridgeAsync(sessionId, ticket, bridge.Control, bridge.Minutes, ct);
                    onWaiting(new RunWaiting($"Agenten ser med i vinduet ({(bridge.Control ? "læser og klikker" : "læser")}) i op til {bridge.Minutes} min", new Dictionary<string, string>()));
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Cancellation is not caught here; it passes on to the finally block, which
                    // closes the session.
                    onWaiting(new RunWaiting("Broen kunne ikke åbnes: " + e.Message, new Dictionary<string, string>()));
                }
            }
            // Vault values leave the parameters object once the run has started, so it no longer
            // holds them while the run is awaited.
            if (parameters is JsonObject remove)
                foreach (var r in vaultRefs) remove.Remove(r.Param);
            // Example: DefaultTimeoutMs 60000, no media and no vault, and a 20-minute bridge give
            // 1 + 20 = 21 minutes.
            var wait = WaitFor(job) + (recipe.Bridge is null ? TimeSpan.Zero : TimeSpan.FromMinutes(recipe.Bridge.Minutes));
            var result = await browser.AwaitRunAsync(sessionId, wait, onWaiting, ct);

            // Login-opskrifter: koden trækkes ud af det opsamlede og slettes, før resultatet skrives.
            string? oauthCode = null;
            if (flow is not null && result.Collected is JsonObject collected)
            {
                // Only a string counts as the code; any other kind gives null, and
                // FinishLoginAsync then reports that no login was captured. The key is removed
                // either way, so the code never reaches the result file.
                oauthCode = collected[flow.Spec.As] is JsonValue v && v.GetValueKind() == JsonValueKind.String
                    ? v.GetValue<string>()
                    : null;
                collected.Remove(flow.Spec.As);
            }

            var urls = NewsPublisher.UrlsOf(result.Collected);
            // The result file is written before any branch, so failed and login runs also get a
            // result path.
            var resultPath = Write(recipe, profile, result, urls);

            // A successful login run skips evidence, media and seen marks, and returns the
            // exchange outcome.
            if (flow is not null && result.Ok)
                return await FinishLoginAsync(flow, oauthCode, resultPath, ct);

            if (!result.Ok)
            {
                // Opskriften knækkede: trace og skærmbillede gemmes lokalt.
                var (trace, shot) = await KeepEvidenceAsync(recipe, result, ct);
                // Et synligt vindue bliver stående.
                if (show)
                {
                    // Clearing sessionId keeps the finally block from closing the window. The id
                    // is returned as HeldSessionId instead.
                    held = sessionId;
                    sessionId = null;
                }
                return new LocalRunOutcome(false, "Kørslen knækkede", result.Error ?? result.Status,
                    urls.Count, resultPath, trace, shot, held);
            }

            // Medier gemmes lokalt.
            var media = await KeepMediaAsync(recipe, result, ct);
            // Media runs return here, before the null check and before the seen mark is moved.
            if (media.Count > 0)
            {
                var headline = media.Count == 1 ? "Hentede 1 fil" : $"Hentede {media.Count} filer";
                return new LocalRunOutcome(true, headline, string.Join(Environment.NewLine, media), urls.Count, resultPath)
                {
                    Files = media
                };
            }

            // With nothing collected, the seen mark is left as it was.
            if (result.Collected is null)
                return new LocalRunOutcome(true, "Kørslen lykkedes, men opskriften gav intet tilbage",
                    "Mangler den et 'result'-felt med navnet på det den samler op?", 0, resultPath);

            // Høsterens mærke flyttes kun, når runden nåede bunden.
            if (!result.ReachedRoundCap) seen.Advance(recipe.Slug, profile, marks, result.Collected);

            // A run that used up its rounds did not advance the mark just above, so the next run
            // harvests the same ground again.
            if (result.ReachedRoundCap)
                return new LocalRunOutcome(true, $"Høstede {urls.Count} adresser, men nåede ikke bunden",
                    "Opskriften brugte alle sine runder op ('maxRounds'). Hæv tallet og kør igen — indtil den når "
                    + $"bunden, huskes høsten ikke som \"set\". Skrevet til {resultPath}", urls.Count, resultPath);

            // With watermarks, the seen store has filtered out earlier hits, so the count is "new
            // since last time".
            return marks.Count > 0
                ? new LocalRunOutcome(true, $"{urls.Count} nye siden sidst", $"Skrevet til {resultPath}", urls.Count, resultPath)
                : new LocalRunOutcome(true, $"Høstede {urls.Count} adresser", $"Skrevet til {resultPath}", urls.Count, resultPath);
        }
        finally
        {
            // Browseren lukkes, også når opskriften eller forbindelsen fejler.
            if (sessionId is not null)
            {
                // CancellationToken.None lets a cancelled run still close its session. Errors are
                // swallowed so that they do not replace the outcome or the exception already under
                // way.
                try { await browser.CloseSessionAsync(sessionId, CancellationToken.None); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>Byt den fangede kode og gem tokenet.</summary>
    private async Task<LocalRunOutcome> FinishLoginAsync(OAuthFlow flow, string? code, string? resultPath, CancellationToken ct)
    {
        // A missing or empty code fails without contacting the token endpoint.
        if (string.IsNullOrEmpty(code))
            return new LocalRunOutcome(false, "Login blev ikke fanget",
                "Kørslen sluttede uden en kode. Stod 'capture' på det rigtige trin?", 0, resultPath);

        var http = oauthHttp ?? TrayHttp.Remote(TimeSpan.FromSeconds(30));
        try
        {
            var completed = await flow.CompleteAsync(http, code, ct);
            // tokens is non-null here because RunAsync refuses OAuth recipes when there is no
            // token store.
            tokens!.Save(flow.Spec.Store, completed.Tokens);
            // ExpiresIn is in seconds and is shown in minutes by dividing by 60.
            var lifetime = completed.ExpiresIn is { } sec ? $"adgang i {sec / 60} min" : "adgang (ukendt levetid)";
            var refresh = completed.Refreshed ? "fornyelse virkede" : "fornyelse fejlede: " + completed.RefreshProblem;
            // The token is saved even when the refresh fails, but the outcome is then reported as
            // not ok.
            return new LocalRunOutcome(completed.Refreshed,
                completed.Refreshed ? $"Forbundet til {flow.Spec.Store}" : $"Forbundet til {flow.Spec.Store}, men fornyelsen fejlede",
                $"Login fanget og byttet: {lifetime}, {refresh}. Gemt krypteret i {tokens.Describe(flow.Spec.Store)}.",
                0, resultPath);
        }
        catch (Exception e) when (e is OAuthExchangeError or HttpRequestException or TaskCanceledException)
        {
            return new LocalRunOutcome(false, "Login blev fanget, men byttet fejlede", e.Message, 0, resultPath);
        }
        finally
        {
            // Only the client created above is disposed; an injected oauthHttp stays owned by the
            // caller.
            if (oauthHttp is null) http.Dispose();
        }
    }

    /// <summary>Knækket opskrift: trace og skærmbillede gemmes lokalt i opskriftsmappen.</summary>
    private async Task<(string? Trace, string? Shot)> KeepEvidenceAsync(
        LocalRecipe recipe, RunResult result, CancellationToken ct)
    {
        string? trace = null, shot = null;
        foreach (var artifact in result.Artifacts ?? Array.Empty<RunArtifact>())
        {
            // Ukendte artefakt-typer springes; trace og skærmbilledes filnavn følger slugen.
            var ext = artifact.Kind == "trace" ? "zip" : "png";
            if (artifact.Kind != "trace" && artifact.Kind != "screenshot") continue;
            // Only the first trace is kept. Every screenshot is saved to the same path, so the
            // last one saved is the one on disk.
            if (artifact.Kind == "trace" && trace is not null) continue;
            // Example: slug "nyheder" gives "nyheder.fejl.trace.zip" and "nyheder.fejl.skaerm.png"
            // in the recipes folder.
            var dest = Path.Combine(recipesDir, $"{recipe.Slug}.fejl.{(artifact.Kind == "trace" ? "trace" : "skaerm")}.{ext}");
            try
            {
                await browser.SaveArtifactAsync(artifact.Url, dest, ct);
                if (artifact.Kind == "trace") trace = dest; else shot = dest;
            }
            catch (Exception) { /* beviset er ekstra — fejlen der står, tæller */ }
        }
        // A null entry means that artifact was absent or could not be saved.
        return (trace, shot);
    }

    /// <summary>Hvor længe kørslen må løbe, før trayen opgiver.</summary>
    public TimeSpan WaitFor(RecipeJob job)
    {
        // Example with DefaultTimeoutMs 120000: a media recipe gets 4 hours, a vault recipe gets
        // 30 minutes, and others get 2 minutes. A configured timeout above the floor wins.
        var ceiling = TimeSpan.FromMilliseconds(config.DefaultTimeoutMs);
        // En opskrift med medier får mindst mediernes loft.
        if (Guards.VerbsIn(job.Document).Any(v => string.Equals(v, "media", StringComparison.OrdinalIgnoreCase)))
            return TimeSpan.FromTicks(Math.Max(ceiling.Ticks, MediaWait.Ticks));
        // En opskrift med vault-felter venter på telefonens godkendelse.
        if (VaultRefs.Of(job.Document, null).refs.Count > 0)
            return TimeSpan.FromTicks(Math.Max(ceiling.Ticks, AttendedWait.Ticks));
        return ceiling;
    }

    /// <summary>Opskriftens medier hentes til <c>&lt;slug&gt;.media</c> i opskriftsmappen, og filerne
    /// nævnes i resultatet.</summary>
    private async Task<List<string>> KeepMediaAsync(LocalRecipe recipe, RunResult result, CancellationToken ct)
    {
        var saved = new List<string>();
        var dir = Path.Combine(recipesDir, $"{recipe.Slug}.media");
        // n counts media artifacts only, so the second media artifact without a usable name
        // becomes "<slug>-2.bin".
        var n = 0;
        foreach (var artifact in result.Artifacts ?? Array.Empty<RunArtifact>())
        {
            if (artifact.Kind != "media") continue;
            n++;
            var name = SafeFileName(artifact.Filename) ?? $"{recipe.Slug}-{n}.bin";
            // The folder is created only when there is at least one media artifact.
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, name);
            // A second file of the same name in this run gets n in its name rather than overwrite the first.
            if (saved.Contains(dest, StringComparer.OrdinalIgnoreCase))
                dest = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)}-{n}{Path.GetExtension(name)}");
            // Unlike evidence, a failed media download is not caught and propagates out of
            // RunAsync.
            await browser.SaveArtifactAsync(artifact.Url, dest, ct);
            saved.Add(dest);
        }
        return saved;
    }

    /// <summary>Gør et filnavn fra browseren til et sikkert lokalt filnavn, eller null.</summary>
    public static string? SafeFileName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Backslashes become slashes first, so Path.GetFileName strips Windows-style folders on
        // any platform.
        var name = Path.GetFileName(raw.Replace('\\', '/'));
        foreach (var c in Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }))
            name = name.Replace(c, '_');
        // Example: "..\x\.report.pdf" becomes "../x/.report.pdf", then ".report.pdf", then
        // "report.pdf". A name of only dots ends empty, and null is returned.
        name = name.Trim().TrimStart('.');
        return name.Length > 0 ? name : null;
    }

    private string Write(LocalRecipe recipe, string profile, RunResult result, List<string> urls)
    {
        // The same path is used on every run, and WriteAllText overwrites it, so only the latest
        // run's result is kept.
        var path = RecipeFolder.ResultPath(recipesDir, recipe.Slug);
        var urlList = new JsonArray();
        foreach (var url in urls) urlList.Add(url);

        var json = new JsonObject
        {
            ["recipe"] = recipe.Slug,
            ["title"] = recipe.Title,
            ["profile"] = profile,
            ["ranAt"] = DateTimeOffset.Now.ToString("O"),
            ["ok"] = result.Ok,
            ["status"] = result.Status,
            ["error"] = result.Error,
            ["urlCount"] = urls.Count,
            ["urls"] = urlList,
            ["result"] = result.Collected?.DeepClone()
        };

        // The recipes folder is created on first write, so a fresh machine needs no setup.
        Directory.CreateDirectory(recipesDir);
        File.WriteAllText(path, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }
}
