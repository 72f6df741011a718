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
    /// Handles the oldest unhandled share in the inbox, if any: it is marked handled first, so a
    /// share is acted on once, then read as an order, checked, approved by a person, given its
    /// profile, run and answered. Idle when nothing waits.
    /// </summary>
    public async Task<JobLoop.Tick> TickAsync(CancellationToken ct)
    {
        _inboxId ??= await _inbox.EnsureAsync(ct);
        var share = (await _inbox.ListAsync(_inboxId, ct)).FirstOrDefault(IsUnhandled);
        if (share is null) return new JobLoop.Tick(JobLoop.Step.Idle);
        _handled.Add(share.Id);

        if (InboxOrders.WhyIgnore(share, _clock()) is { } ignored) return await Refuse(share, null, ignored, ct);
        if (!InboxOrders.HasPayload(share)) return await Refuse(share, null, "sharen har intet indhold", ct);
        var (order, error) = InboxOrders.Parse(share, await _inbox.ReadPayloadAsync(_inboxId, share.Id, ct));
        if (order is null) return await Refuse(share, null, error ?? "ordren kunne ikke læses", ct);

        var choice = InboxOrders.ChooseProfile(order.Recipe, _allowlist, _profileFolderExists);
        if (choice.Profile is not { } profile) return await Refuse(share, order, choice.Reason, ct);
        if (choice.NewHosts is null && ProfileWidening.Missing(order.Recipe, profile, _allowlist) is { } missing)
            choice = choice with { WidenHosts = missing };
        // The checks run against the profile as it would be after a yes.
        var trial = ProfileWidening.With(_allowlist, profile, choice.NewHosts ?? choice.WidenHosts ?? []);
        var job = order.Recipe.AsJob(profile, null);
        foreach (var verdict in new[] { Guards.CheckNoCapture(job), Guards.CheckHosts(job, trial),
                     Guards.CheckHumanGate(job), Guards.CheckVault(job, trial) })
            if (!verdict.Allowed) return await Refuse(share, order, verdict.Reason!, ct);

        var fingerprint = job.Fingerprint();
        var changesProfile = choice.NewHosts is not null || choice.WidenHosts is not null;
        if (changesProfile || !_approvals.IsApproved(fingerprint))
        {
            if (!await _approver.AskInboxAsync(ReceiptText.Inbox(order, choice, fingerprint), ct))
                return await Refuse(share, order, "du sagde nej til den på denne maskine", ct);
            _approvals.Approve(fingerprint);
        }
        if (choice.NewHosts is not null && _createProfile?.Invoke(choice) != true)
            return await Refuse(share, order, $"profilen '{profile}' kunne ikke oprettes", ct);
        if (choice.WidenHosts is { } widen && _widenProfile?.Invoke(profile, widen) != true)
            return await Refuse(share, order, $"profilen '{profile}' kunne ikke udvides", ct);
        if (changesProfile) _allowlist[profile] = trial[profile];

        _log.Line($"indbakke: kører {order.Recipe.Slug} fra {share.Id} under profilen '{profile}'");
        var outcome = await _run(order.Recipe with { Bridge = order.Bridge }, profile, order.Params, ct);
        await Reply(share, order, outcome, ct);
        return new JobLoop.Tick(outcome.Ok ? JobLoop.Step.Ran : JobLoop.Step.Failed, "share:" + share.Id, outcome.Headline);
    }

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
