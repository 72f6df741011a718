/*
 * What runs on this machine alone: demo and run of a recipe in the engine stand-in (its waits and
 * media files), the recipes listing, an OAuth recipe against the issuer stand-in with its tokens kept
 * in the token store, a protocol link's recipe fetched from the raw host stand-in and its receipt, a
 * failed run's trace in the viewer until Ctrl+C, and the usage line.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Jalranor.BrowserTray.Tests;

[Collection("tray")]
public sealed class LocalTests(Trays trays)
{
    [Fact]
    public async Task Demo_runs_a_recipe_file_and_writes_its_result()
    {
        // Runs the recipe file under profile lokal. The result is then read from the path
        // RecipeFolder.ResultPath gives for slug nyheder in RecipesDir, where it must list the
        // three articles of the page.
        Assert.Equal(0, await Commands.DemoAsync(Trays.RecipeFile("nyheder"), "lokal", null, CancellationToken.None));
        var result = JsonNode.Parse(File.ReadAllText(RecipeFolder.ResultPath(TrayPaths.RecipesDir, "nyheder")))!;
        Assert.Equal(3, result["result"]!["artikler"]!.AsArray().Count);
    }

    [Fact]
    public async Task Demo_tells_of_a_wait_that_comes_again_and_keeps_two_media_files_of_one_name()
    {
        var recipe = Trays.Recipe("nyheder");
        // Two identical human prompts with a 1500 ms wait between them. The log must announce the
        // human wait twice, so a prompt that comes again is not skipped as already seen.
        recipe["steps"]!.AsArray().Insert(1, new JsonObject { ["do"] = "human", ["prompt"] = "Log ind igen" });
        recipe["steps"]!.AsArray().Insert(2, new JsonObject { ["do"] = "wait", ["ms"] = 1500 });
        recipe["steps"]!.AsArray().Insert(3, new JsonObject { ["do"] = "human", ["prompt"] = "Log ind igen" });
        // Two media steps fetch different pages under the same filename side.html. The media
        // folder must end with two files, so the second download does not overwrite the first.
        foreach (var page in new[] { "nyheder.html", "butik.html" })
            recipe["steps"]!.AsArray().Add(new JsonObject { ["do"] = "media", ["url"] = "http://127.0.0.1:8105/" + page, ["filename"] = "side.html" });
        var file = Path.Combine(trays.Root, "vent.json");
        File.WriteAllText(file, recipe.ToJsonString());
        // Counts the log lines already present before the demo, because the log file is shared by
        // every test in the collection. Only lines written by this demo are then searched.
        var logged = File.Exists(TrayPaths.LogFile) ? File.ReadAllLines(TrayPaths.LogFile).Length : 0;
        Assert.Equal(0, await Commands.DemoAsync(file, "lokal", null, CancellationToken.None));
        Assert.Equal(2, File.ReadAllLines(TrayPaths.LogFile).Skip(logged).Count(l => l.EndsWith("venter på et menneske: Log ind igen")));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(TrayPaths.RecipesDir, "vent.media")).Length);
    }

    [Fact]
    public async Task Run_and_recipes_find_a_recipe_in_the_folder_by_its_slug()
    {
        Directory.CreateDirectory(TrayPaths.RecipesDir);
        File.Copy(Trays.RecipeFile("nyheder"), Path.Combine(TrayPaths.RecipesDir, "avisen.json"), true);
        var broken = Trays.Recipe("nyheder");
        // Declaring params as an array makes the file unreadable as a recipe. The listing must
        // still return 0 and report the file under Broken.
        broken["params"] = new JsonArray("set");
        File.WriteAllText(Path.Combine(TrayPaths.RecipesDir, "brudt.json"), broken.ToJsonString());
        Assert.Equal(0, Commands.Recipes());
        Assert.Single(RecipeFolder.List(TrayPaths.RecipesDir).Broken, b => b.Path.EndsWith("brudt.json"));
        // The broken file is removed before the runs so it cannot affect the slug lookup or later
        // listings.
        File.Delete(Path.Combine(TrayPaths.RecipesDir, "brudt.json"));
        // RunFolderAsync finds avisen by its slug, which is the file name without .json, and
        // returns 1 for a slug that has no file.
        Assert.Equal(0, await Commands.RunFolderAsync("avisen", null, null, CancellationToken.None));
        Assert.Equal(1, await Commands.RunFolderAsync("findes-ikke", null, null, CancellationToken.None));
    }

    [Fact]
    public async Task An_oauth_recipe_signs_in_and_its_tokens_can_be_listed_and_exported()
    {
        Assert.Equal(0, await Commands.DemoAsync(Trays.RecipeFile("login"), "lokal", null, CancellationToken.None));
        // TokenStores.Default is a factory. The tokens the OAuth sign-in got from the issuer are
        // saved under the recipe's name, login.
        var saved = TokenStores.Default!()!.Load("login")!;
        Assert.StartsWith("ey", (string?)saved["access_token"]);
        Assert.Equal(0, Commands.Tokens(["list"]));
        var file = Path.Combine(trays.Root, "login-export.json");
        Assert.Equal(0, Commands.Tokens(["export", "login", file]));
        Assert.Contains((string)saved["refresh_token"]!, File.ReadAllText(file));
        // Asking to export the vault-passphrase entry returns 1, so the export command does not
        // hand out the passphrase kept in the same store.
        Assert.Equal(1, Commands.Tokens(["export", "vault-passphrase", file]));
    }

    [Fact]
    public async Task A_protocol_link_fetches_its_recipe_from_the_recipe_base_and_refuses_an_unknown_one()
    {
        // A full 40-character sha; RulesTests shows that a shorter one is refused.
        var sha = new string('a', 40);
        var (request, error) = Protocol.TryParse(Protocol.Link(ProtocolAction.Install, "jalranor", "opskrifter", "nyheder", sha));
        Assert.Null(error);
        var (fetched, fetchError) = await RemoteRecipe.FetchAsync(trays.Http, request!, CancellationToken.None, TraySettings.Load().RecipeBase);
        Assert.Null(fetchError);
        Assert.Equal("Nyheder fra byen", fetched!.Recipe.Title);
        // A title carrying a newline followed by text laid out like a receipt field. The receipt
        // body must not let that text begin a line of its own, where it could be read as a real
        // host line.
        var titled = fetched with { Recipe = fetched.Recipe with { Title = "Nyheder\nVærter     : andet.example" } };
        Assert.DoesNotContain("\nVærter     : andet", ReceiptText.Body(titled, ProfileChoice.Use("lokal"), false));
        // A run link for slug mangler, which the recipe base does not hold, makes dispatch return
        // 1.
        Assert.Equal(1, await Program.DispatchAsync([Protocol.Link(ProtocolAction.Run, "jalranor", "opskrifter", "mangler", sha)], CancellationToken.None));
    }

    [Fact]
    public async Task Show_trace_keeps_a_failed_runs_trace_in_the_viewer_until_ctrl_c_and_refuses_a_missing_one()
    {
        var recipe = Path.Combine(trays.Root, "fejler.json");
        File.WriteAllText(recipe, File.ReadAllText(Trays.RecipeFile("nyheder")).Replace("\"text\": \"Nyheder fra byen\"", "\"text\": \"Findes ikke\""));
        Assert.Equal(1, await Commands.DemoAsync(recipe, "lokal", null, CancellationToken.None));
        // The failed demo leaves its trace next to its result in RecipesDir, named after the
        // recipe's slug.
        var trace = Path.Combine(TrayPaths.RecipesDir, "fejler.fejl.trace.zip");

        // The command as a person runs it, in a terminal (script), so Ctrl+C reaches it as it does from a keyboard.
        // Mono gives Ctrl+C to the program only in a terminal that is not TERM=dumb, as CI's is; exec, so that
        // no shell (dash, where SHELL is unset) also gets the Ctrl+C and ends with 130 after the tray has ended with 0.
        var start = new ProcessStartInfo("script", $"-qec \"exec mono '{typeof(Program).Assembly.Location}' show-trace '{trace}'\" /dev/null")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, Environment = { ["TERM"] = "xterm" } };
        using var command = Process.Start(start)!;
        string? line;
        // Reads the command's output until the first line that holds a viewer URL. If the output
        // ends first, line is null, the match is empty and the GET below fails the test.
        while ((line = command.StandardOutput.ReadLine()) is not null && !line.Contains("http://")) { }
        var viewer = Regex.Match(line ?? "", @"http://\S+").Value;
        Assert.Contains("Findes ikke", await trays.Http.GetStringAsync(viewer));
        // The character 0x03 is Ctrl+C. Written into the terminal that script gives the process,
        // it arrives as an interrupt, the same as from a keyboard.
        command.StandardInput.Write('\x03');
        command.StandardInput.Flush();
        Assert.True(command.WaitForExit(10000));
        Assert.Equal(0, command.ExitCode);
        // Once the command has ended, the viewer it served is gone and the same URL no longer
        // answers.
        await Assert.ThrowsAsync<HttpRequestException>(() => trays.Http.GetStringAsync(viewer));
        // A trace path that does not exist is refused with 1.
        Assert.Equal(1, await Program.DispatchAsync(["show-trace", trace + ".mangler"], CancellationToken.None));
    }

    [Fact]
    public async Task Login_signed_in_with_a_device_code_and_enrolled_this_machine_as_a_runner()
    {
        // No login happens here: the fixture's InitializeAsync already ran LoginAsync, and this
        // checks the credential and runner enrollment it left behind.
        var credential = TrayCredential.Load();
        Assert.Equal("ejer/site", credential.Describe);
        Assert.NotEmpty(credential.RefreshToken);
        var runners = (await trays.PlatformStateAsync())["projects"]!["ejer/site"]!["runners"]!.AsArray();
        Assert.Contains(runners, r => ((string?)r)!.StartsWith("browser-tray-"));
    }

    /// <summary>
    /// An unknown command prints the usage and exits with 2, which sets it apart from the 1 of a
    /// command that failed.
    /// </summary>
    [Fact]
    public async Task A_wrong_argument_prints_the_usage_and_exits_2() =>
        Assert.Equal(2, await Program.DispatchAsync(["nope", "x"], CancellationToken.None));
}
