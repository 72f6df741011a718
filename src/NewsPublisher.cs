/*
 * Turns a run's JSON result into a deduplicated list of post links and sends them in batches to
 * the platform's news_intake endpoint. Walk searches the tree depth-first. An object with an http
 * value under one of the URL keys becomes a HarvestItem with its text, an outbound link and a
 * short stats line. A bare http string becomes an item with only its URL. PublishAsync uses only
 * the URLs.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

public sealed class NewsPublisher : IPublisher
{
    /// <summary>
    /// For example, 95 URLs go out as three requests of 40, 40 and 15.
    /// </summary>
    const int BatchSize = 40;
    static readonly string[] UrlKeys = ["href", "url", "postUrl", "opslag"];
    static readonly string[] LinkKeys = ["link", "udlink", "outbound", "kilde"];
    static readonly string[] StatKeys =
        ["likes", "reaktioner", "kommentarer", "comments", "reposts", "delinger", "visninger"];

    private HttpClient _http;

    public NewsPublisher(HttpClient http) => _http = http;

    public int CreatedCount => 0;

    public async Task<int> PublishAsync(PublishTarget target, string token, JsonNode payload,
                                        string? taskId, CancellationToken ct)
    {
        var urls = UrlsOf(payload);
        // An empty harvest returns 0 before the taskId check, so it never throws.
        if (urls.Count == 0) return 0;
        // Uden jobbets taskId afviser news_intake afleveringen.
        if (string.IsNullOrEmpty(taskId))
            throw new InvalidOperationException(
                "jobbet havde ingen taskId — afleveringen ville blive afvist af task-bindingen");

        int total = 0;
        // If a batch fails, the exception stops the loop, and the batches before it have already
        // been delivered.
        foreach (var batch in urls.Chunk(BatchSize))
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, target.Url + "/news_intake");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Content = JsonContent.Create(new { taskId, intake = "schedule", urls = batch });
            using var response = await _http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                var detail = await response.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException(
                    $"news_intake svarede {(int)response.StatusCode}: {detail}");
            }
            var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
            // The returned count is the "urls" value from the last batch response, or the previous
            // count when that value is missing.
            total = body?["urls"]?.GetValue<int>() ?? total;
        }
        return total;
    }

    public sealed record HarvestItem(string Url, string Text, string Link, string Stats);

    public static List<HarvestItem> ItemsOf(JsonNode payload)
    {
        var found = new List<HarvestItem>();
        // Ordinal comparison means the first occurrence of a URL wins, and later copies are
        // dropped even when they carry other fields.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        Walk(payload, found, seen);
        return found;
    }

    public static List<string> UrlsOf(JsonNode payload)
        => ItemsOf(payload).Select(item => item.Url).ToList();

    static string Str(JsonObject obj, string key)
        => obj[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? (v.GetValue<string>() ?? "").Trim() : "";

    static string? FirstHttp(JsonObject obj, string[] keys)
    {
        foreach (var key in keys)
        {
            var s = Str(obj, key);
            // Keys are tried in array order, and the "http" prefix check is case-sensitive.
            if (s.StartsWith("http", StringComparison.Ordinal)) return s;
        }
        return null;
    }

    // Et udgående link på opslagets egen host tæller ikke.
    static string Outbound(JsonObject obj, string url)
    {
        string Host(Uri uri) => uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? uri.Host[4..] : uri.Host;
        var candidate = FirstHttp(obj, LinkKeys);
        if (candidate == null) return "";
        // When the post URL can't be parsed, the candidate link is kept unchecked. A candidate
        // that can't be parsed is dropped.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var postUri)) return candidate;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var candidateUri)) return "";
        return Host(candidateUri) == Host(postUri) ? "" : candidate;
    }

    static string Stats(JsonObject obj)
    {
        var parts = new List<string>();
        foreach (var key in StatKeys)
        {
            var s = Str(obj, key);
            // A stat is kept when it is 1 to 24 characters long and has a digit. For example,
            // likes "1,2K" becomes "likes 1,2K", and the stats are joined with ", " in StatKeys
            // order.
            if (s.Length is > 0 and <= 24 && s.Any(char.IsDigit)) parts.Add(key + " " + s);
        }
        return string.Join(", ", parts);
    }

    static void Walk(JsonNode? node, List<HarvestItem> found, HashSet<string> seen)
    {
        switch (node)
        {
            case JsonArray array:
                foreach (var child in array) Walk(child, found, seen);
                break;
            case JsonObject obj:
                var url = FirstHttp(obj, UrlKeys);
                if (url != null)
                {
                    if (seen.Add(url))
                        found.Add(new HarvestItem(url, Str(obj, "text"), Outbound(obj, url), Stats(obj)));
                    // An object that yields a URL is not searched further, so URLs nested inside
                    // it are not collected.
                    break;
                }
                foreach (var prop in obj) Walk(prop.Value, found, seen);
                break;
            case JsonValue value:
                if (value.GetValueKind() == JsonValueKind.String)
                {
                    var s = value.GetValue<string>();
                    // A plain string becomes an item only if it starts with lowercase "http".
                    if (s.StartsWith("http", StringComparison.Ordinal) && seen.Add(s))
                        found.Add(new HarvestItem(s, "", "", ""));
                }
                break;
        }
    }
}
