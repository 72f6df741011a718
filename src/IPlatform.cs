/*
 * Declares the contracts the tray works against: a fingerprint approval store, prompts that ask
 * the person something, inbox reply lookups and sends, and the platform calls for jobs, tasks and
 * assets. Only IApprovalStore is synchronous, and every other member is asynchronous and takes a
 * CancellationToken.
 */
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>Husker, hvilke fingeraftryk brugeren allerede har godkendt.</summary>
public interface IApprovalStore
{
    /// <summary>
    /// Fingerprints are plain strings. Approve records one so a later IsApproved for the same
    /// string can return true.
    /// </summary>
    bool IsApproved(string fingerprint);
    void Approve(string fingerprint);
}

/// <summary>
/// Spørger brugeren, før et job eller en indbakke-handling får lov at køre.
/// </summary>
public interface IApprover
{
    /// <summary>
    /// Receives the job's fingerprint along with the job, which it can check against
    /// IApprovalStore.
    /// </summary>
    Task<bool> AskAsync(RecipeJob job, string fingerprint, CancellationToken ct);

    Task<bool> AskInboxAsync(string receipt, CancellationToken ct);
}

public interface IBridgeTickets
{
    Task<string> MintAsync(bool control, string title, CancellationToken ct);
}

/// <summary>
/// Spørger brugeren, om profilen må udvides.
/// </summary>
public interface IProfileWidenPrompt
{
    Task<bool> AskAsync(string text, CancellationToken ct);
}

/// <summary>Svar til indbakker: opslag og afsendelse.</summary>
public interface IInboxReplies
{
    Task<string> OwnedAsync(string inboxId, CancellationToken ct);

    Task<string> ByNameAsync(string name, CancellationToken ct);
    Task SendAsync(string inboxId, string title, IReadOnlyList<string> files, string resultPath,
        bool notify, CancellationToken ct);
    Task SendTextAsync(string inboxId, string title, string text, bool notify, CancellationToken ct);
}

public interface IOwnerPassphrasePrompt
{
    Task<string?> AskAsync(string text, string? error, CancellationToken ct);
}

public interface IPlatform
{
    /// <summary>
    /// Each polled job arrives as raw JsonNode, so interpreting its fields is left to the caller.
    /// </summary>
    Task<IReadOnlyList<JsonNode>> PollAsync(CancellationToken ct);
    Task<string> ClaimAsync(string jobId, CancellationToken ct);
    Task<string> MintAsync(string jobId, string audience, string[] scopes, CancellationToken ct);
    Task ReportAsync(string jobId, string runId, JobOutcome outcome, string logs, CancellationToken ct);
    Task<string> CreateTaskAsync(TaskHandoff handoff, string title, string description, CancellationToken ct);
    Task<string> UploadAssetAsync(string assemblyLineId, string taskId, string jobId, string name,
        string contentType, Stream content, CancellationToken ct);
}
