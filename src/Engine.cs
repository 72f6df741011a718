/*
 * Installs and runs support for a versioned engine folder. The static helpers build paths, URLs,
 * the engine's environment map and a random token, probe the node found on PATH, and parse
 * checksum lines. EngineInstaller.EnsureAsync relies on them: it reads the release's checksums,
 * picks the slim or full zip, downloads it to a temp file, verifies SHA-256, and extracts into a
 * staging folder that then replaces the target. ShowTrace keeps at most one trace-viewer process
 * in a static field and replaces it on each call.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Jalranor.Services;

namespace Jalranor.BrowserTray;

// Trayen leverer motoren: en engine-zip hentes som attachment fra samme udgivelse som resten,
// pakkes ud under <root>\engine\<version>\ og startes med den node.exe der følger med.
//
// To filer, valgt efter hvad maskinen har: engine-slim (server+deps) når maskinen ALLEREDE har en
// anvendelig node (≥ NodeFloor), ellers engine-full (med node).
public static class Engine
{
    public const string FullAsset = "altavex-agent-browser-tray_windows_amd64_engine.zip";
    public const string SlimAsset = "altavex-agent-browser-tray_windows_amd64_engine_slim.zip";

    // Laveste node-hovedversion der regnes som brugbar for slim-pakken.
    public const int NodeFloor = 18;

    // Ét trace-vindue ad gangen: et nyt klik lukker det gamle. Lever samme levetid som trayen
    // (JobObject.KillOnTrayExit), så et vindue der stadig står oppe når trayen lukkes ikke bliver hængende.
    static Process? _viewer;
    /// <summary>
    /// A version counts as installed once ServerEntry exists under this folder, which is what
    /// IsInstalled checks.
    /// </summary>
    public static string Dir(string root, string version) => Path.Combine(root, "engine", version);
    public static string ServerEntry(string engineDir) => Path.Combine(engineDir, "server", "dist", "index.js");

    // Playwrights eget trace-skue følger med i modulerne: server/node_modules/playwright-core/cli.js
    // kaldet med `show-trace <fil>`.
    public static string TraceViewerCli(string engineDir) => Path.Combine(
        engineDir, "server", "node_modules", "playwright-core", "cli.js");

    // Skuet åbnes af TRAYEN selv med motorens node (eller node fra PATH); true når processen startede.
    public static bool ShowTrace(string engineDir, string traceFile)
    {
        try
        {
            if (!File.Exists(traceFile) || !File.Exists(TraceViewerCli(engineDir))) return false;
            // The old viewer's whole process tree is killed before a new one starts; the kill may
            // fail if it exits between the check and the call, so that exception is ignored.
            if (_viewer is { HasExited: false } old) { try { old.Kill(entireProcessTree: true); } catch (Exception) { /* allerede væk */ } }
            _viewer = null;
            // Uses node.exe from the engine folder when present, otherwise "node" resolved from
            // PATH; the working directory is the trace file's folder, falling back to the engine
            // folder when GetDirectoryName returns null.
            var run = Process.Start(new ProcessStartInfo(
                File.Exists(BundledNode(engineDir)) ? BundledNode(engineDir) : "node",
                $"\"{TraceViewerCli(engineDir)}\" show-trace --port 0 \"{traceFile}\"")
            { UseShellExecute = false, CreateNoWindow = true,
              WorkingDirectory = Path.GetDirectoryName(traceFile) ?? engineDir });
            // Assigned before the null check, so a failed start leaves _viewer null.
            _viewer = run;
            if (run == null) return false;
            JobObject.KillOnTrayExit(run);
            return true;
        }
        catch (Exception) { return false; }
    }

    public static string BundledNode(string engineDir) => Path.Combine(engineDir, "node.exe");
    public static bool IsInstalled(string engineDir) => File.Exists(ServerEntry(engineDir));

    // Slim med en brugbar node ud ad PATH — ellers fuld pakken.
    public static string PickAsset(bool machineHasUsableNode) =>
        machineHasUsableNode ? SlimAsset : FullAsset;

    // PATHs node er kun brugbar når versionen er ≥ gulvet.
    public static bool NodeIsUsable(string? versionOutput)
    {
        // Example: "v20.11.1\n" trims to "20.11.1", the part before the first dot is 20, and 20 >=
        // 18 gives true; "v16.20.0" gives false, and null or blank input gives false.
        var v = versionOutput?.Trim().TrimStart('v', 'V');
        if (string.IsNullOrEmpty(v)) return false;
        return int.TryParse(v.Split('.', 2)[0], out var major) && major >= NodeFloor;
    }

    // Spørger den node der ligger på systemets PATH — ikke motorens egen node.exe, for den findes
    // ikke endnu når valget skal træffes. Ingen node at finde: false.
    public static bool MachineNodeIsUsable()
    {
        try
        {
            var startInfo = new ProcessStartInfo("node", "--version") {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true };
            using var run = Process.Start(startInfo);
            if (run == null) return false;
            // Output is read to the end before the bounded wait; the wait's result is not checked,
            // so the version is judged on whatever was printed.
            var output = run.StandardOutput.ReadToEnd();
            run.WaitForExit(5000);
            return NodeIsUsable(output);
        }
        catch (Exception) { return false; }
    }

    // checksums-filen er <sha256>␠filnavn som vanligt; null når filen ikke er med
    public static string? ChecksumFor(string checksumsBody, string fileName)
    {
        foreach (var line in checksumsBody.Split('\n'))
        {
            var fields = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Trim also strips a trailing \r from CRLF files, and the leading '*' is the
            // binary-mode marker. The name must match exactly and the hash must be 64 characters.
            // The first matching line wins, and the hash is lowercased to compare with
            // Sha256Async.
            if (fields.Length >= 2 && fields[^1].TrimStart('*') == fileName && fields[0].Length == 64) return fields[0].ToLowerInvariant();
        }
        return null;
    }

    // Filnavnet på udgivelsens checksums-asset ud fra semver — bygges ét sted så download-koden og
    // update-tjekket ikke kan blive uenige om det.
    public static string ChecksumsName(string version) => "altavex-agent-browser-tray_" + version + "_checksums.txt";

    // Bygger attachment-URL'en ét sted og undgår slash-slash i stien.
    public static string AttachmentUrl(string apiBase, string releaseVersion, string fileName)
        => $"{apiBase.TrimEnd('/')}/api/releases/{releaseVersion}/attachments/{fileName}";

    public static Dictionary<string, string> EnvFor(TraySettings settings, string root, string token)
    {
        // A URL without an explicit port yields the scheme's default, e.g. 80 for http; an invalid
        // URL throws.
        var port = new Uri(settings.BrowserServer).Port;
        return new() {
            ["HOST"] = "127.0.0.1", ["PORT"] = port.ToString(), ["BROWSER_API_TOKEN"] = token,
            ["BROWSER_CHANNEL"] = settings.DefaultChannel,
            ["SESSION_DATA_DIR"] = Path.Combine(root, "sessions"),
            ["ARTIFACT_DIR"] = Path.Combine(root, "artifacts"),
            ["TRUST_DIR"] = Path.Combine(root, "trust"),
            ["JALRANOR_FEDERATION"] = "0", ["LOG_LEVEL"] = "info",
            ["MEDIA_ENABLED"] = "1",
        };
    }

    /// <summary>
    /// 32 random bytes give 44 base64 characters ending in one '='; with URL-safe characters and
    /// the padding removed, the token is 43 characters.
    /// </summary>
    public static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
               .Replace('+', '-').Replace('/', '_').TrimEnd('=');
}

// Et trin for brugeren — tekst først, procent når den kendes
public sealed record EngineStep(string Message, int? Percent = null);

// Download → sha256-tjek → pak ud i en staging-mappe → flyt den på plads.
public sealed class EngineInstaller
{
    readonly HttpClient _http;
    readonly string _apiBase;
    public EngineInstaller(HttpClient http, string apiBase)
    {
        _http = http;
        _apiBase = apiBase;
    }
    /// <summary>
    /// Returns the install folder. It throws when neither zip is listed, when the hash differs, or
    /// when the extracted content lacks the server entry. HTTP and cancellation errors propagate.
    /// </summary>
    public async Task<string> EnsureAsync(string root, string semver, Action<EngineStep> progress, CancellationToken ct)
    {
        var target = Engine.Dir(root, semver);
        // An already-installed version returns without any network call.
        if (Engine.IsInstalled(target)) return target;
        // The release identifier carries a prefix, while ChecksumsName takes the bare semver.
        var version = "altavex-agent-browser-tray-" + semver;

        // Checksums først — hvilken motor udgivelsen har, står dér. Står slim ikke i checksums,
        // falder vi tilbage til den fulde zip.
        progress(new EngineStep("Ser hvad der er at hente…"));
        var checksums = await _http.GetStringAsync(Engine.AttachmentUrl(_apiBase, version, Engine.ChecksumsName(semver)), ct);
        // The PATH node is probed here because the engine's own node.exe does not exist yet.
        var asset = Engine.PickAsset(Engine.MachineNodeIsUsable());
        var expected = Engine.ChecksumFor(checksums, asset);
        if (expected == null && asset == Engine.SlimAsset)
        {
            asset = Engine.FullAsset;
            expected = Engine.ChecksumFor(checksums, asset);
        }
        if (expected == null) throw new InvalidOperationException($"udgivelse {semver} har ingen motor ({asset} står ikke i checksums-filen)");
        // Zippen lander i %TEMP% og pakkes derfra ud.
        var temp = Path.Combine(Path.GetTempPath(), $"jalranor-engine-{Guid.NewGuid():N}.zip");
        try
        {
            var size = asset == Engine.SlimAsset ? "et par MB" : "små 40 MB";
            progress(new EngineStep($"Henter motoren ({size})…", 0));
            await DownloadAsync(Engine.AttachmentUrl(_apiBase, version, asset), temp, progress, ct);
            progress(new EngineStep("Kontrollerer filen…"));
            // Both sides are lowercase hex, so plain string equality is enough.
            if (await Sha256Async(temp, ct) != expected)
                throw new InvalidOperationException("kontrolsummen passer ikke på " + asset + " — hentningen afbrydes");
            progress(new EngineStep("Pakker ud…"));
            // A staging folder left by an earlier interrupted run is removed first, and the parent
            // engine folder is created so extraction and the move have somewhere to land.
            var staging = target + ".ny";
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            System.IO.Compression.ZipFile.ExtractToDirectory(temp, staging);
            // Directory.Move needs a free destination, so any existing target, e.g. an earlier
            // incomplete install, is deleted only after extraction has succeeded.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(staging, target);
            // En udgivelse uden server/dist er ugyldig.
            if (!Engine.IsInstalled(target)) throw new InvalidOperationException("zippen indeholdt ikke server/dist/index.js");
            return target;
        }
        finally { try { File.Delete(temp); } catch (IOException) { /* allerede væk eller låst */ } }
    }

    async Task DownloadAsync(string url, string to, Action<EngineStep> progress, CancellationToken ct)
    {
        // ResponseHeadersRead streams the body instead of buffering it, so Content-Length is known
        // before reading starts.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        using var source = await response.Content.ReadAsStreamAsync(ct);
        using var sink = File.Create(to);
        var buffer = new byte[80 * 1024];
        long read = 0; int lastReported = -1;
        int n;
        while ((n = await source.ReadAsync(buffer, ct)) > 0)
        {
            await sink.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            // Without a positive Content-Length, no percentage updates follow the initial 0.
            if (total is > 0)
            {
                // Example: 10 MB read of 40 MB gives 25. A step is reported only when the integer
                // percent changes, so there are at most 101 callbacks. Sizes are shown in whole
                // MiB (divided by 1048576).
                var pct = (int)(read * 100 / total.Value);
                if (pct != lastReported)
                {
                    lastReported = pct;
                    progress(new EngineStep($"Henter motoren… {read/1048576} af {total.Value/1048576} MB", pct));
                }
            }
        }
    }

    static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        // Lowercase hex matches what ChecksumFor returns.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
