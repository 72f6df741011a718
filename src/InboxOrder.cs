/*
 * Two immutable records: an inbox item whose text fields default to empty, and an order pairing
 * that item with a recipe, string parameters, a reply target, and optional notify and bridge
 * settings.
 */
namespace Jalranor.BrowserTray;

public sealed record InboxShare {
  public string Id { get; init; } = "";
  public string Direction { get; init; } = "";
  public string Kind { get; init; } = "";
  public string Title { get; init; } = "";
  public string Body { get; init; } = "";
  public string Filename { get; init; } = "";
  public long Size { get; init; }
  public string From { get; init; } = "";
  public string Provider { get; init; } = "";
  public string SenderRef { get; init; } = "";
  public bool Held { get; init; }
  /// <summary>
  /// Set to the current UTC time when the record is built, unless an initializer overrides it.
  /// </summary>
  public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record InboxOrder(
  InboxShare Share,
  LocalRecipe Recipe,
  IReadOnlyDictionary<string, string> Params,
  string ReplyTo,
  bool Notify = true,
  BridgeRequest? Bridge = null);
