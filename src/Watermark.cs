namespace Jalranor.BrowserTray;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Et vandmærke: parameteren <c>Param</c>, feltet <c>As</c> og nøglen
/// <c>DedupeBy</c> der dedupliceres på.
/// </summary>
public sealed record Watermark(string Param, string As, string DedupeBy);
