/*
 * Decides where a run or refused order gets its answer, then posts a refusal text, or a result
 * summary plus any result files. The target is the order's own reply address when it has one,
 * otherwise the sender found by name. Every send goes through TrySend, which logs failures instead
 * of throwing; cancellation is not caught and reaches the caller.
 */
namespace Jalranor.BrowserTray;

/// The tray's own indbakke. Orders arrive as shares addressed to its agent; results go back the same
/// way, addressed to whoever sent the order — which may live on another machine entirely.
public sealed class InboxLoop
{
    private readonly IShareInbox _inbox;
    private readonly IInboxReplies _replies;
    private readonly HandledShares _handled;
    private readonly IApprovalStore _approvals;
    private readonly IApprover _approver;
    private readonly ITrayLog _log;
    private readonly TrayConfig _config;
    private readonly Dictionary<string, string[]> _allowlist;
    private readonly Func<LocalRecipe, string, IReadOnlyDictionary<string, string>, CancellationToken, Task<LocalRunOutcome>> _run;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<ProfileChoice, bool>? _createProfile;
    private readonly Func<string, bool>? _profileFolderExists;
    private readonly Func<string, IReadOnlyList<string>, bool>? _widenProfile;

    public InboxLoop(IShareInbox inbox, IInboxReplies replies, HandledShares handled,
        IApprovalStore approvals, IApprover approver, ITrayLog log, TrayConfig config,
        Func<LocalRecipe, string, IReadOnlyDictionary<string, string>, CancellationToken, Task<LocalRunOutcome>> run,
        Func<DateTimeOffset>? clock = null,
        Func<ProfileChoice, bool>? createProfile = null, Func<string, bool>? profileFolderExists = null,
        Func<string, IReadOnlyList<string>, bool>? widenProfile = null)
    {
        _inbox = inbox;
        _replies = replies;
        _handled = handled;
        _approvals = approvals;
        _approver = approver;
        _log = log;
        _config = config;
        _run = run;
        // Without a supplied clock the loop reads the current UTC time.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _createProfile = createProfile;
        _profileFolderExists = profileFolderExists;
        _widenProfile = widenProfile;
        // Never mutate the caller's live catalogue.
        _allowlist = new Dictionary<string, string[]>(config.AllowlistByProfile);
    }

    public string? InboxId => _inboxId;
    private string? _inboxId;

    /// <summary>
    /// An order counts as handled only when its share id is already in the on-disk HandledShares
    /// set.
    /// </summary>
    private bool IsUnhandled(InboxShare s) => !_handled.Contains(s.Id);

    /// <summary>
    /// Logs the refusal, sends a refusal text when a reply target is found, and returns a Refused
    /// tick tagged "share:&lt;id&gt;". The title falls back from the share title to the recipe
    /// title to the share id, and when no order was parsed the recipient is notified.
    /// </summary>
    private async Task<JobLoop.Tick> Refuse(InboxShare share, InboxOrder? order, string reason, CancellationToken ct)
    {
        _log.Line("indbakke: " + share.Id + " afvist — " + reason);
        if (await ReplyTarget(share, order, ct) is { } to)
            await TrySend(() => _replies.SendTextAsync(to,
                "Afvist: " + (share.Title ?? order?.Recipe.Title ?? share.Id),
                "Trayen kørte ikke opskriften.\n\n" + reason, order?.Notify ?? true, ct));
        return new JobLoop.Tick(JobLoop.Step.Refused, "share:" + share.Id, reason);
    }

    private async Task Reply(InboxShare share, InboxOrder order, LocalRunOutcome outcome, CancellationToken ct)
    {
        var to = await ReplyTarget(share, order, ct);
        // With no reply target nothing is sent, and only a log line records the local result path,
        // or that there is none.
        if (to == null)
        {
            _log.Line($"indbakke: intet sted at svare for {share.Id} — resultatet ligger på maskinen ({outcome.ResultPath ?? "ingen fil"})");
            return;
        }

        var title = order.Recipe.Slug + ": " + outcome.Headline;
        await TrySend(() => _replies.SendTextAsync(to, title,
            InboxOrders.ReplyText(outcome, outcome.ResultPath), order.Notify, ct));

        // The summary goes first and the files second, each through TrySend, so a failed summary
        // does not stop the files; the file share is skipped when there are neither files nor a
        // result path.
        if (outcome.Files.Count > 0 || outcome.ResultPath != null)
            await TrySend(() => _replies.SendAsync(to, title, outcome.Files, outcome.ResultPath, order.Notify, ct));
    }

    /// The order's own reply address first, otherwise the sender looked up by name.
    private async Task<string?> ReplyTarget(InboxShare share, InboxOrder? order, CancellationToken ct)
    {
        try
        {
            var replyTo = order?.ReplyTo;
            // A non-empty reply address wins even when its lookup returns null, and in that case
            // the sender name is never tried.
            if (replyTo is { Length: > 0 }) return await _replies.OwnedAsync(replyTo, ct);
            if (!string.IsNullOrWhiteSpace(share.From)) return await _replies.ByNameAsync(share.From, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Line("indbakke: kunne ikke slå svarmodtageren op — " + ex.Message);
        }
        return null;
    }

    /// Never let one failed send abort the next one, or the run that just finished.
    private async Task TrySend(Func<Task> send)
    {
        try { await send(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _log.Line("indbakke: svaret kunne ikke sendes — " + ex.Message); }
    }
}
