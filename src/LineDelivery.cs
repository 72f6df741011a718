/*
 * Checks that an assembly line and column exist for a project, then creates a card on it.
 * ResolveAsync turns access and lookup failures into readable messages instead of throwing, while
 * SendAsync throws with the server's response text when creation fails. Both build URLs from the
 * same project path and attach a freshly fetched bearer token.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Jalranor.BrowserTray;

/// <summary>
/// Samlebånd-kort fra tray'en. Linjen og kolonnen slås op i platformen først, så et ukendt
/// mål giver en læsbar fejltekst i stedet for et kort det forkerte sted.
/// </summary>
public sealed class LineDelivery
{
    private readonly HttpClient _http;
    private readonly string _apiBase;
    private readonly IUserToken _token;

    public LineDelivery(HttpClient http, string apiBase, IUserToken token)
    {
        _http = http;
        _apiBase = apiBase;
        _token = token;
    }

    /// <summary>
    /// Owner and project go into the path as given, and a trailing slash on the base is dropped
    /// first to avoid a double slash.
    /// </summary>
    private string Project(LineRef target) => $"{_apiBase.TrimEnd('/')}/api/owners/{target.Owner}/projects/{target.Project}";

    /// <summary>Returnerer linjens navn + optional teksten "samlebåndet eksisterer ikke / ingen adgang".</summary>
    public async Task<(string? name, string? error)> ResolveAsync(LineRef target, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Project(target) + "/assembly-lines");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token.GetAsync(ct));
        using var response = await _http.SendAsync(request, ct);
        // Both 401 and 403 map to the same no-access message.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            return (null, $"Du har ikke adgang til {target.Owner}/{target.Project}. Trayen lægger kun kort på samlebånd du selv kan se.");
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return (null, $"Projektet {target.Owner}/{target.Project} findes ikke.");
        if (!response.IsSuccessStatusCode)
            return (null, $"Platformen svarede {(int)response.StatusCode} da linjerne skulle hentes.");

        var lines = await response.Content.ReadFromJsonAsync<List<LineDto>>(Json, ct) ?? [];
        // Samlebåndet findes eller findes ikke — et ukendt Id taber ikke på linje 1.
        var line = lines.FirstOrDefault(l => l.Id == target.LineId);
        if (line is null)
            return (null, $"Samlebåndet findes ikke i {target.Owner}/{target.Project}.");
        var cols = line.Columns ?? [];
        if (cols.Count > 0 && !cols.Any(c => c.Id == target.ColumnId))
            return (null, $"Kolonnen '{target.ColumnId}' findes ikke på '{line.Name ?? target.LineId}'.");
        // Success is signalled by a null error; a blank line name falls back to the line id.
        return (string.IsNullOrWhiteSpace(line.Name) ? target.LineId : line.Name, null);
    }

    /// <summary>Opret kortet og returnér dets ID.</summary>
    public async Task<string> SendAsync(LineRef target, string title, string? description, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Project(target) + "/assembly-lines/" + target.LineId + "/tasks");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _token.GetAsync(ct));
        // Each card carries the fixed label browser-tray; description may be null and is then sent
        // as JSON null.
        request.Content = JsonContent.Create(new { title, description, columnId = target.ColumnId, labels = new[] { "browser-tray" } });
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"kortet kunne ikke oprettes ({(int)response.StatusCode}): {detail}");
        }
        var created = await response.Content.ReadFromJsonAsync<TaskDto>(Json, ct);
        // The id is read from the top level or, failing that, from a nested task object; if
        // neither is present the result is an empty string, not an exception.
        return created?.Id ?? created?.Task?.Id ?? "";
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record LineDto(string Id, string Name, List<ColumnDto>? Columns);
    private sealed record ColumnDto(string Id, string Name);
    private sealed record TaskDto(string Id, TaskDto? Task);
}
