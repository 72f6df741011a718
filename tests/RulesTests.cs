/*
 * The rules the jobs rest on, without the stand-ins: which recipes and jobs the guards let through,
 * which shares are orders, which links and delivery targets are read, the engine's checksums and the
 * update check's version order.
 */
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray.Tests;

public sealed class RulesTests
{
    /// <summary>
    /// Profile lokal may only visit 127.0.0.1. The guards take this map directly, without any
    /// settings file.
    /// </summary>
    private static readonly Dictionary<string, string[]> Allow = new() { ["lokal"] = ["127.0.0.1"] };

    /// <summary>
    /// Builds a minimal job under profile lokal: the recipe declares one param, side, and has a
    /// goto to the given url followed by a step whose verb defaults to collect. The job's params
    /// are the ones passed in.
    /// </summary>
    private static RecipeJob Job(string url, string? verb = null, JsonObject? parameters = null) => RecipeJob.FromJson(new JsonObject
    {
        ["id"] = "job_1",
        ["agentDefinition"] = new JsonObject
        {
            ["browserRecipePayload"] = new JsonObject
            {
                ["profile"] = "lokal",
                ["params"] = parameters,
                ["recipe"] = new JsonObject
                {
                    ["params"] = new JsonObject { ["side"] = new JsonObject() },
                    ["steps"] = new JsonArray(new JsonObject { ["do"] = "goto", ["url"] = url },
                        new JsonObject { ["do"] = verb ?? "collect" }),
                },
            },
        },
    })!;

    [Fact]
    public void The_guards_hold_a_job_to_its_profiles_hosts_its_declared_params_and_a_human_before_writing()
    {
        Assert.True(Guards.CheckHosts(Job("http://127.0.0.1:8105/"), Allow).Allowed);
        Assert.Contains("127.0.0.2", Guards.CheckHosts(Job("http://127.0.0.2/"), Allow).Reason);
        // A param name the recipe does not declare is refused. So is a declared param whose value
        // turns the goto into a host the profile does not allow.
        Assert.False(Guards.CheckParams(Job("http://127.0.0.1/{{side}}", parameters: new JsonObject { ["ukendt"] = "x" }), Allow).Allowed);
        Assert.False(Guards.CheckParams(Job("{{side}}", parameters: new JsonObject { ["side"] = "http://127.0.0.2/" }), Allow).Allowed);
        // Param values go into the fingerprint, so approving a job with one value does not approve
        // the same recipe with another.
        Assert.NotEqual(Job("http://127.0.0.1/{{side}}", parameters: new JsonObject { ["side"] = "a" }).Fingerprint(),
            Job("http://127.0.0.1/{{side}}", parameters: new JsonObject { ["side"] = "b" }).Fingerprint());
        // A click step with no human step before it is refused by the human gate.
        Assert.False(Guards.CheckHumanGate(Job("http://127.0.0.1/", "click")).Allowed);
        var https = new PublishTarget { Kind = PublishKind.News, Audience = "byen", Url = "https://127.0.0.1" };
        Assert.True(Guards.CheckPublish(https, ["127.0.0.1"]).Allowed);
        // A publish URL must be on the given host list even over https.
        Assert.False(Guards.CheckPublish(https with { Url = "https://andet.example" }, ["127.0.0.1"]).Allowed);
    }

    [Fact]
    public void Only_a_fresh_named_share_with_content_is_an_order()
    {
        var now = DateTimeOffset.UtcNow;
        var share = new InboxShare { Id = "s", Direction = "to_agent", Filename = "o.json", Size = 2, ReceivedAt = now };
        // The baseline share is an order. Each with-copy changes one field to show one reason for
        // ignoring it: a provider is set, the sender ref is anonymous, the direction is to_person,
        // or 25 hours have passed, which makes it too old.
        Assert.Null(InboxOrders.WhyIgnore(share, now));
        Assert.NotNull(InboxOrders.WhyIgnore(share with { Provider = "github" }, now));
        Assert.NotNull(InboxOrders.WhyIgnore(share with { SenderRef = "anon:1" }, now));
        Assert.NotNull(InboxOrders.WhyIgnore(share with { Direction = "to_person" }, now));
        Assert.NotNull(InboxOrders.WhyIgnore(share, now.AddHours(25)));
        // Size 0 counts as no payload. Text that parses as a JSON array instead of an object gets
        // the error message shown.
        Assert.False(InboxOrders.HasPayload(share with { Size = 0 }));
        Assert.Equal("teksten er ikke et JSON-objekt", InboxOrders.Parse(share, "[1]").Error);
    }

    [Fact]
    public void A_link_needs_owner_repo_slug_a_full_sha_and_a_known_delivery()
    {
        var sha = new string('a', 40);
        var link = Protocol.Link(ProtocolAction.Run, "jalranor", "opskrifter", "nyheder", sha, new Dictionary<string, string> { ["by"] = "Aarhus" });
        // The extra param added to the link comes back in request.Params after parsing.
        var (request, _) = Protocol.TryParse(link);
        Assert.Equal("Aarhus", request!.Params["by"]);
        // A shortened sha, a URL that is not a tray link, and an unknown mail delivery are each
        // refused with an error.
        Assert.NotNull(Protocol.TryParse(link.Replace(sha, "abc")).Error);
        Assert.NotNull(Protocol.TryParse("https://example.com").Error);
        Assert.NotNull(Protocol.TryParse(link + "&to=mail:x").Error);
        // A share delivery must name a receipt-form id, so an inbox id like inb_1 is refused. A
        // line delivery names owner, project, line and column.
        Assert.NotNull(Delivery.Parse("share:inb_1").Error);
        Assert.Null(Delivery.Parse("share:20261225T160407Z-c60d88c6").Error);
        Assert.Null(Delivery.Parse("line:ejer/site/redaktion/indbakke").Error);
    }

    [Fact]
    public void The_engine_zip_is_only_taken_with_its_checksum_and_versions_compare_as_semver()
    {
        // An uppercase 64-hex hash. ChecksumFor returns it lowercased, accepting the asterisk
        // before the file name and a CRLF line end. It returns null when the line is for a
        // different asset than the one asked for.
        var hash = new string('A', 64);
        Assert.Equal(hash.ToLowerInvariant(), Engine.ChecksumFor($"{hash} *{Engine.SlimAsset}\r\n", Engine.SlimAsset));
        Assert.Null(Engine.ChecksumFor($"{hash}  {Engine.SlimAsset}", Engine.FullAsset));
        // Parts compare as numbers, so 10 is newer than 9. A v prefix is ignored, and a release is
        // newer than its own prerelease, but a later prerelease of the same version is not counted
        // as newer.
        Assert.True(UpdateChecker.IsNewer("2.0.10", "2.0.9"));
        Assert.True(UpdateChecker.IsNewer("v2.0.9", "2.0.9-rc1"));
        Assert.False(UpdateChecker.IsNewer("2.0.9-rc2", "2.0.9-rc1"));
    }
}
