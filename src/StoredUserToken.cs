/*
 * The signed-in person's access token for the calls the tray makes on their behalf. The refresh
 * token that `login` saved in credential.json is traded at the issuer for an access token, which is
 * kept in memory until it is about to expire; a rotated refresh token is written back.
 */
namespace Jalranor.BrowserTray;

public sealed class StoredUserToken(Auth.DeviceLogin login, string serverHost, TimeSpan? wait = null) : IUserToken
{
    private readonly TimeSpan _wait = wait ?? TimeSpan.FromMinutes(1);
    private Auth.DeviceLogin.Endpoints? _endpoints;
    private string? _access;
    private long _expiresAt;

    /// <summary>A token that stays valid for at least the wait given at construction.</summary>
    public async Task<string> GetAsync(CancellationToken ct)
    {
        if (_access is not null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)_wait.TotalSeconds < _expiresAt)
            return _access;
        var credential = TrayCredential.Load();
        if (string.IsNullOrEmpty(credential.RefreshToken))
            throw new InvalidOperationException("intet login gemt — kør `login`");
        _endpoints ??= await login.DiscoverAsync(Auth.DeviceLogin.IssuerCandidates(serverHost, "jalranor"), ct)
            ?? throw new InvalidOperationException("fandt ingen udsteder for " + serverHost);
        var result = await login.RefreshAsync(_endpoints, credential.RefreshToken, ct);
        if (!result.Ok) throw new InvalidOperationException("login kunne ikke fornyes: " + result.Error);
        if (result.RefreshToken is { } rotated && rotated != credential.RefreshToken)
            (credential with { RefreshToken = rotated }).Save();
        _expiresAt = result.ExpiresAtUnix;
        return _access = result.AccessToken!;
    }
}
