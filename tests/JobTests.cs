/*
 * Platform jobs through `once` and the tray service: claimed from the platform stand-in, run in the
 * engine stand-in, the outcome, harvest and publishing reported back.
 */
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray.Tests;

[Collection("tray")]
public sealed class JobTests(Trays trays)
{
    [Fact]
    public async Task Once_runs_an_approved_job_and_the_platform_holds_its_outcome_and_harvest()
    {
        var id = await trays.QueueAsync(Trays.Recipe("nyheder"), approved: true);
        // OnceAsync handles one queued job and returns 0 here, matching a success conclusion; the
        // failing and refused cases below expect 1.
        Assert.Equal(0, await Commands.OnceAsync(CancellationToken.None));
        var job = await trays.JobAsync(id);
        Assert.Equal("success", (string?)job["conclusion"]);
        Assert.Contains("Høstede 3 emner", (string?)job["logs"]);
        // The harvest is looked up among the platform's assets by the job's id, so results from
        // earlier tests in the shared state are not mixed in.
        var asset = (await trays.PlatformStateAsync())["assets"]!.AsArray().Single(a => (string?)a!["jobId"] == id)!;
        Assert.Contains("havnen.html", (string?)asset["text"]);
    }

    [Fact]
    public async Task Once_reports_a_failing_run_as_failure_with_the_engines_message()
    {
        var recipe = Trays.Recipe("nyheder");
        // Changes the text the recipe's second step looks for, so the run fails inside the engine
        // and the engine's message, quoting that text, is copied into the job's logs.
        recipe["steps"]![1]!["text"] = "Findes ikke";
        var id = await trays.QueueAsync(recipe, approved: true);
        Assert.Equal(1, await Commands.OnceAsync(CancellationToken.None));
        var job = await trays.JobAsync(id);
        Assert.Equal("failure", (string?)job["conclusion"]);
        Assert.Contains("\"Findes ikke\" is not on", (string?)job["logs"]);
    }

    [Fact]
    public async Task Once_refuses_a_job_nobody_approved_and_reports_why()
    {
        var recipe = Trays.Recipe("nyheder");
        recipe["name"] = "Ikke godkendt";
        // Queued with approved false, so no fingerprint is written to the approvals file and the
        // tray must refuse the job before running it.
        var id = await trays.QueueAsync(recipe, approved: false);
        Assert.Equal(1, await Commands.OnceAsync(CancellationToken.None));
        var job = await trays.JobAsync(id);
        Assert.Equal("failure", (string?)job["conclusion"]);
        Assert.Contains("ikke godkendt på denne maskine", (string?)job["logs"]);
        // A second pass returns 0 rather than 1, so the refused job does not come back from the
        // queue to fail again.
        Assert.Equal(0, await Commands.OnceAsync(CancellationToken.None));
    }

    [Fact]
    public async Task A_stakeholder_job_registers_its_harvest_hands_off_a_card_and_the_watermark_keeps_it_from_coming_again()
    {
        var recipe = Trays.Recipe("nyheder");
        recipe["name"] = "Interessenter";
        // The assembly line kartotek with its column nye has to exist on the platform before a
        // publish block's handoff can name it.
        await trays.StubAsync(HttpMethod.Post, Trays.Platform + "/stub/owners/ejer/projects/site/assembly-lines",
            new JsonObject { ["id"] = "kartotek", ["name"] = "Kartotek", ["columns"] = new JsonArray(new JsonObject { ["id"] = "nye" }) });
        var publish = new JsonObject { ["kind"] = "stakeholders", ["handoff"] = new JsonObject { ["assemblyLineId"] = "kartotek", ["columnId"] = "nye" } };
        var first = await trays.QueueAsync(recipe, approved: true, publish);
        Assert.Equal(0, await Commands.OnceAsync(CancellationToken.None));
        Assert.Contains("Afleverede 3 adresser (Stakeholders)", (string?)(await trays.JobAsync(first))["logs"]);
        // Deep clones are needed because a JsonNode can have only one parent; recipe and publish
        // were already placed inside the first job's payload, and adding them to a second payload
        // would throw.
        var second = await trays.QueueAsync((JsonObject)recipe.DeepClone(), approved: true, (JsonObject)publish.DeepClone());
        Assert.Equal(0, await Commands.OnceAsync(CancellationToken.None));
        // The second, identical job harvests 0 items. The platform still holds 3 stakeholders and
        // a single task in kartotek, so the watermark left by the first run kept the same
        // addresses from being registered or handed off twice.
        Assert.Contains("Høstede 0 emner", (string?)(await trays.JobAsync(second))["logs"]);
        var state = await trays.PlatformStateAsync();
        Assert.Equal(3, state["stakeholders"]!.AsArray().Count);
        Assert.Single(state["tasks"]!["kartotek"]!.AsArray());
    }

    [Fact]
    public async Task A_news_job_delivers_its_harvest_to_the_news_target_with_a_minted_token()
    {
        var recipe = Trays.Recipe("nyheder");
        recipe["name"] = "Nyheder over https";
        var id = await trays.QueueAsync(recipe, approved: true,
            new JsonObject { ["audience"] = "byen", ["url"] = "https://127.0.0.1:8104" });
        Assert.Equal(0, await Commands.OnceAsync(CancellationToken.None));
        Assert.Contains("Afleverede 3 adresser (News)", (string?)(await trays.JobAsync(id))["logs"]);
    }

    [Fact]
    public async Task A_news_target_over_plain_http_is_refused_before_the_run()
    {
        var recipe = Trays.Recipe("nyheder");
        recipe["name"] = "Nyheder over http";
        var id = await trays.QueueAsync(recipe, approved: true,
            new JsonObject { ["audience"] = "byen", ["url"] = "http://127.0.0.1:8104" });
        Assert.Equal(1, await Commands.OnceAsync(CancellationToken.None));
        Assert.Contains("afleveringen skal gå over https", (string?)(await trays.JobAsync(id))["logs"]);
    }

    [Fact]
    public async Task The_tray_service_starts_the_engine_and_runs_a_queued_job_until_stopped()
    {
        var recipe = Trays.Recipe("nyheder");
        recipe["name"] = "Tjenesten";
        var id = await trays.QueueAsync(recipe, approved: true);
        // The token source cancels after 15 seconds. DispatchAsync with no arguments runs the tray
        // service, including starting the engine, until that cancellation, and then ends with 0.
        // The queued job must have succeeded within that window.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        Assert.Equal(0, await Program.DispatchAsync([], stop.Token));
        Assert.Equal("success", (string?)(await trays.JobAsync(id))["conclusion"]);
    }
}
