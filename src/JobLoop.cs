/*
 * Runs one polling cycle that claims a browser job from the platform, checks it against the recipe
 * and publish guards, and either refuses it or passes it on to ExecuteAsync. When only the user's
 * approval is missing, the approver is asked and the approval is recorded under the job's
 * fingerprint before the guards are checked again. Refusals are reported to the platform as
 * failures on the claimed run. HandBackAsync uploads the harvest JSON and the non-evidence
 * artifacts to the originating task. HandOffAsync creates a follow-up card whose title and body
 * depend on the publish target kind, and both methods write their outcome into a shared notes
 * builder.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

public sealed partial class JobLoop
{
    private readonly IPlatform _platform;
    private readonly ILocalBrowser _browser;
    private readonly IPublisher _publisher;
    private readonly IApprovalStore _approvals;
    private readonly IApprover _approver;
    private readonly ITrayLog _log;
    private readonly TrayConfig _config;
    private readonly SeenStore _seen;

    /// <summary>
    /// At most this many harvested items are listed in an editorial card; any further items are
    /// only counted in a closing line.
    /// </summary>
    private const int UrlsInCard = 25;
    /// <summary>
    /// TextPerItem caps each quoted excerpt, and TextBudget caps all excerpts in one card together.
    /// With eleven full 1200-character texts, 800 characters remain for the twelfth item and none
    /// for any item after it.
    /// </summary>
    private const int TextPerItem = 1200;
    private const int TextBudget = 14_000;

    /// <summary>Artefakt-typer der ikke afleveres til tasken.</summary>
    private static readonly HashSet<string> EvidenceKinds =
        new(StringComparer.OrdinalIgnoreCase) { "trace", "screenshot" };

    public JobLoop(
        IPlatform platform, ILocalBrowser browser, IPublisher publisher,
        IApprovalStore approvals, IApprover approver, ITrayLog log,
        TrayConfig config, SeenStore seen)
    {
        _platform = platform;
        _browser = browser;
        _publisher = publisher;
        _approvals = approvals;
        _approver = approver;
        _log = log;
        _config = config;
        _seen = seen;
    }

    public async Task<Tick> RunOnceAsync(CancellationToken ct)
    {
        IReadOnlyList<JsonNode> pending = await _platform.PollAsync(ct);

        // Entries that FromJson maps to null are skipped, and only the first job that parses is
        // handled in this call.
        RecipeJob? job = pending.Select(RecipeJob.FromJson).FirstOrDefault(j => j is not null);
        if (job is null)
        {
            return new Tick(Step.Idle);
        }

        // A null run id means the claim failed, so the tick stays Idle but still carries the job
        // id.
        string? runId = await _platform.ClaimAsync(job.JobId, ct);
        if (runId is null)
        {
            _log.Line($"job {job.JobId} var taget af en anden");
            return new Tick(Step.Idle, job.JobId);
        }

        // The fingerprint is computed once and used as the key both for looking up an approval and
        // for storing one.
        string fingerprint = job.Fingerprint();

        Guards.Verdict verdict = Guards.CheckAll(job, _config.AllowlistByProfile, _approvals);

        // Et menneske spørges kun når det er godkendelsen alene der mangler;
        // alt andet er en afvisning.
        if (!verdict.Allowed && !_approvals.IsApproved(fingerprint) && IsApprovalOnly(job, _config, _approvals)
            && await _approver.AskAsync(job, fingerprint, ct))
        {
            // The approval is stored before CheckAll runs again with the same store, and the
            // verdict is recomputed rather than assumed to pass.
            _approvals.Approve(fingerprint);
            verdict = Guards.CheckAll(job, _config.AllowlistByProfile, _approvals);
        }

        // A refusal is reported as a failure on the claimed run and also returned as a Refused
        // tick that carries the reason.
        if (!verdict.Allowed)
        {
            _log.Line($"job {job.JobId} afvist: {verdict.Reason}");
            await _platform.ReportAsync(job.JobId, runId, JobOutcome.Failure, "Trayen afviste opskriften: " + verdict.Reason, ct);
            return new Tick(Step.Refused, job.JobId, verdict.Reason);
        }

        // The publish target is checked only after the recipe passes, and the different message
        // prefix tells the two kinds of refusal apart.
        var publish = Guards.CheckPublish(job.Publish, _config.AllowedPublishHosts);
        if (!publish.Allowed)
        {
            _log.Line($"job {job.JobId} afvist: {publish.Reason}");
            await _platform.ReportAsync(job.JobId, runId, JobOutcome.Failure, "Trayen afviste afleveringen: " + publish.Reason, ct);
            return new Tick(Step.Refused, job.JobId, publish.Reason);
        }

        return await ExecuteAsync(job, runId, ct);
    }

    /// <summary>
    /// Runs an allowed job in the engine and reports how it went. The session is always closed, a
    /// failed run or any error on the way is reported as Failure with its reason, and the seen
    /// marks move only after a run that reached the bottom.
    /// </summary>
    private async Task<Tick> ExecuteAsync(RecipeJob job, string runId, CancellationToken ct)
    {
        string profile = job.Profile ?? "";
        var marks = Watermarks.Of(job.Document);
        string? key = WatermarkKey(job);
        JsonNode? parameters = MergeParams(job.Params, key is null ? null : Watermarks.Parameters(marks, _seen.Read(key, profile)));
        bool headed = _config.ShowBrowser || _config.HeadedJobProfiles.Contains(profile);
        string? session = null;
        try
        {
            _log.Line($"job {job.JobId} kører under profilen '{profile}'");
            session = await _browser.OpenSessionAsync(profile, job.Channel ?? _config.DefaultChannel, ct, headed: headed);
            await _browser.StartRunAsync(session, job.Document, parameters, ct);
            RunResult result = await _browser.AwaitRunAsync(session,
                TimeSpan.FromMilliseconds(job.TimeoutMs ?? _config.DefaultTimeoutMs),
                waiting => _log.Line($"job {job.JobId} venter på et menneske: {waiting.Prompt}"), ct);
            if (!result.Ok)
            {
                string reason = result.Error ?? result.Status;
                _log.Line($"job {job.JobId} fejlede: {reason}");
                await _platform.ReportAsync(job.JobId, runId, JobOutcome.Failure, "Opskriften fejlede: " + reason, ct);
                return new Tick(Step.Failed, job.JobId, reason);
            }

            var notes = new StringBuilder();
            int count = CountItems(result.Collected);
            notes.AppendLine($"Høstede {count} emner.");
            int created = 0;
            if (job.Publish is { } target && result.Collected is { } harvest)
            {
                string token = target.Kind == PublishKind.News
                    ? await _platform.MintAsync(job.JobId, target.Audience, ["news_intake"], ct)
                    : "";
                int sent = await _publisher.PublishAsync(target, token, harvest, job.TaskId, ct);
                created = _publisher.CreatedCount;
                notes.AppendLine($"Afleverede {sent} adresser ({target.Kind}).");
            }
            if (key is not null && result.Collected is { } seen)
            {
                if (result.ReachedRoundCap) notes.AppendLine("Runde-loftet blev nået, så høsten huskes ikke som set.");
                else _seen.Advance(key, profile, marks, seen);
            }
            if (job.TaskId is not null && job.AssemblyLineId is not null) await HandBackAsync(job, result, notes, ct);
            if (job.Publish is { Handoff: { } handoff } publish) await HandOffAsync(handoff, job, publish, result.Collected, created, notes, ct);

            await _platform.ReportAsync(job.JobId, runId, JobOutcome.Success, notes.ToString(), ct);
            _log.Line($"job {job.JobId} kørt: {count} emner");
            return new Tick(Step.Ran, job.JobId, $"{count} emner");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Line($"job {job.JobId} fejlede: {e.Message}");
            await _platform.ReportAsync(job.JobId, runId, JobOutcome.Failure, "Trayen kunne ikke køre opskriften: " + e.Message, ct);
            return new Tick(Step.Failed, job.JobId, e.Message);
        }
        finally
        {
            if (session is not null)
                try { await _browser.CloseSessionAsync(session, CancellationToken.None); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Returns a key built from profile and audience only when the profile is not blank and a
    /// publish target exists; otherwise it returns null.
    /// </summary>
    private static string? WatermarkKey(RecipeJob job)
    {
        if (!string.IsNullOrWhiteSpace(job.Profile) && job.Publish is not null)
        {
            return SeenStore.KeyFor(job.Profile, job.Publish.Audience);
        }
        return null;
    }

    private async Task HandOffAsync(
        TaskHandoff handoff, RecipeJob job, PublishTarget target,
        JsonNode? collected, int created, StringBuilder notes, CancellationToken ct)
    {
        // A stakeholder card with no new people would have nothing to enrich, so only a note is
        // written.
        if (target.Kind == PublishKind.Stakeholders && created == 0)
        {
            notes.AppendLine("Ingen nye personer i høsten, så intet kort på berig-linjen.");
            return;
        }

        // The items are read before the try block, so their count is available for the failure
        // note as well.
        var items = NewsPublisher.ItemsOf(collected);

        try
        {
            string cardId = await _platform.CreateTaskAsync(handoff,
                CardTitle(job, target, items.Count, created),
                CardBody(job, target, items, created),
                ct);
            notes.AppendLine($"Oprettede kort {cardId} i kolonnen '{handoff.ColumnId}' på linje {handoff.AssemblyLineId}.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Creation failures other than cancellation are written to the notes and the log
            // instead of being thrown, and the note points to the harvest task so the card can be
            // made by hand.
            notes.AppendLine(
                $"KORTET BLEV IKKE OPRETTET på {handoff.AssemblyLineId}/{handoff.ColumnId}: {e.Message}");
            notes.AppendLine(
                $"Høsten nåede Wiren — de {items.Count} adresser står i dropet på task {job.TaskId}, " +
                "så kortet kan oprettes i hånden uden at høste om.");
            _log.Line($"job {job.JobId}: kortet på redaktionslinjen blev ikke oprettet: {e.Message}");
        }
    }

    /// <summary>
    /// Stakeholder titles count the people created, with singular or plural wording, while
    /// editorial titles count the harvested items; both are stamped with local time.
    /// </summary>
    private static string CardTitle(RecipeJob job, PublishTarget target, int count, int created) =>
        target.Kind == PublishKind.Stakeholders
            ? $"Berig: {created} {(created == 1 ? "ny person" : "nye personer")} fra '{job.Profile}' ({DateTimeOffset.Now:yyyy-MM-dd HH:mm})"
            : $"Wire-redaktion: {count} nye emner fra '{job.Profile}' ({DateTimeOffset.Now:yyyy-MM-dd HH:mm})";

    private static string CardBody(
        RecipeJob job, PublishTarget target, List<NewsPublisher.HarvestItem> items, int created)
    {
        if (target.Kind == PublishKind.Stakeholders)
        {
            return RegisterCardBody(job, created);
        }

        var body = new StringBuilder();
        body.AppendLine($"Browser-trayen har høstet profilen '{job.Profile}' og afleveret {items.Count} nye adresser til Wiren.");
        body.AppendLine("Opgaven: vælg de emner der er værd at skrive om, og skriv artiklerne.");
        body.AppendLine();
        body.AppendLine($"Hele høsten ligger i dropet på **høst-taskens** id `{job.TaskId}` — ikke på dette korts id.");

        // For an absolute target URL, only the scheme, host and port are kept and "/wire" is
        // appended; otherwise the audience is shown instead.
        string? wire = Uri.TryCreate(target.Url, UriKind.Absolute, out var u)
            ? u.GetLeftPart(UriPartial.Authority) + "/wire"
            : target.Audience;
        body.AppendLine($"Wire: {wire} (publikum {target.Audience}, afleveret til {target.Url})");
        body.AppendLine();
        body.AppendLine("Opslagene står nedenfor **med deres egen tekst**, som den stod i den indloggede");
        body.AppendLine("browser. Du kan ikke hente dem selv — platformen kræver login. Peger et opslag");
        body.AppendLine("videre ud, står adressen som `kilde`, og den kan du hente.");
        body.AppendLine();
        body.AppendLine(items.Count > UrlsInCard
            ? $"De {UrlsInCard} første af de {items.Count} nye:"
            : "Nye opslag:");

        // One shared budget is used up across the items in listing order, so later items may get
        // no excerpt.
        int textLeft = TextBudget;
        foreach (var item in items.Take(UrlsInCard))
        {
            body.AppendLine();
            body.AppendLine($"- {item.Url}");
            if (item.Link.Length > 0)
            {
                body.AppendLine($"  kilde: {item.Link}");
            }
            if (item.Stats.Length > 0)
            {
                body.AppendLine($"  tal: {item.Stats}");
            }
            if (item.Text.Length != 0 && textLeft > 0)
            {
                // The excerpt length is the smallest of the text length, the per-item cap and the
                // remaining budget. A 2000-character text with 800 left takes 800, and the
                // ellipsis line follows because 800 is less than 2000.
                int take = Math.Min(Math.Min(item.Text.Length, TextPerItem), textLeft);
                // Carriage returns are removed so that splitting on newlines yields clean lines,
                // each quoted with "  > ".
                string excerpt = item.Text[..take].Replace("\r", "").TrimEnd();
                textLeft -= take;
                foreach (string line in excerpt.Split('\n'))
                    body.AppendLine($"  > {line.TrimEnd()}");
                if (take < item.Text.Length)
                    body.AppendLine("  > …");
            }
        }
        if (items.Count > UrlsInCard)
        {
            body.AppendLine();
            body.AppendLine($"(… {items.Count - UrlsInCard} flere står i dropet på task {job.TaskId}.)");
        }
        return body.ToString();
    }

    /// <summary>
    /// The stakeholder card states only how many people were created; it names no one and repeats
    /// no messages.
    /// </summary>
    private static string RegisterCardBody(RecipeJob job, int created)
    {
        var body = new StringBuilder();
        body.AppendLine($"Høsten af '{job.Profile}' oprettede {created} {(created == 1 ? "person der ikke stod i kartoteket" : "personer der ikke stod i kartoteket")} før.");
        body.AppendLine();
        body.AppendLine("Opgaven: find ud af hvem de er — rolle, firma, og hvad firmaet laver — ud fra");
        body.AppendLine("offentligt tilgængeligt web, og udfyld felterne på deres kort i kartoteket.");
        body.AppendLine("Ikke personsøgning hos databrokere.");
        body.AppendLine();
        body.AppendLine("De nye står i kartoteket med profil-URL og intet andet — sortér på nyeste. Beskederne selv ligger på deres tidslinje og skal ikke gengives her.");
        return body.ToString();
    }

    /// <summary>
    /// Null or empty given parameters return the watermarks unchanged, which may be null. Otherwise
    /// watermark keys overwrite keys of the same name in a deep clone, so {a:1,b:2} merged with
    /// {b:5} gives {a:1,b:5}. Non-object watermarks are ignored in that case. Cloning is required
    /// because a JsonNode can have only one parent.
    /// </summary>
    internal static JsonNode? MergeParams(JsonObject? given, JsonNode? watermarks)
    {
        if (given is null || given.Count == 0)
        {
            return watermarks;
        }
        var clone = (JsonObject)given.DeepClone();
        if (watermarks is JsonObject marks)
        {
            foreach (var (key, value) in marks)
            {
                clone[key] = value?.DeepClone();
            }
        }
        return clone;
    }

    private async Task HandBackAsync(RecipeJob job, RunResult result, StringBuilder notes, CancellationToken ct)
    {
        // The file stem comes from the recipe's "name" after cleaning, or from "opskrift" when the
        // name is absent.
        string stem = SafeFileStem(job.Document["name"]?.GetValue<string>() ?? "opskrift");
        var uploaded = new List<string>();

        // Høsten afleveres først, som json.
        if (result.Collected is { } harvest)
        {
            byte[] body = Encoding.UTF8.GetBytes(harvest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            using (var ms = new MemoryStream(body))
            {
                uploaded.Add(await _platform.UploadAssetAsync(
                    job.AssemblyLineId, job.TaskId, job.JobId, stem + ".json", "application/json", ms, ct));
            }
        }

        // Each job gets its own temporary folder, which the finally block removes whether the
        // uploads succeed or fail; cleanup errors are swallowed so they cannot replace the upload
        // outcome.
        string runDir = Path.Combine(Path.GetTempPath(), "jalranor-tray", job.JobId);
        try
        {
            int index = 0;
            // A null artifact list counts as empty, and trace and screenshot artifacts are skipped
            // before the index is incremented, so numbering counts only delivered files.
            foreach (RunArtifact artifact in result.Artifacts ?? [])
            {
                if (EvidenceKinds.Contains(artifact.Kind))
                {
                    continue;
                }

                index++;
                string own = SafeFileStem(Path.GetFileNameWithoutExtension(artifact.Filename ?? ""));
                // The artifact's own cleaned name keeps its lowercased extension. If cleaning
                // leaves nothing, a name such as "feed-2.webm" is built from the stem, the index
                // and the kind.
                string name = own.Length == 0
                    ? $"{stem}-{index}{ExtensionFor(artifact.Kind)}"
                    : own + Path.GetExtension(artifact.Filename ?? "").ToLowerInvariant();
                // The index prefix keeps two artifacts with the same name apart on disk, while the
                // uploaded name leaves the prefix out.
                string path = Path.Combine(runDir, $"{index}-{name}");

                await _browser.SaveArtifactAsync(artifact.Url, path, ct);
                using (FileStream file = File.OpenRead(path))
                {
                    uploaded.Add(await _platform.UploadAssetAsync(
                        job.AssemblyLineId, job.TaskId, job.JobId, name, ContentTypeFor(name), file, ct));
                }
            }
        }
        finally
        {
            try
            {
                if (Directory.Exists(runDir))
                {
                    Directory.Delete(runDir, true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // The note lists the identifiers returned by each upload, in upload order.
        notes.AppendLine(uploaded.Count == 0
            ? "Intet at aflevere til tasken."
            : $"Afleverede {uploaded.Count} fil(er) til tasken: {string.Join(", ", uploaded)}.");
    }

    /// <summary>
    /// Each character other than an ASCII letter, a digit, "-" or "_" becomes "-", dashes at either
    /// end are trimmed, and the result is cut to 60 characters. "Min opskrift!" becomes
    /// "Min-opskrift", and letters such as "ø" also become dashes.
    /// </summary>
    private static string SafeFileStem(string raw)
    {
        string cleaned = new string([.. raw.Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '-')]).Trim('-');
        return cleaned.Length == 0 ? "" : cleaned.Length > 60 ? cleaned[..60] : cleaned;
    }

    private static string ExtensionFor(string kind) => kind == "media" ? ".webm" : ".bin";

    /// <summary>
    /// The extension is matched case-insensitively, and unknown extensions fall back to a generic
    /// binary type.
    /// </summary>
    private static string ContentTypeFor(string name) =>
        Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".webm" or ".weba" => "audio/webm",
            ".m4a" => "audio/mp4",
            ".mp3" => "audio/mpeg",
            ".mp4" => "video/mp4",
            ".json" => "application/json",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            ".csv" => "text/csv",
            _ => "application/octet-stream"
        };

    /// <summary>
    /// True only when the vault, host, parameter and human-gate checks all pass and the approval
    /// check alone fails; only then is a person asked.
    /// </summary>
    private static bool IsApprovalOnly(RecipeJob job, TrayConfig config, IApprovalStore approvals) =>
        Guards.CheckNoVault(job).Allowed
        && Guards.CheckHosts(job, config.AllowlistByProfile).Allowed
        && Guards.CheckParams(job, config.AllowlistByProfile).Allowed
        && Guards.CheckHumanGate(job).Allowed
        && !Guards.CheckApproval(job, approvals).Allowed;

    /// <summary>
    /// An array counts its elements, and an object sums the lengths of its array-valued properties.
    /// {a:[1,2],b:[3],c:"x"} gives 3, and anything else gives 0.
    /// </summary>
    private static int CountItems(JsonNode? collected) => collected switch
    {
        JsonArray arr => arr.Count,
        JsonObject obj => obj.Sum(p => p.Value is JsonArray a ? a.Count : 0),
        _ => 0
    };

    public enum Step { Idle, Taken, Refused, Ran, Failed }

    /// <summary>
    /// JobId stays null only for an idle tick where no job parsed, and Detail carries the refusal
    /// reason.
    /// </summary>
    public sealed record Tick(Step Step, string? JobId = null, string? Detail = null);
}
