/*
 * Holds the settings for registering this tray as a runner on the platform. The runner name and
 * the recipe capability have defaults, and the rest must be set.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Jalranor.BrowserTray;

public sealed record PlatformRegistration
{
    public required string ApiBase { get; init; }
    public required string Owner { get; init; }
    public required string Project { get; init; }
    public required string RunnerToken { get; init; }
    public string RunnerName { get; init; } = "browser-tray";
    public string[] Capabilities { get; init; } = ["browser-recipe:v1"];
}
