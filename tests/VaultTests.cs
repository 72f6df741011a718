/*
 * The vault commands against the vault CLI stand-in, installed by the installer stand-in: the stored
 * passphrase, connecting the tray as an agent from an add run elsewhere, a grant and the status.
 */
using System.Diagnostics;

namespace Jalranor.BrowserTray.Tests;

[Collection("tray")]
public sealed class VaultTests(Trays trays)
{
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

    private static string Field(string output, string name) =>
        output.Split('\n').Last(l => l.StartsWith(name + " ")).Substring(name.Length + 1).Trim();

    [Fact]
    public async Task The_tray_connects_to_the_vault_gets_a_grant_and_shows_its_status()
    {
        Assert.Equal(0, Commands.VaultInstall());
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "vault.exe")));

        Console.SetIn(new StringReader("midlertidig\n"));
        Assert.Equal(0, Commands.VaultPassphrase([]));
        Assert.Equal("midlertidig", CliVaultReader.StoredPassphrase(TokenStores.Default!()!));
        Assert.Equal(0, Commands.VaultPassphrase(["--clear"]));
        Assert.Null(CliVaultReader.StoredPassphrase(TokenStores.Default!()!));

        var item = Vault("init", "ejerkode") + Vault("item add aula user=ejer password=hemmelig", "ejerkode");
        var subject = VaultConnect.SubjectOf(await trays.PersonTokenAsync())!;
        var addFile = Path.Combine(trays.Root, "add.txt");
        File.WriteAllText(addFile, Vault($"agent add --server {VaultConnect.Server} --name tray --kind service --host-label pc --subject {subject}", "ejerkode"));

        Console.SetIn(new StringReader("forkert\nejerkode\n"));
        Assert.Equal(1, await VaultConnect.ConnectCommandAsync(addFile, CancellationToken.None));
        Console.SetIn(new StringReader("ejerkode\n"));
        Assert.Equal(0, await VaultConnect.ConnectCommandAsync(addFile, CancellationToken.None));

        Console.SetIn(new StringReader("ejerkode\n"));
        Assert.Equal(0, await VaultConnect.GrantCommandAsync([Field(item, "vault"), Field(item, "item")], CancellationToken.None));
        var reader = TraySettings.Load().VaultReader(TokenStores.Default!()!);
        Assert.Contains(Field(item, "item"), await reader.StatusAsync(CancellationToken.None));
        Assert.Equal("hemmelig", (await reader.ReadAsync(Field(item, "vault"), Field(item, "item"), CancellationToken.None))["password"]);
        Assert.Equal(0, await Commands.VaultStatusAsync(CancellationToken.None));
    }
}
