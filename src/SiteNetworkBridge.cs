/*
 * Intercepts WebView2 requests for two hosts' news and message-board paths and serves them through
 * its own HttpClient instead of the browser. The constructor registers the URL filters and the
 * handler. Each matching request is deferred, forwarded with only Accept, plus Content-Type and
 * the body for POST, and answered with the upstream body, status and content type plus fixed CORS
 * headers. OPTIONS gets an empty 204, and other methods besides GET and POST get a 405. Dispose
 * unhooks the handler and disposes the client.
 */
using System.IO; using System.Net; using System.Net.Http; using Microsoft.Web.WebView2.Core;
namespace AlriZo;
internal sealed class SiteNetworkBridge : IDisposable
{
    /// <summary>
    /// Header block added to every response built here; each line ends in CRLF so more headers can
    /// be appended after it.
    /// </summary>
    private const string Cors =
        "Access-Control-Allow-Origin: https://alice-ruffle.invalid\r\n" +
        "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
        "Access-Control-Allow-Headers: Content-Type, Accept, X-Requested-With\r\n" +
        "Access-Control-Allow-Credentials: true\r\n" +
        "Cache-Control: no-store\r\n";
    /// <summary>
    /// Redirects are not followed and cookies are not sent, so 3xx responses reach the Location
    /// check below; each request gives up after 25 seconds.
    /// </summary>
    private readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(25) };
    private readonly CoreWebView2 core; private readonly Action<string> log; private bool disposed;
    internal SiteNetworkBridge(CoreWebView2 core, Action<string> log) { this.core = core; this.log = log; foreach (string host in new[] { "flash-portal.example", "www.flash-portal.example" }) foreach (string p in new[] { "news/", "message_board/" }) core.AddWebResourceRequestedFilter("https://" + host + "/" + p + "*", CoreWebView2WebResourceContext.All); core.WebResourceRequested += Requested; }
    /// <summary>
    /// The filters are wildcard patterns, so this re-checks scheme, default port, host and path
    /// prefix on the parsed URI; it also vets redirect targets.
    /// </summary>
    private static bool IsAllowed(Uri uri){ return uri.Scheme == "https" && uri.IsDefaultPort && (uri.Host is "flash-portal.example" or "www.flash-portal.example") && (uri.AbsolutePath.StartsWith("/news/", StringComparison.Ordinal) || uri.AbsolutePath.StartsWith("/message_board/", StringComparison.Ordinal)); }
    private async void Requested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {        if (disposed || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? uri) || !IsAllowed(uri)) return;
        // The deferral keeps WebView2 waiting across the awaits; the finally block releases it on
        // every path.
        CoreWebView2Deferral deferral = e.GetDeferral(); string method = e.Request.Method.ToUpperInvariant();
        try
        {
            if (method == "OPTIONS") { e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 204, "No Content", Cors); return; }
            if (method is not "GET" and not "POST") { e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 405, "Method Not Allowed", Cors); return; }
            using HttpRequestMessage request = new(new HttpMethod(method), uri);
            if (e.Request.Headers.Contains("Accept")) request.Headers.TryAddWithoutValidation("Accept", e.Request.Headers.GetHeader("Accept"));
            // A seekable body is rewound before copying; a POST with no content is still sent with
            // an empty byte body.
            if (method == "POST") { using MemoryStream body = new(); if (e.Request.Content is not null) { if (e.Request.Content.CanSeek) e.Request.Content.Position = 0; await e.Request.Content.CopyToAsync(body); } request.Content = new ByteArrayContent(body.ToArray()); if (e.Request.Headers.Contains("Content-Type")) request.Content.Headers.TryAddWithoutValidation("Content-Type", e.Request.Headers.GetHeader("Content-Type")); }
            log("AĞ: " + method + " " + uri.AbsolutePath);
            using HttpResponseMessage response = await client.SendAsync(request); if (disposed) return;
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            string headers = Cors + "Content-Type: " + (response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream");
            // A relative Location is resolved against the request URI, so "/news/2" from /news/1
            // becomes an absolute URL on the same host; a target outside the allowed set throws
            // and is answered as 502.
            if (response.Headers.Location is Uri location) { Uri next = location.IsAbsoluteUri ? location : new Uri(uri, location); if (!IsAllowed(next)) throw new IOException("Sunucunun yönlendirmesi izinli haber/mesaj adreslerinin dışında."); headers += "\r\nLocation: " + next.AbsoluteUri; }
            e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(bytes), (int)response.StatusCode, response.ReasonPhrase ?? "Response", headers);
            log("AĞ YANITI: " + ((int)response.StatusCode).ToString() + " / " + bytes.Length.ToString() + " bayt / " + uri.AbsolutePath);        }
        catch (Exception ex) { if (disposed) return; log("AĞ HATASI: " + method + " " + uri.AbsolutePath + " / " + ex.Message); e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("Site request failed.")), 502, "Bad Gateway", Cors + "Content-Type: text/plain; charset=utf-8"); }
        finally { deferral.Dispose(); }
    }
    /// <summary>
    /// Repeated calls do nothing; handlers still in flight see disposed and return without setting
    /// a response.
    /// </summary>
    public void Dispose(){ if (disposed) return; disposed = true; core.WebResourceRequested -= Requested; client.Dispose(); }
}
