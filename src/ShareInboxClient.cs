/*
 * Talks to the share service over HTTP for the tray: it finds or enrolls the tray's own agent
 * inbox, lists orders addressed to it, downloads an order's payload under a size cap, looks up
 * reply inboxes and posts text or file results back. Every request is built through Authed, which
 * puts a bearer token on it. HandledShares keeps one processed share id per line in a file, so
 * orders that remain in the inbox after being answered can be skipped.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Jalranor.BrowserTray;

/// Wires the tray to Agent Share: its own named inbox, with orders in over HTTP and results back the
/// same way.
public sealed class ShareInboxClient : IShareInbox, IInboxReplies
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private HttpClient _http;
    private string _base;
    private IUserToken _token;
    private string _agentName;

    public ShareInboxClient(HttpClient http, string shareBase, IUserToken token, string agentName)
    {
        _http = http; _base = shareBase; _token = token; _agentName = agentName;
    }

    private string Base => _base.TrimEnd('/');

    /// The name the tray registers as before it has one of its own — one inbox per browser machine.
    public static string DefaultName(string machine) => "Browser-tray (" + machine + ")";

    /// <summary>
    /// Asks the token source for a token on every request rather than caching one here, so each
    /// request carries whatever the source currently returns.
    /// </summary>
    private async Task<HttpRequestMessage> Authed(HttpMethod method, string path, CancellationToken ct)
    {
        var req = new HttpRequestMessage(method, Base + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token.GetAsync(ct));
        return req;
    }

    /// <summary>
    /// Returns the id of a non-retired agent whose trimmed name matches the configured name
    /// ignoring case; otherwise it enrolls a new agent and returns the inbox id from the enroll
    /// response. A failed listing throws from EnsureSuccessStatusCode, and a failed enroll or a
    /// missing id throws InvalidOperationException.
    /// </summary>
    public async Task<string> EnsureAsync(CancellationToken ct)
    {
        // Reuse the agent if an earlier run already created it — never mint a new one on every start.
        using (var req = await Authed(HttpMethod.Get, "/api/agents?all=true", ct))
        using (var res = await _http.SendAsync(req, ct))
        {
            res.EnsureSuccessStatusCode();
            var agents = await res.Content.ReadFromJsonAsync<List<AgentDto>>(Json, ct) ?? new();
            var existing = agents.FirstOrDefault(a => !a.Retired &&
                string.Equals(a.Name?.Trim(), _agentName, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing.Id;
        }

        using var enroll = await Authed(HttpMethod.Post, "/api/agents/enroll", ct);
        enroll.Content = JsonContent.Create(new
        {
            name = _agentName,
            role = "Kører browseropskrifter på denne maskine. Send opskriften som JSON — svaret kommer tilbage hertil.",
        });
        using var made = await _http.SendAsync(enroll, ct);
        if (!made.IsSuccessStatusCode) throw new InvalidOperationException(
            $"Agent Share svarede {(int)made.StatusCode} da trayens indbakke skulle oprettes");
        var dto = await made.Content.ReadFromJsonAsync<EnrollDto>(Json, ct);
        return dto?.InboxId ?? throw new InvalidOperationException("Agent Share gav intet indbakke-id tilbage");
    }

    private sealed record AgentDto(string Id, string Name, bool Retired);
    private sealed record EnrollDto(string InboxId);
    private sealed record InboxDto(string Id, string DisplayName);

    public async Task<IReadOnlyList<InboxShare>> ListAsync(string inboxId, CancellationToken ct)
    {
        // Only what is addressed to the agent — the resultat the tray itself posted must not be
        // mistaken for an order.
        using var req = await Authed(HttpMethod.Get,
            $"/api/agents/{Uri.EscapeDataString(inboxId)}/shares?direction=to_agent", ct);
        using var res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<List<InboxShare>>(Json, ct) ?? new();
    }

    public async Task<string> ReadPayloadAsync(string inboxId, string shareId, CancellationToken ct)
    {
        // `mode=bytes` asks the server for the actual payload rather than an inline preview.
        using var req = await Authed(HttpMethod.Get,
            $"/api/agents/{Uri.EscapeDataString(inboxId)}/shares/{Uri.EscapeDataString(shareId)}?mode=bytes", ct);
        // ResponseHeadersRead returns as soon as the headers arrive, so the Content-Length check
        // below can refuse an oversized payload before its body is read.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();

        // Refuse on the declared length first, then still check the actual size in case the length
        // header is absent or wrong.
        const long Max = 256 * 1024;
        if (res.Content.Headers.ContentLength is long length && length > Max)
            throw new InvalidOperationException($"filen er over {Max / 1024} KB");

        var bytes = await res.Content.ReadAsByteArrayAsync(ct);
        if (bytes.Length > Max) throw new InvalidOperationException($"filen er over {Max / 1024} KB");
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Resolves the inbox through ShareDelivery and returns the resolved inbox's id, or null when
    /// nothing is resolved.
    /// </summary>
    public async Task<string?> OwnedAsync(string inboxId, CancellationToken ct)
        => (await new ShareDelivery(_http, Base, _token).ResolveAsync(inboxId, ct))?.Id;

    public async Task<string?> ByNameAsync(string name, CancellationToken ct)
    {
        using var req = await Authed(HttpMethod.Get, "/api/inboxes?all=true", ct);
        using var res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        // Only an exact, unambiguous name counts. Two inboxes can share a display name, and guessing
        // between them could send the reply to the wrong one.
        var matches = (await res.Content.ReadFromJsonAsync<List<InboxDto>>(Json, ct) ?? new())
            .Where(i => string.Equals(i.DisplayName?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Zero matches and several matches both give null, e.g. two inboxes both named "Ops" leave
        // no reply target.
        return matches.Count == 1 ? matches[0].Id : null;
    }

    /// <summary>
    /// File results go through ShareDelivery, which gets the notify flag as its last argument.
    /// </summary>
    public async Task SendAsync(string inboxId, string title, IReadOnlyList<string> files,
        string? resultPath, bool notify, CancellationToken ct)
        => await new ShareDelivery(_http, Base, _token).SendAsync(inboxId, title, files, resultPath, ct, notify);

    public async Task SendTextAsync(string inboxId, string title, string text, bool notify, CancellationToken ct)
    {
        using var req = await Authed(HttpMethod.Post, "/api/inboxes/" + Uri.EscapeDataString(inboxId) + "/shares", ct);
        req.Content = JsonContent.Create(new { kind = "text", title, text });
        // The sender header marks the reply as coming from the tray, and notify set to false adds
        // a header asking the service not to notify the recipient.
        req.Headers.Add("X-Share-From", "Browser-tray");
        if (!notify) req.Headers.Add("X-Share-Notify", "0");
        using var res = await _http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(
            $"Agent Share svarede {(int)res.StatusCode} på svaret");
    }
}

/// Which orders the tray has already handled. Kept on disk, because a share stays in the inbox after
/// it has been handled.
public sealed class HandledShares
{
    private readonly string _path;
    private HashSet<string>? _ids;

    public HandledShares(string path) => _path = path;

    /// <summary>
    /// The file is read once, on the first Contains or Add, and blank lines are skipped; after that
    /// only the in-memory set is used, so changes another process makes to the file are not seen.
    /// </summary>
    private HashSet<string> Ids => _ids ??= File.Exists(_path)
        ? new HashSet<string>(File.ReadAllLines(_path).Where(l => l.Length > 0), StringComparer.Ordinal)
        : new HashSet<string>(StringComparer.Ordinal);

    public bool Contains(string id) => Ids.Contains(id);

    public void Add(string id)
    {
        // A duplicate id returns early, so this instance writes each id to the file at most once.
        if (!Ids.Add(id)) return;
        // The folder is created before the first write, because the file may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Append rather than rewrite the whole file.
        File.AppendAllText(_path, id + Environment.NewLine);
    }
}
