/*
 * Signs a person in with the OAuth device grant and keeps the session alive with refresh tokens.
 * IssuerCandidates builds realm URLs from a server name. DiscoverAsync reads each candidate's
 * OpenID metadata until one gives a token endpoint. LoginAsync uses the resulting Endpoints to get
 * a user code, hands it to the caller through a callback and polls the token endpoint until the
 * person approves. RefreshAsync later trades a stored refresh token for new tokens at the same
 * endpoint. Caught HTTP and JSON errors come back as a Result with an error string instead of an
 * exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalranor.BrowserTray.Auth;

/// <summary>
/// RFC 8628-enhedsgranten mod Keycloak: trayen viser koden, og personen taster den ind i
/// browseren. PKCE-S256, fordi klient-id'et er offentligt og delt med CLI'en.
///
/// Endepunkterne slås op i udstederens eget metadata-dokument, ikke udledes af navnet.
/// </summary>
public sealed class DeviceLogin(HttpClient http)
{
    /// <summary>
    /// Shared by every deserialization here. The JsonPropertyName attributes map the snake_case
    /// fields, and case-insensitive matching also binds names that differ only in case.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Realmet, der bruges, når intet andet er angivet.</summary>
    public const string DefaultRealm = "jalranor";

    /// <summary>
    /// Klient-id'et skal stå til i <i>kontoernes</i> realm og have enhedsgranten slået til,
    /// ellers afvises tokenanmodningen med <c>unauthorized_client</c>.
    /// </summary>
    public const string DefaultClientId = "jalranor-cli";

    /// <summary>
    /// offline_access asks the issuer for the refresh token that RefreshAsync needs later.
    /// </summary>
    public const string Scope = "openid offline_access";

    /// <summary>
    /// Udstederne for en server, i rækkefølge: <c>login.*</c>, <c>keycloak.*</c> og værten
    /// selv. En fuld URL bruges, som den er.
    /// </summary>
    public static string[] IssuerCandidates(string serverHost, string realm = DefaultRealm)
    {
        string Realm(string host) => $"{host.TrimEnd('/')}/realms/{realm}";

        if (serverHost.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return [Realm(serverHost)];
        }
        // The order matters because DiscoverAsync stops at the first candidate that answers. For
        // example, "example.com" is tried as login.example.com, then keycloak.example.com, then
        // example.com itself.
        return
        [
            Realm($"https://login.{serverHost}"),
            Realm($"https://keycloak.{serverHost}"),
            Realm($"https://{serverHost}"),
        ];
    }

    /// <summary>
    /// Returns the first candidate whose metadata names a token endpoint, or null if none does. A
    /// device endpoint may still be absent, which LoginAsync checks through SupportsDeviceGrant.
    /// </summary>
    public async Task<Endpoints?> DiscoverAsync(IEnumerable<string> candidates, CancellationToken ct)
    {
        foreach (var issuer in candidates)
        {
            try
            {
                // A timeout or a cancelled token surfaces as TaskCanceledException, which is
                // caught below and treated like a failed candidate.
                using var response = await http.GetAsync(
                    $"{issuer.TrimEnd('/')}/.well-known/openid-configuration", ct);
                if (!response.IsSuccessStatusCode)
                {
                    continue; // prøv næste udsteder
                }

                var meta = JsonSerializer.Deserialize<Metadata>(
                    await response.Content.ReadAsStringAsync(ct), Json);
                if (meta?.TokenEndpoint is not null)
                {
                    // Prefers the issuer the metadata reports, and falls back to the candidate URL
                    // that was queried.
                    return new Endpoints(meta.Issuer ?? issuer, meta.TokenEndpoint,
                        meta.DeviceAuthorizationEndpoint);
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                // næste udsteder
            }
        }
        return null;
    }

    public async Task<Result> LoginAsync(Endpoints endpoints, Action<Prompt> onUserCode,
        CancellationToken ct)
    {
        // Without this check, the device-code POST below would have no URL to go to.
        if (!endpoints.SupportsDeviceGrant)
        {
            return Result.Failed("udstederen tilbyder ikke enhedsgranten");
        }

        // 32 random bytes give a 43-character base64url verifier, since 44 base64 characters lose
        // one '=' pad.
        var verifier = Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // The challenge is the base64url SHA-256 of the verifier. The verifier itself is sent only
        // in the token request, so the server can match the two.
        var challenge = Base64Url(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.ASCII.GetBytes(verifier)));

        DeviceCodeBody? device;
        try
        {
            using var response = await http.PostAsync(endpoints.DeviceAuthorizationEndpoint,
                new FormUrlEncodedContent(
                [
                    new("client_id", DefaultClientId),
                    new("scope", Scope),
                    new("code_challenge", challenge),
                    new("code_challenge_method", "S256"),
                ]), ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // Keeps the status code and at most 300 characters of the body for the tray to
                // show.
                return Result.Failed($"{(int)response.StatusCode} fra enhedsendepunktet: {Short(body)}");
            }
            device = JsonSerializer.Deserialize<DeviceCodeBody>(body, Json);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException)
        {
            return Result.Failed(e.Message);
        }

        if (device?.DeviceCode is null || device.UserCode is null)
        {
            return Result.Failed("enhedsendepunktet svarede uden kode");
        }

        // The prompt is shown before any polling so the person can start typing the code. A
        // missing verification URI is passed on as "".
        onUserCode(new Prompt(device.UserCode, device.VerificationUri ?? "", device.VerificationUriComplete));

        // The interval is at least 5 seconds. A server interval of 0 or 3 becomes 5, while 10
        // stays 10.
        var interval = TimeSpan.FromSeconds(Math.Max(5, device.Interval));
        // If expires_in is 0 or absent, the login still gets 60 seconds of polling.
        var deadline = DateTime.UtcNow.AddSeconds(Math.Max(60, device.ExpiresIn));
        while (DateTime.UtcNow < deadline)
        {
            // The wait comes before each poll, so the first token request is one interval after
            // the code is shown. Cancelling ct throws out of the method instead of returning a
            // Result.
            await Task.Delay(interval, ct);

            bool ok;
            string body;
            try
            {
                using var response = await http.PostAsync(endpoints.TokenEndpoint,
                    new FormUrlEncodedContent(
                    [
                        new("grant_type", "urn:ietf:params:oauth:grant-type:device_code"),
                        new("device_code", device.DeviceCode),
                        new("client_id", DefaultClientId),
                        new("code_verifier", verifier),
                    ]), ct);
                ok = response.IsSuccessStatusCode;
                body = await response.Content.ReadAsStringAsync(ct);
            }
            catch (HttpRequestException e)
            {
                return Result.Failed(e.Message);
            }

            if (ok)
            {
                // Passing null as fallback means a response without refresh_token leaves
                // RefreshToken null; a body that is not JSON fails the login like an error body.
                try { return TokenOf(body, fallbackRefresh: null); }
                catch (JsonException) { return Result.Failed(Short(body)); }
            }

            ErrorBody? error;
            try
            {
                error = JsonSerializer.Deserialize<ErrorBody>(body, Json);
            }
            catch (JsonException)
            {
                // An error body that is not JSON ends the login with its first 300 characters.
                return Result.Failed(Short(body));
            }

            // authorization_pending keeps polling, and slow_down widens the interval. A body with
            // no error field fails with the raw text. Any other code, such as access_denied, fails
            // with that code.
            switch (error?.Error)
            {
                case "authorization_pending":
                    break;
                case "slow_down":
                    // Each slow_down adds 5 seconds for the rest of the loop, so the interval goes
                    // 5 → 10 → 15.
                    interval += TimeSpan.FromSeconds(5);
                    break;
                case null:
                    return Result.Failed(Short(body));
                default:
                    return Result.Failed(error.Error);
            }
        }
        // Reports the same code the server would send for an expired device code.
        return Result.Failed("expired_token");
    }

    public async Task<Result> RefreshAsync(Endpoints endpoints, string refreshToken, CancellationToken ct)
    {
        try
        {
            using var response = await http.PostAsync(endpoints.TokenEndpoint,
                new FormUrlEncodedContent(
                [
                    new("grant_type", "refresh_token"),
                    new("client_id", DefaultClientId),
                    new("refresh_token", refreshToken),
                ]), ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            // The current refresh token is the fallback, so it is kept when the server does not
            // send a new one.
            return response.IsSuccessStatusCode ? TokenOf(body, refreshToken) : Result.Failed(Short(body));
        }
        catch (Exception e) when (e is HttpRequestException or JsonException)
        {
            return Result.Failed(e.Message);
        }
    }

    /// <summary>
    /// Converts the relative expires_in to an absolute Unix time. At 1,000,000 seconds with
    /// expires_in 300, ExpiresAtUnix is 1,000,300.
    /// </summary>
    static Result TokenOf(string body, string? fallbackRefresh)
    {
        var token = JsonSerializer.Deserialize<TokenBody>(body, Json);
        if (token is null || string.IsNullOrEmpty(token.AccessToken))
        {
            return Result.Failed("token-endepunktet svarede uden access_token");
        }
        return new Result(token.AccessToken,
            token.RefreshToken ?? fallbackRefresh,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() + token.ExpiresIn);
    }

    /// <summary>En fejl skal læses som én linje, ikke som et svar-dump i trayens vindue.</summary>
    public static string Short(string body)
    {
        // A 1,000-character body is cut to its first 300 characters, and shorter bodies are
        // returned unchanged.
        return body.Length <= 300 ? body : body[..300];
    }

    static string Base64Url(byte[] bytes)
    {
        // Turns standard base64 into the unpadded URL-safe alphabet that PKCE values use.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Hvor udstederen fører sine endepunkter, slået op i udstederens egen metadata.</summary>
    public sealed record Endpoints(string Issuer, string TokenEndpoint, string? DeviceAuthorizationEndpoint)
    {
        /// <summary>Ikke enhver udsteder tilbyder enhedsgranten.</summary>
        public bool SupportsDeviceGrant => !string.IsNullOrEmpty(DeviceAuthorizationEndpoint);
    }

    /// <summary>Koden, trayen viser, og det sted hvor den skrives ind.</summary>
    public sealed record Prompt(string UserCode, string VerificationUri,
        string? VerificationUriComplete);

    /// <summary>
    /// ExpiresAtUnix is Unix seconds, and it is 0 for failures.
    /// </summary>
    public sealed record Result(string? AccessToken, string? RefreshToken, long ExpiresAtUnix,
        string? Error = null)
    {
        public static Result Failed(string error)
        {
            return new Result(null, null, 0, error);
        }

        /// <summary>
        /// Failed always sets Error, so any failure reads as not Ok. A success also needs a
        /// non-empty access token.
        /// </summary>
        public bool Ok => Error is null && !string.IsNullOrEmpty(AccessToken);
    }

    sealed class Metadata
    {
        [JsonPropertyName("issuer")] public string? Issuer { get; set; }
        [JsonPropertyName("token_endpoint")] public string? TokenEndpoint { get; set; }
        [JsonPropertyName("device_authorization_endpoint")] public string? DeviceAuthorizationEndpoint { get; set; }
    }

    sealed class DeviceCodeBody
    {
        [JsonPropertyName("device_code")] public string? DeviceCode { get; set; }
        [JsonPropertyName("user_code")] public string? UserCode { get; set; }
        [JsonPropertyName("verification_uri")] public string? VerificationUri { get; set; }
        [JsonPropertyName("verification_uri_complete")] public string? VerificationUriComplete { get; set; }
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        /// <summary>
        /// Defaults to 5 when the response omits interval.
        /// </summary>
        [JsonPropertyName("interval")] public int Interval { get; set; } = 5;
    }

    sealed class TokenBody
    {
        /// <summary>
        /// Defaults to "" so a response without access_token fails the IsNullOrEmpty check in
        /// TokenOf.
        /// </summary>
        [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    }

    sealed class ErrorBody
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
    }
}
