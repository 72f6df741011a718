/*
 * Shares sent to the tray's agent on the share-service stand-in, handled by the inbox loop the tray
 * service builds, with the reply going back to the sender's inbox.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray.Tests;

[Collection("tray")]
public sealed class InboxTests(Trays trays)
{
    /// <summary>
    /// An IApprover that gives the same fixed answer to both kinds of question, job approvals and
    /// inbox receipts, so each test decides the owner's answer in advance instead of a person being
    /// asked.
    /// </summary>
    private sealed class Answer(bool yes) : IApprover
    {
        public Task<bool> AskAsync(RecipeJob job, string fingerprint, CancellationToken ct) => Task.FromResult(yes);
        public Task<bool> AskInboxAsync(string receipt, CancellationToken ct) => Task.FromResult(yes);
    }

    /// <summary>
    /// The steps run in a set order. First the sender's inbox is made on the share stub. Then the
    /// loop's first tick must come back Idle, which shows the tray's own inbox holds nothing yet.
    /// Only then is the recipe posted to loop.InboxId, so the caller's next tick sees exactly this
    /// one share.
    /// </summary>
    private async Task<InboxLoop> SendAsync(JsonObject recipe, bool approve, string sender)
    {
        var token = await trays.PersonTokenAsync();
        await trays.StubAsync(HttpMethod.Post, Trays.Share + "/stub/inboxes", new JsonObject { ["displayName"] = sender }, token);
        // BuildInbox reads the settings the fixture wrote under BROWSER_TRAY_HOME, so the loop
        // talks to the same share stub the test posts to.
        var loop = Program.BuildInbox(TraySettings.Load(), new ConsoleLog(), new Answer(approve));
        Assert.Equal(JobLoop.Step.Idle, (await loop.TickAsync(CancellationToken.None)).Step);
        await trays.StubAsync(HttpMethod.Post, $"{Trays.Share}/api/inboxes/{loop.InboxId}/shares", bearer: token,
            file: Encoding.UTF8.GetBytes(recipe.ToJsonString()), from: sender);
        return loop;
    }

    /// <summary>
    /// Reads the share stub's whole state and takes the shares of the one inbox whose displayName
    /// matches the sender. Single throws if two tests ever shared a sender name, which is why each
    /// test uses its own.
    /// </summary>
    private async Task<JsonArray> RepliesToAsync(string sender) =>
        (await trays.StubAsync(HttpMethod.Get, Trays.Share + "/stub/state", bearer: await trays.PersonTokenAsync()))!["inboxes"]!
        .AsArray().Single(b => (string?)b!["displayName"] == sender)!["shares"]!.AsArray();

    [Fact]
    public async Task A_share_is_run_and_the_reply_reaches_the_sender()
    {
        var loop = await SendAsync(Trays.Recipe("nyheder"), approve: true, "Redaktionen");
        var tick = await loop.TickAsync(CancellationToken.None);
        Assert.Equal(JobLoop.Step.Ran, tick.Step);
        var replies = await RepliesToAsync("Redaktionen");
        // The reply carries the harvested page name, showing the run's result and not just a
        // notice went back to the sender.
        Assert.Contains(replies, r => ((string?)r!["content"])!.Contains("havnen.html"));
    }

    [Fact]
    public async Task A_share_the_owner_says_no_to_gets_the_refusal_and_is_not_run()
    {
        var recipe = Trays.Recipe("nyheder");
        recipe["name"] = "Afvist ordre";
        var loop = await SendAsync(recipe, approve: false, "Naboen");
        var tick = await loop.TickAsync(CancellationToken.None);
        Assert.Equal(JobLoop.Step.Refused, tick.Step);
        // Exactly one reply reaches the sender: the refusal, with no result sent after it.
        var reply = Assert.Single(await RepliesToAsync("Naboen"))!;
        Assert.StartsWith("Afvist:", (string?)reply["title"]);
        Assert.Contains("du sagde nej", (string?)reply["content"]);
        // A third tick is Idle again, so a refused share is taken out of the inbox's work and is
        // not offered a second time.
        Assert.Equal(JobLoop.Step.Idle, (await loop.TickAsync(CancellationToken.None)).Step);
    }
}
