using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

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
