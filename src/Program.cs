/*
 * Console command handlers for the tray agent. Most of them load settings from disk, print to the
 * console and return a process exit code: 0 on success, 1 on failure, and 2 for a usage error in
 * Tokens. Local runs go from DemoAsync or RunFolderAsync into RunLocalAsync, which picks a browser
 * profile, may persist a new one, and drives LocalRunner against the local browser engine.
 * LoginAsync finds an issuer, runs a device-code login, enrols the machine as a runner on each
 * chosen project and saves one TrayCredential, which OnceAsync and BuildLoop(s) later turn into
 * JobLoop instances. CliArgs collects --param pairs, and ConsoleLog copies its lines to the tray
 * log file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>
/// Kommandohåndteringen for `altavex-agent-browser-tray`.
/// </summary>
public static class Commands
{
    /// <summary>
    /// `demo` på en enkelt fil: kør opskriften lokalt på denne maskine.
    /// </summary>
    public static async Task<int> DemoAsync(string recipePath, string? profile, string? channel,
        CancellationToken ct, IReadOnlyDictionary<string, string>? given = null)
    {
        // LoadOne returns a tuple in which a null recipe means failure and error says why; the
        // path and that message go to stderr with exit code 1.
        var (recipe, error) = RecipeFolder.LoadOne(recipePath);
        if (recipe is null) { await Console.Error.WriteLineAsync($"{recipePath}: {error}"); return 1; }

        return await RunLocalAsync(recipe, profile, channel, ct, given);
    }

    /// <summary>
    /// `run`: én opskrift fra recipes-mappen, valgt på slugen.
    /// </summary>
    public static async Task<int> RunFolderAsync(string slug, string? profile, string? channel,
        CancellationToken ct, IReadOnlyDictionary<string, string>? given = null)
    {
        // The slug match ignores case, and the first match wins. Files listed as broken are not in
        // Recipes, so their slug is reported as not found.
        var recipe = RecipeFolder.List(TrayPaths.RecipesDir).Recipes
            .FirstOrDefault(r => string.Equals(r.Slug, slug, StringComparison.OrdinalIgnoreCase));
        if (recipe is null)
        {
            await Console.Error.WriteLineAsync($"Ingen opskrift der heder '{slug}' i {TrayPaths.RecipesDir}.");
            await Console.Error.WriteLineAsync("Kør `recipes` for at se hvad der ligger.");
            return 1;
        }

        return await RunLocalAsync(recipe, profile, channel, ct, given);
    }

    /// <summary>
    /// `tokens list` viser de gemte logins; `tokens export` skriver ét i klartekst til en fil.
    /// </summary>
    public static int Tokens(string[] args)
    {
        // Both a missing factory and a factory that returns null mean there is no key store, and
        // the command stops with exit code 1.
        var store = TokenStores.Default?.Invoke();
        if (store is null) { Console.Error.WriteLine("ingen sikker nøglebutik på denne maskine"); return 1; }

        switch (args.FirstOrDefault())
        {
            case "list":
            {
                // Each *.bin file in the store directory counts as one login, named by its file
                // name without the extension. The null-conditional lookups print blank fields when
                // a file loads as null. The time shown is refreshedAt when present, otherwise
                // obtainedAt.
                if (!Directory.Exists(TokenStores.Dir)) { Console.WriteLine("(ingen)"); return 0; }
                foreach (var file in Directory.GetFiles(TokenStores.Dir, "*.bin"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    var saved = store.Load(name);
                    Console.WriteLine($"{name,-16} hentet {saved?["refreshedAt"] ?? saved?["obtainedAt"]}  {saved?["tokenUrl"]}");
                }
                return 0;
            }
            // Switch cases are tested in order, so this guard must stay above the general export
            // case. Without it the vault passphrase entry would be exported like any login.
            case "export" when args.Length == 3 && args[1] == "vault-passphrase":
                Console.Error.WriteLine("vault-adgangskoden eksporteres ikke");
                return 1;
            // Exactly three arguments are required: export, the name and the target file. Any
            // other count falls through to the usage message with exit code 2.
            case "export" when args.Length == 3:
            {
                var saved = store.Load(args[1]);
                if (saved is null) { Console.Error.WriteLine("intet login gemt under '" + args[1] + "'"); return 1; }
                // Writes the decrypted JSON unchanged, replacing any existing file at that path.
                File.WriteAllText(args[2], saved.ToJsonString());
                Console.WriteLine("Skrevet i KLARTEKST til " + args[2] + ".");
                Console.WriteLine("Filen giver adgang til kontoen. Flyt den, og slet den her bagefter.");
                return 0;
            }
            default:
                Console.Error.WriteLine("brug: tokens list | tokens export <navn> <fil>");
                return 2;
        }
    }

    /// <summary>
    /// Reads one passphrase, either from the first line of piped input or from masked key presses,
    /// and stores it encrypted under the name vault-passphrase. With --clear it deletes that entry
    /// instead of asking.
    /// </summary>
    public static int VaultPassphrase(string[] args)
    {
        var store = TokenStores.Default?.Invoke();
        if (store is null) { Console.Error.WriteLine("ingen sikker nøglebutik på denne maskine"); return 1; }

        if (args.Contains("--clear"))
        {
            // Deletes by path using the same <name>.bin layout under TokenStores.Dir that tokens
            // list reads. It reports success even when nothing was stored.
            var file = Path.Combine(TokenStores.Dir, "vault-passphrase.bin");
            if (File.Exists(file)) File.Delete(file);
            Console.WriteLine("Vault-adgangskoden er slettet.");
            return 0;
        }

        // Gemt krypteret i maskinens nøglebutik, ikke i klartekst.
        var passphrase = new System.Text.StringBuilder();
        // With piped input only the first line is used. Closed input becomes an empty string,
        // which is rejected below.
        if (Console.IsInputRedirected)
            passphrase.Append((Console.In.ReadLine() ?? "").TrimEnd('\r', '\n'));
        else
        {
            Console.Write("Adgangskode til trayens vault-identitet: ");
            while (true)
            {
                // intercept: true keeps the typed characters off the screen.
                var key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter) break;
                if (key.Key == ConsoleKey.Backspace)
                {
                    // Backspace removes the last character and is ignored when the buffer is
                    // empty.
                    if (passphrase.Length > 0) passphrase.Length--;
                    continue;
                }
                // Control characters such as Tab or Escape are dropped, so they never become part
                // of the passphrase.
                if (!char.IsControl(key.KeyChar)) passphrase.Append(key.KeyChar);
            }
            Console.WriteLine();
        }

        // An empty passphrase is not saved and gives exit code 1.
        if (passphrase.Length == 0)
        {
            Console.Error.WriteLine("ingen adgangskode — intet gemt");
            return 1;
        }

        store.Save("vault-passphrase", new JsonObject { ["passphrase"] = passphrase.ToString() });
        // Empties the builder once its text has been handed to the store.
        passphrase.Clear();
        Console.WriteLine("Gemt krypteret i " + store.Describe("vault-passphrase") + ".");
        return 0;
    }

    /// <summary>
    /// Makes sure the vault tool is present and then prints its status. A VaultReadException from
    /// either step gives its message and exit code 1; any other exception propagates.
    /// </summary>
    public static async Task<int> VaultStatusAsync(CancellationToken ct)
    {
        var settings = TraySettings.Load();
        try
        {
            await VaultInstaller.EnsureAsync(settings, new ConsoleLog(), ct);
        }
        catch (VaultReadException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        Console.WriteLine("vault.exe  : " + settings.ResolvedVaultExe);
        Console.WriteLine("identitet  : " + settings.VaultIdentityPath);
        Console.WriteLine();

        // The reader receives the token store, which is null when the machine has none.
        var reader = settings.VaultReader(TokenStores.Default?.Invoke());
        try
        {
            Console.WriteLine(await reader.StatusAsync(ct));
            return 0;
        }
        catch (VaultReadException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Blocks on the async installer. A null path means failure, and error holds the message.
    /// </summary>
    public static int VaultInstall()
    {
        var (path, error) = VaultInstaller.InstallAsync(new ConsoleLog(), true, CancellationToken.None)
            .GetAwaiter().GetResult();
        if (path is null) { Console.Error.WriteLine(error); return 1; }

        Console.WriteLine("OK: " + path);
        return 0;
    }

    /// <summary>
    /// `recipes`: hvad der ligger i recipes-mappen, og hvilken profil hver opskrift kører under.
    /// </summary>
    public static int Recipes()
    {
        // FirstRun.Ensure receives the root, settings, log, readme and recipes paths before
        // anything is read.
        FirstRun.Ensure(TrayPaths.Root, TrayPaths.SettingsFile, TrayPaths.LogFile, TrayPaths.ReadmeFile, TrayPaths.RecipesDir);
        var settings = TraySettings.Load();
        var listing = RecipeFolder.List(TrayPaths.RecipesDir);

        Console.WriteLine(TrayPaths.RecipesDir);
        Console.WriteLine();
        foreach (var recipe in listing.Recipes)
        {
            // Here the profile choice is only reported. Unlike RunLocalAsync, this command never
            // applies or saves a new profile.
            var choice = RecipeFolder.ChooseProfile(recipe, settings.Profiles);
            Console.WriteLine("  " + recipe.Slug);
            Console.WriteLine("    " + recipe.Title);
            // Reason can span several lines, so its line breaks are flattened to keep each
            // recipe's entry compact.
            Console.WriteLine(choice.Profile is not null
                ? "    profil: " + choice.Describe()
                : "    KAN IKKE KØRES: " + choice.Reason.Replace("\n", " "));
        }
        foreach (var broken in listing.Broken)
        {
            Console.WriteLine("  " + Path.GetFileName(broken.Path));
            Console.WriteLine("    FEJL: " + broken.Reason);
        }
        // Prints "(tom)" only when there are neither valid nor broken recipes.
        if (listing.Recipes.Count == 0 && listing.Broken.Count == 0) Console.WriteLine("  (tom)");
        return 0;
    }

    /// <summary>
    /// Runs one recipe on this machine and prints its headline, detail and trace path. It returns 0
    /// only when the outcome is Ok.
    /// </summary>
    private static async Task<int> RunLocalAsync(LocalRecipe recipe, string? profile,
        string? channel, CancellationToken ct, IReadOnlyDictionary<string, string>? given = null)
    {
        var settings = TraySettings.Load();
        var log = new ConsoleLog();

        // An explicit profile skips the choice entirely, even one missing from settings. In that
        // case the host list printed below is empty.
        if (profile is null)
        {
            var choice = RecipeFolder.ChooseProfile(recipe, settings.Profiles);
            if (choice.Profile is null) { await Console.Error.WriteLineAsync(choice.Reason); return 1; }

            profile = choice.Profile;
            if (choice.NewHosts is not null)
            {
                // En profil oprettes først når noget har brug for den, og det skrives ud.
                choice.Apply(TraySettings.Load()).Save();
                settings = choice.Apply(settings);
                Console.WriteLine("Profil oprettet: " + choice.Describe());
            }
        }

        // The 5-minute client timeout covers every browser-engine call in this run, and the client
        // is disposed when the method returns.
        using var http = TrayHttp.Local(TimeSpan.FromMinutes(5));
        var browser = new LocalBrowserClient(http, settings.BrowserServer, settings.BrowserServerToken);

        // An unknown profile gives null here, which becomes an empty list.
        var hosts = settings.Profiles.GetValueOrDefault(profile) ?? [];
        Console.WriteLine($"Opskrift : {recipe.Slug}  ({recipe.Path})");
        Console.WriteLine($"Profil   : {profile}  ({string.Join(", ", hosts)})");
        // Shows the first 12 characters of the fingerprint of the job built from this recipe,
        // profile and channel.
        Console.WriteLine($"Aftryk   : {recipe.AsJob(profile, channel).Fingerprint()[..12]}");
        Console.WriteLine();

        try
        {
            var tokenStore = TokenStores.Default?.Invoke();
            // If the run needs a profile to cover more hosts, the callback asks through the prompt
            // factory and writes the answer to the settings file. Waiting prompts from the engine
            // go to log.Attention.
            var outcome = await new LocalRunner(
                    browser, settings.ToConfig(), TrayPaths.RecipesDir, tokenStore, null, settings.VaultReader(tokenStore),
                    (title, name, widenHosts, token) =>
                        ProfileWidening.AskAndPersistAsync(ProfileWidenPrompts.Default?.Invoke(),
                            TrayPaths.SettingsFile, title, name, widenHosts, Console.WriteLine, token),
                    null)
                .RunAsync(recipe, profile, channel, log.Attention, ct, given);
            Console.WriteLine(outcome.Headline);
            if (outcome.Detail is not null) Console.WriteLine(outcome.Detail);
            if (outcome.TracePath is not null) Console.WriteLine($"Spor     : {outcome.TracePath}");
            // A run can leave a browser session open. It is closed with CancellationToken.None so
            // that a cancelled token does not skip the cleanup, and any close error is swallowed
            // so it cannot change the exit code.
            var heldSession = outcome.HeldSessionId;
            if (heldSession is not null)
                try { await browser.CloseSessionAsync(heldSession, CancellationToken.None); } catch { }
            return outcome.Ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Every exception ends here and is explained with the browser server address, giving
            // exit code 1.
            Console.Error.WriteLine(FirstRun.Explain(ex, settings.BrowserServer));
            return 1;
        }
    }

    // ---------------- login ----------------

    public static async Task<int> LoginAsync(string? owner, string? project, CancellationToken ct,
        Action<string, string>? showCode = null,
        Func<IReadOnlyList<(string Owner, string Project)>, IReadOnlyList<(string Owner, string Project)>>? chooseProjects = null)
    {
        // Signs in with a device code, chooses the target projects, enrols the machine on each of
        // them and saves the resulting credential.
        var settings = TraySettings.Load();
        using var http = new HttpClient();
        var login = new Auth.DeviceLogin(http);

        // Candidate issuers are derived from ServerHost and a fixed name. Null means none
        // answered, giving exit code 1.
        var endpoints = await login.DiscoverAsync(Auth.DeviceLogin.IssuerCandidates(settings.ServerHost, "jalranor"), ct);
        if (endpoints is null)
        {
            await Console.Error.WriteLineAsync("Fandt ingen udsteder. Er `serverHost` rigtig i settings.json?");
            return 1;
        }
        Console.WriteLine("Udsteder : " + endpoints.Issuer);

        var result = await login.LoginAsync(endpoints, prompt =>
        {
            // Prefers the verification URI that already carries the code. A GUI caller passes
            // showCode and the console output is skipped.
            var link = prompt.VerificationUriComplete ?? prompt.VerificationUri;
            if (showCode is not null) { showCode(link, prompt.UserCode); return; }
            Console.WriteLine();
            Console.WriteLine("  Åbn " + link);
            Console.WriteLine("  Kode: " + prompt.UserCode);
            Console.WriteLine();
        }, ct);
        if (!result.Ok) { await Console.Error.WriteLineAsync("Login mislykkedes: " + result.Error); return 1; }
        Console.WriteLine("Logget ind.");

        var enrolment = new Auth.RunnerEnrolment(http);
        var targets = new List<(string Owner, string Project)>();

        // Owner and project must both be given to skip the project lookup; if only one is
        // supplied, both are ignored.
        if (owner is not null && project is not null)
            targets.Add((owner, project));
        else
        {
            var projects = await enrolment.MyProjectsAsync(settings.ApiBase, result.AccessToken, ct);
            if (projects.Count == 0)
            {
                await Console.Error.WriteLineAsync("Ingen projekter fundet. Angiv --owner og --project.");
                return 1;
            }

            Console.WriteLine("Projekter:");
            foreach (var (o, p) in projects) Console.WriteLine("  " + o + "/" + p);

            // A single project is chosen automatically. With several, the caller must supply
            // chooseProjects, otherwise the user is told to use the flags; an empty choice gives
            // exit code 1.
            if (projects.Count == 1)
                targets.Add(projects[0]);
            else
            {
                if (chooseProjects is null)
                {
                    await Console.Error.WriteLineAsync("Flere projekter — vælg med --owner og --project.");
                    return 1;
                }
                targets.AddRange(chooseProjects(projects));
                if (targets.Count == 0)
                {
                    await Console.Error.WriteLineAsync("Intet projekt valgt.");
                    return 1;
                }
            }
        }

        // The same runner name that BuildLoop uses, built from the machine name in lower case.
        var name = $"browser-tray-{Environment.MachineName.ToLowerInvariant()}";

        // Én login, én indrullering per valgt projekt; det der fejler tager ikke de andre med.
        var registrations = new List<ProjectRegistration>();
        foreach (var (o, p) in targets)
        {
            try
            {
                // Every enrolment sends the single label browser-recipe:v1 and the same access
                // token.
                var token = await enrolment.EnrolAsync(settings.ApiBase, o, p, result.AccessToken,
                    name, ["browser-recipe:v1"], ct);
                registrations.Add(new ProjectRegistration { Owner = o, Project = p, RunnerToken = token });
                Console.WriteLine($"Indrulleret som runner på {o}/{p}.");
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync($"{o}/{p}: kunne ikke indrulleres — {ex.Message}");
            }
        }
        // Fails only when every project failed. A partial success continues and saves just the
        // projects that were enrolled.
        if (registrations.Count == 0)
        {
            await Console.Error.WriteLineAsync("Intet projekt kunne indrulleres.");
            return 1;
        }

        // The single-project fields are copied from the first successful registration.
        var first = registrations[0];
        new TrayCredential
        {
            RefreshToken = result.RefreshToken,
            Projects = registrations.ToArray(),
            RunnerToken = first.RunnerToken,
            Owner = first.Owner,
            Project = first.Project,
        }.Save();

        return 0;
    }

    /// <summary>
    /// `once`: ét gennemløb af løkken, hvor alt der kræver godkendelse afvises.
    /// </summary>
    public static async Task<int> OnceAsync(CancellationToken ct)
    {
        // A credential that is not Complete means login has not run, giving exit code 1.
        var settings = TraySettings.Load();
        var credential = TrayCredential.Load();
        if (!credential.Complete)
        {
            await Console.Error.WriteLineAsync("Ikke indrulleret. Kør `login` først.");
            return 1;
        }

        var log = new ConsoleLog();
        // AlwaysRefuse declines every job and inbox approval, so this unattended pass never waits
        // for a person.
        var tick = await BuildLoop(settings, credential, log, new AlwaysRefuse()).RunOnceAsync(ct);
        // Prints the step and then the first non-null of detail or job id, or "intet i kø".
        Console.WriteLine($"{tick.Step}: {tick.Detail ?? tick.JobId ?? "intet i kø"}");
        // Refused and Failed give exit code 1. Every other step, including an empty queue, gives
        // 0.
        return tick.Step is JobLoop.Step.Refused or JobLoop.Step.Failed ? 1 : 0;
    }

    /// <summary>
    /// Byg tjenestens løkke fra gemt tilstand, for det første registrerede projekt.
    /// </summary>
    public static JobLoop BuildLoop(TraySettings settings, TrayCredential credential,
        ITrayLog log, IApprover approver)
        => BuildLoop(settings, credential.Registrations[0], log, approver);

    /// <summary>Én løkke for hvert registreret projekt.</summary>
    public static IReadOnlyList<JobLoop> BuildLoops(TraySettings settings, TrayCredential credential,
        ITrayLog log, IApprover approver)
        => [.. credential.Registrations.Select(p => BuildLoop(settings, p, log, approver))];

    /// <summary>
    /// Builds the job loop for one registered project. One HttpClient is shared by the platform
    /// client, the browser client and both publishers, and it is not disposed here.
    /// </summary>
    public static JobLoop BuildLoop(TraySettings settings, ProjectRegistration project,
        ITrayLog log, IApprover approver)
    {
        // This 5-minute timeout applies to every request made through the shared client.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var platform = new PlatformRegistration
        {
            ApiBase = settings.ApiBase,
            Owner = project.Owner,
            Project = project.Project,
            RunnerToken = project.RunnerToken,
            RunnerName = $"browser-tray-{Environment.MachineName.ToLowerInvariant()}",
        };

        return new JobLoop(
            new PlatformClient(http, platform),
            new LocalBrowserClient(http, settings.BrowserServer, settings.BrowserServerToken),
            new PublisherRouter(
                new NewsPublisher(http),
                new StakeholderPublisher(http, platform,
                    new StoredUserToken(new Auth.DeviceLogin(http), settings.ServerHost))),
            new ApprovalFile(TrayPaths.ApprovalsFile),
            approver,
            log,
            settings.ToConfig(),
            new SeenStore(TrayPaths.RecipesDir));
    }

    /// <summary>
    /// Approver that answers no to every question without prompting.
    /// </summary>
    private sealed class AlwaysRefuse : IApprover
    {
        public Task<bool> AskAsync(RecipeJob job, string fingerprint, CancellationToken ct)
            => Task.FromResult(false);

        public Task<bool> AskInboxAsync(string receipt, CancellationToken ct)
            => Task.FromResult(false);
    }
}

public static class CliArgs
{
    /// <summary>
    /// Collects each "--param name=value" pair, splitting at the first '=': "--param a=b=c" gives
    /// key "a" and value "b=c". The loop stops one short of the end, so a trailing --param with
    /// nothing after it is ignored. A missing '=' or an empty name throws, an empty value is
    /// allowed, keys are case-sensitive, and a repeated name keeps its last value.
    /// </summary>
    public static Dictionary<string, string> Params(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i] == "--param")
            {
                var eq = args[i + 1].IndexOf('=');
                if (eq <= 0) throw new ArgumentException($"--param skal være navn=værdi, ikke '{args[i + 1]}'");
                result[args[i + 1][..eq]] = args[i + 1][(eq + 1)..];
            }
        return result;
    }
}

/// <summary>
/// Logs to the console and appends the same lines to the tray log file.
/// </summary>
public sealed class ConsoleLog : ITrayLog
{
    private readonly bool quiet;

    public ConsoleLog(bool quiet = false)
    {
        this.quiet = quiet;
    }

    public void Line(string message)
    {
        // Lines are stamped with the local clock time.
        var line = $"{DateTimeOffset.Now:HH:mm:ss}  {message}";
        // quiet silences only the console; the line is still written to the file.
        if (!quiet) Console.WriteLine(line);
        Append(line);
    }

    /// <summary>
    /// Prints the prompt and its key/value data even when quiet is set, because a person has to act
    /// on it.
    /// </summary>
    public void Attention(RunWaiting waiting)
    {
        Console.WriteLine();
        Console.WriteLine("  >| " + waiting.Prompt);
        foreach (var (key, value) in waiting.Data)
            Console.WriteLine($"     {key}: {value}");
        Console.WriteLine();
        Append("venter på et menneske: " + waiting.Prompt);
    }

    /// <summary>
    /// Creates the root folder before every write. An IOException is swallowed so that logging
    /// cannot stop a run, while other exceptions still propagate.
    /// </summary>
    private static void Append(string line)
    {
        try
        {
            Directory.CreateDirectory(TrayPaths.Root);
            File.AppendAllText(TrayPaths.LogFile, line + Environment.NewLine);
        }
        catch (IOException) { }
    }
}

/// <summary>
/// Den lokale browser-motor som opskriftskørsel bruger.
/// </summary>
public interface ILocalBrowser
{
    /// <summary>
    /// startUrl and headed are optional, and headed defaults to false.
    /// </summary>
    Task<string> OpenSessionAsync(string profile, string? channel, CancellationToken ct,
        string? startUrl = null, bool headed = false);

    /// <summary>
    /// Henter et resultat motoren selv har bygget ned på disken.
    /// </summary>
    Task SaveArtifactAsync(string url, string toFile, CancellationToken ct);

    Task StartRunAsync(string sessionId, JsonNode document,
        JsonNode? parameters, CancellationToken ct);

    /// <summary>
    /// onWaiting receives each RunWaiting notice while the run waits; ConsoleLog.Attention has a
    /// matching signature.
    /// </summary>
    Task<RunResult> AwaitRunAsync(string sessionId, TimeSpan timeout,
        Action<RunWaiting>? onWaiting,
        CancellationToken ct);

    Task CloseSessionAsync(string sessionId, CancellationToken ct);

    /// <summary>
    /// Åbner en bro til sessionen.
    /// </summary>
    Task AttachBridgeAsync(string sessionId, string wsUrl, bool control, int minutes,
        CancellationToken ct);
}

/// <summary>
/// `await` på en session der venter på et menneske.
/// </summary>
public sealed record RunWaiting(string Prompt,
    IReadOnlyDictionary<string, string> Data);

/// <summary>Et resultat motoren selv har bygget.</summary>
public sealed record RunArtifact(string Kind, string Url, string? Filename = null);
