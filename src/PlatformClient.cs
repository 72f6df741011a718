/*
 * Talks to the platform's runner endpoints for one registration: every call builds its URL under
 * Base and carries the runner token via Authed. ClaimAsync yields the run id that ReportAsync
 * needs alongside the job id. Failures are handled differently by method. Polling treats 204 and
 * 404 as no work, and claiming returns null. Minting, reporting, uploading and card creation
 * throw, as does polling on any other error status.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Jalranor.BrowserTray;

/// <summary>
/// Runner-halvdelen af API'et: polling efter jobs, claim, token-ombytning,
/// rapporten tilbage, filaflevering og kortoprettelse, bag <see cref="IPlatform"/>-grænsen.
/// </summary>
public sealed class PlatformClient : IPlatform
{
    /// <summary>
    /// Web defaults apply to the two ReadFromJsonAsync calls; the token reply still maps through
    /// the explicit access_token name on MintResponse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private HttpClient _http;
    private PlatformRegistration _registration;

    public PlatformClient(HttpClient http, PlatformRegistration registration)
    {
        _http = http;
        _registration = registration;
    }

    /// <summary>
    /// The owner and project segments are inserted as they are, without escaping.
    /// </summary>
    private string Base => $"{_registration.ApiBase}/api/owners/{_registration.Owner}/projects/{_registration.Project}";

    /// <summary>
    /// Each request gets its own message with the bearer header, so no authorization state is
    /// shared on the HttpClient.
    /// </summary>
    private HttpRequestMessage Authed(HttpMethod method, string url) => new(method, url)
    {
        Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _registration.RunnerToken) },
    };

    /// Henter ventende jobs; intet indhold, 404 eller et tomt svar giver en tom liste.
    public async Task<IReadOnlyList<JsonNode>> PollAsync(CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Post, Base + "/runners/jobs");
        request.Content = JsonContent.Create(new { capabilities = _registration.Capabilities });
        using var response = await _http.SendAsync(request, ct);
        // No content and not found both mean there is no work, rather than an error.
        if (response.StatusCode is System.Net.HttpStatusCode.NoContent
            or System.Net.HttpStatusCode.NotFound) return [];
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(ct);
        // A blank body or the literal null also gives an empty list, before any parsing.
        if (string.IsNullOrWhiteSpace(text) || text == "null") return [];
        var body = JsonNode.Parse(text);
        var jobs = body?["jobs"] as JsonArray;
        // A missing or non-array jobs field gives an empty list. Null entries are dropped, and
        // each job is cloned so it is detached from the parsed body.
        return [.. (jobs ?? []).Where(j => j is not null).Select(j => j!.DeepClone())];
    }

    /// Claimer jobbet og giver run-id'et tilbage, eller null hvis serveren afviste.
    public async Task<string?> ClaimAsync(string jobId, CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Post, Base + "/runners/generate-jitconfig");
        request.Content = JsonContent.Create(new { jobId, name = _registration.RunnerName });
        using var response = await _http.SendAsync(request, ct);
        // Any failing status gives null. A successful reply without runId also gives null.
        if (!response.IsSuccessStatusCode) return null;
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        return body?["runId"]?.GetValue<string>();
    }

    public async Task<string?> MintAsync(string jobId, string audience, string[] scopes, CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Post, Base + "/federation/token");
        request.Content = JsonContent.Create(new { jobId, audience, scopes });
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var reason = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"federation/token svarede {(int)response.StatusCode}: {reason}");
        }
        var token = await response.Content.ReadFromJsonAsync<MintResponse>(Json, ct);
        // A reply that deserializes without a token throws, so this method returns a token or
        // fails.
        return token?.AccessToken ?? throw new InvalidOperationException("federation/token svarede uden access_token");
    }

    public async Task ReportAsync(string jobId, string runId, JobOutcome outcome, string logs, CancellationToken ct)
    {
        using var request = Authed(new HttpMethod("PATCH"), $"{Base}/runs/{runId}/jobs/{jobId}");
        // The status is always completed; only the conclusion and the logs vary.
        request.Content = JsonContent.Create(new { status = "completed", conclusion = outcome.Wire(), logs });
        using var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task<string> UploadAssetAsync(string assemblyLineId, string taskId, string jobId, string name, string contentType, Stream content, CancellationToken ct)
    {
        // Every id and the name are escaped, because they go into path segments and the query.
        var url = $"{Base}/assembly-lines/{Uri.EscapeDataString(assemblyLineId)}/tasks/{Uri.EscapeDataString(taskId)}/assets" +
                  $"?jobId={Uri.EscapeDataString(jobId)}&name={Uri.EscapeDataString(name)}";
        using var request = Authed(HttpMethod.Post, url);
        request.Content = new StreamContent(content);
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        // The length is only set for seekable streams and counts from the current position, so
        // 1,000 bytes read up to 200 sends 800.
        if (content.CanSeek) request.Content.Headers.ContentLength = content.Length - content.Position;
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var reason = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"filen '{name}' kunne ikke afleveres ({(int)response.StatusCode}): {reason}");
        }
        // Serverens eget navn tilbage, ellers det sendte
        var body = await response.Content.ReadFromJsonAsync<JsonObject>(Json, ct);
        // The server's file name is preferred; without one, the name that was sent is returned.
        return body?["fileName"]?.GetValue<string>() ?? name;
    }

    public async Task<string> CreateTaskAsync(TaskHandoff handoff, string title, string description, CancellationToken ct)
    {
        using var request = Authed(HttpMethod.Post, Base + "/assembly-lines/" + handoff.AssemblyLineId + "/tasks");
        // Every card is created with the single label runner in the column the handoff names.
        request.Content = JsonContent.Create(new { title, description, columnId = handoff.ColumnId, labels = new[] { "runner" } });
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var reason = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"kortet kunne ikke oprettes ({(int)response.StatusCode}): {reason}");
        }
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        // A success without an id throws, so callers never get an empty card id.
        return body?["id"]?.GetValue<string>() ?? throw new InvalidOperationException("kortet blev oprettet uden et id i svaret");
    }

    private sealed record MintResponse([property: JsonPropertyName("access_token")] string AccessToken);
}
