/*
 * The shared setting of the tests: a fresh BROWSER_TRAY_HOME with stubs/settings.json, the
 * stand-ins of stubs/ (started here unless they already answer), a login through `login` against
 * the issuer stand-in, and the engine downloaded from the platform stand-in and started as the tray
 * service does it.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray.Tests;

/// <summary>
/// Every test class in the tray collection shares one Trays instance. xUnit runs these classes one
/// after another, which the shared home folder, log file and stub state depend on.
/// </summary>
[CollectionDefinition("tray")]
public sealed class TrayCollection : ICollectionFixture<Trays>;

public sealed class Trays : IAsyncLifetime
{
    public const string Platform = "http://127.0.0.1:8101";
    public const string Share = "http://127.0.0.1:8103";
    /// <summary>
    /// Walks up from the test binaries' folder to the first folder that has a stubs directory.
    /// </summary>
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    /// <summary>
    /// A fresh random folder on each test run, so nothing is left over from an earlier run.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "tray-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(1) };
    private Process? _stubs;
    private EngineProcess? _engine;

    public async Task InitializeAsync()
    {
        // Points the tray's home at Root and the vault stub's data into it. The stubs' bin folder
        // is put first on PATH so its programs are found before any installed ones.
        Environment.SetEnvironmentVariable("BROWSER_TRAY_HOME", Root);
        Environment.SetEnvironmentVariable("VAULT_STUB_DATA", Path.Combine(Root, "vault-data.json"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory(Root);
        // The tray's settings are the stubs' settings with every 8099 replaced by 8199.
        File.WriteAllText(TrayPaths.SettingsFile, File.ReadAllText(Path.Combine(Repo, "stubs", "settings.json")).Replace("8099", "8199"));
        // The stubs are started only if nothing already answers. The loop then polls up to 50
        // times at 100 ms apart, about five seconds, and goes on even if they never answer.
        if (!await AnswersAsync())
        {
            _stubs = Process.Start(new ProcessStartInfo("node", "start.js") { WorkingDirectory = Path.Combine(Repo, "stubs"), UseShellExecute = false });
            for (var i = 0; i < 50 && !await AnswersAsync(); i++) await Task.Delay(100);
        }
        // The project ejer/site must exist on the platform before the login enrolls this machine
        // as one of its runners.
        await StubAsync(HttpMethod.Post, Platform + "/stub/owners/ejer/projects/site");
        // The callback fetches the verification link in place of a person opening it. It is not
        // awaited, so the device login can complete while LoginAsync keeps polling.
        Assert.Equal(0, await Commands.LoginAsync("ejer", "site", CancellationToken.None, (link, code) => { _ = Http.GetStringAsync(link); }));

        // A new server token is saved to the settings, and the same value is passed into the
        // engine's environment, so the tray and the engine agree on it.
        var settings = TraySettings.Load() with { BrowserServerToken = Engine.NewToken() };
        settings.Save();
        var dir = await new EngineInstaller(Http, settings.ApiBase).EnsureAsync(Root, UpdateChecker.CurrentVersion(), _ => { }, CancellationToken.None);
        var launch = await EngineProcess.StartAsync(dir, Engine.EnvFor(settings, Root, settings.BrowserServerToken), TimeSpan.FromSeconds(30), CancellationToken.None);
        // The engine is kept before the assertion so that DisposeAsync still stops it if startup
        // reported a failure.
        _engine = launch.Engine;
        Assert.True(launch.Result.Ok, launch.Result.Detail);
    }

    public Task DisposeAsync()
    {
        _engine?.Dispose();
        // Only stubs this fixture started are killed; stubs that were already running are left
        // alone.
        if (_stubs is { HasExited: false }) _stubs.Kill();
        return Task.CompletedTask;
    }

    private async Task<bool> AnswersAsync()
    {
        // A non-success status and a refused connection both count as not answering.
        try { return (await Http.GetAsync(Platform + "/stub/state")).IsSuccessStatusCode; }
        catch (HttpRequestException) { return false; }
    }

    private static string FindRepo(string from) =>
        Directory.Exists(Path.Combine(from, "stubs")) ? from : FindRepo(Path.GetDirectoryName(from.TrimEnd('/'))!);

    /// <summary>A call to a stand-in; a person's bearer when <paramref name="bearer"/> is given.</summary>
    public async Task<JsonNode?> StubAsync(HttpMethod method, string url, JsonNode? body = null, string? bearer = null,
        byte[]? file = null, string? from = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // A file replaces any JSON body. The filename header is always opskrift.json, and the
        // sender header is empty when no sender is given.
        if (file is not null)
        {
            request.Content = new ByteArrayContent(file);
            request.Headers.Add("X-Share-Filename", "opskrift.json");
            request.Headers.Add("X-Share-From", from ?? "");
        }
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Any non-success status fails the test with the URL, status code and body in the message.
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {text}");
        // An empty response body gives null, so callers use ! only on endpoints that return JSON.
        return text.Length == 0 ? null : JsonNode.Parse(text);
    }

    /// <summary>
    /// Gets a person's bearer from the stored user token of the fixture's login, for the server
    /// host in the current settings.
    /// </summary>
    public Task<string> PersonTokenAsync() =>
        new StoredUserToken(new Auth.DeviceLogin(Http), TraySettings.Load().ServerHost).GetAsync(CancellationToken.None);

    public static string RecipeFile(string name) => Path.Combine(Repo, "stubs", "recipes", name + ".json");

    public static JsonObject Recipe(string name) => (JsonObject)JsonNode.Parse(File.ReadAllText(RecipeFile(name)))!;

    /// <summary>Queues a job on the platform stand-in; approved on this machine when asked.</summary>
    public async Task<string> QueueAsync(JsonObject recipe, bool approved, JsonObject? publish = null)
    {
        var payload = new JsonObject { ["profile"] = "lokal", ["recipe"] = recipe };
        if (publish is not null) payload["publish"] = publish;
        var job = await StubAsync(HttpMethod.Post, Platform + "/stub/owners/ejer/projects/site/jobs", new JsonObject
        {
            ["agentDefinition"] = new JsonObject { ["taskId"] = "tsk_1", ["assemblyLineId"] = "lin_1", ["browserRecipePayload"] = payload },
        });
        // The approval is written for the fingerprint of the job as the platform returned it, into
        // the approvals file the tray checks before running.
        if (approved) new ApprovalFile(TrayPaths.ApprovalsFile).Approve(RecipeJob.FromJson(job)!.Fingerprint());
        return job!["id"]!.GetValue<string>();
    }

    public async Task<JsonNode> PlatformStateAsync() => (await StubAsync(HttpMethod.Get, Platform + "/stub/state"))!;

    public async Task<JsonNode> JobAsync(string id) =>
        (await PlatformStateAsync())["jobs"]!.AsArray().Single(j => (string?)j!["id"] == id)!;
}
