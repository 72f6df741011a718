using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>
/// One job this tray is willing to run: the recipe, the profile the person
/// approved it against, the publish target and timeout as the platform wrote
/// them, and the <c>params</c> set — everything a launched run was approved
/// against — plus the task linkage the job arrived with.
/// </summary>
public sealed record RecipeJob
{
    public required string JobId { get; init; }
    public required string RunId { get; init; }
    public required JsonNode Document { get; init; }
    public string? Profile { get; init; }
    public string? Channel { get; init; }
    public int? TimeoutMs { get; init; }
    public PublishTarget? Publish { get; init; }
    public string? TaskId { get; init; }
    public string? AssemblyLineId { get; init; }

    /// <summary>
    /// The parameter set the publish carried. Absent when the publish carried
    /// none.
    /// </summary>
    public JsonObject? Params { get; init; }

    /// <summary>
    /// Parse the job object carried by a <c>runRecipeJob</c> command or by
    /// a decoded <c>browser://</c> request. Null when the job carries no
    /// id or no usable <c>agentDefinition.browserRecipePayload.recipe</c>, or
    /// when the task linkage itself is ill-typed.
    /// </summary>
    /// <remarks>
    /// <c>agentDefinition.taskId</c> and <c>assemblyLineId</c> are declared
    /// strings by the protocol. They are binding state, so a
    /// present-but-non-string value is malformed, never absent: it must
    /// not pass as a plain job.
    /// </remarks>
    public static RecipeJob? FromJson(JsonNode? job)
    {
        var def = job?["agentDefinition"];
        var payload = def?["browserRecipePayload"];
        var recipe = payload?["recipe"];
        var jobId = Str(job?["id"]);
        if (recipe is null || string.IsNullOrEmpty(jobId))
        {
            return null;
        }
        // A non-string taskId / assemblyLineId is present, not absent: refuse
        // the whole job rather than treat it as plain. Null stays an honest
        // absence.
        if (def?["taskId"] is { } rawTask && rawTask.GetValueKind() != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }
        if (def?["assemblyLineId"] is { } rawLine && rawLine.GetValueKind() != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }

        string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

        // `params` keeps the object shape so the payload fingerprint can
        // cover it.
        var parameters = payload?["params"];
        return new RecipeJob
        {
            JobId = jobId,
            RunId = job?["runId"]?.GetValue<string>() ?? "",
            Document = recipe.DeepClone(),
            Profile = payload?["profile"]?.GetValue<string>(),
            Channel = payload?["channel"]?.GetValue<string>(),
            TimeoutMs = payload?["timeoutMs"]?.GetValueKind() == System.Text.Json.JsonValueKind.Number
                ? payload["timeoutMs"]!.GetValue<int>()
                : (int?)null,
            Publish = PublishTarget.FromJson(payload?["publish"]),
            TaskId = Str(def?["taskId"]),
            AssemblyLineId = Str(def?["assemblyLineId"]),
            Params = parameters is JsonObject pobj && pobj.Count > 0 ? (JsonObject)pobj.DeepClone() : null,
        };
    }

    /// <summary>
    /// A sha256 over what an approval was read against: the recipe document,
    /// the resolved profile, and the publish destination (omitted when null),
    /// with key order fixed in this method: a changed profile, URL or recipe
    /// is a different fingerprint and the person approves again. The wire
    /// <c>runId</c> and the <c>taskId</c> are not covered.
    ///
    /// When the job carries <c>params</c>, their names and values are covered
    /// too, sorted ordinally by name so the digest does not depend on key order.
    /// </summary>
    public string Fingerprint()
    {
        var covered = new JsonObject
        {
            ["document"] = Document.DeepClone(),
            ["profile"] = Profile,
            ["publish"] = Publish is null ? null : Covered(Publish),
        };
        // Keys sorted ordinally for determinism.
        if (Params is { Count: > 0 } pp)
        {
            covered["params"] = new JsonArray(
                pp.Select(p => p.Key)
                  .Order(StringComparer.Ordinal)
                  .Select(k => (JsonNode?)new JsonArray(JsonValue.Create(k), pp[k]?.DeepClone()))
                  .ToArray());
        }

        return Hashing.Sha256Hex(Canonical.Serialize(covered));
    }

    /// <summary>
    /// Only the destination fields the digest covers. Order: audience, url,
    /// then handoff as assemblyLineId, columnId.
    /// </summary>
    private static JsonObject Covered(PublishTarget publish)
    {
        var covered = new JsonObject
        {
            ["audience"] = publish.Audience,
            ["url"] = publish.Url,
        };
        if (publish.Handoff is { } handoff)
        {
            covered["handoff"] = new JsonObject
            {
                ["assemblyLineId"] = handoff.AssemblyLineId,
                ["columnId"] = handoff.ColumnId,
            };
        }
        return covered;
    }
}
