/*
 * Shows a web learning portal in an embedded WebView2 control, with a navigation toolbar above it
 * and a status strip below. The constructor only builds and wires the controls. The browser core
 * is created in SetupAsync after the form is shown, so Navigate does nothing until then.
 * SetupAsync adds handlers that keep non-web links out of the embedded view, update the status
 * text, window title and Back/Forward buttons, and save downloads into the user's Downloads folder
 * under unique names. Every link handed to the system shell goes through OpenExternal.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;

namespace FenvaRel;

public sealed class MainForm : Form
{
    /// <summary>
    /// Home is where the app starts and where the Home button goes; Root is the Open in Browser
    /// target when no page has loaded yet.
    /// </summary>
    private const string Home = "https://learning-portal.example/lms/";
    private const string Root = "https://learning-portal.example/";
    private readonly WebView2 browser;
    private readonly ToolStripStatusLabel status;
    private readonly ToolStripButton back;
    private readonly ToolStripButton forward;
    private readonly ToolStripButton refresh;
    private readonly ToolStripButton home;
    private readonly ToolStripButton external;
    private readonly ToolStripProgressBar progress;
    private readonly ToolStrip toolbar;
    private readonly StatusStrip footer;

    public MainForm()
    {
        browser = new WebView2 { Dock = DockStyle.Fill };
        status = new ToolStripStatusLabel { Text = "Starting RenraLor…", Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        // Back and Forward start disabled; UpdateButtons turns them on from the browser history as
        // navigation happens.
        back = new ToolStripButton("←  Back") { Enabled = false };
        forward = new ToolStripButton("Forward  →") { Enabled = false };
        refresh = new ToolStripButton("⟳  Refresh");
        home = new ToolStripButton("⌂  Home");
        external = new ToolStripButton("Open in Browser ↗");
        // The marquee bar appears when a navigation starts and is hidden when one completes.
        progress = new ToolStripProgressBar { Style = ProgressBarStyle.Marquee, Visible = false, Width = 100 };
        toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top, Padding = new Padding(8, 7, 8, 7), AutoSize = true, ImageScalingSize = new System.Drawing.Size(24, 24), BackColor = System.Drawing.Color.FromArgb(247, 249, 253), ForeColor = System.Drawing.Color.FromArgb(32, 54, 90), RenderMode = ToolStripRenderMode.System };
        footer = new StatusStrip();

        Text = "RenraLor | Candidate App";
        Width = 1180;
        Height = 800;
        MinimumSize = new System.Drawing.Size(600, 440);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.White;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? System.Drawing.SystemIcons.Application;
        Font = new System.Drawing.Font("Segoe UI", 10F);

        toolbar.Items.AddRange(new ToolStripItem[] { back, forward, refresh, home, new ToolStripSeparator(), external, progress });
        foreach (var button in new[] { back, forward, refresh, home, external })
        {
            button.DisplayStyle = ToolStripItemDisplayStyle.Text;
            button.Padding = new Padding(7, 5, 7, 5);
            button.Font = new System.Drawing.Font("Segoe UI", 9.5F);
            button.ToolTipText = button.Text;
        }
        footer.BackColor = System.Drawing.Color.FromArgb(247, 249, 253);
        footer.ForeColor = System.Drawing.Color.FromArgb(75, 91, 116);
        footer.Items.Add(status);
        // The Fill browser is added first because WinForms docks in reverse z-order, so the
        // toolbar and footer claim their edges and the browser takes the space left over.
        Controls.Add(browser);
        Controls.Add(toolbar);
        Controls.Add(footer);

        back.Click += (_, _) => { if (browser.CanGoBack) browser.GoBack(); };
        forward.Click += (_, _) => { if (browser.CanGoForward) browser.GoForward(); };
        refresh.Click += (_, _) => browser.Reload();
        home.Click += (_, _) => Navigate(Home);
        // Source is null before the first page loads, so the button then falls back to Root.
        external.Click += (_, _) => OpenExternal(browser.Source?.AbsoluteUri ?? Root);
        // Setup waits for Shown so the window is already visible during the async WebView2 start;
        // SetupAsync catches its own exceptions.
        Shown += async (_, _) => await SetupAsync();
    }

    private async Task SetupAsync()
    {
        try
        {
            // The profile (cookies, cache, sign-ins) is kept in a per-user folder so it lasts
            // between runs; the folder is created before the environment is pointed at it.
            var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenraLor", "WebView2Profile");
            Directory.CreateDirectory(userDataFolder);
            // A null browser folder selects the installed WebView2 Runtime; if none is installed,
            // the exception reaches the catch below and the install message is shown.
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await browser.EnsureCoreWebView2Async(env);

            var core = browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = true;
            // Setting Handled stops any popup window: http(s) targets load in this view, and
            // anything else goes to OpenExternal.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (IsHttpUrl(e.Uri)) browser.CoreWebView2.Navigate(e.Uri);
                else OpenExternal(e.Uri);
            };
            core.NavigationStarting += (_, e) =>
            {
                status.Text = "Loading…";
                progress.Visible = true;
                // For example, "about:blank" fails IsHttpUrl, so it is cancelled here, and
                // OpenExternal then rejects its scheme, so nothing opens.
                if (!IsHttpUrl(e.Uri))
                {
                    e.Cancel = true;
                    OpenExternal(e.Uri);
                }
            };
            core.NavigationCompleted += (_, e) =>
            {
                progress.Visible = false;
                status.Text = e.IsSuccess ? "RenraLor • Connected" : "Page unavailable. Check internet connection, then Refresh.";
                UpdateButtons();
            };
            core.HistoryChanged += (_, _) => UpdateButtons();
            core.DocumentTitleChanged += (_, _) =>
            {
                var title = core.DocumentTitle;
                // Pages with a blank title fall back to the default window caption.
                Text = string.IsNullOrWhiteSpace(title) ? "RenraLor | Candidate App" : title + " | RenraLor";
            };
            core.DownloadStarting += (_, e) =>
            {
                try
                {
                    // The target folder is always the profile's Downloads folder; only the file
                    // name WebView2 suggests is kept.
                    var downloadsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    Directory.CreateDirectory(downloadsFolder);

                    var suggestedName = Path.GetFileName(e.ResultFilePath);
                    if (string.IsNullOrWhiteSpace(suggestedName)) suggestedName = "RenraLor-download";
                    // Splitting on invalid characters and joining the pieces removes those
                    // characters, so "a:b?.pdf" becomes "ab.pdf".
                    suggestedName = string.Concat(suggestedName.Split(Path.GetInvalidFileNameChars()));

                    var destination = Path.Combine(downloadsFolder, suggestedName);
                    var baseName = Path.GetFileNameWithoutExtension(suggestedName);
                    var extension = Path.GetExtension(suggestedName);
                    var duplicateNumber = 1;
                    // If "report.pdf" exists, the loop tries "report (1).pdf", then "report
                    // (2).pdf", until it finds a free name.
                    while (File.Exists(destination))
                    {
                        destination = Path.Combine(downloadsFolder, $"{baseName} ({duplicateNumber}){extension}");
                        duplicateNumber++;
                    }

                    e.ResultFilePath = destination;
                    // Leaving Handled false keeps WebView2's own download UI while it uses the
                    // chosen path.
                    e.Handled = false;
                    status.Text = "Downloading to Downloads: " + Path.GetFileName(destination);
                }
                catch
                {
                    // If building the path fails, WebView2 keeps its own path and only the status
                    // text reports it.
                    status.Text = "Download started; check browser download settings.";
                }
            };
            core.PermissionRequested += (_, _) => { };
            Navigate(Home);
        }
        catch (Exception ex)
        {
            progress.Visible = false;
            status.Text = "Unable to initialize WebView2";
            MessageBox.Show("The WebView2 Runtime is required. Install it from Microsoft's official website and restart the app.\n\nDetails: " + ex.Message, "RenraLor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Only absolute http and https URLs pass; relative or malformed strings return false.
    /// </summary>
    private static bool IsHttpUrl(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    /// <summary>
    /// Calls made before SetupAsync finishes, or after it fails, are ignored, for example Home
    /// clicked during startup.
    /// </summary>
    private void Navigate(string url) { if (browser.CoreWebView2 != null) browser.CoreWebView2.Navigate(url); }
    private void UpdateButtons() { back.Enabled = browser.CanGoBack; forward.Enabled = browser.CanGoForward; }
    private static void OpenExternal(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        // Only http, https, mailto and tel are passed to the shell; other schemes, such as file or
        // javascript, are dropped without notice.
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeMailto && uri.Scheme != "tel") return;
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show("Could not open link: " + ex.Message, "RenraLor"); }
    }
}
