/*
 * A login recipe: its "oauth" block names the issuer's authorize and token endpoints and the
 * client. OAuthFlow gives the run its authorize link (with PKCE and state) and the local redirect
 * it ends on; the recipe captures the code from that redirect, and CompleteAsync trades it for
 * tokens and proves the refresh token by using it once.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>Opskriftens "oauth"-blok.</summary>
public sealed record OAuthSpec(string AuthorizeUrl, string TokenUrl, string ClientId, string? Scope,
    string RedirectUri, string As, string Store)
{
    public const string DefaultRedirect = "http://127.0.0.1/oauth/callback";

    /// <summary>(null, null) when the recipe has no "oauth"; else the spec or why it is unusable.</summary>
    public static (OAuthSpec? Spec, string? Error) Parse(JsonObject doc, string slug)
    {
        if (doc["oauth"] is null) return (null, null);
        if (doc["oauth"] is not JsonObject o) return (null, "'oauth' skal være et objekt");
        string? Text(string key) => o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
        foreach (var key in new[] { "authorizeUrl", "tokenUrl" })
            if (!Uri.TryCreate(Text(key), UriKind.Absolute, out var url) || url.Scheme is not ("https" or "http"))
                return (null, $"'oauth.{key}' skal være en http(s)-adresse");
        if (string.IsNullOrWhiteSpace(Text("clientId"))) return (null, "'oauth.clientId' mangler");
        return (new OAuthSpec(Text("authorizeUrl")!, Text("tokenUrl")!, Text("clientId")!, Text("scope"),
            Text("redirectUri") ?? DefaultRedirect, Text("as") ?? "code", Text("store") ?? slug), null);
    }
}

/// <summary>Udstederen svarede ikke med tokens.</summary>
public sealed class OAuthExchangeError(string message) : Exception(message);

public sealed record OAuthCompleted(JsonObject Tokens, int? ExpiresIn, bool Refreshed, string? RefreshProblem);

public sealed class OAuthFlow
{
    private readonly string _verifier;
    private readonly string _state;

    private OAuthFlow(OAuthSpec spec, string verifier, string state) { Spec = spec; _verifier = verifier; _state = state; }

    public OAuthSpec Spec { get; }

    public static OAuthFlow Begin(OAuthSpec spec) => new(spec, Engine.NewToken(), Engine.NewToken());

    /// <summary>What the recipe's steps read: the link to open, the redirect to wait for, the state.</summary>
    public IEnumerable<(string Key, JsonNode Value)> Parameters()
    {
        var challenge = Convert.ToBase64String(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(_verifier)))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        var query = new Dictionary<string, string?>
        {
            ["response_type"] = "code", ["client_id"] = Spec.ClientId, ["redirect_uri"] = Spec.RedirectUri,
            ["scope"] = Spec.Scope, ["state"] = _state, ["code_challenge"] = challenge, ["code_challenge_method"] = "S256",
        };
        var link = Spec.AuthorizeUrl + (Spec.AuthorizeUrl.Contains('?') ? "&" : "?") + string.Join("&",
            query.Where(p => p.Value is not null).Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value!)));
        yield return ("authorizeUrl", JsonValue.Create(link)!);
        yield return ("redirectUri", JsonValue.Create(Spec.RedirectUri)!);
        yield return ("state", JsonValue.Create(_state)!);
    }

    /// <summary>Trades the code for tokens, then refreshes once to prove the refresh token works.</summary>
    public async Task<OAuthCompleted> CompleteAsync(HttpClient http, string code, CancellationToken ct)
    {
        var tokens = await PostAsync(http, new()
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = Spec.RedirectUri,
            ["client_id"] = Spec.ClientId, ["code_verifier"] = _verifier,
        }, ct);
        var now = DateTimeOffset.UtcNow.ToString("o");
        tokens["tokenUrl"] = Spec.TokenUrl;
        tokens["clientId"] = Spec.ClientId;
        tokens["obtainedAt"] = now;
        int? ExpiresIn() => tokens["expires_in"] is JsonValue v && v.TryGetValue<int>(out var s) ? s : null;
        if (tokens["refresh_token"]?.ToString() is not { Length: > 0 } refresh)
            return new OAuthCompleted(tokens, ExpiresIn(), false, "udstederen gav intet refresh_token");
        try
        {
            var renewed = await PostAsync(http, new()
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = refresh, ["client_id"] = Spec.ClientId,
            }, ct);
            foreach (var (key, value) in renewed) tokens[key] = value?.DeepClone();
            tokens["refreshedAt"] = DateTimeOffset.UtcNow.ToString("o");
            return new OAuthCompleted(tokens, ExpiresIn(), true, null);
        }
        catch (OAuthExchangeError e)
        {
            return new OAuthCompleted(tokens, ExpiresIn(), false, e.Message);
        }
    }

    private async Task<JsonObject> PostAsync(HttpClient http, Dictionary<string, string> form, CancellationToken ct)
    {
        using var response = await http.PostAsync(Spec.TokenUrl, new FormUrlEncodedContent(form), ct);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new OAuthExchangeError($"{Spec.TokenUrl} svarede {(int)response.StatusCode}: {Auth.DeviceLogin.Short(body)}");
        try
        {
            return JsonNode.Parse(body) as JsonObject ?? throw new OAuthExchangeError("svaret er ikke et JSON-objekt");
        }
        catch (JsonException)
        {
            throw new OAuthExchangeError("svaret er ikke JSON: " + Auth.DeviceLogin.Short(body));
        }
    }
}
