/*
 * Reports whether the release service offers a newer build than the running one. CheckAsync
 * fetches the latest release's semver and compares it with the current version through IsNewer,
 * which parses both with Split. CurrentVersion supplies that current string from the assembly,
 * dropping any '+' suffix. Any exception or blank semver yields an Unknown status instead of a
 * false answer. InstallCommand builds the upgrade one-liner from the same API base.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Jalranor.BrowserTray;

// The tray's own "is there a newer build" check.
//
// It never downloads and never installs — it points at the install one-liner.
public sealed record UpdateStatus(
    string Current,
    string? Latest,
    bool Available)
{
    // Status slot shows "unknown", never a false "up to date".
    public static UpdateStatus Unknown(string current) => new(current, null, false);
}

public static class UpdateChecker
{
    public const string Component = "altavex-agent-browser-tray";

    // Strip the `+<sha>` the SDK appends for SourceLink, so the same build
    // reads the same on both ends.
    public static string CurrentVersion()
    {
        string raw = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "0.0.0";

        int plus = raw.IndexOf('+');
        return plus >= 0 ? raw[..plus] : raw;
    }

    // The printed one-liner is the whole upgrade UX.
    public static string InstallCommand(string apiBase) =>
        $"irm {apiBase.TrimEnd('/')}/install/{Component}.ps1 | iex";

    public static async Task<UpdateStatus> CheckAsync(
        HttpClient http, string apiBase, string current, CancellationToken ct)
    {
        try
        {
            // TrimEnd keeps a base ending in '/' from producing a double slash before "api".
            string url = apiBase.TrimEnd('/') + $"/api/releases/latest?component={Component}";
            var latest = await http.GetFromJsonAsync<LatestRelease>(url, ct);
            string? semver = latest?.Semver;
            if (string.IsNullOrWhiteSpace(semver))
                return UpdateStatus.Unknown(current);

            return new UpdateStatus(current, semver, IsNewer(semver, current));
        }
        catch (Exception)
        {
            return UpdateStatus.Unknown(current);
        }
    }

    // Real SemVer comparison (2.0.10 > 2.0.9). Numeric core, then prerelease:
    // a bare 2.0.9 is newer than 2.0.9-rc1. String compare gets both wrong.
    public static bool IsNewer(string candidate, string current)
    {
        var cand = Split(candidate);
        var cur = Split(current);

        for (int i = 0; i < 3; i++)
        {
            if (cand.core[i] != cur.core[i])
                return cand.core[i] > cur.core[i];
        }

        // With equal cores, only a bare candidate beats a prerelease current, so 2.0.9-rc2 against
        // 2.0.9-rc1 returns false.
        return cand.pre is null && cur.pre is not null;
    }

    private static (int[] core, string? pre) Split(string version)
    {
        string v = version.Trim();
        // A leading 'v' is dropped so "v2.0.10" compares like "2.0.10".
        if (v.StartsWith('v'))
            v = v[1..];

        int dash = v.IndexOf('-');
        string? pre = dash >= 0 ? v[(dash + 1)..] : null;

        var parts = (dash >= 0 ? v[..dash] : v).Split('.');
        var core = new int[3];
        for (int i = 0; i < 3; i++)
            core[i] = i < parts.Length && int.TryParse(parts[i], out int n) ? n : 0;

        // A trailing dash, as in "2.0.9-", leaves an empty prerelease, which is treated as none.
        return (core, pre is { Length: 0 } ? null : pre);
    }

    // Only the field this read looks at.
    private sealed record LatestRelease([property: JsonPropertyName("semver")] string Semver);
}
