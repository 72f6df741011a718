/*
 * Looks inboxes up by id and uploads local files to them over HTTP. SendAsync posts each data file
 * in list order, then the optional result text, each as a separate streamed request built by
 * PostFileAsync with title, file name and origin in headers. Every request fetches the bearer
 * token anew from the token source.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Jalranor.BrowserTray;

/// <summary>
/// Leverer filer fra tray'en til en Agent Share-inbox. Alle kald bærer brugerens bearer-token;
/// `X-Share-Notify: 0` sendes kun når der leveres uden notifikation.
/// </summary>
public sealed class ShareDelivery
{
    private readonly HttpClient _http;
    private readonly string _shareBase;
    private readonly IUserToken _token;

    public const string NotifyHeader = "X-Share-Notify";

    public ShareDelivery(HttpClient http, string shareBase, IUserToken token)
    {
        _http = http;
        _shareBase = shareBase;
        _token = token;
    }

    /// <summary>
    /// Slå en kendt inbox op i platformens synlige liste og bær dens `kind` med.
    /// Tom/ukendt id giver null.
    /// </summary>
    public async Task<ShareInbox?> ResolveAsync(string inboxId, CancellationToken ct)
    {
        // The full visible list is fetched and filtered locally, so an unknown id yields null
        // while a failing status still throws.
        using var req = new HttpRequestMessage(HttpMethod.Get, _shareBase.TrimEnd('/') + "/api/inboxes?all=true");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token.GetAsync(ct));
        using var res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        var list = await res.Content.ReadFromJsonAsync<List<InboxDto>>(Json, ct) ?? [];
        var hit = list.FirstOrDefault(i => i.Id == inboxId);
        return hit is null ? null : new ShareInbox(hit.Id, string.IsNullOrWhiteSpace(hit.DisplayName) ? hit.Id : hit.DisplayName, hit.Kind ?? "");
    }

    /// <summary>
    /// POST hver datafil + valgfri resultattekst til inboxen og returnér antallet af leverede filer.
    /// `notify=false` sender uden notifikation.
    /// </summary>
    public async Task<int> SendAsync(string inboxId, string title, IReadOnlyList<string> files, string? resultPath,
        CancellationToken ct, bool notify = true)
    {
        var sent = 0;
        // The first failed upload throws out of the loop; files already sent stay delivered and no
        // count is returned.
        foreach (var f in files)
        {
            await PostFileAsync(inboxId, title, f, MimeFor(f), notify, ct);
            sent++;
        }

        // A missing result file is skipped, not treated as an error: three recordings plus an
        // existing result text return 4, without it 3.
        if (resultPath is not null && File.Exists(resultPath))
        {
            await PostFileAsync(inboxId, title + " — resultat", resultPath, "text/plain; charset=utf-8", notify, ct);
            sent++;
        }

        return sent;
    }

    private async Task PostFileAsync(string inboxId, string title, string path, string mime, bool notify, CancellationToken ct)
    {
        using var stream = File.OpenRead(path);
        using var req = new HttpRequestMessage(HttpMethod.Post, _shareBase.TrimEnd('/') + "/api/inboxes/" + Uri.EscapeDataString(inboxId) + "/shares");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token.GetAsync(ct));
        // Title and file name are percent-escaped so non-ASCII text such as '—' travels as plain
        // header characters.
        req.Headers.Add("X-Share-Title", Uri.EscapeDataString(title));
        req.Headers.Add("X-Share-Filename", Uri.EscapeDataString(Path.GetFileName(path)));
        req.Headers.Add("X-Share-From", "Browser-tray");
        // With notify true no notification header is sent at all.
        if (!notify) req.Headers.Add(NotifyHeader, "0");
        req.Content = new StreamContent(stream);
        req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(mime);
        // Content-Length comes from the open file stream, so the body goes with a known size.
        req.Content.Headers.ContentLength = stream.Length;

        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Agent Share svarede {(int)resp.StatusCode} på {Path.GetFileName(path)}");
    }

    /// <summary>
    /// Web defaults bind camelCase JSON such as displayName to the record properties
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Kun det viden platformen ellers ville gætte: hvilket inbox-type der er tale om.</summary>
    private sealed record InboxDto(string Id, string Kind, string DisplayName);

    /// <summary>
    /// The extension is lower-cased, but the '.audio.' check is ordinal on the whole path:
    /// 'take1.audio.webm' gives audio/webm, 'take1.webm' gives video/webm, and unknown extensions
    /// give application/octet-stream.
    /// </summary>
    public static string MimeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".webm" => path.Contains(".audio.", StringComparison.Ordinal) ? "audio/webm" : "video/webm",
        ".m4a" => "audio/mp4",
        ".mp4" => "video/mp4",
        ".json" => "text/plain; charset=utf-8",
        ".png" => "image/png",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream"
    };
}
