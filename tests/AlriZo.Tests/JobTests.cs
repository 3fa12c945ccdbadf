namespace AlriZo.Tests;

// One test a job, through Form1 as Program starts it; where a job starts in the SWF, the page does what Ruffle does for it.
public class JobTests
{
    private static string[] MenuTexts(ToolStripItemCollection items) => items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "-" : i.Text).ToArray();

    [Fact]
    public void Start_ShowsCoverInTheSavedLanguageWithMenuAndStatus()
    {
        using var app = new Running();
        Assert.Equal("Alice Yasası Versiyon 9.1", app.On(() => app.Form.Text));
        var menu = app.Field<MenuStrip>("menu");
        Assert.Equal(["Dosya"], app.On(() => MenuTexts(menu.Items)));
        Assert.Equal(["Kapak", "İndeks", "-", "Kapat"], app.On(() => MenuTexts(((ToolStripMenuItem)menu.Items[0]).DropDownItems)));
        Assert.True(app.On(() => app.Field<ToolStripStatusLabel>("status").Owner?.Visible));
        app.LogHas("Ruffle 0.6.0 / WebView2 ");
        app.LogHas("AÇ: cover.swf / tr");
        Assert.Equal("\"https://alice-ruffle.invalid/player.html\"", app.Script("location.href"));
    }
}
