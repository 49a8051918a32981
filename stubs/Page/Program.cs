// Stand-in for the window and its page on systems other than Windows. It does the host's part
// and no more: it creates the stand-in CoreWebView2, hands it to WebMessageBridge as WebViewForm
// does, sends each line of standard input as one page message and prints each reply as one line.
using Licensing;
using Microsoft.Web.WebView2.Core;

var webView = new CoreWebView2();
using var bridge = new WebMessageBridge(webView);
using var replied = new SemaphoreSlim(0);
webView.WebMessagePosted += reply =>
{
    Console.WriteLine(reply);
    replied.Release();
};
for (string? line; (line = Console.ReadLine()) is not null;)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    webView.PostWebMessageFromPage(line);
    await replied.WaitAsync();
}
