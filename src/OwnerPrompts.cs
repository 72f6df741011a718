namespace Jalranor.BrowserTray;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>One place to pick how a tray question is asked of the owner: the prompt in the tray,
/// or the same question on stdin (<c>--ask-passphrase-from-stdin</c>).</summary>
public static class OwnerPrompts {
  public static Func<IOwnerPassphrasePrompt> Default { get; set; }
}

/// <summary>The same question an owner would answer in the tray, read as one line on stdin, and
/// only once. The line is the passphrase itself; nothing is written down.</summary>
public sealed class PipedPassphrase : IOwnerPassphrasePrompt {
  private bool _used;

  public Task<string?> AskAsync(string text, string? error, CancellationToken ct) {
    // One line, never again: a second question would only wait on stdin.
    if (_used) return Task.FromResult<string?>(null);
    _used = true;
    var line = (Console.In.ReadLine() ?? "").TrimEnd('\r', '\n');
    return Task.FromResult<string?>(line.Length > 0 ? line : null);
  }
}

/// <summary>Where an app's secret is fetched from: the Jalranor vault. The app's own identity
/// comes from the same device enrolment the tray uses (<c>vault-enroll</c>); only release
/// <b>approval</b> surfaces as a prompt, and only then.</summary>
public interface IVaultReader {
  Task<IReadOnlyDictionary<string, string>> ReadAsync(string vault, string item, CancellationToken ct);

  /// <summary>Pre-flight for the spawn path: ensures the identity and release the browser's own
  /// vault parameters name, asking for approval only when one is really missing. Returns null when
  /// the browser is ready, else the reason.</summary>
  Task<string?> PrepareAsync(string vault, string item, string? recipe, CancellationToken ct);
}

/// <summary>The vault did not release the value; the message is for the log and carries no secret.</summary>
public sealed class VaultReadException(string reason) : Exception(reason);

/// <summary>Reads through <c>vault agent read</c>, the same CLI the apps are switched onto: the
/// tray enrols <b>once</b>, then only the approvals surface.</summary>
public sealed class CliVaultReader(string exe, string identityPath, ITokenStore tokens,
    IUserToken? bearer = null, Func<CancellationToken, Task<string>>? ensureExe = null,
    IOwnerPassphrasePrompt? prompt = null) : IVaultReader {
  private readonly string _exe = exe;
  private readonly string _identity = identityPath;
  private readonly ITokenStore _tokens = tokens;
  private readonly IUserToken? _bearer = bearer;
  private readonly Func<CancellationToken, Task<string>>? _ensureExe = ensureExe;
  private readonly IOwnerPassphrasePrompt? _prompt = prompt;

  /// <summary>How long a read waits for a release's approval. The vault long-polls; the process
  /// limit leaves room.</summary>
  public static readonly TimeSpan ApprovalWait = TimeSpan.FromMinutes(4);

  /// <summary>Dropped on spawn and from the child's own environment, so the app — and whatever it
  /// spawned — fetches through its identity and asks again instead of reusing the tray's.</summary>
  public static readonly string[] Scrubbed = [
    "VAULT_TOKEN", "VAULT_TOKEN_FILE", "VAULT_CLIENT_ID", "VAULT_CLIENT_SECRET",
    "VAULT_PASSPHRASE", "VAULT_AGENT_PASSPHRASE", "JALRANOR_VAULT_IDENTITY"
  ];

  /// <summary>Which tokens the agent command is armed with: the device bearer and the agent
  /// passphrase when there are any, in the child's own environment only.</summary>
  public static void AgentEnvironment(IDictionary<string, string> env, string? token, string? agentPassphrase) {
    foreach (var name in Scrubbed) env.Remove(name);
    if (!string.IsNullOrEmpty(token)) env["VAULT_TOKEN"] = token;
    if (!string.IsNullOrEmpty(agentPassphrase)) env["VAULT_AGENT_PASSPHRASE"] = agentPassphrase;
  }

  /// <summary>The passphrase the agent's identity key is sealed with, as a stored secret holds it.</summary>
  public static string? StoredPassphrase(ITokenStore tokens) =>
    tokens?.Load(PassphraseStore)?["passphrase"] is JsonValue v && v.GetValueKind() == JsonValueKind.String
      ? v.GetValue<string>() : null;

  public const string PassphraseStore = "vault-passphrase";

  /// <summary>The owner is not logged in: the only situation worth sending to sign-in instead
  /// of to <c>vault-connect</c>.</summary>
  public const string NotLoggedIn = "log ind med Jalranor i trayen først";

  /// <summary>A device bearer, read per call rather than captured at start: the tray runs for
  /// days, and an expired bearer must surface as a reason that says so.</summary>
  public static async Task<string> FreshTokenAsync(IUserToken bearer, CancellationToken ct) {
    try { return await bearer.GetAsync(ct); }
    catch (InvalidOperationException ex) { throw new VaultReadException(NotLoggedIn + " (" + ex.Message + ")"); }
  }

  /// <summary>One read. A pending release takes the process as long as the human takes —
  /// <c>--wait</c> with a long window.</summary>
  public async Task<IReadOnlyDictionary<string, string>> ReadAsync(string vault, string item, CancellationToken ct) {
    var (code, stdout, stderr) = await RunAsync([
      "agent", "read", "--identity", _identity, "--vault", vault, "--item", item, "--json",
      "--wait", $"{(int)ApprovalWait.TotalMinutes}m"
    ], ApprovalWait + TimeSpan.FromMinutes(1), ct);
    if (code != 0) throw new VaultReadException(Classify(stderr));
    try {
      var node = JsonNode.Parse(stdout);
      if (node is not JsonObject obj) throw new VaultReadException("vaulten svarede ikke med felter");
      var fields = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (var (k, n) in obj) if (n is JsonValue v && v.GetValueKind() == JsonValueKind.String)
          fields[k] = v.GetValue<string>();
      return fields;
    } catch (JsonException) { throw new VaultReadException("vaulten svarede ikke med felter"); }
  }

  /// <summary><c>agent whoami</c> and <c>agent grants</c>, as text, for the on-demand check.</summary>
  public async Task<string> StatusAsync(CancellationToken ct) {
    var lines = new List<string>();
    string[][] how = [["agent", "whoami"], ["agent", "grants"]];
    foreach (var args in how) {
      var (code, stdout, stderr) = await RunAsync([.. args, "--identity", _identity],
        TimeSpan.FromMinutes(1), ct);
      lines.Add("$ vault " + string.Join(' ', args));
      lines.Add(code == 0 ? stdout.TrimEnd() : "FEJL: " + Classify(stderr));
      lines.Add("");
    }
    return string.Join(Environment.NewLine, lines).TrimEnd();
  }

  /// <summary>Spawn-side pre-flight (<c>vault-setup</c> in the tray): make sure the spawned browser
  /// could even read what it is told to read, asking the owner only for what is missing — the
  /// identity the first time, a grant the first time an app names a release. Null when it is
  /// ready; else the reason to say.</summary>
  public async Task<string?> PrepareAsync(string vault, string item, string? recipe, CancellationToken ct) {
    try {
      var (need, why) = await DecideAsync(vault, item, ct);
      if (need == VaultConnect.Need.Ready) return null;
      if (need == VaultConnect.Need.Refuse) return why;
      if (_prompt == null || _tokens == null || _bearer == null)
        return "trayen har ikke adgang til emnet i vaulten, og der er ingen at spørge her";
      var exe = _ensureExe != null ? await _ensureExe(ct) : _exe;
      var token = await FreshTokenAsync(_bearer, ct);
      var log = new ConsoleLog(true);
      var outcome = await VaultConnect.WithOwnerPassphraseAsync(_prompt, VaultConnect.AskText(vault, item, recipe),
        async pass => {
          if (need == VaultConnect.Need.Connect) {
            var made = await VaultConnect.ConnectAsync(exe, _identity, _tokens, token, pass, null, log, ct);
            if (!made.Ok) return made;
            // The ask outlived the pre-flight's check: decide again and
            // grant only what is still missing.
            if ((await DecideAsync(vault, item, ct)).Need == VaultConnect.Need.Ready) return VaultConnect.Step.Done;
          }
          return await VaultConnect.GrantAsync(exe, _identity, vault, item, recipe, token, pass, log, ct);
        }, ct);
      return outcome.Ok ? null : outcome.Why;
    } catch (VaultReadException ex) { return ex.Message; }
  }

  /// <summary>No identity file means <i>no identity</i>; otherwise the grants decide.</summary>
  private async Task<(VaultConnect.Need Need, string? Why)> DecideAsync(string vault, string item, CancellationToken ct) {
    if (!File.Exists(_identity)) return VaultConnect.Decide(false, null, null, null, vault, item);
    var (code, stdout, stderr) = await RunAsync(["agent", "grants", "--json", "--identity", _identity],
      TimeSpan.FromMinutes(1), ct);
    return VaultConnect.Decide(true, code == 0 ? stdout : null, stderr,
      VaultConnect.LoadState(_identity), vault, item);
  }

  /// <summary>Whether this tray's identity holds grants — which decides whether
  /// <c>vault-connect</c> is the right button or <c>vault-setup</c> is what was meant.</summary>
  public async Task<bool> ConnectedAsync(CancellationToken ct) =>
    File.Exists(_identity) && (await RunAsync(["agent", "grants", "--identity", _identity], TimeSpan.FromMinutes(1), ct)).Code == 0;

  /// <summary>Runs the CLI with no console of its own and returns what it said. Every call is
  /// bounded: a stall must error out, not block the tray. The tray's session token is never on
  /// the command line — the identity is a file.</summary>
  private async Task<(int Code, string Stdout, string Stderr)> RunAsync(string[] args, TimeSpan limit, CancellationToken ct) {
    if (!File.Exists(_identity))
      throw new VaultReadException("trayen er ikke tilmeldt vaulten (ingen identitet på " + _identity + "; kør `altavex-agent-browser-tray vault-connect`)");
    var token = _bearer == null ? null : await FreshTokenAsync(_bearer, ct);
    // Resolved per call: installed after the tray started is picked up without a restart.
    var exe = _ensureExe != null ? await _ensureExe(ct) : _exe;
    try {
      return await VaultProcess.RunAsync(exe, args, env => AgentEnvironment(env, token, StoredPassphrase(_tokens)), false, limit, ct);
    } catch (TimeoutException) {
      throw new VaultReadException($"ingen godkendelse på telefonen inden {(int)ApprovalWait.TotalMinutes} min");
    }
  }

  /// <summary>The CLI's stderr mapped to something a person would say. None of these messages
  /// can carry the value — the release is sealed before it leaves the vault.</summary>
  public static string Classify(string stderr) {
    var text = stderr ?? "";
    if (text.Contains("a human declined this release", StringComparison.Ordinal))
      return "du afviste adgangen på telefonen";
    if (text.Contains("has not answered yet", StringComparison.Ordinal))
      return $"ingen godkendelse på telefonen inden {(int)ApprovalWait.TotalMinutes} min";
    if (text.Contains("consent_unavailable", StringComparison.Ordinal) ||
        text.Contains("could not be obtained", StringComparison.Ordinal))
      return "vaulten kunne ikke spørge dig — intet blev udleveret";
    var last = text.Split('\n').Select(l => l.Trim()).Where(l => l != "")
      .LastOrDefault() ?? "";
    if (last.Length == 0) return "vaulten sagde nej uden en grund";
    if (last.StartsWith("vault: ", StringComparison.Ordinal)) last = last["vault: ".Length..];
    // The wording is the child's and lands in a balloon and a log line: control and
    // line-separator characters are blanked.
    var cleaned = new string(last.Select(c => char.IsControl(c) || c is '\u2028' or '\u2029' ? ' ' : c)
      .ToArray());
    return "vaulten sagde nej: " + (cleaned.Length > 200 ? cleaned[..200] + "…" : cleaned);
  }
}

/// <summary>Runs a CLI for the tray: creation flags, hidden console, nothing on stdin, stdout and
/// stderr drained, and the whole run bounded — a stall must end, not block the tray.</summary>
public static class VaultProcess {
  public static async Task<(int Code, string Stdout, string Stderr)> RunAsync(
      string exe, IEnumerable<string> args, Action<IDictionary<string, string>> environment,
      bool interactive, TimeSpan limit, CancellationToken ct) {
    var psi = new ProcessStartInfo(exe) {
      UseShellExecute = false,
      CreateNoWindow = !interactive,
      RedirectStandardOutput = true, RedirectStandardError = true,
      RedirectStandardInput = !interactive
    };
    foreach (var arg in args) psi.ArgumentList.Add(arg);
    environment(psi.Environment);
    Process started;
    try {
      started = Process.Start(psi) ?? throw new VaultReadException("vault.exe kunne ikke startes");
    } catch (System.ComponentModel.Win32Exception) {
      throw new VaultReadException("vault.exe blev ikke fundet (" + exe + "; kør `altavex-agent-browser-tray vault-install`, eller sæt VaultExe i settings.json)");
    } finally {
      // The start-info holds the spawn-time environment with anything the
      // passphrase hooks added — a value the child may see does not live here.
      foreach (var secret in new[] { "VAULT_PASSPHRASE", "VAULT_AGENT_PASSPHRASE", "VAULT_TOKEN" })
        psi.Environment.Remove(secret);
    }
    using var proc = started;
    if (!interactive) proc.StandardInput.Close();            // nothing but --wait may talk to us
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeout.CancelAfter(limit);
    var stdout = proc.StandardOutput.ReadToEndAsync(timeout.Token);
    // Interactive runs show stderr as it comes rather than buffered.
    var stderr = interactive ? Echo(proc.StandardError, timeout.Token)
                             : proc.StandardError.ReadToEndAsync(timeout.Token);
    try {
      await proc.WaitForExitAsync(timeout.Token);
      return (proc.ExitCode, await stdout, await stderr);
    } catch (OperationCanceledException) {
      try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
      if (ct.IsCancellationRequested) throw;
      throw new TimeoutException();
    }
  }

  /// <summary>Copy stderr to ours while keeping a copy: callers classify from it, and the person
  /// standing there still sees it.</summary>
  private static async Task<string> Echo(StreamReader from, CancellationToken ct) {
    var all = new System.Text.StringBuilder();
    var buffer = new char[256];
    int n;
    while ((n = await from.ReadAsync(buffer, ct)) > 0) {
      all.Append(buffer, 0, n);
      Console.Error.Write(buffer, 0, n);
      Console.Error.Flush();
    }
    return all.ToString();
  }
}

/// <summary>Installs the Jalranor Vault CLI with the one-line installer, pointed at the tray's
/// own folder: Process vars scoped to the child, and PATH untouched. Once per process, so the
/// wizard and the first approve request do not race two downloads of the same file.</summary>
public static class VaultInstaller {
  private static readonly SemaphoreSlim Once = new(1, 1);

  /// <summary>A configured path that names the file by itself and currently resolves to nothing
  /// rooted — which is what PATH lookup does when PATH has no such file.</summary>
  public static bool Needed(string configured, string resolved) =>
    string.Equals(configured, "vault.exe", StringComparison.OrdinalIgnoreCase) && !Path.IsPathRooted(resolved);

  /// <summary>Installs when needed, waits for whoever else may be installing, and re-checks — a
  /// second caller that found the file already here has no business running the installer
  /// again.</summary>
  public static async Task<string> EnsureAsync(TraySettings settings, ITrayLog log, CancellationToken ct) {
    if (!Needed(settings.VaultExe, settings.ResolvedVaultExe)) return settings.ResolvedVaultExe;
    await Once.WaitAsync(ct);
    try {
      if (!Needed(settings.VaultExe, settings.ResolvedVaultExe)) return settings.ResolvedVaultExe;
      var (path, err) = await InstallAsync(log, false, ct);
      return path ?? throw new VaultReadException(err);
    } finally {
      Once.Release();
    }
  }

  /// <summary>Runs the installer into the tray's folder, bounded to five minutes. When not
  /// interactive its output is captured, and on failure the tail of its stderr goes into the
  /// error string.</summary>
  public static async Task<(string? Path, string? Error)> InstallAsync(ITrayLog log, bool interactive, CancellationToken ct) {
    var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    var psi = new ProcessStartInfo("powershell.exe") {
      UseShellExecute = false,
      CreateNoWindow = !interactive,
      RedirectStandardOutput = !interactive, RedirectStandardError = !interactive
    };
    foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                                "-Command", "irm https://vault.example/install/vault.ps1 | iex" })
      psi.ArgumentList.Add(arg);
    psi.Environment["INSTALL_DIR"] = dir;
    psi.Environment["NO_MODIFY_PATH"] = "1";     // the tray's folder is its own; PATH is not for tray apps
    log.Line("henter vault.exe til " + dir + " …");
    try {
      using var proc = Process.Start(psi)!;
      // Interactive runs leave the installer's output on the console.
      var tail = interactive ? null : Task.WhenAll(proc.StandardOutput.ReadToEndAsync(ct), proc.StandardError.ReadToEndAsync(ct));
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
      timeout.CancelAfter(TimeSpan.FromMinutes(5));    // a dead link or proxy must not hold the caller hostage
      try { await proc.WaitForExitAsync(timeout.Token); } catch (OperationCanceledException) {
        try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        if (ct.IsCancellationRequested) throw;
        return (null, "installeren af vault.exe svarede ikke inden 5 min");
      }
      if (proc.ExitCode != 0) {
        var why = tail == null ? "" : (await tail)[1].Trim();
        if (why.Length > 200) why = why[..200] + "…";
        return (null, $"installeren af vault.exe fejlede (kode {proc.ExitCode}){(why.Length > 0 ? ": " + why : "")}");
      }
      if (tail != null) await tail;
    } catch (System.ComponentModel.Win32Exception ex) { return (null, "powershell.exe kunne ikke startes: " + ex.Message); }

    var path = Path.Combine(dir, "vault.exe");
    if (!File.Exists(path)) return (null, "installeren sluttede, men " + path + " findes ikke");
    log.Line("vault.exe hentet: " + path);
    return (path, null);
  }
}

/// <summary>A parsed vault reference.</summary>
public sealed record VaultRef(
  string Param,
  string Vault,
  string Item,
  string Field,
  IReadOnlyList<string> Hosts,
  bool PasswordInput);
