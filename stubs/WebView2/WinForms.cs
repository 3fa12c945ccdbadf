// Stand-in for the WebView2 SDK's WinForms control (Microsoft.Web.WebView2.WinForms), compiled where the build is not on Windows.
// It paints the frames of the headless Chromium page (its screencast) and hands mouse and keyboard input to that page.
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;
using PuppeteerSharp.Input;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private static readonly Dictionary<Keys, string> KeyNames = new()
    {
        [Keys.Left] = "ArrowLeft", [Keys.Right] = "ArrowRight", [Keys.Up] = "ArrowUp", [Keys.Down] = "ArrowDown", [Keys.Back] = "Backspace",
        [Keys.Enter] = "Enter", [Keys.Escape] = "Escape", [Keys.Tab] = "Tab", [Keys.Delete] = "Delete", [Keys.Home] = "Home", [Keys.End] = "End"
    };
    private Image? frame;
    private Task input = Task.CompletedTask;

    public WebView2() { SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint, true); BackColor = Color.Black; }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        if (CoreWebView2 != null) return;
        // A null environment fails here, whereas WebView2 creates a default environment when given
        // null.
        var page = (await environment.Browser.PagesAsync()).FirstOrDefault() ?? await environment.Browser.NewPageAsync();
        var core = new CoreWebView2(this, environment, page);
        await core.StartAsync();
        CoreWebView2 = core;
        await Resized();
        page.Client.MessageReceived += (_, e) =>
        {
            if (e.MessageID != "Page.screencastFrame") return;
            var data = (JsonElement)e.MessageData;
            _ = page.Client.SendAsync("Page.screencastFrameAck", new { sessionId = data.GetProperty("sessionId").GetInt32() });
            var image = Image.FromStream(new MemoryStream(Convert.FromBase64String(data.GetProperty("data").GetString()!)));
            try { BeginInvoke(new Action(() => { frame?.Dispose(); frame = image; Invalidate(); })); }
            catch (InvalidOperationException) { image.Dispose(); }
        };
        await page.Client.SendAsync("Page.startScreencast", new { format = "jpeg", quality = 85 });
    }

    public Task<string> ExecuteScriptAsync(string script) => CoreWebView2.ExecuteScriptAsync(script);

    private Task Resized() => CoreWebView2?.Page.SetViewportAsync(new ViewPortOptions { Width = Math.Max(1, ClientSize.Width), Height = Math.Max(1, ClientSize.Height) }) ?? Task.CompletedTask;

    // Input keeps its order: each call waits for the one before it.
    private void Send(Func<IPage, Task> action)
    {
        if (CoreWebView2 is { } core) input = input.ContinueWith(_ => action(core.Page)).Unwrap();
    }

    private static MouseButton Button(MouseButtons button) => button switch { MouseButtons.Right => MouseButton.Right, MouseButtons.Middle => MouseButton.Middle, _ => MouseButton.Left };

    protected override void OnResize(EventArgs e) { base.OnResize(e); _ = Resized(); }
    protected override void OnPaint(PaintEventArgs e) { if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Send(p => p.Mouse.MoveAsync(e.X, e.Y)); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); Send(p => p.Mouse.DownAsync(new ClickOptions { Button = Button(e.Button) })); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Send(p => p.Mouse.UpAsync(new ClickOptions { Button = Button(e.Button) })); }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Send(p => p.Mouse.WheelAsync(0, -e.Delta)); }
    protected override bool IsInputKey(Keys keyData) => true;
    /// <summary>
    /// Only the keys in KeyNames are sent as key presses, so modifier keys and shortcuts never
    /// reach the page, unlike in WebView2, and printable text goes through OnKeyPress instead.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (KeyNames.TryGetValue(e.KeyCode, out var key)) Send(p => p.Keyboard.DownAsync(key)); }
    protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); if (KeyNames.TryGetValue(e.KeyCode, out var key)) Send(p => p.Keyboard.UpAsync(key)); }
    protected override void OnKeyPress(KeyPressEventArgs e) { base.OnKeyPress(e); if (!char.IsControl(e.KeyChar)) Send(p => p.Keyboard.SendCharacterAsync(e.KeyChar.ToString())); }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { CoreWebView2?.Environment.Close(); frame?.Dispose(); }
        base.Dispose(disposing);
    }
}
