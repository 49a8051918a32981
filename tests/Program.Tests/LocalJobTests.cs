/*
 * Drives the licensing and page-message code end to end. The constructor calls TestHost.Reset, and
 * xUnit builds a new instance for every test, so each test starts from a reset state. Most tests
 * open a PageSession, send named actions and read their results. Some then rewrite or delete the
 * files the program keeps (trial records, clock state, registry values) to see how the next answer
 * changes. Others call GraceEvaluator, MonotonicClock and NativeMethods directly.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing;
using Licensing2;
using RalreTor;
using Xunit;

namespace Program.Tests;

public class LocalJobTests
{
    public LocalJobTests() => TestHost.Reset();

    /// <summary>
    /// The trial copies kept in the program's folder under the roaming or local application data
    /// folder, besides the copy in the state folder.
    /// </summary>
    private static string TrialFolder(Environment.SpecialFolder folder, string file) => Path.Combine(Environment.GetFolderPath(folder), "RalreTor", file);

    [Fact]
    public void LicenceStatusOnFreshInstallIsSevenDayTrial()
    {
        using var page = new PageSession();
        JsonElement status = page.Result("license.status");
        Assert.True(status.GetProperty("allowed").GetBoolean());
        Assert.Equal("trial", status.GetProperty("kind").GetString());
        Assert.Equal(7, status.GetProperty("daysLeft").GetInt32());
        // Only the prefix of the request code is fixed; the rest varies from machine to machine.
        Assert.StartsWith("REQ-", status.GetProperty("requestCode").GetString());
    }

    [Fact]
    public void LicenceStatusRefusedWhenTrialRecordsAreGone()
    {
        using var page = new PageSession();
        // The trial is seen once before its records go. With every copy deleted, the registry
        // value included, the next status is refused as tampered instead of starting a new trial.
        page.Result("license.status");
        File.Delete(Path.Combine(AppPaths.StateDirectory, "trial.bin"));
        File.Delete(TrialFolder(Environment.SpecialFolder.ApplicationData, "trial-roaming.bin"));
        File.Delete(TrialFolder(Environment.SpecialFolder.LocalApplicationData, "trial-local.bin"));
        // TestHost.RegistryValue gives a file path, so the registry value is removed as a file.
        File.Delete(TestHost.RegistryValue(@"Software\RalreTor\Trial", "Usage"));
        JsonElement status = page.Result("license.status");
        Assert.False(status.GetProperty("allowed").GetBoolean());
        Assert.Equal("tampered", status.GetProperty("kind").GetString());
    }

    [Fact]
    public void LicenceStatusRefusedWhenClockIsBehindLastSeen()
    {
        using var page = new PageSession();
        page.Result("license.status");
        DateTimeOffset ahead = DateTimeOffset.UtcNow.AddHours(7);
        // Both times in the rewritten usage record lie seven hours ahead, protected as the program
        // protects its own files, so the real clock now looks behind the last-seen time.
        File.WriteAllBytes(Path.Combine(AppPaths.StateDirectory, "trial.bin"), NativeMethods.Protect(JsonSerializer.SerializeToUtf8Bytes(new UsageRecord(ahead, ahead))));
        JsonElement status = page.Result("license.status");
        Assert.False(status.GetProperty("allowed").GetBoolean());
        // A refusal on a clock that is behind reports zero days left rather than the remaining
        // trial.
        Assert.Equal(0, status.GetProperty("daysLeft").GetInt32());
    }

    /// <summary>
    /// Builds an offline proof: "LIC1:", the base64url of the JSON body, a dot, and the base64url
    /// of an ECDSA SHA-256 signature over those same bytes.
    /// </summary>
    private static string Proof(object body, ECDsa signer)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        return "LIC1:" + Base64Url.Encode(bytes) + "." + Base64Url.Encode(signer.SignData(bytes, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void OfflineActivationRefusesMalformedAndForeignProofs()
    {
        using var page = new PageSession();
        using ECDsa foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Uses this machine's own fingerprint parts, so each proof below can fail only on its form
        // or its signature.
        string[] parts = Fingerprint.GetFingerprint().Parts;
        var body = new { V = 1, Parts = parts, Type = "personal", Exp = DateTimeOffset.UtcNow.AddDays(30) };
        // The three refusals are text with no proof shape, a well-formed proof signed by a key the
        // program does not hold, and that same proof with an unknown prefix.
        foreach (string proof in new[] { "not a proof", Proof(body, foreign), Proof(body, foreign).Replace("LIC1:", "LIC2:") })
            Assert.False(page.Result("license.activateOffline", proof).GetProperty("ok").GetBoolean());
        // A V = 2 body names its key; with Kid "other", the refusal names an unknown key.
        JsonElement unknownKey = page.Result("license.activateOffline", Proof(new { V = 2, Kid = "other", Parts = parts, Type = "personal", Exp = DateTimeOffset.UtcNow.AddDays(30) }, foreign));
        Assert.Equal("The licence was signed by an unknown key.", unknownKey.GetProperty("message").GetString());
        // None of the refused proofs changes the licence, so the status is still the trial.
        Assert.Equal("trial", page.Result("license.status").GetProperty("kind").GetString());
    }

    [Fact]
    public void SavedPayloadIsRestoredAtNextStart()
    {
        using var page = new PageSession();
        Assert.True(page.Result("payload.save", "{\"draft\":1}").GetProperty("ok").GetBoolean());
        // A new cache instance reads the file from disk and returns the page's string unchanged.
        Assert.Equal("{\"draft\":1}", new ResponseCache().GetLatestPayload());
    }

    [Fact]
    public void TelemetryFlagIsSavedAndAsyncSaveIsNotAccepted()
    {
        using var page = new PageSession();
        // Telemetry is on by default.
        Assert.True(page.Result("telemetry.state").GetProperty("enabled").GetBoolean());
        Assert.False(page.Result("telemetry.save", new { enabled = false }).GetProperty("enabled").GetBoolean());
        // A second PageSession still sees the flag off, and the async save answers not accepted
        // even when asked to switch it on.
        using var restarted = new PageSession();
        Assert.False(restarted.Result("telemetry.state").GetProperty("enabled").GetBoolean());
        Assert.False(restarted.Result("telemetry.saveAsync", new { enabled = true }).GetProperty("accepted").GetBoolean());
    }

    [Fact]
    public void TraceActivationAnswersSwitchedOff()
    {
        using var page = new PageSession();
        JsonElement result = page.Result("trace.activate");
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal("disabled", result.GetProperty("reason").GetString());
    }

    [Fact]
    public void AccountStatusAndLoadRequestWithNothingStored()
    {
        using var page = new PageSession();
        JsonElement status = page.Result("account.status");
        Assert.True(status.GetProperty("enabled").GetBoolean());
        Assert.False(status.GetProperty("signedIn").GetBoolean() || status.GetProperty("bound").GetBoolean());
        Assert.False(page.Result("account.loadRequest").GetProperty("pending").GetBoolean());
    }

    [Fact]
    public void UnknownActionGivesErrorReply()
    {
        using var page = new PageSession();
        JsonElement reply = page.Send("no.such.action");
        // The error reply echoes the id of the message; t1 is the id of the first message
        // page.Send sends.
        Assert.Equal("t1", reply.GetProperty("id").GetString());
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("Unknown action.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public void GraceOnlyForCredentialFreeTierOnItsPlan()
    {
        var clock = new MonotonicClock();
        DateTimeOffset past = DateTimeOffset.UtcNow.AddDays(-1);
        // An expiry one day ahead is allowed even for plan "other" with the password tier.
        Assert.True(GraceEvaluator.Evaluate("other", DateTimeOffset.UtcNow.AddDays(1), PlanTier.ConfirmWithPassword, clock).Allow);
        UntilDecision grace = GraceEvaluator.Evaluate("standard", past, PlanTier.ConfirmWithoutCredentials, clock);
        // Grace runs seven days from the expiry: an expiry one day ago gives allow until past plus
        // seven days.
        Assert.Equal((true, past.AddDays(7)), (grace.Allow, grace.Until));
        // Grace needs both the standard plan and the credential-free tier, and it ends after seven
        // days: an expiry eight days ago is refused.
        Assert.False(GraceEvaluator.Evaluate("standard", past, PlanTier.ConfirmWithUsername, clock).Allow);
        Assert.False(GraceEvaluator.Evaluate("other", past, PlanTier.ConfirmWithoutCredentials, clock).Allow);
        Assert.False(GraceEvaluator.Evaluate("standard", past.AddDays(-7), PlanTier.ConfirmWithoutCredentials, clock).Allow);
    }

    [Fact]
    public void MonotonicClockRefusesClockBehindAndStateWithoutMarker()
    {
        var clock = new MonotonicClock();
        // The first call leaves the clock state file, which is read and kept here so it can be put
        // back later.
        clock.NextMonotonicTime();
        string state = Path.Combine(AppPaths.StateDirectory, "clock-v2.state.bin");
        byte[] current = File.ReadAllBytes(state);
        // A stored time seven hours ahead makes the real clock look behind it, so the next call
        // throws.
        File.WriteAllBytes(state, NativeMethods.Protect(JsonSerializer.SerializeToUtf8Bytes(new ClockState(DateTimeOffset.UtcNow.AddHours(7)))));
        Assert.Throws<InvalidOperationException>(() => clock.NextMonotonicTime());
        // Putting back the saved bytes makes the clock accept again.
        File.WriteAllBytes(state, current);
        clock.NextMonotonicTime();
        // With both the marker file and its registry copy gone, the existing state is refused.
        File.Delete(Path.Combine(AppPaths.BaseDirectory, "clock-v2.marker.bin"));
        File.Delete(TestHost.RegistryValue(@"Software\RalreTor", "ClockV2Marker"));
        Assert.Throws<InvalidOperationException>(() => clock.NextMonotonicTime());
    }

    [Fact]
    public void ChangedProtectedBlobFailsToUnprotect()
    {
        byte[] blob = NativeMethods.Protect(Encoding.UTF8.GetBytes("secret"));
        Assert.Equal("secret", Encoding.UTF8.GetString(NativeMethods.Unprotect(blob)));
        // Flipping the lowest bit of the last byte breaks the protected blob, so Unprotect throws
        // a Win32Exception.
        blob[^1] ^= 1;
        Assert.Throws<Win32Exception>(() => NativeMethods.Unprotect(blob));
    }
}
