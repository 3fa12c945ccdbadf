/*
 * Hosts a local Flash player page inside an embedded WebView2 browser and connects it to a Windows
 * Forms window that has a menu, a status bar and a hidden diagnostics panel. Page assets are
 * served from the application folder through a request filter on a fixed origin. The window and
 * the page talk in both directions: scripts go to the page through ExecuteScriptAsync, and JSON
 * messages come back through Receive. A generation counter is increased on every load and on
 * closing, so that replies and queued work from an older load are dropped. The chosen language is
 * saved to disk and controls every caption, the window title and the menu built from MenuModel.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AlriZo;

internal sealed class Form1 : Form
{
    private const bool DiagnosticsEnabled = true;
    private const string Origin = "https://alice-ruffle.invalid/";
    private readonly Button navigationButton = new() { AutoSize = true };
    private readonly MenuStrip menu = new() { Dock = DockStyle.Top };
    private MenuModel menuModel = new();
    private NavigationForm? navigation;
    private int pageRequest;
    private readonly WebView2 browser = new() { Dock = DockStyle.Fill };
    private readonly ComboBox files = new() { Width = 245, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox languages = new() { Width = 65, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
    private readonly SplitContainer split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel2Collapsed = true };
    private readonly FlowLayoutPanel diagnosticsBar = new() { Dock = DockStyle.Top, Height = 38, Padding = new Padding(4), Visible = false };
    private readonly ToolStripStatusLabel status = new("Başlatılıyor…");
    private readonly string assetFolder = AppContext.BaseDirectory;
    private readonly string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlriZoTest");
    private readonly Button open = new() { Text = "SWF aç", AutoSize = true, Enabled = false };
    private string language = "tr", current = "cover.swf";
    private SiteNetworkBridge? networkBridge;
    private bool ready, closing;
    private int generation;
    private bool suppressLanguageReload;

    /// <summary>
    /// Wires up the controls but does not start the browser; InitializeBrowser runs only once the
    /// window is shown. The language is set before the SelectedIndexChanged handler is attached, so
    /// the initial selection does not trigger a reload.
    /// </summary>
    public Form1()
    {
        Text = WindowTitle();
        ClientSize = new Size(1350, 724);
        MinimumSize = new Size(850, 600);
        KeyPreview = true;
        // F12 is caught through KeyPreview before the focused control sees it, and the key press
        // is suppressed so the browser does not receive it.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F12) { e.Handled = true; e.SuppressKeyPress = true; ToggleDiagnostics(); } };
        Directory.CreateDirectory(dataFolder);
        try
        {
            // A missing or unreadable language file keeps the default "tr", and so does a saved
            // value that IsLanguage rejects.
            var saved = File.ReadAllText(Path.Combine(dataFolder, "language.txt")).Trim();
            if (IsLanguage(saved)) language = saved;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        files.Items.AddRange(Directory.GetFiles(Path.Combine(assetFolder, "files"), "*.swf").Select(Path.GetFileName).OrderBy(k => k).ToArray());
        files.SelectedItem = current;
        languages.Items.AddRange(new object[] { "tr", "en", "ru", "es" });
        languages.SelectedItem = language;
        // The handlers below reach these buttons by position (3 cover, 4 index, 5 dev tools, 6
        // save log), so changing the order here changes what each button does. The navigation
        // button is appended after them, at index 7.
        diagnosticsBar.Controls.AddRange(new Control[] { files, languages, open, new Button { Text = "Kapak", AutoSize = true }, new Button { Text = "İndeks", AutoSize = true }, new Button { Text = "Hata konsolu", AutoSize = true }, new Button { Text = "Günlüğü kaydet", AutoSize = true } });
        split.Panel1.Controls.Add(browser);
        split.Panel2.Controls.Add(log);
        Controls.Add(split);
        Controls.Add(diagnosticsBar);
        Controls.Add(new StatusStrip { Items = { status } });
        Controls.Add(menu);
        MainMenuStrip = menu;
        diagnosticsBar.Controls.Add(navigationButton);
        navigationButton.Click += (_, _) => ShowNavigation();
        RefreshLanguageUi();
        open.Click += async (_, _) => await LoadSwf(files.SelectedItem?.ToString() ?? current);
        diagnosticsBar.Controls[3].Click += async (_, _) => await LoadSwf("cover.swf");
        diagnosticsBar.Controls[4].Click += async (_, _) => await LoadSwf("index.swf");
        languages.SelectedIndexChanged += async (_, _) =>
        {
            if (suppressLanguageReload) return;
            language = languages.Text;
            SaveLanguage();
            RefreshLanguageUi();
            // Reloading through LoadSwf(current) makes the page pick up the new language. Before
            // the page reports ready, only the captions change.
            if (ready) await LoadSwf(current);
        };
        diagnosticsBar.Controls[5].Click += (_, _) => { if (ready) browser.CoreWebView2.OpenDevToolsWindow(); };
        diagnosticsBar.Controls[6].Click += (_, _) =>
        {
            using var dialog = new SaveFileDialog { Filter = "Metin dosyası|*.txt", FileName = "Ruffle-test.txt" };
            if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, log.Text);
        };
        Shown += async (_, _) => await InitializeBrowser();
        // Increasing generation here makes any pending await, polling loop or queued callback see
        // a stale token and stop.
        FormClosing += (_, _) => { closing = true; ++generation; networkBridge?.Dispose(); navigation?.Dispose(); };
    }

    private void ToggleDiagnostics()
    {
        // The log panel is collapsed whenever the bar is hidden, so the two always appear and
        // disappear together.
        diagnosticsBar.Visible = !diagnosticsBar.Visible;
        split.Panel2Collapsed = !diagnosticsBar.Visible;
        // Keeps about 160 px for the log while giving the browser at least 200 px. With a split
        // height of 724, the splitter sits at 564.
        if (diagnosticsBar.Visible) split.SplitterDistance = Math.Max(200, split.Height - 160);
    }

    private void OpenExternalLink(string address)
    {
        // Only absolute http or https addresses are passed to the shell. Anything else, such as a
        // relative path or another scheme, is only logged.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            WriteLog("Açılamayan bağlantı: " + address);
            return;
        }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { WriteLog("Bağlantı açılamadı: " + ex.Message); MessageBox.Show(this, LocalText("Bağlantı açılamadı.", "Could not open the link.", "Не удалось открыть ссылку.", "No se pudo abrir el enlace.")); }
    }

    private static bool IsLanguage(string value) => value is "tr" or "en" or "ru" or "es";

    private void SaveLanguage()
    {
        try { File.WriteAllText(Path.Combine(dataFolder, "language.txt"), language); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { WriteLog("Dil kaydı: " + ex.Message); }
    }

    /// <summary>
    /// The order of setup matters: the request filter and its handlers must be attached before the
    /// first Navigate, otherwise the first request to player.html would not be served from disk. A
    /// missing runtime gets its own message box offering the download page, and any other failure
    /// is logged and shown.
    /// </summary>
    private async Task InitializeBrowser()
    {
        try
        {
            // Browser profile data is kept under the per-user data folder rather than beside the
            // executable.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataFolder, "WebView2"));
            await browser.EnsureCoreWebView2Async(environment);
            var core = browser.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = true;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Every request to the fixed origin is answered from disk by the handler below, so
            // that host never has to exist on the network.
            core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                var uri = new Uri(e.Request.Uri);
                if (!e.Request.Uri.StartsWith(Origin, StringComparison.Ordinal)) return;
                var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
                // The two page files are requested at the root but stored under support/. As an
                // example, "/player.html" resolves to assetFolder\support\player.html.
                var target = relative is "player.html" or "bridge.js" ? "support/" + relative : relative;
                var path = Path.GetFullPath(Path.Combine(assetFolder, target.Replace('/', Path.DirectorySeparatorChar)));
                // A request is served only if the resolved full path still starts with the asset
                // folder, the file exists, and the requested path is under files/ or
                // support/ruffle/ or is one of the two page files. A direct request for
                // support/player.html therefore gets a 404.
                var ok = path.StartsWith(assetFolder, StringComparison.OrdinalIgnoreCase) && File.Exists(path) &&
                    (relative.StartsWith("files/", StringComparison.Ordinal) || relative.StartsWith("support/ruffle/", StringComparison.Ordinal) || relative is "player.html" or "bridge.js");
                var type = Path.GetExtension(relative).ToLowerInvariant() switch
                {
                    ".html" => "text/html; charset=utf-8",
                    ".js" => "text/javascript; charset=utf-8",
                    ".wasm" => "application/wasm",
                    ".swf" => "application/x-shockwave-flash",
                    ".json" => "application/json",
                    _ => "application/octet-stream"
                };
                // A refused or missing file still gets a response: an empty body with status 404.
                // This keeps the request from falling through to the network.
                e.Response = core.Environment.CreateWebResourceResponse(ok ? File.OpenRead(path) : new MemoryStream(), ok ? 200 : 404, ok ? "OK" : "Not Found", "Content-Type: " + type);
                if (!ok) WriteLog("Eksik yerel dosya: " + relative);
            };
            networkBridge = new SiteNetworkBridge(core, WriteLog);
            core.WebMessageReceived += Receive;
            // Any navigation that leaves the origin is cancelled and handed to OpenExternalLink,
            // so the embedded view only ever shows the local player.
            core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Origin, StringComparison.Ordinal)) { e.Cancel = true; OpenExternalLink(e.Uri); } };
            // Popups are never opened inside the application. Their addresses go through the same
            // http/https check as other external links.
            core.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternalLink(e.Uri); };
            core.ProcessFailed += (_, e) => WriteLog("WebView2 süreç hatası: " + e.ProcessFailedKind);
            WriteLog("Ruffle 0.6.0 / WebView2 " + core.Environment.BrowserVersionString);
            core.Navigate(Origin + "player.html");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            status.Text = "Microsoft WebView2 Runtime bulunamadı";
            WriteLog("Kurulu Microsoft Edge WebView2 Runtime bulunamadı.");
            if (MessageBox.Show(this, "Programın çalışması için Microsoft Edge WebView2 Runtime gereklidir.\n\nMicrosoft'un resmi sayfasından Evergreen Standalone Installer (x64) paketini indirip kurun; ardından programı yeniden açın.\n\nİndirme sayfasını açmak ister misiniz?", "Alice Yasası Versiyon 9.1", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section") { UseShellExecute = true }); }
                catch (Exception ex) { WriteLog("İndirme sayfası açılamadı: " + ex.Message); }
            }
        }
        catch (Exception ex) { WriteLog(ex.ToString()); status.Text = "Başlatılamadı"; MessageBox.Show(this, "Alice Yasası başlatılamadı.\nKurulu Microsoft WebView2 Runtime veya uygulama dosyaları başlatılamadı.\n\n" + ex.Message); }
    }

    /// <summary>
    /// Requests are ignored until the page has sent "ready". The name must be a bare file name that
    /// exists under files, so a value with a directory part such as "../x.swf" is rejected.
    /// </summary>
    private async Task LoadSwf(string file)
    {
        if (!ready || closing) return;
        if (!File.Exists(Path.Combine(assetFolder, "files", file)) || file != Path.GetFileName(file)) { WriteLog("Geçersiz SWF: " + file); return; }
        current = file; files.SelectedItem = file; status.Text = LocalText("Yükleniyor…", "Loading…", "Загрузка…", "Cargando…");
        WriteLog("AÇ: " + file + " / " + language);
        // The new generation is passed to the page, which is expected to echo it in later
        // messages. Receive drops any message whose generation no longer matches.
        var token = ++generation;
        // Both strings are JSON-serialized so that quotes or backslashes in them cannot break the
        // script literal.
        try { await browser.ExecuteScriptAsync($"aliceLoad({System.Text.Json.JsonSerializer.Serialize(file)},{System.Text.Json.JsonSerializer.Serialize(language)},{token})"); }
        catch (Exception ex) { WriteLog("Yükleme isteği: " + ex.Message); }
    }

    /// <summary>
    /// Only messages from the exact player page address are handled. "ready" is accepted whatever
    /// its generation, while all other types must carry the current one. Any parse or property
    /// error ends up in the single catch and is logged.
    /// </summary>
    private async void Receive(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (closing || e.Source != Origin + "player.html") return;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
            var root = document.RootElement;
            var type = root.GetProperty("type").GetString() ?? "";
            if (type == "ready") { ready = true; open.Enabled = true; await LoadSwf("cover.swf"); return; }
            if (root.GetProperty("generation").GetInt32() != generation) return;
            if (type == "diagnostics") { ToggleDiagnostics(); return; }
            if (type == "log") WriteLog(root.GetProperty("level").GetString() + ": " + root.GetProperty("text").GetString());
            else if (type == "loaded") { status.Text = SectionTitle(current); WriteLog(root.ToString()); }
            else if (type == "loadError") { status.Text = LocalText("Bölüm yüklenemedi: ", "Could not load section: ", "Не удалось загрузить раздел: ", "No se pudo cargar la sección: ") + current; WriteLog(root.ToString()); }
            else if (type == "flash")
            {
                var method = root.GetProperty("method").GetString()!;
                var args = root.GetProperty("args");
                // Only the first argument is used. A missing argument becomes an empty string, and
                // the log line is cut to 500 characters.
                var value = args.GetArrayLength() > 0 ? args[0].ToString() : "";
                WriteLog("ExternalInterface: " + method + " " + (value.Length > 500 ? value[..500] + "…" : value));
                var token = generation;
                // The reply is deferred with BeginInvoke, and the captured generation is checked
                // again when it runs. A load or close that happened in between therefore cancels
                // the queued action.
                BeginInvoke(new Action(async () =>
                {
                    if (closing || token != generation) return;
                    // The value "exit" is a reserved name that closes the window instead of
                    // loading a file.
                    if (method == "FlashToExe_LoadSwf") { if (value == "exit") Close(); else await LoadSwf(value); }
                    else if (method == "FlashToExe_ChangeLanguage" && IsLanguage(value))
                    {
                        language = value;
                        SaveLanguage();
                        if (languages.Text != value)
                        {
                            // The flag stops the combo box handler from saving and reloading a
                            // second time, because the page has already switched language itself.
                            suppressLanguageReload = true;
                            languages.SelectedItem = value;
                            suppressLanguageReload = false;
                        }
                        RefreshLanguageUi();
                    }
                    else if (method == "FlashToExe_UpdateMenu")
                    {
                        try
                        {
                            // If parsing throws, the previous menu model and menu stay as they
                            // were.
                            menuModel = MenuModel.Parse(value);
                            RefreshLanguageUi();
                            WriteLog("Üst menü güncellendi.");
                        }
                        catch (Exception ex) { WriteLog("Menü verisi okunamadı: " + ex.Message); }
                    }
                    else if (method == "FlashToExe_ShowNavigation") ShowNavigation();
                    else WriteLog("Güncelleme bağlantısı henüz yapılandırılmadı.");
                }));
            }
        }
        catch (Exception ex) { WriteLog("Köprü hatası: " + ex.Message); }
    }

    private string WindowTitle() => language switch
    {
        "ru" => "Закон Alice — Версия 9.1",
        "es" => "Ley de Alice — Versión 9.1",
        "en" => "TorviDex Version 9.1",
        _ => "Alice Yasası Versiyon 9.1"
    };

    /// <summary>
    /// Returns the argument matching the current language, falling back to the Turkish text for any
    /// code other than en, ru or es.
    /// </summary>
    internal string LocalText(string tr, string en, string ru, string es) => language switch
    {
        "en" => en,
        "ru" => ru,
        "es" => es,
        _ => tr
    };

    /// <summary>
    /// Rebuilds the whole menu from menuModel each time, and also refreshes the title, the icon and
    /// the open navigation window.
    /// </summary>
    private void RefreshLanguageUi()
    {
        Text = WindowTitle();
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        navigationButton.Text = LocalText("Navigasyon", "Navigation", "Навигация", "Navegación");
        menu.SuspendLayout();
        try
        {
            // Removed items are disposed one by one, so that repeated rebuilds do not leave old
            // menu items and their handlers behind.
            while (menu.Items.Count > 0)
            {
                var item = menu.Items[0];
                menu.Items.RemoveAt(0);
                item.Dispose();
            }
            // The built-in File menu is added only when no single group in the model already
            // offers both an "exit" entry and a "cover.swf" entry.
            if (!menuModel.Groups.Any(g => g.Items.Any(i => i.File.Equals("exit", StringComparison.OrdinalIgnoreCase)) && g.Items.Any(i => i.File.Equals("cover.swf", StringComparison.OrdinalIgnoreCase))))
            {
                var file = new ToolStripMenuItem(LocalText("Dosya", "File", "Файл", "Archivo"));
                AddMenuEntry(file, LocalText("Kapak", "Cover", "Обложка", "Portada"), "cover.swf");
                AddMenuEntry(file, LocalText("İndeks", "Index", "Указатель", "Índice"), "index.swf");
                file.DropDownItems.Add(new ToolStripSeparator());
                AddMenuEntry(file, LocalText("Kapat", "Exit", "Выход", "Salir"), "exit");
                menu.Items.Add(file);
            }
            foreach (var group in menuModel.Groups)
            {
                var label = MenuModel.Label(group.Titles, language, "");
                // A group with no title for the current language is skipped along with all its
                // items.
                if (string.IsNullOrEmpty(label)) continue;
                var dropdown = new ToolStripMenuItem(label);
                foreach (var item in group.Items)
                {
                    // The reserved entry name "line" becomes a separator instead of a clickable
                    // item.
                    if (item.File.Equals("line", StringComparison.OrdinalIgnoreCase)) dropdown.DropDownItems.Add(new ToolStripSeparator());
                    else AddMenuEntry(dropdown, MenuModel.Label(item.Titles, language, item.File), item.File);
                }
                menu.Items.Add(dropdown);
            }
        }
        finally { menu.ResumeLayout(); }
        navigation?.RefreshLanguage(language);
    }

    private void AddMenuEntry(ToolStripMenuItem group, string title, string file)
    {
        // An entry is enabled only for "exit" or for a bare file name that exists under files.
        // This matches the check in LoadSwf, so a disabled entry is never one that would load.
        var item = new ToolStripMenuItem(title) { Enabled = file.Equals("exit", StringComparison.OrdinalIgnoreCase) || (file == Path.GetFileName(file) && File.Exists(Path.Combine(assetFolder, "files", file))) };
        item.Click += async (_, _) =>
        {
            if (file.Equals("exit", StringComparison.OrdinalIgnoreCase)) Close();
            else await LoadSwf(file);
        };
        group.DropDownItems.Add(item);
    }

    private void ShowNavigation()
    {
        if (closing) return;
        // A navigation window that was closed, and so disposed, is created again. A visible one is
        // hidden instead, so this method works as a toggle.
        if (navigation == null || navigation.IsDisposed) navigation = new NavigationForm(this);
        if (navigation.Visible) { navigation.Hide(); return; }
        navigation.RefreshLanguage(language);
        navigation.Show(this);
        navigation.BringToFront();
    }

    internal string CurrentFile => current;
    internal string SectionTitle(string file) => menuModel.SectionTitle(file, language);
    internal int CurrentGeneration => generation;

    /// <summary>
    /// Maps a fixed point on a 1350×700 stage to screen coordinates. The stage is scaled to fit the
    /// browser and centred in it. With a 1350×800 client area the scale is 1, which gives the
    /// client point (765, 300). With 2700×1400 the scale is 2, which gives (1530, 500).
    /// </summary>
    internal Point NavigationAnchor()
    {
        const double sourceWidth = 1350, sourceHeight = 700, sourceAnchorX = 765, sourceAnchorY = 250;
        var scale = Math.Min(browser.ClientSize.Width / sourceWidth, browser.ClientSize.Height / sourceHeight);
        return browser.PointToScreen(new Point(
            (int)Math.Round((browser.ClientSize.Width - sourceWidth * scale) / 2 + sourceAnchorX * scale),
            (int)Math.Round((browser.ClientSize.Height - sourceHeight * scale) / 2 + sourceAnchorY * scale)));
    }

    /// <summary>
    /// The script result arrives as JSON, and the page number may come back either as a number or
    /// as a numeric string. Any other result, a stale generation or a failure returns 0.
    /// </summary>
    internal async Task<int> GetPageAsync()
    {
        if (!ready || closing) return 0;
        var token = generation;
        try
        {
            var raw = await browser.ExecuteScriptAsync("aliceCall('ExeToFlash_GetPage')");
            if (closing || token != generation) return 0;
            using var document = System.Text.Json.JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Number &&
                document.RootElement.TryGetInt32(out var value)) return value;
            if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.String &&
                int.TryParse(document.RootElement.GetString(), out value)) return value;
        }
        catch (Exception ex) { WriteLog("Sayfa bilgisi: " + ex.Message); }
        return 0;
    }

    /// <summary>
    /// Every call increases pageRequest, so a newer bookmark request silently stops an older one
    /// that is still polling. If the file could not be loaded, current stays unchanged and the
    /// method returns without trying to change the page.
    /// </summary>
    internal async Task GoBookmarkAsync(string file, int page)
    {
        if (!ready || closing || page < 1) return;
        var request = ++pageRequest;
        if (!string.Equals(file, current, StringComparison.OrdinalIgnoreCase))
            await LoadSwf(file);
        if (!string.Equals(file, current, StringComparison.OrdinalIgnoreCase)) return;
        var token = generation;
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Retries every 100 ms for up to 10 seconds, because a freshly loaded file may not accept
        // page changes at once. A page counts as reached either when the call returns the JSON
        // literal true or when reading the page back gives the target.
        while (!closing && token == generation && request == pageRequest && DateTime.UtcNow < deadline)
        {
            try
            {
                var raw = await browser.ExecuteScriptAsync($"aliceCall('ExeToFlash_GoToPage',{page})");
                if (closing || token != generation || request != pageRequest) return;
                if (raw == "true" || await GetPageAsync() == page)
                {
                    WriteLog($"Navigasyon: {file}, sayfa {page}");
                    return;
                }
            }
            catch (Exception ex) { WriteLog("Sayfaya geçiş: " + ex.Message); }
            await Task.Delay(100);
        }
        // The failure message is shown only if this request was not replaced by a newer one, was
        // not overtaken by a newer load, and the window is not closing.
        if (!closing && token == generation && request == pageRequest)
            MessageBox.Show(this, LocalText("Kayıtlı sayfaya geçilemedi.", "Could not open the saved page.", "Не удалось открыть сохранённую страницу.", "No se pudo abrir la página guardada."));
    }

    private void WriteLog(string text)
    {
        if (closing) return;
        // Once the log grows past 400,000 characters it is cleared entirely instead of being
        // trimmed.
        if (log.TextLength > 400000) log.Clear();
        log.AppendText(DateTime.Now.ToString("HH:mm:ss ") + text + Environment.NewLine);
    }
}
