using System.Reflection;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlriZo.Tests;

// The program as Program.Main starts it; the window is read through Form1's own fields.
// Every start runs on one UI thread: Mono's WindowsFormsSynchronizationContext stays bound to the first one.
internal sealed class Running : IDisposable
{
    // The program's data folder (saved language, browser profile) under a folder of the tests' own, not the user's.
    internal static readonly string DataFolder = TestDataFolder();
    /// <summary>
    /// Runs before Starts is set up, since static initializers run in order, so the program sees
    /// XDG_DATA_HOME from its first start.
    /// </summary>
    private static string TestDataFolder()
    {
        var home = Path.Combine(Path.GetTempPath(), "AlriZo.Tests");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        return Directory.CreateDirectory(Path.Combine(home, "AlriZoTest")).FullName;
    }
    /// <summary>
    /// Each Running queues its own ended event; the one UI thread runs Main once per event, in
    /// order.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<ManualResetEventSlim> Starts = StartUiThread();
    private readonly ManualResetEventSlim ended = new();
    internal Form1 Form { get; }

    private static System.Collections.Concurrent.BlockingCollection<ManualResetEventSlim> StartUiThread()
    {
        var starts = new System.Collections.Concurrent.BlockingCollection<ManualResetEventSlim>();
        var thread = new Thread(() =>
        {
            foreach (var ended in starts.GetConsumingEnumerable())
                try { typeof(Form1).Assembly.EntryPoint!.Invoke(null, null); } finally { ended.Set(); }
        }) { IsBackground = true };
        // Windows Forms expects a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return starts;
    }

    internal Running(bool keepLanguage = false, bool waitForCover = true)
    {
        // File.Delete does not throw when the file is absent.
        if (!keepLanguage) File.Delete(Path.Combine(DataFolder, "language.txt"));
        Starts.Add(ended);
        Form1? form = null;
        // Main creates the form itself, so it is found among the open forms.
        Until(() => (form = Application.OpenForms.OfType<Form1>().FirstOrDefault()) != null, "Form1 açılmadı");
        Form = form!;
        if (waitForCover) Until(() => Status == "cover", "cover.swf yüklenmedi");
    }

    internal static void Until(Func<bool> done, string what, int seconds = 40)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 100 ms; the default limit is 40 seconds.
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Controls are read only on their own thread, through Invoke.
    /// </summary>
    internal T On<T>(Func<T> read) => (T)Form.Invoke(read);
    internal void On(Action act) => Form.Invoke(act);
    internal static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
    internal T Field<T>(string name) => Field<T>(Form, name);
    internal string Log => On(() => Field<TextBox>("log").Text);
    internal string Status => On(() => Field<ToolStripStatusLabel>("status").Text);
    /// <summary>
    /// OnKeyDown is protected, so a key press is imitated through reflection.
    /// </summary>
    internal void PressF12() => On(() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, [new KeyEventArgs(Keys.F12)]));
    internal void LogHas(string text) => Until(() => Log.Contains(text), "günlükte yok: " + text);

    // Runs a script in the page as Form1 does, and gives back its JSON result.
    internal string Script(string script)
    {
        // The script starts on the UI thread but is waited on here; waiting there would block the
        // message loop it needs.
        var result = On(() => Field<WebView2>("browser").ExecuteScriptAsync(script));
        Assert.True(result.Wait(TimeSpan.FromSeconds(40)), "betik yanıt vermedi");
        return result.Result;
    }

    /// <summary>
    /// Any other open form is taken for a message box.
    /// </summary>
    private static Form? OpenDialog() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not Form1 and not NavigationForm and not SoftShadow);

    // A message box that the program shows: its caption, then it is closed as the No button does.
    internal string Dialog()
    {
        Until(() => OpenDialog() != null, "ileti kutusu açılmadı");
        var dialog = OpenDialog()!;
        var caption = dialog.Text;
        dialog.Invoke(new Action(() => { dialog.DialogResult = DialogResult.No; dialog.Close(); }));
        Until(() => OpenDialog() == null, "ileti kutusu kapanmadı");
        return caption;
    }

    public void Dispose()
    {
        while (OpenDialog() != null) Dialog();
        // Close fails with InvalidOperationException once the form is already gone.
        if (!ended.IsSet) try { On(() => Form.Close()); } catch (InvalidOperationException) { }
        // The next start must not begin before this Main has returned.
        Assert.True(ended.Wait(TimeSpan.FromSeconds(40)), "program kapanmadı");
    }
}
