using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.Web.WebView2.Core;
using Servers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests;

/// <summary>
/// Keeps the program's data in a test folder, and talks to the program's own bridge as the page
/// stand-in does.
/// </summary>
internal static class TestHost
{
    public static readonly string Home = Path.Combine(AppContext.BaseDirectory, "test-home");

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int NativeSetEnvironment(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void KeepDataInTestFolder()
    {
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
        foreach ((string name, string folder) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
        {
            // The managed copy serves .NET's folder lookups, the native one the DPAPI stand-in.
            Directory.CreateDirectory(Path.Combine(Home, folder));
            Environment.SetEnvironmentVariable(name, Path.Combine(Home, folder));
            NativeSetEnvironment(name, Path.Combine(Home, folder), 1);
        }
    }

    /// <summary>
    /// Removes everything the program stored, as on a fresh install.
    /// </summary>
    public static void Reset()
    {
        foreach (string folder in new[] { "data", "config" })
            if (Directory.Exists(Path.Combine(Home, folder, "RalreTor"))) Directory.Delete(Path.Combine(Home, folder, "RalreTor"), true);
        if (Directory.Exists(Path.Combine(Home, "data", "registry-stand-in"))) Directory.Delete(Path.Combine(Home, "data", "registry-stand-in"), true);
        Directory.CreateDirectory(AppPaths.StateDirectory);
    }

    public static readonly string BrowserLog = Path.Combine(Home, "xdg-open.log");

    private static WebApplication? services;
    private static int port;

    /// <summary>
    /// Starts the stand-in services, or starts them anew (their memory emptied) on the same port,
    /// and makes them the program's proxy; the browser stand-in comes first on PATH.
    /// </summary>
    public static void StartServices(ServerSettings? settings = null)
    {
        services?.StopAsync().GetAwaiter().GetResult();
        services = StandInServers.Create($"http://127.0.0.1:{port}", settings ?? ServerSettings.Load());
        services.StartAsync().GetAwaiter().GetResult();
        port = new Uri(services.Urls.First()).Port;
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{port}");
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(stubs))
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", BrowserLog);
    }

    public static string RegistryValue(string key, string name) =>
        Path.Combine(Home, "data", "registry-stand-in", "HKEY_CURRENT_USER", Path.Combine(key.Split('\\')), name + ".value");
}

/// <summary>
/// One page: a stand-in CoreWebView2 handed to the program's WebMessageBridge.
/// </summary>
internal sealed class PageSession : IDisposable
{
    private readonly CoreWebView2 webView = new();
    private readonly WebMessageBridge bridge;
    private TaskCompletionSource<string>? reply;

    public PageSession()
    {
        bridge = new WebMessageBridge(webView);
        webView.WebMessagePosted += json => reply?.TrySetResult(json);
    }

    /// <summary>
    /// Sends one message and gives the whole reply.
    /// </summary>
    public JsonElement Send(string action, object? payload = null)
    {
        reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        webView.PostWebMessageFromPage(JsonSerializer.Serialize(new { id = "t1", action, payload }));
        return JsonDocument.Parse(reply.Task.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult()).RootElement;
    }

    /// <summary>
    /// Sends one message that must succeed and gives its result.
    /// </summary>
    public JsonElement Result(string action, object? payload = null)
    {
        JsonElement answer = Send(action, payload);
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.GetProperty("error").ToString());
        return answer.GetProperty("result");
    }

    public void Dispose() => bridge.Dispose();
}
