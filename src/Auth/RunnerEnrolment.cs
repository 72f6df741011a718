/*
 * Calls the platform API with the signed-in person's bearer token. EnrolAsync registers the
 * machine as a runner in one owner's project and returns the runner's own token. MyProjectsAsync
 * lists the owner and project pairs a caller can pick from. Failures are thrown as exceptions
 * rather than returned.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray.Auth;

/// <summary>
/// Indmeldelsen af en runner og opslaget af brugerens projekter, begge mod platformens API
/// med brugerens eget token.
/// </summary>
public sealed class RunnerEnrolment(HttpClient http)
{
    /// <summary>
    /// Indmelder en runner i projektet med brugerens token, navn og egenskaber. Svaret er
    /// runnerens eget token.
    /// </summary>
    public async Task<string> EnrolAsync(string apiBase, string owner, string project,
        string userToken, string name, string[] capabilities, CancellationToken ct)
    {
        // The owner and project are inserted into the path as given, with no escaping.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{apiBase}/api/owners/{owner}/projects/{project}/runners");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);
        // Serializes to a JSON object with "name" and "capabilities" properties taken from the
        // parameter names.
        request.Content = JsonContent.Create(new { name, capabilities });

        using var response = await http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // The message carries the status code and at most 300 characters of the response.
            throw new InvalidOperationException($"indrullering svarede {(int)response.StatusCode}: "
                                                + DeviceLogin.Short(body));
        }
        // A success response without a "token" field also throws, so callers never get null.
        return JsonNode.Parse(body)?["token"]?.GetValue<string>()
            ?? throw new InvalidOperationException("indrulleringen svarede uden token");
    }

    /// <summary>
    /// Hvilke projekter brugeren er medlem af, som par af ejer og projekt. Svaret kan være
    /// en liste eller et objekt med <c>projects</c>.
    /// </summary>
    public async Task<IReadOnlyList<(string Owner, string Project)>> MyProjectsAsync(
        string apiBase, string userToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{apiBase}/api/me/projects");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", userToken);
        using var response = await http.SendAsync(request, ct);
        // A non-success status throws HttpRequestException instead of returning an empty list.
        response.EnsureSuccessStatusCode();
        var node = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        // Accepts either a top-level array or an object whose "projects" field is an array. Any
        // other shape gives an empty list.
        var projects = node as JsonArray ?? node?["projects"] as JsonArray;
        // The project id comes from "id" first and falls back to "project". Entries missing either
        // part are dropped, so [{"owner":"team","id":"site"},{"owner":"team"}] yields only
        // ("team","site").
        return projects?
                   .Select(p => (Owner: p?["owner"]?.GetValue<string>() ?? "",
                       Project: p?["id"]?.GetValue<string>() ?? p?["project"]?.GetValue<string>() ?? ""))
                   .Where(p => p.Owner != "" && p.Project != "")
                   .ToList()
               ?? new List<(string, string)>();
    }

}
