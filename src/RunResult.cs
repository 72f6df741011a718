using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>
/// One produced file, handed back as file content on a local path.
/// </summary>
public sealed record RunArtifact(string Path, string Filename, long Bytes);

/// <summary>
/// What one connector run reports back to the caller — the run's meaning in one value
/// the caller reads.
/// </summary>
public sealed record RunResult(
    bool Ok,
    string Status,
    JsonNode? Collected,
    string? Error,
    IReadOnlyList<RunArtifact>? Artifacts = null,
    bool ReachedRoundCap = false);
