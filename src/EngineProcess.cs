/*
 * The local browser engine's node process. StartAsync adopts an engine that already answers on the
 * port with this tray's token, refuses a port that another program holds, and otherwise starts
 * node on the engine's server entry with the environment from Engine.EnvFor and waits until the
 * port answers. The process ends with the tray (JobObject) or when disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Jalranor.Services;

namespace Jalranor.BrowserTray;

public sealed class EngineProcess : IDisposable
{
    readonly Process _process;
    EngineProcess(Process process) => _process = process;

    public static async Task<EngineLaunch> StartAsync(string engineDir, IReadOnlyDictionary<string, string> env,
        TimeSpan wait, CancellationToken ct)
    {
        var port = int.Parse(env["PORT"]);
        if (await ListensAsync(port))
        {
            // Noget lytter allerede: en motor fra en tidligere tray med samme token adopteres.
            using var http = TrayHttp.Local(TimeSpan.FromSeconds(5));
            using var probe = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/v1/sessions/-/run");
            probe.Headers.Authorization = new("Bearer", env["BROWSER_API_TOKEN"]);
            try
            {
                using var answer = await http.SendAsync(probe, ct);
                if (answer.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
                    return new(null, EngineStart.Running(adopted: true), port);
            }
            catch (HttpRequestException) { }
            return new(null, EngineStart.PortUnusable($"Port {port} er optaget",
                "Et andet program bruger porten. Luk det, eller vælg en anden port i browserServer i settings.json."), port);
        }

        var start = new ProcessStartInfo(
            File.Exists(Engine.BundledNode(engineDir)) ? Engine.BundledNode(engineDir) : "node",
            $"\"{Engine.ServerEntry(engineDir)}\"")
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = engineDir };
        foreach (var (key, value) in env) start.EnvironmentVariables[key] = value;
        Process? process;
        try { process = Process.Start(start); }
        catch (Exception ex) { return new(null, EngineStart.Failed("Motoren kunne ikke startes", ex.Message), port); }
        if (process is null) return new(null, EngineStart.Failed("Motoren kunne ikke startes", "node startede ikke"), port);
        JobObject.KillOnTrayExit(process);
        var engine = new EngineProcess(process);

        var deadline = DateTime.UtcNow + wait;
        while (DateTime.UtcNow < deadline)
        {
            if (process.HasExited)
                return new(null, EngineStart.Failed("Motoren stoppede under opstart", $"node sluttede med kode {process.ExitCode}"), port);
            if (await ListensAsync(port)) return new(engine, EngineStart.Running(adopted: false), port);
            await Task.Delay(250, ct);
        }
        engine.Dispose();
        return new(null, EngineStart.Failed("Motoren svarede ikke", $"port {port} åbnede ikke inden for {wait.TotalSeconds:0} sekunder"), port);
    }

    static async Task<bool> ListensAsync(int port)
    {
        using var client = new TcpClient();
        try { await client.ConnectAsync(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        try { if (!_process.HasExited) _process.Kill(); } catch (Exception) { /* allerede væk */ }
        _process.Dispose();
    }
}
