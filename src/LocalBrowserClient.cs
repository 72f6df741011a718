/*
 * Talks to a local browser engine's HTTP API. A session is opened, optionally bridged, given a
 * recipe, polled until it finishes or waits on the user, and then closed, and any artifacts it
 * reports can be saved to disk. Every request goes through Authed, and every call after
 * OpenSessionAsync needs the session id it returned. AwaitRunAsync only has something to follow
 * once StartRunAsync has been called on the same session. Failures surface as exceptions that
 * carry the engine's status code and response body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

public sealed class LocalBrowserClient : ILocalBrowser
{
    HttpClient _http;
    string _baseUrl;
    string _apiToken;

    public LocalBrowserClient(HttpClient http, string baseUrl, string apiToken)
    {
        _http = http; _baseUrl = baseUrl; _apiToken = apiToken;
    }

    /// <summary>
    /// Builds the request by plain concatenation, so a base URL ending in "/" would produce
    /// "//v1/...". The bearer header is only added when a token is set.
    /// </summary>
    HttpRequestMessage Authed(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, _baseUrl + path);
        if (!string.IsNullOrEmpty(_apiToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiToken);
        return request;
    }

    public async Task<string> OpenSessionAsync(string profile, string? channel, CancellationToken ct,
                                               string? startUrl = null, bool headed = false)
    {
        using var request = Authed(HttpMethod.Post, "/v1/sessions");
        // The engine takes "headless", so the headed flag is inverted. A null startUrl is still
        // sent.
        request.Content = JsonContent.Create(new
        {
            persistProfile = profile,
            channel = channel,
            url = startUrl,
            headless = !headed,
        });
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"kunne ikke åbne session ({(int)response.StatusCode}): {detail}");
        }
        // A success response without a string "id" is turned into an exception, so callers never
        // get a null session id.
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        var id = body?["id"]?.GetValue<string>();
        return id ?? throw new InvalidOperationException("sessionen kom uden id");
    }

    public async Task AttachBridgeAsync(string sessionId, string wsUrl, bool control,
                                        int minutes, CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Post, $"/v1/sessions/{sessionId}/bridge");
        request.Content = JsonContent.Create(new { wsUrl = wsUrl, control = control, minutes = minutes });
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"motoren åbnede ikke broen ({(int)response.StatusCode}): {detail}");
        }
    }

    public async Task StartRunAsync(string sessionId, JsonNode document,
                                    JsonNode? parameters, CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Post, $"/v1/sessions/{sessionId}/run");
        // Opskriften sendes med; parametrene kun når der er nogen.
        var body = new JsonObject { ["recipe"] = document.DeepClone() };
        if (parameters != null) body["params"] = parameters.DeepClone();
        request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"kunne ikke starte opskriften ({(int)response.StatusCode}): {detail}");
        }
    }

    // Vi spørger motoren hvert sekund. Når den står på vent, giver vi besked
    // videre; når den er færdig, stopper vi.
    public async Task<RunResult> AwaitRunAsync(string sessionId, TimeSpan timeout,
                                               Action<RunWaiting> onWaiting, CancellationToken ct)
    {
        // The timeout is measured in wall-clock time from this point, and the state is polled once
        // per second.
        var deadline = DateTimeOffset.UtcNow + timeout;
        // Holds the prompt and data of the last waiting state passed to onWaiting, so the same
        // wait is reported only once.
        string? raisedPrompt = null;
        string? lastStep = null;
        string? lastNote = null;
        // Once set, this stays true for the rest of the run.
        bool cap = false;

        while (DateTimeOffset.UtcNow < deadline)
        {
            using var request = Authed(HttpMethod.Get, $"/v1/sessions/{sessionId}/run");
            using var response = await _http.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            var state = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));

            // A missing "state" counts as still running, so polling goes on.
            var status = state?["state"]?.GetValue<string>() ?? "running";
            // Keeps the previous step id when a poll doesn't report one, for use in the timeout
            // message.
            lastStep = state?["stepId"]?.GetValue<string>() ?? lastStep;

            // Vi husker det sidste trins note, og om et trin ramte runde-loftet.
            if (state?["steps"] is JsonArray steps && steps.Count > 0)
            {
                lastNote = steps[steps.Count - 1]?["note"]?.GetValue<string>() ?? lastNote;
                foreach (var step in steps)
                {
                    // Every step is checked on each poll, so a round cap reported by any earlier
                    // step is caught.
                    if (step?["note"]?.GetValue<string>()?.Contains("-round cap", StringComparison.Ordinal) == true)
                        cap = true;
                }
            }

            if (status == "waiting")
            {
                var waiting = state?["waiting"];
                if (waiting != null)
                {
                    var prompt = waiting["prompt"]?.GetValue<string>() ?? "Der mangler noget fra dig";
                    var data = ReadData(waiting["data"]);
                    // For example, prompt "Log ind" with data {user=a, code=} gives "Log
                    // ind|user=a,code=". A change in either the prompt or the data counts as a new
                    // wait.
                    var key = prompt + "|" + string.Join(",",
                        data.Select(p => p.Key + "=" + p.Value));
                    // raisedPrompt is cleared when the run resumes, so a wait identical to the
                    // last reported one is reported again after the run went on in between.
                    if (key != raisedPrompt)
                    {
                        raisedPrompt = key;
                        onWaiting(new RunWaiting(prompt, data));
                    }
                }
            }
            else raisedPrompt = null;
            // Only "done" counts as success. Any status other than done, failed or waiting just
            // keeps polling.
            if (status == "done" || status == "failed")
            {
                return new RunResult(
                    Ok: status == "done",
                    Status: status,
                    Collected: state?["result"]?.DeepClone(),
                    Error: state?["error"]?.GetValue<string>(),
                    Artifacts: ReadArtifacts(state?["artifacts"]),
                    ReachedRoundCap: cap);
            }

            // Cancellation through ct ends the delay and the loop with an exception rather than a
            // RunResult.
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }

        // The timeout message names the last known step and note when there is one. With a
        // 30-minute timeout it reads "...inden for 30 minutter."
        var where = lastStep == null ? "" : $" Den stod på trinnet \"{lastStep}\".";
        var note = lastNote == null ? "" : $" Sidst færdige trin sagde: {lastNote}.";
        return new RunResult(false, "timeout", null,
            $"opskriften blev ikke færdig inden for {timeout.TotalMinutes:0} minutter.{where}{note}");
    }

    /// <summary>
    /// Skips entries whose url is missing or blank. kind falls back to "", and filename is only
    /// taken when labels.filename is a JSON string.
    /// </summary>
    static List<RunArtifact> ReadArtifacts(JsonNode? node)
    {
        var artifacts = new List<RunArtifact>();
        if (node is not JsonArray array) return artifacts;
        foreach (var item in array)
        {
            var url = item?["url"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(url)) continue;
            var filename = item?["labels"]?["filename"] is JsonValue label
                           && label.GetValueKind() == JsonValueKind.String
                ? label.GetValue<string>() : null;
            artifacts.Add(new RunArtifact(item?["kind"]?.GetValue<string>() ?? "", url, filename));
        }
        return artifacts;
    }

    public async Task SaveArtifactAsync(string url, string toFile, CancellationToken ct)
    {
        // Relative artifact paths are joined to the base URL. The check ignores case and also
        // matches "https".
        var full = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : _baseUrl + url;
        // The empty path only serves to get the auth header; the URI is then replaced with the
        // full artifact address.
        using var request = Authed(HttpMethod.Get, "");
        request.RequestUri = new Uri(full);
        // The body is streamed straight into the file instead of being buffered in memory first.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(toFile)!);
        // File.Create replaces any existing file at the target path.
        using var file = File.Create(toFile);
        await response.Content.CopyToAsync(file, ct);
    }

    static Dictionary<string, string> ReadData(JsonNode? node)
    {
        // Anything that is not an object gives an empty map. JSON null values become "", and
        // nested objects or arrays become their JSON text.
        if (node is not JsonObject obj) return new Dictionary<string, string>();
        return obj.ToDictionary(p => p.Key, p => p.Value?.ToString() ?? "");
    }

    public async Task CloseSessionAsync(string sessionId, CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Delete, $"/v1/sessions/{sessionId}");
        using var response = await _http.SendAsync(request, ct);
        // A failed close throws through EnsureSuccessStatusCode.
        response.EnsureSuccessStatusCode();
    }
}
