/*
 * Exercises the program's page message bridge end to end: each test opens a PageSession, sends
 * action messages and checks the JSON replies against local services that TestHost starts on a
 * fixed port and routes traffic to. The constructor runs before every test, so each one begins
 * with the program's stored data wiped, the services' memory empty and no browser log left over.
 * Calling TestHost.StartServices inside a test restarts the services with empty memory, or with
 * changed settings, while the program keeps what it stored. WaitForBrowser reads the log that
 * fills when the program hands a path or link to the browser.
 */
using System.Text.Json;
using Licensing;
using Servers;
using Xunit;

namespace Program.Tests;

public class NetworkJobTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so this reset runs before each one; deleting the log
    /// keeps WaitForBrowser from reading an earlier test's line.
    /// </summary>
    public NetworkJobTests()
    {
        TestHost.Reset();
        TestHost.StartServices();
        File.Delete(TestHost.BrowserLog);
    }

    /// <summary>
    /// Goes through Result, so the test fails unless this code is accepted; every sign-in in these
    /// tests yields account-1.
    /// </summary>
    private static JsonElement SignIn(PageSession page) => page.Result("account.login", new { code = "abcde-12345" });

    /// <summary>
    /// The requestId names the write so that account.confirm can later settle it.
    /// </summary>
    private static object Write(string requestId, object body) => new { endpoint = "submit", action = "write", requestId, body };

    [Fact]
    public void SignInWithAcceptedCodeAndMalformedCodeRefused()
    {
        using var page = new PageSession();
        // Send rather than Result, because a refusal arrives with ok false and an error that
        // Result would turn into a failed assertion.
        Assert.Equal("The sign-in code is malformed.", page.Send("account.login", new { code = "ABCDE-1234X-1" }).GetProperty("error").GetString());
        // A well-formed code that the services do not accept still answers not ok.
        Assert.False(page.Send("account.login", new { code = "ZZZZZ-99999" }).GetProperty("ok").GetBoolean());
        JsonElement session = SignIn(page);
        Assert.Equal("account-1", session.GetProperty("accountId").GetString());
        Assert.True(page.Result("account.status").GetProperty("signedIn").GetBoolean());
    }

    [Fact]
    public void AccountReadsAndDeferredWriteConfirmed()
    {
        using var page = new PageSession();
        SignIn(page);
        Assert.Equal("account-1", page.Result("account.request", new { endpoint = "profile" }).GetProperty("accountId").GetString());
        string requestId = Guid.NewGuid().ToString();
        // With defer set, the write comes back deferred with a pendingRevision and stays pending
        // in the bridge.
        JsonElement deferred = page.Result("account.request", Write(requestId, new { defer = true })).GetProperty("results")[0];
        Assert.Equal("deferred", deferred.GetProperty("status").GetString());
        // While one write is pending, a second is refused before it reaches the services.
        Assert.Equal("Another request is still pending.", page.Send("account.request", Write(Guid.NewGuid().ToString(), new { defer = false })).GetProperty("error").GetString());
        Assert.True(page.Result("account.loadRequest").GetProperty("pending").GetBoolean());
        long revision = deferred.GetProperty("pendingRevision").GetInt64();
        // A revision that does not match is refused: if pendingRevision were 7, revision 8 answers
        // not ok and the write stays pending for the next line to resolve.
        Assert.False(page.Send("account.confirm", new { requestId, body = new { defer = true }, revision = revision + 1 }).GetProperty("ok").GetBoolean());
        Assert.True(page.Result("account.confirm", new { requestId, body = new { defer = true }, revision }).GetProperty("resolved").GetBoolean());
        Assert.False(page.Result("account.loadRequest").GetProperty("pending").GetBoolean());
        // With nothing pending, a write that is not deferred is confirmed at once and leaves
        // nothing pending.
        JsonElement confirmed = page.Result("account.request", Write(Guid.NewGuid().ToString(), new { defer = false })).GetProperty("results")[0];
        Assert.Equal("confirmed", confirmed.GetProperty("status").GetString());
        Assert.False(page.Result("account.loadRequest").GetProperty("pending").GetBoolean());
    }

    [Fact]
    public void RefusedSessionIsDroppedButAccountKept()
    {
        using var page = new PageSession();
        SignIn(page);
        // Restarting empties the services' memory, so the session token the program still holds is
        // unknown to them.
        TestHost.StartServices();
        Assert.Equal("The session was refused; sign in again.", page.Send("account.request", new { endpoint = "session" }).GetProperty("error").GetString());
        JsonElement status = page.Result("account.status");
        Assert.False(status.GetProperty("signedIn").GetBoolean());
        // Only the session is dropped; the account binding stays, and a fresh sign-in returns the
        // same account.
        Assert.True(status.GetProperty("bound").GetBoolean());
        Assert.Equal("account-1", SignIn(page).GetProperty("accountId").GetString());
    }

    [Fact]
    public void StateSnapshotSavedReadAndStaleSaveRefused()
    {
        using var page = new PageSession();
        // Saving is refused before sign-in.
        Assert.False(page.Send("state.save", new { format = 1, sync = new { v = 1, sync = new { } }, revision = 0 }).GetProperty("ok").GetBoolean());
        SignIn(page);
        // expectedRevision 0 matches the empty store, so the save stores revision 1.
        var snapshot = new { format = 1, sync = new { v = 1, sync = new { a = 1 } }, revision = 0, expectedRevision = 0 };
        Assert.Equal(1, page.Result("state.save", snapshot).GetProperty("storedRevision").GetInt64());
        JsonElement read = page.Result("state.read");
        Assert.Equal(("account-1", 1L, 1), (read.GetProperty("accountId").GetString(), read.GetProperty("storedRevision").GetInt64(), read.GetProperty("sync").GetProperty("sync").GetProperty("a").GetInt32()));
        // Re-sending the same snapshot still expects revision 0 while the store is at 1, which
        // gives the stale error.
        Assert.Equal("The snapshot was changed since it was read.", page.Send("state.save", snapshot).GetProperty("error").GetString());
        // A matching expectedRevision of 1 alone is not enough; a snapshot without sync is still
        // refused.
        Assert.False(page.Send("state.save", new { format = 1, revision = 0, expectedRevision = 1 }).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void BannerShownCachedAndRollbackRefusedAtNextStart()
    {
        ServerSettings settings = ServerSettings.Load();
        using (var page = new PageSession())
        {
            JsonElement banner = page.Result("banner.get");
            Assert.True(banner.GetProperty("enabled").GetBoolean());
            Assert.Equal((settings.BannerId, settings.BannerRevision), (banner.GetProperty("id").GetString(), banner.GetProperty("revision").GetInt64()));
            // The same page keeps the banner it already fetched even after the services change its
            // id.
            TestHost.StartServices(settings with { BannerId = "changed" });
            Assert.Equal(settings.BannerId, page.Result("banner.get").GetProperty("id").GetString());
        }
        // Stored data is not reset here, so the higher revision seen earlier is still known and a
        // lower one is refused on a new page.
        TestHost.StartServices(settings with { BannerRevision = settings.BannerRevision - 1 });
        using var restarted = new PageSession();
        Assert.False(restarted.Result("banner.get").GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public void LatestReleaseFoundAndInstallerStarted()
    {
        using var page = new PageSession();
        JsonElement latest = page.Result("update.latest");
        Assert.True(latest.GetProperty("newer").GetBoolean());
        // The installer is saved under the downloads folder, and the next check reads back the
        // text the services served.
        string path = page.Result("update.install").GetProperty("path").GetString()!;
        Assert.Equal(AppPaths.DownloadsDirectory, Path.GetDirectoryName(path));
        Assert.StartsWith("Stand-in installer", File.ReadAllText(path));
        // Starting the installer shows up as its path in the browser log.
        Assert.Equal(path, WaitForBrowser());
    }

    [Fact]
    public void TrustedLinkOpenedUntrustedRefused()
    {
        using var page = new PageSession();
        // link.open takes a bare string; the request succeeds, but the result is false for a host
        // outside the allowed one.
        Assert.False(page.Result("link.open", "https://evil.example/news").GetBoolean());
        // The same host over plain http is refused; only https opens.
        Assert.False(page.Result("link.openElement", new { url = "http://home.example/news" }).GetBoolean());
        Assert.True(page.Result("link.openElement", new { url = "https://home.example/news" }).GetBoolean());
        Assert.Equal("https://home.example/news", WaitForBrowser());
    }

    private static string WaitForBrowser()
    {
        // Polls at most 100 times at 50 ms, about five seconds, until the log ends with a newline,
        // meaning a whole line was written; if it never appears, the read below throws.
        for (int i = 0; i < 100 && !(File.Exists(TestHost.BrowserLog) && File.ReadAllText(TestHost.BrowserLog).EndsWith('\n')); i++) Thread.Sleep(50);
        return File.ReadAllText(TestHost.BrowserLog).Trim();
    }

    [Fact]
    public void OnlineLicenceCallsAnswerNotOkWhenServerRefuses()
    {
        using var page = new PageSession();
        // Each licence action takes its own payload shape, and refresh takes none.
        foreach ((string action, object? payload) in new (string, object?)[] { ("license.activateOnline", new { licenseKey = "KEY-1" }), ("license.validate", "token"), ("license.refresh", null) })
        {
            JsonElement result = page.Result(action, payload);
            Assert.False(result.GetProperty("ok").GetBoolean());
            // The failure message carries the 403 status code.
            Assert.Contains("403", result.GetProperty("message").GetString());
        }
    }
}
