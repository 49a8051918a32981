// Stand-in for the WebView2 Windows Forms control on systems other than Windows: an empty
// control that hands out a stand-in CoreWebView2 and renders nothing.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment());
        return Task.CompletedTask;
    }
}
