/*
 * Verifies signed license proofs against embedded ECDSA public keys and reports whether this
 * machine is licensed or on trial. The constructor loads one fixed root key for version-1 proofs
 * and a key-ID map for version-2 proofs from manifest resources. Activate verifies a proof and
 * stores it on disk; GetStatus reads it back, checks it again and falls back to TrialService when
 * it is missing, invalid or expired. Verify ties a proof to this machine by comparing its hashed
 * parts with Fingerprint's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalreTor;
using Licensing2;
using Resources;

namespace Licensing;

internal sealed class LicenseValidator
{
    /// <summary>
    /// Key for version-1 proofs, which carry no key ID.
    /// </summary>
    private readonly ECDsa root;
    private readonly string installFileOld = Path.Combine(AppPaths.StateDirectory, StringTable.GetString78());
    /// <summary>
    /// Maps key ID to key for version-2 proofs, compared ordinally, so IDs match case-sensitively.
    /// </summary>
    private readonly Dictionary<string, ECDsa> acceptedRoots = new(StringComparer.Ordinal);
    private readonly TrialService trial = new();

    public LicenseValidator()
    {
        // A missing or malformed resource throws here, so the validator cannot exist without its
        // keys.
        root = LoadRoot(StringTable.GetString79());
        using Stream stream = typeof(LicenseValidator).Assembly.GetManifestResourceStream(StringTable.GetString80())
            ?? throw new InvalidOperationException(StringTable.GetString81());
        using StreamReader reader = new(stream);
        Dictionary<string, string?> roots = JsonSerializer.Deserialize<Dictionary<string, string?>>(reader.ReadToEnd())
            ?? throw new InvalidOperationException(StringTable.GetString82());
        foreach (KeyValuePair<string, string?> item in roots)
        {
            // Blank entries are skipped, but at least one usable key must remain or construction
            // throws.
            if (string.IsNullOrWhiteSpace(item.Key) || string.IsNullOrWhiteSpace(item.Value)) continue;
            ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(item.Value);
            acceptedRoots[item.Key] = ecdsa;
        }
        if (acceptedRoots.Count == 0) throw new InvalidOperationException(StringTable.GetString83());
    }

    public TrialStatus GetStatus()
    {
        // installId is the Base64Url fingerprint token, passed on to the trial check and the
        // returned status.
        string installId = Fingerprint.BuildToken();
        string? token = ReadInstall();
        if (!string.IsNullOrWhiteSpace(token) && Verify(token, out LicensePayload? payload, out _) && payload is not null)
        {
            // Days round up, so 36 hours left gives ceiling(1.5) = 2; Max keeps a past expiry at
            // 0, though expired proofs go to the trial check below.
            int remainingDays = Math.Max(0, (int)Math.Ceiling((payload.Exp - DateTimeOffset.UtcNow).TotalDays));
            if (DateTimeOffset.UtcNow < payload.Exp)
                return new TrialStatus(true, StringTable.GetString85(), remainingDays, installId, null);
        }

        return trial.Check(installId);
    }

    public (bool ok, string message) Activate(string proof)
    {
        // Expired proofs are refused here, so only a proof that GetStatus would accept gets
        // stored.
        if (!Verify(proof, out LicensePayload? payload, out string message) || payload is null)
            return (false, message);
        if (DateTimeOffset.UtcNow >= payload.Exp)
            return (false, StringTable.GetString86());
        try
        {
            // Any write error returns a failure message instead of throwing.
            File.WriteAllBytes(
                installFileOld,
                NativeMethods.Protect(Encoding.UTF8.GetBytes(proof.Trim())));
            return (true, StringTable.GetString87());
        }
        catch
        {
            return (false, StringTable.GetString88());
        }
    }

    private string? ReadInstall()
    {
        // An unreadable or unprotectable file reads as no proof, which sends GetStatus to the
        // trial path.
        try { return File.Exists(installFileOld) ? Encoding.UTF8.GetString(NativeMethods.Unprotect(File.ReadAllBytes(installFileOld))) : null; }
        catch { return null; }
    }

    private bool Verify(string proof, out LicensePayload? payload, out string message)
    {
        // message keeps this default for every rejection except an unknown key ID or a machine
        // mismatch.
        payload = null; message = StringTable.GetString89();
        try
        {
            proof = proof.Trim();
            if (!proof.StartsWith(StringTable.GetString90(), StringComparison.Ordinal)) return false;
            // The text after the first five characters must be Base64Url body, a dot and Base64Url
            // signature; separator <= 0 rejects a missing dot or an empty body.
            string token = proof.Substring(5);
            int separator = token.IndexOf('.');
            if (separator <= 0) return false;
            byte[] body = Base64Url.Decode(token.Substring(0, separator));
            byte[] signature = Base64Url.Decode(token.Substring(separator + 1));
            using JsonDocument envelope = JsonDocument.Parse(body);
            if (!envelope.RootElement.TryGetProperty(StringTable.GetString91(), out JsonElement versionElement) ||
                !versionElement.TryGetInt32(out int version))
                return false;

            ECDsa verifier;
            // The envelope version picks the key: version 1 uses the fixed root, version 2 looks
            // up its kid in acceptedRoots, and any other version fails.
            if (version == 1)
            {
                verifier = root;
            }
            else if (version == 2)
            {
                if (!envelope.RootElement.TryGetProperty(StringTable.GetString92(), out JsonElement kidElement))
                    return false;
                string? kid = kidElement.GetString();
                if (string.IsNullOrWhiteSpace(kid) || !acceptedRoots.TryGetValue(kid, out ECDsa? selectedRoot))
                {
                    message = StringTable.GetString93();
                    return false;
                }
                verifier = selectedRoot;
            }
            else return false;

            // The signature covers the decoded body bytes exactly as sent, hashed with SHA-256;
            // this VerifyData overload expects an IEEE P1363 r||s signature.
            if (!verifier.VerifyData(body, signature, HashAlgorithmName.SHA256)) return false;
            // The payload is parsed only after the signature check, so every field below comes
            // from signed bytes.
            payload = JsonSerializer.Deserialize<LicensePayload>(body);
            if (payload is null) return false;
            if (payload.Version is not 1 and not 2) return false;
            if (payload.Version == 2)
            {
                if (string.IsNullOrWhiteSpace(payload.Kid) || !acceptedRoots.ContainsKey(payload.Kid))
                    return false;
            }
            // A proof must list one to twelve parts and carry one of three accepted types.
            if (payload.Parts is null || payload.Parts.Length is 0 or > 12 ||
                payload.Type != StringTable.GetString94() && payload.Type != StringTable.GetString95() && payload.Type != StringTable.GetString96()) return false;
            MachineFingerprint identity = Fingerprint.GetFingerprint();
            // Needed matches are min(2, parts): a one-part proof needs its single part, a
            // five-part proof any two; parts are the hashed strings Fingerprint produces.
            if (payload.Parts.Intersect(identity.Parts, StringComparer.Ordinal).Count() < Math.Min(2, payload.Parts.Length))
            {
                message = StringTable.GetString97();
                return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing resource throws here, and a bad PEM throws from ImportFromPem.
    /// </summary>
    private static ECDsa LoadRoot(string resource)
    {
        ECDsa ecdsa = ECDsa.Create();
        using Stream stream = typeof(LicenseValidator).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException(StringTable.GetString84());
        using StreamReader reader = new(stream);
        ecdsa.ImportFromPem(reader.ReadToEnd());
        return ecdsa;
    }
}

internal sealed class LicensePayload
{
    private int version;
    /// <summary>
    /// The JSON field is V; the other properties use their own names, which System.Text.Json
    /// matches case-sensitively by default.
    /// </summary>
    [JsonPropertyName("V")]
    public int Version { get => this.version; set => this.version = value; }
    private string[] parts = Array.Empty<string>();
    public string[] Parts { get => this.parts; set => this.parts = value; }
    private string type = StringTable.GetString46();
    public string Type { get => this.type; set => this.type = value; }
    private DateTimeOffset expires;
    /// <summary>
    /// GetStatus and Activate treat a proof as expired once UtcNow reaches this value.
    /// </summary>
    public DateTimeOffset Exp { get => this.expires; set => this.expires = value; }
    private string? kid;
    public string? Kid { get => this.kid; set => this.kid = value; }

    /// <summary>
    /// The parameterless constructor lets System.Text.Json build the payload in Verify.
    /// </summary>
    public LicensePayload()
    { }

    public LicensePayload(int version, string[] parts, string type, DateTimeOffset expires, string? kid = null)
    {
        this.Version = version;
        this.Parts = parts;
        this.Type = type;
        this.Exp = expires;
        this.Kid = kid;
    }
}
