// Stand-in for the WebView2 runtime on systems other than Windows. It renders nothing: a page
// stand-in creates a CoreWebView2, sends its messages through PostWebMessageFromPage, and reads
// what the program posts through WebMessagePosted. The other events are never raised.
namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications }

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public enum CoreWebView2WebResourceContext { All }

public enum CoreWebView2WebErrorStatus { Unknown }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

public sealed class CoreWebView2Environment
{
    /// <summary>
    /// Both folders are ignored here and the call completes at once; WebView2 itself uses them to
    /// choose the runtime and the user data folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
        Task.FromResult(new CoreWebView2Environment());

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);
}

public sealed record CoreWebView2WebResourceResponse(Stream? Content, int StatusCode, string ReasonPhrase, string Headers);

public sealed record CoreWebView2WebResourceRequest(string Uri);

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) : EventArgs
{
    public string WebMessageAsJson { get; } = webMessageAsJson;
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; init; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; init; }
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; init; }
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind permissionKind) : EventArgs
{
    public string Uri { get; } = uri;
    public CoreWebView2PermissionKind PermissionKind { get; } = permissionKind;
    public CoreWebView2PermissionState State { get; set; }
}

public sealed class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2(CoreWebView2Environment environment)
{
    public CoreWebView2() : this(new CoreWebView2Environment()) { }

    public CoreWebView2Environment Environment { get; } = environment;
    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

    /// <summary>Receives each message that the program posts to the page.</summary>
    public event Action<string>? WebMessagePosted;

    /// <summary>What the page stand-in calls to send a message, as the page's postMessage does.</summary>
    public void PostWebMessageFromPage(string json) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));

    public void PostWebMessageAsJson(string webMessageAsJson) => WebMessagePosted?.Invoke(webMessageAsJson);

    /// <summary>
    /// The script never runs in this stub and only a fresh id comes back, whereas WebView2 injects
    /// the script into each new document.
    /// </summary>
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString());

    /// <summary>
    /// Does nothing, unlike WebView2, which registers the filter for matching requests.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }

    /// <summary>
    /// Loads nothing, unlike WebView2, which navigates to the address.
    /// </summary>
    public void Navigate(string uri) { }
}
