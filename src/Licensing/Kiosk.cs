/*
 * Hosts a maximized window filled with a WebView2 control and, once the window is shown, sets up
 * the browser. Setup locks down navigation, new windows, downloads and permissions, and answers
 * filtered requests from embedded assembly resources or from files in a folder beside the program.
 * Startup scripts are registered before the first navigation, one of them carrying the latest
 * ResponseCache payload. A WebMessageBridge is attached to the browser and disposed when the form
 * closes. Any setup failure is logged through CrashReporter and closes the form. AuthResult is a
 * plain holder for an ok flag, token, checkout URL and message.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Resources;

namespace Licensing;

internal sealed class WebViewForm : Form
{
    #region fields
    /// <summary>
    /// Stays null until setup reaches the end of InitializeWebViewAsync, so the FormClosed handler
    /// uses a null-conditional call.
    /// </summary>
    private WebMessageBridge? hostBridge;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 webView = new() { Dock = DockStyle.Fill };
    #endregion

    #region ctor
    public WebViewForm()
    {
        Text = AppPaths.IsPortable ? StringTable.GetString115() : StringTable.GetString114();
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1000, 700);
        RightToLeft = RightToLeft.Yes;
        Controls.Add(webView);
        // Setup waits for Shown so the control has a window handle; the async lambda's exceptions
        // are caught inside InitializeWebViewAsync.
        Shown += async (_, _) => await InitializeWebViewAsync();
        FormClosed += (_, _) => hostBridge?.Dispose();
    }
    #endregion

    private async Task InitializeWebViewAsync()
    {
        try
        {
            // The folder must exist before it is handed to the environment as the WebView2 user
            // data folder (the second argument); null selects the default browser runtime.
            Directory.CreateDirectory(AppPaths.DownloadsDirectory);
            var env = await CoreWebView2Environment.CreateAsync(null, AppPaths.DownloadsDirectory);
            // CoreWebView2 is null until this await completes, so every setting and handler below
            // depends on it.
            await webView.EnsureCoreWebView2Async(env);
            var cw = webView.CoreWebView2;
            cw.Settings.AreDevToolsEnabled = false;
            cw.Settings.AreDefaultContextMenusEnabled = false;
            cw.Settings.IsStatusBarEnabled = false;
            cw.Settings.IsZoomControlEnabled = true;
            // Portable mode also logs navigation results and browser process failures, and injects
            // one more startup script.
            if (AppPaths.IsPortable)
            {
                cw.NavigationCompleted += (_, a) => EventLogger.AppendLog(StringTable.GetString416(), $"{StringTable.GetString417()}{a.IsSuccess}{StringTable.GetString418()}{a.WebErrorStatus}");
                cw.ProcessFailed += (_, a) => EventLogger.AppendLog(StringTable.GetString419(), a.ProcessFailedKind.ToString());
                await cw.AddScriptToExecuteOnDocumentCreatedAsync(StringTable.GetString421());
            }
            // Any navigation whose URI lacks this prefix (case-insensitive) is cancelled, so the
            // page cannot leave it.
            cw.NavigationStarting += (_, a) => { if (!a.Uri.StartsWith(StringTable.GetString420(), StringComparison.OrdinalIgnoreCase)) a.Cancel = true; };
            // Marking the request handled without supplying a window suppresses every popup.
            cw.NewWindowRequested += (_, a) => a.Handled = true;
            cw.DownloadStarting += (_, a) => a.Cancel = true;
            cw.PermissionRequested += (_, a) =>
            {
                // Only microphone and camera are granted, and only to URIs with the same prefix
                // used for navigation; every other kind or origin is denied.
                bool allowed = a.Uri.StartsWith(StringTable.GetString420(), StringComparison.OrdinalIgnoreCase)
                       && (a.PermissionKind == CoreWebView2PermissionKind.Microphone || a.PermissionKind == CoreWebView2PermissionKind.Camera);
                a.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };

            // Serve the UI from embedded resources and from files beside the program
            cw.AddWebResourceRequestedFilter(StringTable.GetString422(), CoreWebView2WebResourceContext.All);
            // The checks run in order and the first branch that sets a response returns. Only the
            // query-free AbsolutePath is compared.
            cw.WebResourceRequested += (_, a) =>
            {
                var url = new Uri(a.Request.Uri);
                if (url.AbsolutePath.Equals(StringTable.GetString120(), StringComparison.OrdinalIgnoreCase) ||
                    url.AbsolutePath.Equals(StringTable.GetString121(), StringComparison.OrdinalIgnoreCase))
                {
                    // A missing resource throws here instead of producing the 404 at the end of
                    // the handler.
                    var stream = Assembly.GetExecutingAssembly()
                                         .GetManifestResourceStream(StringTable.GetString122())
                           ?? throw new InvalidOperationException(StringTable.GetString123());
                    a.Response = cw.Environment.CreateWebResourceResponse(
                        stream, 200, StringTable.GetString124(),
                        StringTable.GetString125());
                    return;
                }
                if (url.AbsolutePath.StartsWith(StringTable.GetString126(), StringComparison.Ordinal))
                {
                    // Only the last path segment is used, and only three names pass. Any other
                    // name returns without setting a response, so WebView2 handles the request
                    // itself rather than getting the 404 below.
                    var name = url.AbsolutePath.Split('/').Last();
                    if (name != StringTable.GetString127()
                     && name != StringTable.GetString128()
                     && name != StringTable.GetString129())
                        return;
                    var stream = Assembly.GetExecutingAssembly()
                                         .GetManifestResourceStream(StringTable.GetString130()
                                         + name);
                    a.Response = cw.Environment.CreateWebResourceResponse(
                        stream, 200, StringTable.GetString124(),
                        StringTable.GetString131());
                    return;
                }
                if (url.AbsolutePath == StringTable.GetString132())
                {
                    var stream = Assembly.GetExecutingAssembly()
                                         .GetManifestResourceStream(StringTable.GetString133());
                    a.Response = cw.Environment.CreateWebResourceResponse(
                        stream, 200, StringTable.GetString124(), StringTable.GetString134());
                    return;
                }
                if (url.AbsolutePath == StringTable.GetString135())
                {
                    var stream = Assembly.GetExecutingAssembly()
                                         .GetManifestResourceStream(StringTable.GetString136())
                           ?? throw new InvalidOperationException(StringTable.GetString137());
                    a.Response = cw.Environment.CreateWebResourceResponse(
                        stream, 200, StringTable.GetString124(), StringTable.GetString134());
                    return;
                }
                if (url.AbsolutePath == StringTable.GetString138())
                {
                    var stream = Assembly.GetExecutingAssembly()
                                         .GetManifestResourceStream(StringTable.GetString139())
                           ?? throw new InvalidOperationException(StringTable.GetString140());
                    a.Response = cw.Environment.CreateWebResourceResponse(
                        stream, 200, StringTable.GetString124(), StringTable.GetString134());
                    return;
                }
                if (url.AbsolutePath == StringTable.GetString141())
                {
                    var stream = Assembly.GetExecutingAssembly()
                                         .GetManifestResourceStream(StringTable.GetString142())
                           ?? throw new InvalidOperationException(StringTable.GetString143());
                    a.Response = cw.Environment.CreateWebResourceResponse(
                        stream, 200, StringTable.GetString124(), StringTable.GetString134());
                    return;
                }
                if (url.AbsolutePath.StartsWith(StringTable.GetString144(), StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix is stripped and the rest is URL-decoded, then checked against a
                    // name pattern before any resource lookup.
                    var relative = Uri.UnescapeDataString(url.AbsolutePath.Substring(StringTable.GetString144().Length));
                    bool isValidName = Regex.IsMatch(relative, StringTable.GetString145());
                    var resourceName = StringTable.GetString146() + relative;
                    var assembly = Assembly.GetExecutingAssembly();
                    // Resource names are compared after turning backslashes into forward slashes
                    // and ignoring case. A failed pattern check leaves match null, so the request
                    // falls through to the later branches.
                    var match = isValidName
                        ? assembly.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n.Replace('\\', '/'), resourceName, StringComparison.OrdinalIgnoreCase))
                        : null;
                    var stream = match != null ? assembly.GetManifestResourceStream(match) : null;
                    if (stream is not null)
                    {
                        var extension = Path.GetExtension(relative).ToLowerInvariant();
                        string mimeType;
                        // The extension picks the MIME type, and unknown extensions get the
                        // default type. The chosen type is wrapped between a fixed prefix and
                        // suffix to form the header block.
                        if (extension == StringTable.GetString147() || extension == StringTable.GetString148()) mimeType = StringTable.GetString151();
                        else if (extension == StringTable.GetString149()) mimeType = StringTable.GetString152();
                        else if (extension == StringTable.GetString150()) mimeType = StringTable.GetString153();
                        else mimeType = StringTable.GetString154();
                        a.Response = cw.Environment.CreateWebResourceResponse(
                            stream, 200, StringTable.GetString124(), StringTable.GetString155() + mimeType + StringTable.GetString156());
                        return;
                    }
                }
                if (url.AbsolutePath.StartsWith(StringTable.GetString157(), StringComparison.OrdinalIgnoreCase)
                      || url.AbsolutePath.Equals(StringTable.GetString158(), StringComparison.OrdinalIgnoreCase)
                      || url.AbsolutePath.Equals(StringTable.GetString159(), StringComparison.OrdinalIgnoreCase)
                      || url.AbsolutePath.Equals(StringTable.GetString160(), StringComparison.OrdinalIgnoreCase)
                      || url.AbsolutePath.Equals(StringTable.GetString161(), StringComparison.OrdinalIgnoreCase))
                {
                    // Only the file name is kept, so any directory segments in the request are
                    // dropped before the pattern check and the lookup under a fixed resource
                    // prefix.
                    var file = Path.GetFileName(url.AbsolutePath);
                    if (Regex.IsMatch(file, StringTable.GetString162()))
                    {
                        var stream = Assembly.GetExecutingAssembly()
                                             .GetManifestResourceStream(StringTable.GetString163() + file);
                        // A missing resource is not an error here; the request falls through to
                        // the disk branch and then to the 404.
                        if (stream is not null)
                        {
                            var extension = Path.GetExtension(file).ToLowerInvariant();
                            string mimeType;
                            if (extension == StringTable.GetString164()) mimeType = StringTable.GetString165();
                            else if (extension == StringTable.GetString148()) mimeType = StringTable.GetString151();
                            else if (extension == StringTable.GetString149()) mimeType = StringTable.GetString152();
                            else mimeType = StringTable.GetString154();
                            a.Response = cw.Environment.CreateWebResourceResponse(
                                stream, 200, StringTable.GetString124(), StringTable.GetString155() + mimeType + StringTable.GetString156());
                            return;
                        }
                    }
                }
                if (url.AbsolutePath.StartsWith(StringTable.GetString166(), StringComparison.OrdinalIgnoreCase))
                {
                    // The root is made absolute so the containment test below compares two fully
                    // resolved paths.
                    var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, StringTable.GetString167()));
                    var rel = Uri.UnescapeDataString(url.AbsolutePath.Substring(StringTable.GetString166().Length)).Replace('/', Path.DirectorySeparatorChar);
                    // GetFullPath collapses "." and ".." segments, so the check below sees where
                    // the path really lands.
                    var fullPath = Path.GetFullPath(Path.Combine(root, rel));
                    // The path must lie strictly under root plus a separator. Take a root R: a
                    // request decoding to ../x.txt resolves beside R and fails. A request for R
                    // itself also fails. Both reach the 404.
                    if (fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(fullPath))
                    {
                        var extension = Path.GetExtension(fullPath).ToLowerInvariant();
                        string mimeType;
                        // Guarded var patterns are used because the StringTable values are method
                        // results, not constants a case label could take.
                        switch (extension)
                        {
                            case var ext when ext == StringTable.GetString164() || ext == StringTable.GetString171():
                                mimeType = StringTable.GetString165();
                                break;
                            case var ext when ext == StringTable.GetString168():
                                mimeType = StringTable.GetString173();
                                break;
                            case var ext when ext == StringTable.GetString169():
                                mimeType = StringTable.GetString175();
                                break;
                            case var ext when ext == StringTable.GetString170():
                                mimeType = StringTable.GetString176();
                                break;
                            case var ext when ext == StringTable.GetString150():
                                mimeType = StringTable.GetString153();
                                break;
                            case var ext when ext == StringTable.GetString172():
                                mimeType = StringTable.GetString174();
                                break;
                            default:
                                mimeType = StringTable.GetString154();
                                break;
                        }
                        // The opened file stream is handed to WebView2. The header suffix here
                        // differs from the one used for embedded resources.
                        a.Response = cw.Environment.CreateWebResourceResponse(
                            File.OpenRead(fullPath), 200, StringTable.GetString124(), StringTable.GetString155() + mimeType + StringTable.GetString177());
                        return;
                    }
                }
                // Requests that reach this point get an empty body with status 404.
                a.Response = cw.Environment.CreateWebResourceResponse(
                    Stream.Null, 404, StringTable.GetString178(), StringTable.GetString179());
            };

            // The payload may be null. BuildRestoreScript turns it into a script that sees either
            // a JSON string or null.
            string? restore = new ResponseCache().GetLatestPayload();
            // All startup scripts are registered before Navigate, so each one runs on the first
            // document and on every later document.
            await cw.AddScriptToExecuteOnDocumentCreatedAsync(BuildRestoreScript(restore));
            await cw.AddScriptToExecuteOnDocumentCreatedAsync(StringTable.GetString423());
            await cw.AddScriptToExecuteOnDocumentCreatedAsync(StringTable.GetString424());
            await cw.AddScriptToExecuteOnDocumentCreatedAsync(StringTable.GetString425());
            await cw.AddScriptToExecuteOnDocumentCreatedAsync(StringTable.GetString426());

            // The bridge is created once the browser is fully configured and just before the first
            // page loads.
            hostBridge = new WebMessageBridge(cw);
            cw.Navigate(StringTable.GetString427());
        }
        catch (Exception ex)
        {
            // A failure at any setup step is logged and the form is closed instead of showing a
            // half-configured browser.
            CrashReporter.LogCrash(ex); Close();
        }
    }

    // Builds the startup script that carries the cached payload as a JSON string
    private static string BuildRestoreScript(string? restore)
    {
        // Serialize yields a quoted, escaped JSON string literal, or the literal null for a null
        // input; both are valid JavaScript expressions.
        string jsString = JsonSerializer.Serialize(restore);
        // Every occurrence of the placeholder is replaced using an ordinal, case-sensitive
        // comparison.
        return StringTable.GetString180().Replace(StringTable.GetString181(), jsString, StringComparison.Ordinal);
    }
}

/// <summary>
/// A mutable result holder; nothing ties Ok to whether Token, CheckoutUrl or Message are set.
/// </summary>
internal sealed class AuthResult
{
    public bool Ok { get; set; }
    public string? Token { get; set; }
    public string? CheckoutUrl { get; set; }
    public string? Message { get; set; }
    #region ctor
    /// <summary>
    /// Leaves Ok false and all three strings null.
    /// </summary>
    public AuthResult() { }
    public AuthResult(bool ok, string? token, string? checkoutUrl, string? message)
    {
        Ok = ok;
        Token = token;
        CheckoutUrl = checkoutUrl;
        Message = message;
    }
    #endregion
}
