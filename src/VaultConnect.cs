/*
 * Connects the tray to the vault as its own agent by running the vault command-line tool. The
 * owner steps (agent add, approve and grant) run with the login token in a temporary token file
 * and the owner's vault password, while enrol runs with the token and a random agent passphrase
 * kept in the token store. ConnectAsync chains add, enrol and approve, and keeps the agent id,
 * fingerprint and approval flag in connect.json beside the identity file, so a later run starts
 * again at approval. GrantAsync reuses that agent id to grant read access to one item, and
 * WithOwnerPassphraseAsync wraps both, retrying only when a step reports a wrong password. The
 * parsers turn tool output into records, and Decide maps identity, grants and saved state to the
 * next Need.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jalranor.BrowserTray;

/// <summary>
/// Forbinder trayen med vaulten.
///
/// Trayen oprettes <b>som sin egen agent, bundet til den Jalranor-
/// identitet brugeren allerede er logget ind med</b>. Agentens egen identitet
/// låses med en tilfældig adgangskode, der ligger i den sikre butik.
///
/// <b>Ejersiden kræver stadig vault-adgangskoden</b> — den har trayen ikke, og
/// godkendelsen af en agent forudsætter den: `vault agent add`,
/// `agent approve`, `agent grant`. Den spørges efter nu og da,
/// aldrig gemmes.
/// </summary>
public static class VaultConnect
{
    /// Vaultens server.
    public const string Server = "https://vault.jalranor.dk";

    /// <summary>
    /// Enrol-flagene fra det <c>vault agent add</c> udskriver; null hvis blot ét af
    /// <c>EnrolFlagNames</c> mangler.
    /// </summary>
    public static VaultConnect.Added ParseAdd(string stdout)
    {
        // Only names in EnrolFlagNames are kept, and each must be present for a result; the agent
        // id is taken from the agent flag.
        var flags = new Dictionary<string, string>(StringComparer.Ordinal);
        // Matches pairs such as "--token abc" on any line; the value stops at whitespace or a
        // backslash, so a trailing line-continuation backslash is never captured.
        foreach (Match m in Regex.Matches(
                stdout,
                @"--([a-z-]+)[ \t]+([^\s\\]+)"))
        {
            var name = m.Groups[1].Value;
            if (EnrolFlagNames.Contains(name))
            {
                // Første forekomst er den rigtige; senere vinder ikke.
                if (!flags.ContainsKey(name)) flags[name] = m.Groups[2].Value;
            }
        }
        // A single missing flag out of the eight rejects the whole output, because EnrolArgs
        // passes every flag on.
        if (EnrolFlagNames.Any(n => !flags.ContainsKey(n))) return null;
        return new VaultConnect.Added(flags["agent"], flags);
    }
    /// <summary>
    /// The order here is also the order EnrolArgs emits the flags in.
    /// </summary>
    static readonly string[] EnrolFlagNames =
        ["server", "owner", "agent", "owner-holder", "owner-sign-pub", "owner-recipient", "anchor", "token"];

    /// <summary>
    /// Det <c>vault agent enrol</c> udskriver: agent-id'et og fingeraftrykket.
    /// Agenten er endnu ikke godkendt.
    /// </summary>
    public static VaultConnect.State ParseEnrol(string stdout)
    {
        // Both fields must appear at the start of a line; FieldValue trims trailing blanks and a
        // carriage return.
        var agent = FieldValue(stdout, "agent");
        var fingerprint = FieldValue(stdout, "fingerprint");
        if (agent is null || fingerprint is null) return null;
        return new VaultConnect.State(agent, fingerprint);
    }

    /// <summary>Agent-id'et fra <c>vault agent whoami</c>.</summary>
    public static string ParseWhoamiAgent(string stdout)
    {
        // Multiline makes ^ match at every line start, so an "agent" line anywhere in the output
        // counts; only the first match is used.
        var m = Regex.Match(stdout, @"^agent[ \t]+(\S+)", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Login-tokenets <c>sub</c>, eller null hvis det mangler eller ikke kan læses.</summary>
    public static string SubjectOf(string jwt)
    {
        // A JWT is header.payload.signature; only the payload segment is read, and the signature
        // is not checked.
        var parts = jwt.Split('.');
        if (parts.Length < 2) return null;
        try
        {
            // Base64url uses - and _ where standard base64 has + and /, and it drops padding.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads up to a multiple of four, for example length 10 gets (4 - 2) % 4 = 2 '=' and
            // length 12 gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var sub = JsonNode.Parse(Convert.FromBase64String(payload))?["sub"] as JsonValue;
            // A sub that is missing, not a string or empty all give null.
            if (sub is not null && sub.GetValueKind() == JsonValueKind.String
                && sub.GetValue<string>() is { Length: > 0 } subject)
                return subject;
            return null;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    /// <summary>Token-cachen, som CLI'et læser via <c>VAULT_TOKEN_FILE</c>.</summary>
    public static string TokenCache(string server, string accessToken) =>
        new JsonObject
        {
            ["v"] = 1,
            ["tokens"] = new JsonObject
            {
                [server] = new JsonObject
                {
                    ["access_token"] = accessToken,
                    ["token_type"] = "Bearer",
                },
            },
        }.ToJsonString();

    /// <summary>
    /// For a machine named PC1 the agent name is "browser-tray PC1".
    /// </summary>
    public static string AgentName(string machine) => "browser-tray " + machine;

    /// <summary>
    /// Binds the new agent to the login's subject and labels it with the machine name; run as an
    /// owner step.
    /// </summary>
    public static string[] AddArgs(string machine, string subject) =>
        ["agent", "add", "--server", Server, "--name", AgentName(machine), "--kind", "service",
         "--host-label", machine, "--subject", subject];

    /// <summary>
    /// Repeats all eight add flags in EnrolFlagNames order (16 arguments), then asks the tool to
    /// write the identity to identityPath locked by a passphrase.
    /// </summary>
    public static string[] EnrolArgs(VaultConnect.Added added, string identityPath, string machine)
    {
        var args = new List<string> { "agent", "enrol" };
        args.AddRange(EnrolFlagNames.SelectMany(n => new[] { "--" + n, added.EnrolFlags[n] }));
        args.Add("--identity");
        args.Add(identityPath);
        args.Add("--protection");
        args.Add("passphrase");
        args.Add("--host-label");
        args.Add(machine);
        return args.ToArray();
    }

    /// <summary>
    /// The fingerprint saved at enrol is passed back so the owner approves exactly that key.
    /// </summary>
    public static string[] ApproveArgs(VaultConnect.State state) =>
        ["agent", "approve", "--server", Server, state.AgentId, "--fingerprint", state.Fingerprint];

    /// <summary>
    /// Grants read-only access with consent always, a 720-hour expiry, at most 60 uses and at most
    /// 4 per hour; purpose names the machine and, when given, the recipe.
    /// </summary>
    public static string[] GrantArgs(string vault, string item, string agentId, string machine, string recipe = null)
    {
        var purpose = string.IsNullOrEmpty(recipe)
            ? "browser-tray på " + machine + " udfylder et login med dette emne"
            : "browser-tray på " + machine + ": " + recipe;
        return ["agent", "grant", "--server", Server, vault, item, "--agent", agentId,
                "--purpose", purpose, "--consent", "always", "--expires", "720h",
                "--max-uses", "60", "--max-uses-per-hour", "4", "--capabilities", "read"];
    }

    /// <summary>
    /// Removes every variable in CliVaultReader.Scrubbed first, so inherited vault settings cannot
    /// reach the owner step.
    /// </summary>
    public static void OwnerEnvironment(IDictionary<string, string> env, string tokenFile, string ownerPassphrase)
    {
        foreach (var name in CliVaultReader.Scrubbed)
            env.Remove(name);
        env["VAULT_TOKEN_FILE"] = tokenFile;
        // With an empty password the variable stays unset rather than being set to an empty
        // string.
        if (!string.IsNullOrEmpty(ownerPassphrase))
            env["VAULT_PASSPHRASE"] = ownerPassphrase;
    }

    /// <summary>
    /// Enrol gets the token directly and the agent's own random passphrase, never the owner
    /// password.
    /// </summary>
    public static void EnrolEnvironment(IDictionary<string, string> env, string token, string agentPassphrase)
    {
        foreach (var name in CliVaultReader.Scrubbed)
            env.Remove(name);
        env["VAULT_TOKEN"] = token;
        env["VAULT_PASSPHRASE"] = agentPassphrase;
    }

    /// <summary>
    /// Checked in order: a machine that is not an owner device, then a wrong password, then the
    /// general classifier.
    /// </summary>
    public static string ClassifyOwner(string stderr)
    {
        if (stderr.Contains("this device is not enrolled", StringComparison.Ordinal))
            return "denne maskine er ikke en af dine vault-enheder, så ejertrinnet kan ikke signeres her.\n" +
                   "Gør den til én (Emergency Kit'et skal bruges):\n" +
                   "  vault login\n" +
                   "  vault device add --holder <dit keyholder-id fra kittet>\n" +
                   "(eller `vault init` hvis du slet ikke har en vault endnu) — eller kør linjen nedenfor\n" +
                   "på en maskine hvor din vault er låst op.";
        if (WrongPassphrase(stderr))
            return "forkert vault-adgangskode";
        return CliVaultReader.Classify(stderr);
    }

    /// <summary>
    /// Recognised only by this substring in the tool's stderr; ClassifyOwner, OwnerFailed and
    /// ConnectAsync all rely on it.
    /// </summary>
    public static bool WrongPassphrase(string stderr) =>
        stderr.Contains("unlock: could not decrypt", StringComparison.Ordinal);

    /// <summary>Kommandolinjen som brugeren kan køre selv; argumenter med blanktegn eller citationstegn citeres.</summary>
    public static string Line(IEnumerable<string> args) =>
        "vault " + string.Join(' ', args.Select(a =>
            a.Length != 0 && !a.Any(c => char.IsWhiteSpace(c) || c is '"' or '\'')
                ? a
                : "\"" + a.Replace("\"", "\\\"") + "\""));

    /// <summary>
    /// Returns the next Need; the message is set only for Refuse and holds the classified grants
    /// error.
    /// </summary>
    public static (VaultConnect.Need, string) Decide(
        bool identityExists,
        string grantsJson,
        string grantsError,
        VaultConnect.State state,
        string vault,
        string item)
    {
        // Without an identity file nothing else matters, so connecting comes first.
        if (!identityExists) return (Need.Connect, null);
        if (grantsJson is null)
        {
            // Grants could not be listed, but an enrolled, still unapproved agent is on record, so
            // connecting again (which approves) is the remedy; without saved state the error is
            // reported instead.
            if (state is not null && !state.Approved) return (Need.Connect, null);
            return (Need.Refuse, CliVaultReader.Classify(grantsError));
        }
        // Listing worked but no grant covers this vault and item.
        if (!UsableGrant(grantsJson, vault, item)) return (Need.Grant, null);
        return (Need.Ready, null);
    }

    /// <summary>
    /// True when the list has an object for this vault and item whose usable field is JSON true and
    /// whose capabilities include read; unparsable JSON or a non-array gives false.
    /// </summary>
    public static bool UsableGrant(string grantsJson, string vault, string item)
    {
        JsonNode node;
        try { node = JsonNode.Parse(grantsJson); }
        catch (JsonException) { return false; }
        if (node is not JsonArray grants) return false;
        // A grant without a capabilities array is accepted as it stands.
        return grants.OfType<JsonObject>().Any(g =>
            (string)g["vaultId"] == vault && (string)g["itemId"] == item
            && g["usable"] is JsonValue usable && usable.GetValueKind() == JsonValueKind.True
            && (g["capabilities"] is not JsonArray caps || caps.Any(c => (string)c == "read")));
    }

    /// <summary>
    /// Prompt text for a grant; the recipe clause appears only when a recipe is given, its title
    /// kept to one line.
    /// </summary>
    public static string AskText(string vault, string item, string recipe) =>
        $"Trayen skal have adgang til «{item}» i vaulten «{vault}»{(string.IsNullOrEmpty(recipe) ? "" : " til " + ReceiptText.OneLine(recipe))}.\n\n" +
        "Skriv din vault-adgangskode for at give adgangen. Den gemmes ikke.\n" +
        "Bagefter godkender du stadig hver læsning på telefonen.";

    /// <summary>
    /// connect.json sits in the identity file's directory, or in the working directory when the
    /// path has none.
    /// </summary>
    static string StateFile(string identityPath) =>
        Path.Combine(Path.GetDirectoryName(identityPath) ?? ".", "connect.json");

    /// <summary>
    /// A missing file, an unreadable file or bad JSON all give null, which callers read as no saved
    /// enrolment.
    /// </summary>
    public static VaultConnect.State LoadState(string identityPath)
    {
        try
        {
            return JsonSerializer.Deserialize<VaultConnect.State>(File.ReadAllText(StateFile(identityPath)));
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the directory first so the first save after enrol cannot fail on a missing folder.
    /// </summary>
    static void SaveState(string identityPath, VaultConnect.State state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile(identityPath)));
        File.WriteAllText(StateFile(identityPath), JsonSerializer.Serialize(state));
    }

    /// <summary>Kører et ejertrin med login-tokenet i en midlertidig token-fil, der slettes bagefter.</summary>
    static async Task<(int, string, string)> OwnerAsync(
        string exe,
        string[] args,
        string token,
        string ownerPassphrase,
        CancellationToken ct)
    {
        // The temporary token file lives under the tray's own data root.
        var dir = Path.Combine(TrayPaths.Root, "vault");
        Directory.CreateDirectory(dir);
        // A fresh GUID per call keeps parallel or leftover owner steps from sharing a file.
        var file = Path.Combine(dir, $"owner-token-{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(file, TokenCache(Server, token));
            return await VaultProcess.RunAsync(
                exe, args, env => OwnerEnvironment(env, file, ownerPassphrase),
                false, TimeSpan.FromMinutes(5), ct);
        }
        finally
        {
            // The token file is deleted whether the step succeeds, fails or is cancelled; a failed
            // delete is ignored.
            try { File.Delete(file); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// A wrong password becomes Step.Wrong so the prompt loop retries; other failures show the
    /// command so the user can run it on a machine where the vault is unlocked.
    /// </summary>
    static VaultConnect.Step OwnerFailed(string what, string stderr, string[] args)
    {
        if (WrongPassphrase(stderr)) return Step.Wrong;
        return Step.Fail(
            $"{what} fejlede: {ClassifyOwner(stderr)}\n\nPå en maskine hvor din vault er låst op:\n  {Line(args)}");
    }

    /// <summary>
    /// With an identity file already present, it only checks it can be unlocked and resumes at
    /// approval, or fails when the approval on record no longer holds; otherwise it runs add (or
    /// uses addOutput), enrol, then approve, saving state before approval.
    /// </summary>
    public static async Task<VaultConnect.Step> ConnectAsync(
        string exe,
        string identity,
        ITokenStore tokens,
        string token,
        string ownerPassphrase,
        string addOutput,
        ITrayLog log,
        CancellationToken ct)
    {
        var machine = Environment.MachineName;
        if (File.Exists(identity))
        {
            // The identity is locked with the stored passphrase; without it the file is useless
            // and must be revoked and removed.
            if (CliVaultReader.StoredPassphrase(tokens) is null)
                return Step.Fail(identity + " findes, men dens adgangskode er ikke i den sikre butik — identiteten kan ikke låses op. " +
                                 "Tilbagekald den gamle agent (`vault agent revoke --agent <id>`), slet filen og prøv igen.");
            // Without connect.json the fingerprint needed by approve is unknown.
            var existing = LoadState(identity);
            if (existing is null)
                return Step.Fail(
                    $"{identity} findes fra en tidligere opsætning, men vaulten godtager den ikke, og trayen har ikke gemt dens fingeraftryk. " +
                    $"Find dens agent-id med `vault agent whoami --identity \"{identity}\"`, tilbagekald den (`vault agent revoke --agent <id>`), slet filen og prøv igen.");
            // Callers come here only when the vault did not accept the identity, so an approval
            // on record no longer holds (the agent was revoked).
            if (existing.Approved)
                return Step.Fail(
                    $"{identity} er godkendt i en tidligere opsætning, men vaulten godtager den ikke længere. " +
                    $"Tilbagekald agenten (`vault agent revoke --agent {existing.AgentId}`), slet filen og prøv igen.");
            return await ApproveAsync(exe, identity, existing, token, ownerPassphrase, log, ct);
        }

        var subject = SubjectOf(token);
        if (subject is null)
            return Step.Fail("trayens login har intet `sub` — agenten bindes ikke til ingen");

        // addOutput lets add run on another machine; its saved output is then fed in and the add
        // step is skipped here.
        if (addOutput is null)
        {
            log.Line("vault: opretter agenten \"" + AgentName(machine) + "\" (bundet til dit Jalranor-login)");
            var add = AddArgs(machine, subject);
            var (code, stdout, stderr) = await OwnerAsync(exe, add, token, ownerPassphrase, ct);
            if (code != 0)
            {
                // Returning Wrong rather than Fail lets WithOwnerPassphraseAsync ask again.
                if (WrongPassphrase(stderr)) return Step.Wrong;
                return Step.Fail(
                    $"vault agent add fejlede: {ClassifyOwner(stderr)}\n\nPå en anden maskine, hvor din vault er låst op:\n  {Line(add)} > add.txt\n" +
                    "og så her, inden 15 minutter:\n  altavex-agent-browser-tray vault-connect --add-output add.txt");
            }
            addOutput = stdout;
        }

        var added = ParseAdd(addOutput);
        if (added is null)
            return Step.Fail("kunne ikke læse enrol-linjen i udskriften fra `vault agent add`");

        // 32 random bytes give a 43-character base64url passphrase that locks the new identity.
        var passphrase = Base64Url(RandomNumberGenerator.GetBytes(32));
        // Saved before enrol runs, so the passphrase is already in the store when the identity
        // file appears.
        tokens.Save("vault-passphrase", new JsonObject { ["passphrase"] = passphrase });
        Directory.CreateDirectory(Path.GetDirectoryName(identity));

        log.Line("vault: tilmelder maskinen som " + added.AgentId);
        var (enrolCode, enrolOut, enrolErr) = await VaultProcess.RunAsync(
            exe, EnrolArgs(added, identity, machine), env => EnrolEnvironment(env, token, passphrase),
            false, TimeSpan.FromMinutes(2), ct);
        // Enrol uses only the token and agent passphrase, so a failure here is never a wrong owner
        // password.
        if (enrolCode != 0)
            return Step.Fail("vault agent enrol fejlede: " + CliVaultReader.Classify(enrolErr));

        // Saved with Approved false, so if approval fails a later run finds this state and goes
        // straight to ApproveAsync.
        var state = ParseEnrol(enrolOut);
        if (state is null)
            return Step.Fail("enrol lykkedes, men fingeraftrykket kunne ikke læses — kør `vault agent list` på ejersiden");
        SaveState(identity, state);
        log.Line("vault: fingeraftryk " + state.Fingerprint);
        // Shares the approval path with the resume case above.
        return await ApproveAsync(exe, identity, state, token, ownerPassphrase, log, ct);
    }

    /// <summary>
    /// Approves the enrolled agent as the owner, and records Approved only after the tool exits
    /// with code 0.
    /// </summary>
    static async Task<VaultConnect.Step> ApproveAsync(
        string exe,
        string identity,
        VaultConnect.State state,
        string token,
        string ownerPassphrase,
        ITrayLog log,
        CancellationToken ct)
    {
        var approve = ApproveArgs(state);
        var (code, _, stderr) = await OwnerAsync(exe, approve, token, ownerPassphrase, ct);
        if (code != 0) return OwnerFailed("vault agent approve", stderr, approve);
        // Uses a record copy with Approved set; agent id and fingerprint stay as they were.
        SaveState(identity, state with { Approved = true });
        log.Line("vault: " + state.AgentId + " er godkendt");
        return Step.Done;
    }

    /// <summary>
    /// Needs the agent id from saved state; it falls back to asking the identity itself.
    /// </summary>
    public static async Task<VaultConnect.Step> GrantAsync(
        string exe,
        string identity,
        string vault,
        string item,
        string recipe,
        string token,
        string ownerPassphrase,
        ITrayLog log,
        CancellationToken ct)
    {
        var agentId = LoadState(identity)?.AgentId;
        if (agentId is null && File.Exists(identity))
        {
            // The exit code is ignored; ParseWhoamiAgent returns null when no agent line is
            // printed.
            var (_, whoami, _) = await VaultProcess.RunAsync(
                exe, ["agent", "whoami", "--identity", identity],
                env => CliVaultReader.AgentEnvironment(env, null, null),
                false, TimeSpan.FromMinutes(1), ct);
            agentId = ParseWhoamiAgent(whoami);
        }
        if (agentId is null)
            return Step.Fail("trayen er ikke forbundet med vaulten");

        // The recipe goes into the grant's purpose text through GrantArgs.
        var grant = GrantArgs(vault, item, agentId, Environment.MachineName, recipe);
        var (code, _, stderr) = await OwnerAsync(exe, grant, token, ownerPassphrase, ct);
        if (code != 0) return OwnerFailed("vault agent grant", stderr, grant);
        log.Line("vault: " + agentId + " har fået læseret til " + item);
        return Step.Done;
    }

    /// <summary>Spørger efter ejerens vault-adgangskode, højst tre gange, og holder den kun så længe trinnet kører.</summary>
    public static async Task<VaultConnect.Step> WithOwnerPassphraseAsync(
        IOwnerPassphrasePrompt prompt,
        string text,
        Func<string, Task<VaultConnect.Step>> step,
        CancellationToken ct)
    {
        // error stays null until a wrong password, so an empty first answer reads as not given and
        // a later one as wrong.
        string error = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var pass = await prompt.AskAsync(text, error, ct);
            // An empty answer ends the loop at once without running the step.
            if (string.IsNullOrEmpty(pass))
                return Step.Fail(error is null
                    ? "vault-adgangskoden blev ikke givet — intet blev ændret"
                    : "forkert vault-adgangskode — intet blev ændret");
            Step result;
            try { result = await step(pass); }
            finally { pass = null; }
            // Only a wrong-password result retries; success and every other failure are returned
            // unchanged.
            if (!result.WrongPassphrase) return result;
            error = $"Forkert vault-adgangskode ({attempt} af 3).";
        }
        return Step.Fail("forkert vault-adgangskode tre gange — intet blev ændret");
    }

    /// <summary>
    /// Piped input always reads the password from the pipe; otherwise the registered prompt factory
    /// is used when set and returns a prompt.
    /// </summary>
    static IOwnerPassphrasePrompt Prompt()
    {
        if (Console.IsInputRedirected) return new PipedPassphrase();
        return OwnerPrompts.Default?.Invoke() ?? new PipedPassphrase();
    }

    /// <summary>
    /// Exit code 0 when connected or already connected, 1 for any failure, including no token
    /// store.
    /// </summary>
    public static async Task<int> ConnectCommandAsync(string addOutputFile, CancellationToken ct)
    {
        var settings = TraySettings.Load();
        var log = new ConsoleLog(false);
        var tokens = TokenStores.Default?.Invoke();
        if (tokens is null)
        {
            Console.Error.WriteLine("ingen sikker nøglebutik på denne maskine");
            return 1;
        }
        try
        {
            var exe = await VaultInstaller.EnsureAsync(settings, log, ct);
            var token = await CliVaultReader.FreshTokenAsync(settings.VaultBearer(), ct);
            var identity = settings.VaultIdentityPath;
            // The check runs only when the identity file exists, and a connected agent is left
            // untouched.
            if (File.Exists(identity) && await settings.VaultReader(tokens).ConnectedAsync(ct))
            {
                Console.WriteLine("Allerede forbundet: " + identity + " er godkendt i vaulten. Intet ændret.");
                return 0;
            }
            // The file holds the stdout of an add run on another machine, parsed later by
            // ParseAdd.
            var addOutput = addOutputFile is null ? null : await File.ReadAllTextAsync(addOutputFile, ct);
            var step = await WithOwnerPassphraseAsync(
                Prompt(),
                "Trayen skal forbindes med din vault som sin egen agent.\n\nSkriv din vault-adgangskode. Den gemmes ikke.",
                pass => ConnectAsync(exe, identity, tokens, token, pass, addOutput, log, ct),
                ct);
            if (!step.Ok)
            {
                Console.Error.WriteLine(step.Why);
                return 1;
            }
            Console.WriteLine("Forbundet. Giv den et emne ad gangen: altavex-agent-browser-tray vault-grant <vlt_…> <itm_…> — eller kør opskriften, så spørger trayen selv.");
            return 0;
        }
        catch (VaultReadException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Exit code 2 for bad arguments, 1 for a failed grant, 0 on success.
    /// </summary>
    public static async Task<int> GrantCommandAsync(string[] args, CancellationToken ct)
    {
        // Exactly two arguments, a vault id with prefix vlt_ then an item id with prefix itm_.
        if (args.Length != 2
            || !args[0].StartsWith("vlt_", StringComparison.Ordinal)
            || !args[1].StartsWith("itm_", StringComparison.Ordinal))
        {
            Console.Error.WriteLine("brug: vault-grant <vlt_…> <itm_…>   (id'erne fra `vault item show`)");
            return 2;
        }
        var settings = TraySettings.Load();
        var log = new ConsoleLog(false);
        try
        {
            var exe = await VaultInstaller.EnsureAsync(settings, log, ct);
            var token = await CliVaultReader.FreshTokenAsync(settings.VaultBearer(), ct);
            var step = await WithOwnerPassphraseAsync(
                Prompt(),
                AskText(args[0], args[1], null),
                pass => GrantAsync(exe, settings.VaultIdentityPath, args[0], args[1], null, token, pass, log, ct),
                ct);
            if (!step.Ok)
            {
                Console.Error.WriteLine(step.Why);
                return 1;
            }
            return 0;
        }
        catch (VaultReadException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Standard base64 turned URL-safe with its padding removed, for example 32 bytes give 44
    /// characters, then 43 without '='.
    /// </summary>
    static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Feltets værdi på en linje, der begynder med navnet; efterstillede blanktegn tælles ikke med.
    /// </summary>
    static string FieldValue(string stdout, string name)
    {
        // The name goes into the pattern as it stands; the lazy group stops before trailing
        // blanks, so "fingerprint  ab cd  " gives "ab cd".
        var m = Regex.Match(stdout,
            "^" + name + @"[ \t]+(\S.*?)[ \t]*\r?$",
            RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// EnrolFlags holds exactly the eight EnrolFlagNames, each with its first value.
    /// </summary>
    public sealed record Added(string AgentId, IReadOnlyDictionary<string, string> EnrolFlags);

    /// <summary>
    /// Persisted as connect.json; Approved defaults to false until approval succeeds.
    /// </summary>
    public sealed record State(string AgentId, string Fingerprint, bool Approved = false);

    /// <summary>
    /// Ok means success; WrongPassphrase marks the only failure that WithOwnerPassphraseAsync
    /// retries; Why holds the message for the user.
    /// </summary>
    public sealed record Step(bool Ok, bool WrongPassphrase = false, string Why = null)
    {
        public static Step Fail(string why) => new(false, false, why);

        public static readonly Step Done = new(true, false, null);
        public static readonly Step Wrong = new(false, true, "forkert vault-adgangskode");
    }

    /// <summary>
    /// Decide's outcomes: use it, connect first, grant the item, or refuse with a reason.
    /// </summary>
    public enum Need
    {
        Ready = 0,
        Connect = 1,
        Grant = 2,
        Refuse = 3,
    }
}
