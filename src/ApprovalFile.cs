/*
 * Keeps approved recipe fingerprints in memory and appends each new one to a text file. Each line
 * holds one fingerprint followed by a "#" comment, and the constructor reads that format back.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalranor.BrowserTray;

public sealed class ApprovalFile : IApprovalStore
{
    private readonly HashSet<string> _approved;
    private string _path;

    public ApprovalFile(string path)
    {
        _path = path;
        // Text after "#" is cut off and the rest trimmed. Only entries of exactly 64 characters
        // are kept, so a missing file or malformed lines give an empty or partial set.
        _approved = File.Exists(_path)
            ? new HashSet<string>(File.ReadAllLines(_path)
                .Select(l => l.Split('#')[0].Trim()).Where(l => l.Length == 64))
            : new();
    }

    public bool IsApproved(string fingerprint) => _approved.Contains(fingerprint);

    public void Approve(string fingerprint)
    {
        // A fingerprint that is already approved causes no write, so the file gets no duplicate
        // lines.
        if (!_approved.Add(fingerprint)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.AppendAllText(_path, $"{fingerprint}  # godkendt {DateTimeOffset.Now:yyyy-MM-dd HH:mm}{Environment.NewLine}");
    }
}
