// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), whose real one needs Windows:
// it hosts the stand-in CoreWebView2 and hands the toolbar's calls to it.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; }
    public bool CanGoBack => CoreWebView2?.CanGoBack ?? false;
    public bool CanGoForward => CoreWebView2?.CanGoForward ?? false;
    public Uri Source => CoreWebView2?.Source;

    /// <summary>
    /// The environment is ignored here, unlike WebView2.
    /// </summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    public void GoBack() => CoreWebView2?.Go(-1);
    public void GoForward() => CoreWebView2?.Go(1);
    public void Reload() => CoreWebView2?.Go(0);
}
