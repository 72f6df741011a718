/*
 * The small contracts the tray's parts are joined by: where tokens are kept, how a line is logged,
 * the share inbox, publishing, a user's access token, the outcome a job is reported with, and the
 * configuration the loops run under.
 */
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>Navngivne token-objekter, krypteret på disken.</summary>
public interface ITokenStore
{
    void Save(string name, JsonObject tokens);
    JsonObject? Load(string name);
    /// <summary>Hvor navnet ligger, som det vises for brugeren.</summary>
    string Describe(string name);
}

/// <summary>Maskinens nøglebutik: én fil pr. navn i <see cref="Dir"/>.</summary>
public static class TokenStores
{
    public static string Dir => Path.Combine(TrayPaths.Root, "tokens");

    /// <summary>Null when this machine has no secure store.</summary>
    public static Func<ITokenStore?>? Default { get; set; } = () => new DpapiTokenStore();
}

/// <summary>Trayens log: én linje ad gangen.</summary>
public interface ITrayLog
{
    void Line(string message);
}

/// <summary>Trayens egen Agent Share-indbakke: ordrer ind.</summary>
public interface IShareInbox
{
    Task<string> EnsureAsync(CancellationToken ct);
    Task<IReadOnlyList<InboxShare>> ListAsync(string inboxId, CancellationToken ct);
    Task<string> ReadPayloadAsync(string inboxId, string shareId, CancellationToken ct);
}

/// <summary>Afleverer en høst til et publiceringsmål.</summary>
public interface IPublisher
{
    /// <summary>How many new records the last publish created.</summary>
    int CreatedCount { get; }

    Task<int> PublishAsync(PublishTarget target, string token, JsonNode payload, string? taskId, CancellationToken ct);
}

/// <summary>Brugerens adgangstoken, hentet frisk pr. kald.</summary>
public interface IUserToken
{
    /// <summary>Throws InvalidOperationException when nobody is logged in.</summary>
    Task<string> GetAsync(CancellationToken ct);
}

public enum JobOutcome { Success, Failure }

public enum ProtocolAction { Install, Run }

public enum ReceiptAnswer { Cancel, Install, InstallAndRun }

public enum PublishKind { News, Stakeholders }

/// <summary>Det løkkerne kører under, bygget af <see cref="TraySettings.ToConfig"/>.</summary>
public sealed record TrayConfig
{
    public Dictionary<string, string[]> AllowlistByProfile { get; init; } = new();
    public string[] AllowedPublishHosts { get; init; } = [];
    public string DefaultChannel { get; init; } = "msedge";
    public int DefaultTimeoutMs { get; init; } = 600_000;
    public bool ShowBrowser { get; init; }
    public string[] HeadedJobProfiles { get; init; } = [];
}
