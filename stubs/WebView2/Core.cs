// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core), compiled where the build is not on Windows.
// Only the members that AlriZo calls; the browser's work is handed to Debian's Chromium through PuppeteerSharp.
using System.Net;
using System.Text.RegularExpressions;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException(string message) : Exception(message);

public enum CoreWebView2WebResourceContext { All }
public enum CoreWebView2ProcessFailedKind { RenderProcessExited }

public sealed class CoreWebView2Environment
{
    internal IBrowser Browser { get; }
    internal string Executable { get; }
    public string BrowserVersionString { get; }
    private CoreWebView2Environment(IBrowser browser, string executable, string version) { Browser = browser; Executable = executable; BrowserVersionString = version; }

    // Like WebView2, the browser's folder may also come from WEBVIEW2_BROWSER_EXECUTABLE_FOLDER; Chromium is looked for there.
    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        // The folder must hold an executable named chromium, and /usr/bin is used when neither the
        // argument nor the variable names one, while WebView2 looks for its own runtime there and
        // otherwise uses the installed one.
        var executable = Path.Combine(browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? "/usr/bin", "chromium");
        if (!File.Exists(executable)) throw new WebView2RuntimeNotFoundException("Chromium bulunamadı: " + executable);
        var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = executable, Headless = true, UserDataDir = userDataFolder, DefaultViewport = null,
            Args = ["--no-sandbox", "--disable-gpu", "--disable-quic", "--disable-background-networking", "--disable-component-update", "--no-first-run", "--disable-sync"]
        }).ConfigureAwait(false);
        var version = await browser.GetVersionAsync().ConfigureAwait(false);
        return new CoreWebView2Environment(browser, executable, version.Substring(version.IndexOf('/') + 1));
    }

    /// <summary>
    /// The reasonPhrase argument is ignored here, while WebView2 sends it as the response's status
    /// text.
    /// </summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) => new(content, statusCode, headers);

    internal void Close() { try { Task.Run(() => Browser.CloseAsync()).Wait(5000); } catch (AggregateException) { } if (Browser.Process is { HasExited: false } process) process.Kill(); }
}

/// <summary>
/// Only AreDevToolsEnabled is read in this stub, so the context menu and accelerator key settings
/// change nothing, unlike in WebView2.
/// </summary>
public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}

public sealed class CoreWebView2
{
    /// <summary>
    /// Pages get only postMessage on window.chrome.webview, with no addEventListener as WebView2
    /// gives, so nothing here carries messages from the host to the page.
    /// </summary>
    private const string Host = "window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: m => __webviewPost(location.href, JSON.stringify(m)) };" +
        "window.open = u => { __webviewOpen(new URL(u, location.href).href); return null; };";
    private readonly Control owner;
    private readonly IPage page;
    private readonly List<Regex> filters = [];
    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    internal CoreWebView2(Control owner, CoreWebView2Environment environment, IPage page) { this.owner = owner; Environment = environment; this.page = page; }

    internal async Task StartAsync()
    {
        page.Request += (_, e) => _ = Task.Run(() => Intercept(e.Request));
        // Any page error is raised as RenderProcessExited, while WebView2 reports several kinds of
        // process failure.
        page.Error += (_, _) => Raise(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.RenderProcessExited)));
        await page.ExposeFunctionAsync<string, string, bool>("__webviewPost", (source, json) => { Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, json)), false); return true; });
        // The stand-in opens no windows of its own: window.open only asks the host, as NewWindowRequested does.
        await page.ExposeFunctionAsync<string, bool>("__webviewOpen", uri => { Raise(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri)), false); return true; });
        await page.EvaluateExpressionOnNewDocumentAsync(Host);
        await page.SetRequestInterceptionAsync(true);
    }

    // Every event reaches its handlers on the UI thread, as in WebView2.
    private void Raise(Action action, bool wait = true)
    {
        try { if (wait) owner.Invoke(action); else owner.BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private async Task Intercept(IRequest request)
    {
        try
        {
            if (request.IsNavigationRequest && request.Frame == page.MainFrame)
            {
                var navigation = new CoreWebView2NavigationStartingEventArgs(request.Url);
                Raise(() => NavigationStarting?.Invoke(this, navigation));
                if (navigation.Cancel) { await request.AbortAsync(RequestAbortErrorCode.Aborted); return; }
            }
            if (filters.Any(f => f.IsMatch(request.Url)))
            {
                var body = request.PostData is string data ? new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data)) : null;
                var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(request.Url, request.Method.Method, request.Headers, body));
                Raise(() => WebResourceRequested?.Invoke(this, args));
                await args.Completion;
                if (args.Response is { } response) { await request.RespondAsync(response.ToData()); return; }
            }
            await request.ContinueAsync();
        }
        catch (Exception ex) when (ex is PuppeteerException or ObjectDisposedException) { }
    }

    /// <summary>
    /// The context argument is ignored, so a filter matches requests of every resource kind.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
        filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));

    public void Navigate(string uri) => _ = page.GoToAsync(uri).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

    internal async Task<string> ExecuteScriptAsync(string script) =>
        await page.EvaluateFunctionAsync<string>("s => { try { return JSON.stringify((0, eval)(s)) ?? 'null'; } catch { return 'null'; } }", script);

    // Chromium's DevTools for the page, in a window of a Chromium of its own.
    public void OpenDevToolsWindow()
    {
        if (!Settings.AreDevToolsEnabled) return;
        var endpoint = new Uri(Environment.Browser.WebSocketEndpoint);
        var devtools = $"http://{endpoint.Authority}/devtools/inspector.html?ws={endpoint.Authority}/devtools/page/{((PuppeteerSharp.Cdp.CdpTarget)page.Target).TargetId}";
        var profile = Path.Combine(Path.GetTempPath(), "AlriZo-DevTools");
        System.Diagnostics.Process.Start(Environment.Executable, $"--no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --user-data-dir=\"{profile}\" --app=\"{devtools}\"");
    }

    internal IPage Page => page;
}

public sealed class CoreWebView2Deferral : IDisposable
{
    private readonly TaskCompletionSource<bool> done = new();
    internal Task Task => done.Task;
    public void Complete() => done.TrySetResult(true);
    public void Dispose() => Complete();
}

public sealed class CoreWebView2HttpRequestHeaders(IDictionary<string, string> headers)
{
    public bool Contains(string name) => headers.Keys.Any(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
    public string GetHeader(string name) => headers.First(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
}

public sealed class CoreWebView2WebResourceRequest(string uri, string method, IDictionary<string, string> headers, Stream? content)
{
    public string Uri { get; } = uri;
    public string Method { get; } = method;
    public CoreWebView2HttpRequestHeaders Headers { get; } = new(headers);
    public Stream? Content { get; } = content;
}

public sealed class CoreWebView2WebResourceResponse(Stream content, int statusCode, string headers)
{
    internal ResponseData ToData()
    {
        using var body = new MemoryStream();
        using (content) content.CopyTo(body);
        var fields = headers.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries).Select(h => h.Split([':'], 2)).ToDictionary(h => h[0].Trim(), h => (object)h[1].Trim(), StringComparer.OrdinalIgnoreCase);
        return new ResponseData { Status = (HttpStatusCode)statusCode, BodyData = body.ToArray(), Headers = fields };
    }
}

public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    private CoreWebView2Deferral? deferral;
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
    public CoreWebView2Deferral GetDeferral() => deferral ??= new CoreWebView2Deferral();
    internal Task Completion => deferral?.Task ?? Task.CompletedTask;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = json;
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    /// <summary>
    /// Handled is never read here, so no window opens whatever a handler does, while WebView2 opens
    /// a new window when Handled stays false.
    /// </summary>
    public bool Handled { get; set; }
}

public sealed class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } = kind;
}
