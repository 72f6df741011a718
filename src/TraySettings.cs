/*
 * Reads and writes two JSON files under the tray root: one holds settings and one holds the
 * machine's login. Loading settings also adds any built-in legacy profile that is not yet
 * configured but is still in use, and it writes the file back only when that adds something. The
 * settings record converts itself into a TrayConfig. It also builds the vault reader from the
 * resolved vault binary, the identity path, a stored bearer token and an installer callback. The
 * credential record exposes its project logins as a list of registrations, whether they are stored
 * as an array or as one older single-project triple.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalranor.BrowserTray;

/// <summary>
/// Immutable settings; changes come from `with` copies, as in WithLegacyProfilesInUse.
/// </summary>
public sealed record TraySettings
{
    public string ApiBase { get; init; } = "https://api.service.example";

    public string ServerHost { get; init; } = "service.example";

    /// <summary>The local browser server this tray talks to; loopback by default.</summary>
    public string BrowserServer { get; init; } = "http://127.0.0.1:8099";

    public string BrowserServerToken { get; init; } = "";

    /// <summary>
    /// Maps a profile name to its allowed domains. It becomes AllowlistByProfile in ToConfig, and
    /// Load compares its key count to detect adopted legacy profiles.
    /// </summary>
    public Dictionary<string, string[]> Profiles { get; init; } = new();

    public string[] AllowedPublishHosts { get; init; } = ["service.example"];

    public string ShareBase { get; init; } = "https://share.service.example";
    /// <summary>Server links' recipes are fetched from instead of their own host; empty keeps that host.</summary>
    public string RecipeBase { get; init; } = "";

    public string DefaultChannel { get; init; } = "msedge";

    public int PollSeconds { get; init; } = 60;

    public int DefaultTimeoutMinutes { get; init; } = 10;

    public bool ShowBrowser { get; init; }

    public string[] HeadedJobProfiles { get; init; } = ["kitchen"];

    /// <summary>The vault CLI. The bare default name <c>vault.exe</c> is resolved against
    /// <see cref="VaultInstallCandidates"/>; any other configured name is used as-is.</summary>
    public string VaultExe { get; init; } = "vault.exe";

    /// <summary>The vault identity file <c>vault.exe</c> is pointed at. Empty means
    /// <c>vault\identity.json</c> under the tray root.</summary>
    public string VaultIdentity { get; init; } = "";

    /// <summary>The configured <see cref="VaultIdentity"/> when it carries one, else the
    /// default identity file under the tray root.</summary>
    [JsonIgnore]
    public string VaultIdentityPath =>
        string.IsNullOrWhiteSpace(VaultIdentity)
            ? Path.Combine(TrayPaths.Root, "vault", "identity.json")
            : VaultIdentity;

    /// <summary>
    /// Each call creates a new reader with a new bearer. The installer callback passes this
    /// settings instance to VaultInstaller.EnsureAsync. The last argument is null when
    /// OwnerPrompts.Default is unset.
    /// </summary>
    public CliVaultReader VaultReader(ITokenStore tokens) => new(
        ResolvedVaultExe, VaultIdentityPath, tokens, VaultBearer(),
        ct => VaultInstaller.EnsureAsync(this, new ConsoleLog(quiet: false), ct),
        OwnerPrompts.Default?.Invoke());

    /// <summary>
    /// The token's wait is the reader's approval wait plus one minute. Every bearer shares the
    /// static 30-second HttpClient.
    /// </summary>
    public IUserToken VaultBearer() => new StoredUserToken(new Auth.DeviceLogin(VaultLoginHttp), ServerHost, CliVaultReader.ApprovalWait + TimeSpan.FromMinutes(1));

    /// <summary>The vault binary this box resolves to (see <see cref="ResolveVaultExe"/>).</summary>
    [JsonIgnore]
    public string ResolvedVaultExe => ResolveVaultExe(VaultExe, VaultInstallCandidates());

    /// <summary>Where <c>vault.exe</c> is looked for: next to this app first, then
    /// <c>%LOCALAPPDATA%\Jalranor\bin</c>.</summary>
    public static IReadOnlyList<string> VaultInstallCandidates()
    {
        // The copy next to the app comes first, so ResolveVaultExe prefers it over the per-user
        // install.
        var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, "vault.exe") };
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // If the local application data folder cannot be resolved, the app directory is the only
        // candidate.
        if (!string.IsNullOrEmpty(localApp))
            candidates.Add(Path.Combine(localApp, "Jalranor", "bin", "vault.exe"));
        return candidates;
    }

    /// <summary>Resolves the configured <see cref="VaultExe"/> against its candidates: the
    /// default name (<c>vault.exe</c>) resolves to the first existing candidate, and otherwise
    /// back to the configured name. <b>Any other configured name is used as-is.</b></summary>
    public static string ResolveVaultExe(string configured, IEnumerable<string> candidates)
    {
        // The comparison ignores case, so "VAULT.EXE" is also resolved. A full path such as
        // C:\tools\vault.exe is not equal to the bare name, so it is returned as given.
        if (!string.Equals(configured, "vault.exe", StringComparison.OrdinalIgnoreCase))
            return configured;
        foreach (var candidate in candidates)
            if (File.Exists(candidate)) return candidate;
        // If no candidate file exists, the bare configured name comes back unchanged.
        return configured;
    }

    public TrayConfig ToConfig() => new()
    {
        AllowlistByProfile = Profiles,
        AllowedPublishHosts = AllowedPublishHosts,
        DefaultChannel = DefaultChannel,
        DefaultTimeoutMs = DefaultTimeoutMinutes * 60 * 1000,
        ShowBrowser = ShowBrowser,
        HeadedJobProfiles = HeadedJobProfiles,
    };

    public static TraySettings Load()
    {
        // A missing file yields the defaults, and nothing is written.
        if (!File.Exists(TrayPaths.SettingsFile)) return new TraySettings();
        // A JSON document that is just null also falls back to the defaults.
        var loaded = JsonSerializer.Deserialize<TraySettings>(File.ReadAllText(TrayPaths.SettingsFile), Json) ?? new TraySettings();
        // Adoption only adds keys, so a count that differs from the loaded one means something was
        // adopted.
        var resolved = loaded.WithLegacyProfilesInUse(TrayPaths.Root, TrayPaths.RecipesDir);
        // Persist only when legacy profiles were adopted.
        if (resolved.Profiles.Count != loaded.Profiles.Count) resolved.Save();
        return resolved;
    }

    /// <summary>Adds every legacy profile that is not already configured but is in use:
    /// declared by a recipe in <paramref name="recipesDir"/>, or present as a profile
    /// directory under some owner in <c>sessions</c>.</summary>
    public TraySettings WithLegacyProfilesInUse(string root, string recipesDir)
    {
        // These are profile names declared by recipes, with null declarations dropped. Matching is
        // ordinal, so "Aula" would not match "aula".
        var wanted = new HashSet<string>(
            RecipeFolder.List(recipesDir).Recipes.Select(r => r.DeclaredProfile).Where(p => p != null)!,
            StringComparer.Ordinal);
        var sessions = Path.Combine(root, "sessions");
        // Checks recipes first; the directory scan runs only for names that no recipe declares.
        // The scan looks for sessions/<owner>/profiles/<name> under any owner directory.
        bool InUse(string name) =>
            wanted.Contains(name) ||
            (Directory.Exists(sessions) &&
             Directory.EnumerateDirectories(sessions).Any(owner =>
                 Directory.Exists(Path.Combine(owner, "profiles", name))));
        var migrate = LegacyProfiles.Keys
            .Where(k => !Profiles.ContainsKey(k) && InUse(k))
            .ToList();
        // Returning the same instance keeps Profiles, and therefore its count, unchanged, so Load
        // skips the save.
        if (migrate.Count == 0) return this;
        // The copy leaves this instance's dictionary untouched. ToArray keeps the static legacy
        // rows from being shared with the new settings.
        var profiles = new Dictionary<string, string[]>(Profiles);
        foreach (var k in migrate) profiles[k] = LegacyProfiles[k].ToArray();
        return this with { Profiles = profiles };
    }

    public void Save()
    {
        // Creates the root folder first, so the first save works on a fresh machine.
        Directory.CreateDirectory(TrayPaths.Root);
        File.WriteAllText(TrayPaths.SettingsFile, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>The legacy bare-name -> exact-domains rows.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> LegacyProfiles = new Dictionary<string, string[]>
    {
        ["x"] = ["x.com", "twitter.com"],
        ["linkedin"] = ["linkedin.com"],
        ["aula"] = ["aula.dk", "unilogin.dk", "stil.dk", "nemlog-in.dk", "mitid.dk"],
    };

    /// <summary>The vault login's endpoint calls.</summary>
    static readonly HttpClient VaultLoginHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}

/// <summary>
/// One project login. All three members are required when it is created, and ToString gives
/// "owner/project" for Describe.
/// </summary>
public sealed record ProjectRegistration
{
    public required string Owner { get; init; }

    public required string Project { get; init; }

    public required string RunnerToken { get; init; }

    public override string ToString() => $"{Owner}/{Project}";
}

/// <summary>The tray's stored login: a refresh token plus the projects this machine may run.</summary>
public sealed record TrayCredential
{
    public string RefreshToken { get; init; } = "";

    public ProjectRegistration[] Projects { get; init; } = [];

    /// <summary>
    /// Together with Owner and Project, this single-project triple is used only when Projects is
    /// empty and all three are non-empty.
    /// </summary>
    public string RunnerToken { get; init; } = "";

    public string Owner { get; init; } = "";

    public string Project { get; init; } = "";

    /// <summary>Every project this machine is allowed to log in to — the
    /// <see cref="Projects"/> array when present, else the bare
    /// <see cref="RunnerToken"/>/<see cref="Owner"/>/<see cref="Project"/> triple as its
    /// single row.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<ProjectRegistration> Registrations =>
        Projects.Length > 0 ? Projects
        : string.IsNullOrEmpty(RunnerToken) || string.IsNullOrEmpty(Owner) || string.IsNullOrEmpty(Project) ? []
        : [ new ProjectRegistration { Owner = Owner, Project = Project, RunnerToken = RunnerToken } ];

    /// <summary>
    /// True once at least one registration exists, from either the array or the triple.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Complete => Registrations.Count > 0;

    /// <summary>How many logged-in projects and what the first is.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Describe
    {
        get
        {
            var regs = Registrations;
            // Example: with three registrations, the text is the first one's owner/project
            // followed by "og 2 projekter mere". With exactly two, the suffix is left off.
            return regs.Count switch
            {
                0 => "Ikke logget ind",
                1 => regs[0].ToString(),
                var n => $"{regs[0]} og {n - 1} projekt{(n == 2 ? "" : "er")} mere",
            };
        }
    }

    public static TrayCredential Load()
    {
        // A missing file gives an empty credential, so Complete is false.
        if (!File.Exists(TrayPaths.CredentialFile)) return new TrayCredential();
        return JsonSerializer.Deserialize<TrayCredential>(File.ReadAllText(TrayPaths.CredentialFile), Json) ?? new TrayCredential();
    }

    /// <summary>Writes the credential file; outside Windows it is made owner-only (0600).</summary>
    public void Save()
    {
        Directory.CreateDirectory(TrayPaths.Root);
        File.WriteAllText(TrayPaths.CredentialFile, JsonSerializer.Serialize(this, Json));
        // The mode is set after the write, and only on non-Windows systems.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(TrayPaths.CredentialFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// These are the same Web-default, indented options the settings file uses.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
