/*
 * The vault commands against the vault CLI stand-in, installed by the installer stand-in: the stored
 * passphrase, connecting the tray as an agent from an add run elsewhere, a grant and the status, and a
 * demo of a recipe that logs in to the stand-in web shop with the user and password of a vault item.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray.Tests;

[Collection("tray")]
public sealed class VaultTests(Trays trays)
{
    /// <summary>
    /// Runs the vault CLI stub with the passphrase in VAULT_PASSPHRASE. A nonzero exit fails the
    /// test, and standard output is returned.
    /// </summary>
    private static string Vault(string args, string passphrase)
    {
        var start = new ProcessStartInfo(Path.Combine(Trays.Repo, "stubs", "bin", "vault.exe"), args)
            { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["VAULT_PASSPHRASE"] = passphrase;
        using var run = Process.Start(start)!;
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        return output;
    }

    /// <summary>
    /// Returns the value of the last line that starts with the name and a space; for example, the
    /// line item x7 gives x7. Last is used because callers pass several outputs joined together.
    /// </summary>
    private static string Field(string output, string name) =>
        output.Split('\n').Last(l => l.StartsWith(name + " ")).Substring(name.Length + 1).Trim();

    /// <summary>
    /// Static, so the connect steps run once for the whole test run and both facts await the same
    /// task. A failure inside it fails both facts.
    /// </summary>
    private static Task<string>? _connected;

    /// <summary>The README's vault steps up to the grant, once: the owner's init, item and agent add, then vault-connect.</summary>
    private Task<string> ConnectedAsync() => _connected ??= ConnectAsync();

    private async Task<string> ConnectAsync()
    {
        // The init and item-add outputs are joined, and Field later reads the vault and item ids
        // from them.
        var item = Vault("init", "ejerkode") + Vault("item add webshop user=kunde password=hemmelig hosts=butik.example", "ejerkode");
        var subject = VaultConnect.SubjectOf(await trays.PersonTokenAsync())!;
        var addFile = Path.Combine(trays.Root, "add.txt");
        File.WriteAllText(addFile, Vault($"agent add --server {VaultConnect.Server} --name tray --kind service --host-label pc --subject {subject}", "ejerkode"));

        // Console.SetIn supplies what the command reads as typed input. Given the wrong passphrase
        // first, the call must return 1, and only a fresh reader with the right one connects.
        Console.SetIn(new StringReader("forkert\nejerkode\n"));
        Assert.Equal(1, await VaultConnect.ConnectCommandAsync(addFile, CancellationToken.None));
        Console.SetIn(new StringReader("ejerkode\n"));
        Assert.Equal(0, await VaultConnect.ConnectCommandAsync(addFile, CancellationToken.None));
        return item;
    }

    private static async Task GrantAsync(string item)
    {
        Console.SetIn(new StringReader("ejerkode\n"));
        Assert.Equal(0, await VaultConnect.GrantCommandAsync([Field(item, "vault"), Field(item, "item")], CancellationToken.None));
    }

    [Fact]
    public async Task The_tray_connects_to_the_vault_gets_a_grant_and_shows_its_status()
    {
        // VaultInstall puts vault.exe beside the test binaries.
        Assert.Equal(0, Commands.VaultInstall());
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "vault.exe")));

        // Stores a passphrase typed on input and then clears it with --clear, checking the token
        // store after each step.
        Console.SetIn(new StringReader("midlertidig\n"));
        Assert.Equal(0, Commands.VaultPassphrase([]));
        Assert.Equal("midlertidig", CliVaultReader.StoredPassphrase(TokenStores.Default!()!));
        Assert.Equal(0, Commands.VaultPassphrase(["--clear"]));
        Assert.Null(CliVaultReader.StoredPassphrase(TokenStores.Default!()!));

        var item = await ConnectedAsync();
        await GrantAsync(item);
        var reader = TraySettings.Load().VaultReader(TokenStores.Default!()!);
        Assert.Contains(Field(item, "item"), await reader.StatusAsync(CancellationToken.None));
        // The grant lets the reader fetch the item's fields, so the password stored with item add
        // comes back.
        Assert.Equal("hemmelig", (await reader.ReadAsync(Field(item, "vault"), Field(item, "item"), CancellationToken.None))["password"]);
        Assert.Equal(0, await Commands.VaultStatusAsync(CancellationToken.None));

        // The owner revokes the agent: connecting again must not say that it is connected.
        var data = Environment.GetEnvironmentVariable("VAULT_STUB_DATA")!;
        // The stub's data is kept and written back afterwards, so the other fact still finds the
        // agent connected.
        var kept = File.ReadAllText(data);
        var revoked = JsonNode.Parse(kept)!;
        revoked["agents"] = new JsonArray();
        File.WriteAllText(data, revoked.ToJsonString());
        Console.SetIn(new StringReader("ejerkode\n"));
        Assert.Equal(1, await VaultConnect.ConnectCommandAsync(Path.Combine(trays.Root, "add.txt"), CancellationToken.None));
        File.WriteAllText(data, kept);
    }

    [Fact]
    public async Task Demo_logs_in_to_the_web_shop_with_the_user_and_password_from_the_vault()
    {
        var item = await ConnectedAsync();
        await GrantAsync(item);
        var recipe = Path.Combine(trays.Root, "butik.json");
        // The recipe's VAULT_ID and ITEM_ID placeholders are swapped for the ids the vault
        // printed.
        File.WriteAllText(recipe, File.ReadAllText(Trays.RecipeFile("butik"))
            .Replace("VAULT_ID", Field(item, "vault")).Replace("ITEM_ID", Field(item, "item")));
        // No profile is passed; the recipe's own settings decide where it may go.
        Assert.Equal(0, await Commands.DemoAsync(recipe, null, null, CancellationToken.None));
        var result = JsonNode.Parse(File.ReadAllText(RecipeFolder.ResultPath(TrayPaths.RecipesDir, "butik")))!;
        Assert.Equal("Ordre 1001 for kunde", (string?)result["result"]!["ordrer"]![0]!["text"]);
    }
}
