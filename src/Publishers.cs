/*
 * Where a job's harvest is published: PublisherRouter sends a News target to the news intake and a
 * Stakeholders target to the project's register, which creates the people it did not know.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

public sealed class PublisherRouter(IPublisher news, IPublisher stakeholders) : IPublisher
{
    private IPublisher _last = news;

    public int CreatedCount => _last.CreatedCount;

    public Task<int> PublishAsync(PublishTarget target, string token, JsonNode payload, string? taskId, CancellationToken ct)
    {
        _last = target.Kind == PublishKind.Stakeholders ? stakeholders : news;
        return _last.PublishAsync(target, token, payload, taskId, ct);
    }
}

/// <summary>Lægger de høstede profiler i projektets kartotek med brugerens eget token.</summary>
public sealed class StakeholderPublisher(HttpClient http, PlatformRegistration platform, IUserToken user) : IPublisher
{
    public int CreatedCount { get; private set; }

    public async Task<int> PublishAsync(PublishTarget target, string token, JsonNode payload, string? taskId, CancellationToken ct)
    {
        CreatedCount = 0;
        var urls = NewsPublisher.UrlsOf(payload);
        if (urls.Count == 0) return 0;
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{platform.ApiBase}/api/owners/{platform.Owner}/projects/{platform.Project}/stakeholders/intake");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await user.GetAsync(ct));
        request.Content = JsonContent.Create(new { taskId, profiles = urls });
        using var response = await http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"kartoteket svarede {(int)response.StatusCode}: {Auth.DeviceLogin.Short(body)}");
        CreatedCount = JsonNode.Parse(body)?["created"]?.GetValue<int>() ?? 0;
        return urls.Count;
    }
}
