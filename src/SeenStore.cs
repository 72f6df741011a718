/*
 * The harvester's memory. Watermarks finds the steps that read what was seen before ("knownIn")
 * and builds the run's parameters from it; SeenStore keeps, per key and profile, the dedupe keys
 * of every item harvested so far in <key>.seen.json in the recipes folder, which RecipeFolder
 * skips.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

public static class Watermarks
{
    /// <summary>Every step with a string <c>knownIn</c>, in document order; <c>as</c> names the
    /// harvest and <c>dedupeBy</c> (default <c>href</c>) the field items are told apart by.</summary>
    public static IReadOnlyList<Watermark> Of(JsonNode? document)
    {
        var found = new List<Watermark>();
        void Walk(JsonNode? node)
        {
            if (node is JsonArray array) foreach (var child in array) Walk(child);
            if (node is not JsonObject obj) return;
            if (Text(obj["knownIn"]) is { } param)
                found.Add(new Watermark(param, Text(obj["as"]) ?? "", Text(obj["dedupeBy"]) ?? "href"));
            foreach (var (_, child) in obj) Walk(child);
        }
        Walk(document?["steps"]);
        return found;
    }

    /// <summary>Each watermark parameter set to the keys seen so far (an empty list the first
    /// time); null when the recipe has no watermarks.</summary>
    public static JsonNode? Parameters(IReadOnlyList<Watermark> marks, JsonObject? seen)
    {
        if (marks.Count == 0) return null;
        var parameters = new JsonObject();
        foreach (var mark in marks) parameters[mark.Param] = seen?[mark.Param]?.DeepClone() ?? new JsonArray();
        return parameters;
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
}

public sealed class SeenStore(string dir)
{
    /// <summary>The key a platform job's marks are kept under: one per profile and audience.</summary>
    public static string KeyFor(string profile, string audience) =>
        "job-" + Hashing.Sha256Hex(profile + "\n" + audience)[..16];

    private string FileOf(string key) => Path.Combine(dir, key + ".seen.json");

    /// <summary>What the profile has seen under this key, parameter by parameter, or null.</summary>
    public JsonObject? Read(string key, string profile)
    {
        if (!File.Exists(FileOf(key))) return null;
        return JsonNode.Parse(File.ReadAllText(FileOf(key)))?[profile] as JsonObject;
    }

    /// <summary>Adds the dedupe key of every harvested item under each mark's parameter.</summary>
    public void Advance(string key, string profile, IReadOnlyList<Watermark> marks, JsonNode collected)
    {
        if (marks.Count == 0) return;
        var all = File.Exists(FileOf(key)) ? JsonNode.Parse(File.ReadAllText(FileOf(key))) as JsonObject ?? new() : new();
        var mine = all[profile] as JsonObject ?? new JsonObject();
        foreach (var mark in marks)
        {
            var keys = mine[mark.Param] as JsonArray ?? new JsonArray();
            var known = keys.Select(k => k?.ToString()).ToHashSet(StringComparer.Ordinal);
            foreach (var item in collected[mark.As] as JsonArray ?? [])
                if ((item is JsonObject o ? o[mark.DedupeBy] : item)?.ToString() is { Length: > 0 } id && known.Add(id)) keys.Add(id);
            mine[mark.Param] = keys.DeepClone();
        }
        all[profile] = mine.DeepClone();
        Directory.CreateDirectory(dir);
        File.WriteAllText(FileOf(key), all.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
