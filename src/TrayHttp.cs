/*
 * The tray's HTTP clients. Local talks to the engine on this machine and never goes through a proxy;
 * Remote talks to outside services through the machine's usual proxy settings.
 */
namespace Jalranor.BrowserTray;

public static class TrayHttp
{
    public static HttpClient Local(TimeSpan timeout) =>
        new(new HttpClientHandler { UseProxy = false }) { Timeout = timeout };

    public static HttpClient Remote(TimeSpan timeout) => new() { Timeout = timeout };
}
