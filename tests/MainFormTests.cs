/*
 * Each test starts a python3 http.server on a free loopback port, serving the portal folder next
 * to the test assembly. WEBVIEW2_HOST_MAP points the view's portal addresses at that server. The
 * constructor waits for the server and for the form's first load, and Dispose closes the form and
 * kills the server. Tests click links or toolbar items, pump messages until loading ends, then
 * check the status and title. Parallel runs are off because tests share the environment, the
 * Downloads folder and the portal files.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using FenvaRel;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives a real MainForm the way a user does, against the portal stand-in from stubs/portal served on 127.0.0.1.
public sealed class MainFormTests : IDisposable
{
    private const string Connected = "RenraLor • Connected";
    private static readonly string Portal = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal");
    private readonly Process server;
    private readonly MainForm form;

    public MainFormTests()
    {
        // Port 0 makes the system pick a free port, and stopping the listener at once leaves that
        // port for python3 to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{Portal}\"") { UseShellExecute = false, RedirectStandardError = true });
        try
        {
            Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
            Environment.SetEnvironmentVariable("WEBVIEW2_HOST_MAP", $"https://learning-portal.example/=http://127.0.0.1:{port}/");
            // Await continuations in the view are posted to this thread and run only when Until
            // calls Application.DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            form = new MainForm();
            form.Show();
            Until(() => Status != "Starting RenraLor…" && Status != "Loading…");
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// form is null if the constructor failed before creating it, and WaitForExit ensures the
    /// server is gone before the next test starts its own.
    /// </summary>
    public void Dispose()
    {
        form?.Dispose();
        server.Kill();
        server.WaitForExit();
    }

    private string Status => form.Controls.OfType<StatusStrip>().Single().Items[0].Text;
    private WebView2 View => form.Controls.OfType<WebView2>().Single();
    /// <summary>
    /// StatusStrip derives from ToolStrip, so it is excluded by type, and items match on contained
    /// text.
    /// </summary>
    private ToolStripItem Tool(string text) => form.Controls.OfType<ToolStrip>().First(t => t is not StatusStrip).Items.Cast<ToolStripItem>().First(i => i.Text.Contains(text));

    /// <summary>
    /// Polls every 10 ms for up to ten seconds, pumping messages so that loads and form events can
    /// run, and fails the test on time-out.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); !done(); Thread.Sleep(10))
        {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
        }
    }

    private string Do(Action action)
    {
        action();
        Until(() => Status != "Loading…");
        return Status;
    }

    /// <summary>
    /// Controls[0] is the panel of link buttons that the view fills, and Single throws unless
    /// exactly one link has this text.
    /// </summary>
    private Button Link(string text) => View.Controls[0].Controls.Cast<Button>().Single(b => b.Text == text);
    private string Follow(string link) => Do(() => Link(link).PerformClick());
    private string Press(string tool) => Do(() => Tool(tool).PerformClick());

    [Fact]
    public void StartShowsTheDashboard()
    {
        Assert.Equal(Connected, Status);
        Assert.Equal("Candidate Dashboard | RenraLor", form.Text);
        Assert.False(Tool("Back").Enabled || Tool("Forward").Enabled);
    }

    [Fact]
    public void BackAndForwardWalkTheHistory()
    {
        Assert.Equal(Connected, Follow("Course: Web Basics"));
        Assert.Equal("Web Basics | RenraLor", form.Text);
        Press("Back");
        Assert.Equal("Candidate Dashboard | RenraLor", form.Text);
        Press("Forward");
        Assert.Equal("Web Basics | RenraLor", form.Text);
    }

    [Fact]
    public void HomeReturnsToTheDashboard()
    {
        Follow("Course: Web Basics");
        Assert.Equal(Connected, Press("Home"));
        Assert.Equal("Candidate Dashboard | RenraLor", form.Text);
    }

    [Fact]
    public void RefreshFetchesThePageAgain()
    {
        var page = Path.Combine(Portal, "lms", "index.html");
        var html = File.ReadAllText(page);
        try
        {
            // Refresh reloads the current history entry, so the changed title proves a new fetch,
            // and finally restores the file.
            File.WriteAllText(page, html.Replace("<title>Candidate Dashboard", "<title>Renamed Dashboard"));
            Assert.Equal(Connected, Press("Refresh"));
            Assert.Equal("Renamed Dashboard | RenraLor", form.Text);
        }
        finally { File.WriteAllText(page, html); }
    }

    [Fact]
    public void NewWindowLinkOpensInTheSameView()
    {
        Assert.Equal(Connected, Follow("Timetable"));
        Assert.Equal("RenraLor | Candidate App", form.Text);
    }

    [Fact]
    public void OtherSchemesAreKeptOutOfTheView()
    {
        // Do is not used here because a cancelled navigation raises NavigationCompleted before
        // LoadAsync first awaits, so the status is final when the click returns.
        Link("Archive (FTP)").PerformClick();
        Assert.Equal("Page unavailable. Check internet connection, then Refresh.", Status); // cancelled at once: nothing is fetched
        Assert.Equal("Candidate Dashboard | RenraLor", form.Text);
    }

    [Fact]
    public void DownloadsGoToTheDownloadsFolder()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var first = Path.Combine(downloads, "syllabus.pdf");
        var second = Path.Combine(downloads, "syllabus (1).pdf");
        // This is checked before the try so that the finally block never deletes files that were
        // already there.
        Assert.False(File.Exists(first) || File.Exists(second), "move the syllabus files out of Downloads first");
        try
        {
            Assert.Equal("Downloading to Downloads: syllabus.pdf", Follow("Syllabus (PDF)"));
            // With syllabus.pdf now present, the second download of the same link is expected
            // under a " (1)" name.
            Assert.Equal("Downloading to Downloads: syllabus (1).pdf", Follow("Syllabus (PDF)"));
            var served = File.ReadAllBytes(Path.Combine(Portal, "lms", "files", "syllabus.pdf"));
            Assert.All(new[] { first, second }, file => Assert.Equal(served, File.ReadAllBytes(file)));
            Assert.Equal("Candidate Dashboard | RenraLor", form.Text);
        }
        finally { File.Delete(first); File.Delete(second); }
    }

    [Fact]
    public void MissingPageKeepsThePage()
    {
        // The server answers 404, so WebClient throws, no history entry is added and the dashboard
        // stays.
        Assert.Equal("Page unavailable. Check internet connection, then Refresh.", Follow("Old results"));
        Assert.Equal("Candidate Dashboard | RenraLor", form.Text);
    }
}
