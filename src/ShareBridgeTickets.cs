/*
 * Asks the sharing service for a bridge ticket and turns it into the WebSocket address the window
 * connects to. MintAsync posts the tab and the requested capabilities with the user's bearer
 * token. It then reads ticket and wsPath from the reply and hands both to WsUrl.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>
/// Minter en bro-billet ved agent-share (<c>POST /api/bridge/connect</c>) og bygger den adkomst-URL vinduet
/// kobles på.
/// </summary>
public sealed class ShareBridgeTickets(HttpClient http, string shareBase, IUserToken token) : IBridgeTickets
{
    public async Task<string> MintAsync(bool control, string? title, CancellationToken ct)
    {
        // Trimming the trailing slash keeps a base that ends in / from producing a double slash
        // before the path.
        var root = shareBase.TrimEnd('/');
        using var request = new HttpRequestMessage(HttpMethod.Post, root + "/api/bridge/connect");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await token.GetAsync(ct));
        // Reading is always requested and eval never is; only control follows the argument. The
        // tab is sent with id 1 and an empty url.
        request.Content = JsonContent.Create(new
        {
            tab = new { tabId = 1, url = "", title },
            capabilities = new { read = true, control, eval = false },
        });
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"agent-share gav ingen bro-billet ({(int)response.StatusCode})");
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        // A reply without a ticket throws rather than returning an address that could not connect.
        var ticket = body?["ticket"]?.GetValue<string>() ?? throw new InvalidOperationException("agent-share svarede uden billet");
        // When the reply names no path, the default bridge path is used.
        var wsPath = body?["wsPath"]?.GetValue<string>() ?? "/api/bridge/ws";
        return WsUrl(root, wsPath, ticket);
    }

    /// Billetten på bro-stien hos tjenesten. Skemaet følger tjenesten (https → wss, ellers ws);
    /// en standardport drages af.
    public static string WsUrl(string shareBase, string wsPath, string ticket)
    {
        // For example, an https base with path /api/bridge/ws and ticket "a b" gives a wss address
        // with query ticket=a%20b.
        var builder = new UriBuilder(shareBase.TrimEnd('/') + wsPath)
        {
            Scheme = shareBase.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
            Query = "ticket=" + Uri.EscapeDataString(ticket),
        };
        // An explicit port 80 or 443 is set to -1, so the resulting URI carries no port.
        if (builder.Port is 80 or 443) builder.Port = -1;
        return builder.Uri.ToString();
    }
}
