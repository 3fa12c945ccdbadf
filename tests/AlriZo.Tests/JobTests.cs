/*
 * Starts the whole program and checks each job end to end. Each test opens it through Running,
 * which runs the entry point on a shared UI thread and, unless told not to, waits for cover.swf to
 * load. The test then acts on the window through Form1's private fields and on the page through
 * scripts run in the embedded browser. Most checks wait for text to appear in the log or the
 * status label, because the page, the host and the SWF answer each other asynchronously.
 */
namespace AlriZo.Tests;

// One test a job, through Form1 as Program starts it; where a job starts in the SWF, the page does what Ruffle does for it.
public class JobTests
{
    /// <summary>
    /// Turns one menu level into its texts, with each separator written as "-" so the expected
    /// arrays show where the lines fall; it reads controls, so every caller wraps it in app.On to
    /// run it on the UI thread.
    /// </summary>
    private static string[] MenuTexts(ToolStripItemCollection items) => items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "-" : i.Text).ToArray();

    [Fact]
    public void Start_ShowsCoverInTheSavedLanguageWithMenuAndStatus()
    {
        using var app = new Running();
        // Running deletes language.txt first, so the window opens in the default language, which
        // the log line below names as tr.
        Assert.Equal("Alice Yasası Versiyon 9.1", app.On(() => app.Form.Text));
        var menu = app.Field<MenuStrip>("menu");
        Assert.Equal(["Dosya"], app.On(() => MenuTexts(menu.Items)));
        // The index is the second entry of this list, and the other tests open index.swf through
        // DropDownItems[1].
        Assert.Equal(["Kapak", "İndeks", "-", "Kapat"], app.On(() => MenuTexts(((ToolStripMenuItem)menu.Items[0]).DropDownItems)));
        // Owner is the status strip; if it had no owner the value would be null and the assertion
        // would fail.
        Assert.True(app.On(() => app.Field<ToolStripStatusLabel>("status").Owner?.Visible));
        // The trailing space leaves room for whatever runtime version follows it in the log.
        app.LogHas("Ruffle 0.6.0 / WebView2 ");
        app.LogHas("AÇ: cover.swf / tr");
        // ExecuteScriptAsync returns JSON, so the address comes back wrapped in its quotes.
        Assert.Equal("\"https://alice-ruffle.invalid/player.html\"", app.Script("location.href"));
    }

    // A synchronous request of the page, answered through Form1's handlers: [status, content type].
    private static string Request(Running app, string method, string url) =>
        app.Script($"(() => {{ const x = new XMLHttpRequest(); x.open('{method}', '{url}', false); try {{ x.send(); }} catch {{ return [0, '']; }} return [x.status, x.getResponseHeader('Content-Type') || '']; }})()");

    [Fact]
    public void ServeFiles_GivesPlayerFilesWithTheirTypesAndLogsTheRestAsMissing()
    {
        using var app = new Running();
        Assert.Equal("[200,\"text/html; charset=utf-8\"]", Request(app, "GET", "player.html"));
        Assert.Equal("[200,\"text/javascript; charset=utf-8\"]", Request(app, "GET", "bridge.js"));
        Assert.Equal("[200,\"text/javascript; charset=utf-8\"]", Request(app, "GET", "support/ruffle/ruffle.js"));
        Assert.Equal("[200,\"application/x-shockwave-flash\"]", Request(app, "GET", "files/index.swf"));
        // bridge.js is served at the root but refused under support/, so requests match on the
        // full path and not on the file name alone.
        Assert.StartsWith("[404,", Request(app, "GET", "support/bridge.js"));
        // A missing SWF under files/ gets a 404 and is also written to the log, which the next
        // line waits for.
        Assert.StartsWith("[404,", Request(app, "GET", "files/none.swf"));
        app.LogHas("Eksik yerel dosya: files/none.swf");
    }

    [Fact]
    public void OpenSection_FromFileMenuAndFromTheSwf_RefusesNonFilesAndExits()
    {
        using var app = new Running();
        // The log line appears as soon as the open starts, so the status is waited on separately
        // before the next step.
        app.On(() => ((ToolStripMenuItem)app.Field<MenuStrip>("menu").Items[0]).DropDownItems[1].PerformClick());
        app.LogHas("AÇ: index.swf / tr");
        Running.Until(() => app.Status == "index", "index.swf yüklenmedi");
        // Names that are not existing SWF files, including a path that climbs out of the folder,
        // are logged and refused, and the loaded section stays as it was.
        app.Script("FlashToExe_LoadSwf('none.swf')");
        app.LogHas("Geçersiz SWF: none.swf");
        app.Script("FlashToExe_LoadSwf('../AlriZo.exe')");
        app.LogHas("Geçersiz SWF: ../AlriZo.exe");
        Assert.Equal("index", app.Status);
        // exit is called through setTimeout, so the script returns its own result before the
        // window starts to close.
        app.Script("setTimeout(() => FlashToExe_LoadSwf('exit'))");
        // When the window closes the entry point returns, which sets the event that Dispose waits
        // on.
        Running.Until(() => app.Form.IsDisposed, "pencere kapanmadı");
    }

    [Fact]
    public void ChangeLanguage_FromTheSwfIsSavedAndRestoredAndFromTheBarReloads()
    {
        using (var app = new Running())
        {
            // The first start saves the language chosen by the SWF, and the second start reads it
            // back.
            app.Script("FlashToExe_ChangeLanguage('en')");
            Running.Until(() => app.On(() => app.Form.Text) == "TorviDex Version 9.1", "başlık değişmedi");
            Assert.Equal("File", app.On(() => app.Field<MenuStrip>("menu").Items[0].Text));
            // The file holds only the language code, with no newline after it.
            Assert.Equal("en", File.ReadAllText(Path.Combine(Running.DataFolder, "language.txt")));
            // Asking for de does not change the title; it leads to the log line below.
            app.Script("FlashToExe_ChangeLanguage('de')");
            app.LogHas("Güncelleme bağlantısı henüz yapılandırılmadı.");
        }
        // keepLanguage stops Running from deleting language.txt, so this start opens in en.
        using (var app = new Running(keepLanguage: true))
        {
            Assert.Equal("TorviDex Version 9.1", app.On(() => app.Form.Text));
            // Choosing an item in this list reloads cover.swf in that language and also saves the
            // choice, as the next three checks show.
            app.On(() => app.Field<ComboBox>("languages").SelectedItem = "ru");
            app.LogHas("AÇ: cover.swf / ru");
            Assert.Equal("Закон Alice — Версия 9.1", app.On(() => app.Form.Text));
            Assert.Equal("ru", File.ReadAllText(Path.Combine(Running.DataFolder, "language.txt")));
        }
    }

    [Fact]
    public void UpdateMenu_BuildsTheSwfMenuAndLogsBadXml()
    {
        using var app = new Running();
        // Under title 1, line becomes a separator, none.swf is shown disabled and exit stays
        // enabled. Title 2's only item has just an en label, so in tr it falls back to Index.
        const string xml = "<menu><titleItem id='1'><tr>Bölümler</tr><en>Sections</en></titleItem><titleItem id='2'><tr>Yardım</tr></titleItem>" +
            "<subMenu parentId='1'><subItem><file>cover.swf</file><tr>Kapak</tr></subItem><subItem><file>line</file></subItem>" +
            "<subItem><file>none.swf</file><tr>Eksik</tr></subItem><subItem><file>exit</file><tr>Çıkış</tr></subItem></subMenu>" +
            "<subMenu parentId='2'><subItem><file>index.swf</file><en>Index</en></subItem></subMenu></menu>";
        // The XML is JSON-encoded so that its quotes and non-ASCII letters reach the page intact
        // as a string literal.
        app.Script($"FlashToExe_UpdateMenu({System.Text.Json.JsonSerializer.Serialize(xml)})");
        app.LogHas("Üst menü güncellendi.");
        var menu = app.Field<MenuStrip>("menu");
        Assert.Equal(["Bölümler", "Yardım"], app.On(() => MenuTexts(menu.Items)));
        var sections = app.On(() => ((ToolStripMenuItem)menu.Items[0]).DropDownItems.Cast<ToolStripItem>().ToArray());
        Assert.Equal(["Kapak", "-", "Eksik", "Çıkış"], sections.Select(i => i is ToolStripSeparator ? "-" : i.Text));
        // Indexes 0, 2 and 3 skip the separator at index 1.
        Assert.Equal([true, false, true], new[] { 0, 2, 3 }.Select(i => app.On(() => sections[i].Enabled)));
        Assert.Equal("Index", app.On(() => ((ToolStripMenuItem)menu.Items[1]).DropDownItems[0].Text));
        // XML that cannot be read is logged, and the menu built before it stays, as the count of 2
        // shows.
        app.Script("FlashToExe_UpdateMenu('<menu><titleItem>')");
        app.LogHas("Menü verisi okunamadı: ");
        Assert.Equal(2, app.On(() => menu.Items.Count));
    }

    [Fact]
    public void Navigation_OpensTogglesAddsGoesDeletesAndFollowsTheLanguage()
    {
        using var app = new Running();
        app.PressF12();
        app.On(() => app.Field<Button>("navigationButton").PerformClick());
        var navigation = app.Field<NavigationForm>("navigation");
        Running.Until(() => app.On(() => navigation.Visible), "navigasyon açılmadı");
        Button Button(string name) => Running.Field<Button>(navigation, name);
        var list = Running.Field<ListView>(navigation, "list");
        string[] Rows() => app.On(() => list.Items.Cast<ListViewItem>().Select(i => i.Text + "/" + i.SubItems[1].Text).ToArray());
        // The SWF's ExternalInterface.addCallback, as Ruffle sets it on the player element.
        app.Script("const player = document.querySelector('ruffle-player'); let page = 4; Object.defineProperty(player, 'ExeToFlash_GetPage', { value: () => page, configurable: true });" +
            "Object.defineProperty(player, 'ExeToFlash_GoToPage', { value: p => { page = p; return true; }, configurable: true })");
        // Add takes the page from the stub above (4) and the section from the loaded SWF, which
        // gives the row cover/4.
        app.On(() => Button("add").PerformClick());
        Running.Until(() => Rows().Length == 1, "yer imi eklenmedi");
        // Adding the same section and page again does not add a second row; the sleep gives a
        // duplicate time to appear before the rows are checked, and the existing row ends up
        // selected.
        app.On(() => Button("add").PerformClick());
        Thread.Sleep(500);
        Assert.Equal(["cover/4"], Rows());
        Assert.True(app.On(() => list.Items[0].Selected));
        app.On(() => ((ToolStripMenuItem)app.Field<MenuStrip>("menu").Items[0]).DropDownItems[1].PerformClick());
        Running.Until(() => app.Status == "index", "index.swf yüklenmedi");
        // Go, pressed while index.swf is loaded, reopens cover.swf and goes to page 4; the pattern
        // then checks that the two opens came in that order.
        app.On(() => Button("go").PerformClick());
        app.LogHas("Navigasyon: cover.swf, sayfa 4");
        Assert.Matches("AÇ: index.swf / tr[\\s\\S]*AÇ: cover.swf / tr", app.Log);
        // A language change made in the page also relabels the navigation window while it is open.
        app.Script("FlashToExe_ChangeLanguage('es')");
        Running.Until(() => app.On(() => Button("add").Text) == "Añadir", "etiketler değişmedi");
        Assert.Equal(["Navegación", "Sección", "Página"], app.On(() => new[] { navigation.Text, list.Columns[0].Text, list.Columns[1].Text }));
        // The row is still selected, so remove leaves the list empty.
        app.On(() => Button("remove").PerformClick());
        Assert.Empty(Rows());
        // ShowNavigation toggles the window: the first call hides it and the second shows it
        // again.
        app.Script("FlashToExe_ShowNavigation()");
        Running.Until(() => !app.On(() => navigation.Visible), "navigasyon kapanmadı");
        app.Script("FlashToExe_ShowNavigation()");
        Running.Until(() => app.On(() => navigation.Visible), "navigasyon yeniden açılmadı");
    }

    [Fact]
    public void NetworkBridge_AnswersOptionsRefusesOtherMethodsAndReportsFailures()
    {
        using var app = new Running();
        // OPTIONS gets a 204 with no content type.
        Assert.Equal("[204,\"\"]", Request(app, "OPTIONS", "https://flash-portal.example/news/list"));
        Assert.StartsWith("[405,", Request(app, "HEAD", "https://www.flash-portal.example/message_board/"));
        // A GET that fails is answered with a plain-text 502, and the log keeps the method and
        // path but drops the query.
        Assert.Equal("[502,\"text/plain; charset=utf-8\"]", Request(app, "GET", "https://flash-portal.example/news/list?page=1"));
        app.LogHas("AĞ HATASI: GET /news/list / ");
    }

    [Fact]
    public void Diagnostics_F12InThePageAndInTheWindowToggleTheBarAndLog()
    {
        using var app = new Running();
        var bar = app.Field<FlowLayoutPanel>("diagnosticsBar");
        // An F12 keydown inside the page reaches the host, which shows the bar and opens the log
        // panel; F12 pressed on the window then hides the bar again.
        app.Script("window.dispatchEvent(new KeyboardEvent('keydown', { key: 'F12' }))");
        Running.Until(() => app.On(() => bar.Visible && !app.Field<SplitContainer>("split").Panel2Collapsed), "tanılama çubuğu açılmadı");
        app.PressF12();
        Assert.False(app.On(() => bar.Visible));
    }

    [Fact]
    public void ExternalLinks_NavigationAwayIsCancelledAndBadAddressesLogged()
    {
        using var app = new Running();
        // A javascript: address cannot be handed on, so the window.open is only logged.
        app.Script("window.open('javascript:void 0')");
        app.LogHas("Açılamayan bağlantı: javascript:void 0");
        // Leaving the page is cancelled and the address is passed to the system instead, so the
        // page stays on player.html, as the last check shows.
        app.Script("location.href = 'https://flash-portal.example/elsewhere'");
        // Mono hands no address to the system: the program logs it and says so in a message box.
        app.LogHas("Bağlantı açılamadı: ");
        // Dialog closes that message box here, so it does not stay open until Dispose.
        app.Dialog();
        Assert.Equal("\"https://alice-ruffle.invalid/player.html\"", app.Script("location.href"));
    }

    [Fact]
    public void NoBrowserRuntime_ShowsStatusLogAndDownloadDialog()
    {
        // An empty folder set as the browser executable folder makes the runtime lookup fail.
        var empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AlriZo-no-runtime")).FullName;
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", empty);
        try
        {
            // No page ever loads, so the test does not wait for the cover; the message box caption
            // is the window title in tr.
            using var app = new Running(waitForCover: false);
            Assert.Equal("Alice Yasası Versiyon 9.1", app.Dialog());
            Assert.Equal("Microsoft WebView2 Runtime bulunamadı", app.Status);
            app.LogHas("Kurulu Microsoft Edge WebView2 Runtime bulunamadı.");
        }
        finally { Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null); }
    }
}
