// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core), whose Edge engine runs only on Windows:
// it fetches each page over HTTP, keeps the history, shows the page's links as buttons and raises the events RenraLor handles.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    /// <summary>
    /// Both folders are ignored here, unlike the real CreateAsync, which uses them to find the
    /// runtime and keep user data.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) => Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2Settings
{
    /// <summary>
    /// These default to false and change nothing in this stub, whereas in WebView2 all four default
    /// to true.
    /// </summary>
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; set; } public bool Cancel { get; set; } }
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; set; } }
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; set; } public bool Handled { get; set; } }
public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public string ResultFilePath { get; set; } public bool Handled { get; set; } }
public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { }

public sealed class CoreWebView2
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private readonly FlowLayoutPanel page = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
    private readonly List<Uri> history = new();
    private int current = -1;

    internal CoreWebView2(Control view) => view.Controls.Add(page);

    public CoreWebView2Settings Settings { get; } = new();
    public string DocumentTitle { get; private set; } = "";
    internal Uri Source => current < 0 ? null : history[current];
    internal bool CanGoBack => current > 0;
    internal bool CanGoForward => current < history.Count - 1;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    /// <summary>
    /// This stub never raises it, unlike WebView2, which raises it when a page asks for a
    /// permission.
    /// </summary>
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<object> HistoryChanged;
    public event EventHandler<object> DocumentTitleChanged;

    public void Navigate(string uri) => _ = LoadAsync(new Uri(uri), -1);

    internal void Go(int offset) { if (current >= 0) _ = LoadAsync(history[current + offset], current + offset); }

    private async Task LoadAsync(Uri uri, int entry)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri };
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) { Complete(false); return; }
        var client = new WebClient();
        byte[] body;
        try { body = await client.DownloadDataTaskAsync(Map(uri)); }
        catch (WebException) { Complete(false); return; }
        // Any reply that is not text/html becomes a download here, whereas Edge displays types it
        // can render, such as images, in the view.
        if (!(client.ResponseHeaders[HttpResponseHeader.ContentType] ?? "").StartsWith("text/html"))
        {
            Complete(false);
            var download = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Path.GetFileName(uri.LocalPath)) };
            DownloadStarting?.Invoke(this, download);
            File.WriteAllBytes(download.ResultFilePath, body);
            return;
        }
        if (entry < 0)
        {
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(uri);
            entry = history.Count - 1;
        }
        current = entry;
        var html = Encoding.UTF8.GetString(body);
        DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", Options).Groups[1].Value).Trim();
        Show(uri, html);
        HistoryChanged?.Invoke(this, null);
        DocumentTitleChanged?.Invoke(this, null);
        Complete(true);
    }

    private void Complete(bool success) => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });

    /// <summary>
    /// Only the page's links appear, as buttons, whereas WebView2 renders the whole page.
    /// </summary>
    private void Show(Uri uri, string html)
    {
        page.Controls.Clear();
        foreach (Match link in Regex.Matches(html, @"<a\s([^>]*)>(.*?)</a>", Options))
        {
            var href = Regex.Match(link.Groups[1].Value, "href=\"([^\"]*)\"", Options);
            if (!href.Success) continue;
            var target = new Uri(uri, WebUtility.HtmlDecode(href.Groups[1].Value)).AbsoluteUri;
            var blank = Regex.IsMatch(link.Groups[1].Value, "target=\"_blank\"", Options);
            var button = new Button { Text = WebUtility.HtmlDecode(Regex.Replace(link.Groups[2].Value, "<.*?>", "")).Trim(), AutoSize = true };
            button.Click += (_, _) =>
            {
                if (blank) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target });
                else Navigate(target);
            };
            page.Controls.Add(button);
        }
    }

    private static Uri Map(Uri uri)
    {
        var map = Environment.GetEnvironmentVariable("WEBVIEW2_HOST_MAP")?.Split(new[] { '=' }, 2);
        return map?.Length == 2 && uri.AbsoluteUri.StartsWith(map[0]) ? new Uri(map[1] + uri.AbsoluteUri.Substring(map[0].Length)) : uri;
    }
}
