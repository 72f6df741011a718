/*
 * Persists named token objects as DPAPI-encrypted JSON files, one per name, that only the same
 * Windows user can decrypt. Save and Load rely on the same fixed entropy.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

/// <summary>
/// Tokens lægges på disk så de overlever en genstart, krypteret med DPAPI (`ProtectedData`,
/// CurrentUser) og en fast entropy, så kun den samme Windows-bruger kan læse dem igen.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore
{
    /// <summary>
    /// Changing this string makes every existing token file fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("jalranor-browser-tray/tokens/v1");

    private static string FileOf(string name)
    {
        return Path.Combine(TokenStores.Dir, name + ".bin");
    }

    public string Describe(string name)
    {
        return FileOf(name);
    }

    public void Save(string name, JsonObject tokens)
    {
        Directory.CreateDirectory(TokenStores.Dir);
        var plain = Encoding.UTF8.GetBytes(tokens.ToJsonString());
        var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        CryptographicOperations.ZeroMemory(plain); // adgangstoken rører ikke en swap-fil længere end nødvendigt
        // Writing to a .tmp file and then moving it over the target keeps a partially written file
        // from replacing the old one.
        var tmp = FileOf(name) + ".tmp";
        File.WriteAllBytes(tmp, cipher);
        File.Move(tmp, FileOf(name), overwrite: true);
    }

    public JsonObject? Load(string name)
    {
        if (!File.Exists(FileOf(name))) return null;
        // Unprotect throws if the file belongs to another user or was written with other entropy;
        // a missing file returns null instead.
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(FileOf(name)), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            // Valid JSON that isn't an object, such as an array, also yields null.
            return JsonNode.Parse(Encoding.UTF8.GetString(plain)) as JsonObject;
        }
        finally
        {
            // Adgangstokenet rører hverken konsol eller disk i klar tekst herfra af.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

}
