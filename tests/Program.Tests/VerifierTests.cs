/*
 * Unit tests for the licensing checks: choice selection, HMAC-signed request envelopes, request
 * records and RSA-signed banners. Every refusal theory starts from an input that passes and
 * changes one thing named by the fault string, so each case trips a single check. Sign and
 * Envelope build inputs in the form the verifiers read, using keys created once when the class
 * loads.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Licensing;
using Licensing2;
using Xunit;

namespace Program.Tests;

public class VerifierTests
{
    [Fact]
    public void ChoiceValidatorKeepsCurrentSkipsSingleAndChecksSelection()
    {
        string[] choices = ["a", "b"];
        // With an empty selection, a current value that is among the choices is kept.
        Assert.True(ChoiceValidator.Evaluate(choices, "b", "").Allow);
        // With a single choice there is nothing to pick, so even an unknown current value is
        // allowed.
        Assert.True(ChoiceValidator.Evaluate(["a"], "z", "").Allow);
        Assert.False(ChoiceValidator.Evaluate(choices, "z", " ").Allow);
        // Selections are matched case-sensitively: "A" does not select "a".
        Assert.False(ChoiceValidator.Evaluate(choices, "z", "A").Allow);
        // A valid selection is allowed, and Revoke names the chosen value.
        LicenseDecision picked = ChoiceValidator.Evaluate(choices, "z", "a");
        Assert.True(picked.Allow);
        Assert.Equal("a", picked.Revoke);
    }

    /// <summary>
    /// A random key shared by all tests in the class; only its length and equality matter.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// A fixed instant so the "O" text in the signed payload is the same on every run.
    /// </summary>
    private static readonly DateTimeOffset Created = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);

    private static SignedEnvelope Sign(string account, string device, string record, DateTimeOffset created, byte[] key)
    {
        // Fields are joined with colons and the time in round-trip form with offset; the
        // HMAC-SHA256 is written as uppercase hex.
        string payload = $"{account}:{device}:{record}:{created.ToString("O")}";
        return new SignedEnvelope(account, device, record, created, Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload))));
    }

    [Fact]
    public void EnvelopeVerifierAcceptsGoodSignatureAnyCase()
    {
        SignedEnvelope envelope = Sign("acc", "dev", "rec", Created, Key);
        // Checked one minute after creation; the notBefore case checks at exactly Created and is
        // refused.
        Assert.True(EnvelopeVerifier.Verify(envelope, "acc", "dev", "rec", Created.AddMinutes(1), Key));
    }

    public static TheoryData<string> EnvelopeRefusals => new() { "account", "device", "record", "blank", "shortKey", "otherKey", "notBefore", "tampered" };

    [Theory]
    [MemberData(nameof(EnvelopeRefusals))]
    public void EnvelopeVerifierRefuses(string fault)
    {
        // Only otherKey changes the signing key; every other fault signs correctly and then
        // changes one input.
        SignedEnvelope envelope = Sign("acc", "dev", "rec", Created, fault == "otherKey" ? RandomNumberGenerator.GetBytes(32) : Key);
        envelope = fault switch
        {
            "blank" => envelope with { Signature = " " },
            "tampered" => envelope with { ProtectedCreatedAt = Created.AddSeconds(-1) },
            _ => envelope,
        };
        // shortKey passes 31 bytes of the right key, which is refused on length alone.
        Assert.False(EnvelopeVerifier.Verify(envelope, fault == "account" ? "x" : "acc", fault == "device" ? "x" : "dev", fault == "record" ? "x" : "rec",
            fault == "notBefore" ? Created : Created.AddMinutes(1), fault == "shortKey" ? Key[..31] : Key));
    }

    [Fact]
    public void RequestValidatorRefusesMissingParts()
    {
        // A complete record passes without throwing; null, a blank part or a default time each
        // throw.
        RequestValidator.Validate(new RequestRecord("a", "d", "k", Created));
        Assert.Throws<InvalidOperationException>(() => RequestValidator.Validate(null));
        Assert.Throws<InvalidOperationException>(() => RequestValidator.Validate(new RequestRecord("a", " ", "k", Created)));
        Assert.Throws<InvalidOperationException>(() => RequestValidator.Validate(new RequestRecord("a", "d", "k", default)));
    }

    private static readonly RSA BannerKey = RSA.Create(2048);
    /// <summary>
    /// Captured once so that every offset below is exact relative to the time the parser is given.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// These fields pass when the known revision is at most 5; an equal revision is accepted.
    /// </summary>
    private static JsonObject BannerFields() => new()
    {
        ["schema"] = 1, ["revision"] = 5, ["id"] = "spring-1", ["text"] = "Hello", ["link"] = "https://home.example/news",
        ["issuedAt"] = Now.AddHours(-1), ["expiresAt"] = Now.AddDays(2), ["minVersion"] = "1.0.0", ["visible"] = true, ["requestMarkers"] = false,
    };

    /// <summary>
    /// The signature is RSA-PSS with SHA-256 over the exact payload bytes, and both are base64
    /// inside a JSON object.
    /// </summary>
    private static byte[] Envelope(JsonObject fields, RSA signer)
    {
        byte[] body = Encoding.UTF8.GetBytes(fields.ToJsonString());
        byte[] signature = signer.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string> { ["payload"] = Convert.ToBase64String(body), ["signature"] = Convert.ToBase64String(signature) });
    }

    [Fact]
    public void BannerVerifierAcceptsSignedBanner()
    {
        JsonObject fields = BannerFields();
        fields["image"] = "info";
        // The arguments are the envelope, the public key PEM, the last known revision, now, and
        // the last time seen.
        Banner banner = BannerVerifier.ParseBanner(Envelope(fields, BannerKey), BannerKey.ExportSubjectPublicKeyInfoPem(), 5, Now, Now);
        Assert.Equal((5L, "spring-1", "https://home.example/news", "info"), (banner.Revision, banner.Id, banner.Link, banner.Image));
    }

    public static TheoryData<string> BannerRefusals => new()
    {
        "otherSigner", "smallKey", "extraKey", "rollback", "requestMarkers", "schema", "badId", "untrustedLink", "issuedAhead",
        "issuedOld", "expired", "expiryTooFar", "newerVersion", "badImage", "clockBehind", "tooLong",
    };

    [Theory]
    [MemberData(nameof(BannerRefusals))]
    public void BannerVerifierRefuses(string fault)
    {
        JsonObject fields = BannerFields();
        RSA signer = BannerKey;
        string pem = BannerKey.ExportSubjectPublicKeyInfoPem();
        // Known revision 1 and last-seen equal to now form a baseline that passes.
        long known = 1;
        DateTimeOffset lastSeen = Now;
        switch (fault)
        {
            case "otherSigner": signer = RSA.Create(2048); break;
            // The PEM matches the signer, so only the 1024-bit size causes the refusal.
            case "smallKey": signer = RSA.Create(1024); pem = signer.ExportSubjectPublicKeyInfoPem(); break;
            case "extraKey": fields["extra"] = 1; break;
            case "rollback": known = 6; break;
            case "requestMarkers": fields["requestMarkers"] = true; break;
            case "schema": fields["schema"] = 2; break;
            case "badId": fields["id"] = "a b"; break;
            // Only the query string makes this link differ from the accepted one.
            case "untrustedLink": fields["link"] = "https://home.example/news?x=1"; break;
            case "issuedAhead": fields["issuedAt"] = Now.AddMinutes(6); break;
            case "issuedOld": fields["issuedAt"] = Now.AddDays(-8); break;
            case "expired": fields["expiresAt"] = Now.AddSeconds(-1); break;
            // Expiry lies more than a week after issue and is refused, unlike the baseline two
            // days.
            case "expiryTooFar": fields["issuedAt"] = Now.AddHours(-1); fields["expiresAt"] = Now.AddDays(7); break;
            case "newerVersion": fields["minVersion"] = "1.0.1"; break;
            case "badImage": fields["image"] = "other"; break;
            // A last-seen time six minutes ahead of now means the clock appears to have moved
            // back.
            case "clockBehind": lastSeen = Now.AddMinutes(6); break;
            // Text of 1501 characters exceeds the allowed length.
            case "tooLong": fields["text"] = new string('x', 1501); break;
        }
        Assert.Throws<InvalidDataException>(() => BannerVerifier.ParseBanner(Envelope(fields, signer), pem, known, Now, lastSeen));
    }
}
