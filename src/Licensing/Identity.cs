/*
 * Derives a stable machine identity from a few system values, hashes each one, and keeps the
 * result in a file that goes through NativeMethods.Protect. GetFingerprint is the entry point: it
 * caches the result once per process under a lock, keeps the stored fingerprint while it still
 * shares a hashed part with a fresh one, and otherwise uses the new one. BuildToken wraps that
 * identity in versioned JSON and Base64Url text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalreTor;
using Resources;

namespace Licensing;

internal static partial class Fingerprint
{
    private static readonly string cachePath = Path.Combine(AppPaths.StateDirectory, StringTable.GetString113());
    private static readonly object sync = new();
    private static MachineFingerprint? cached;

    public static MachineFingerprint GetFingerprint()
    {
        lock (sync)
        {
            if (cached is not null) return cached;
            MachineFingerprint? stored = LoadCached();
            MachineFingerprint current = Compute(out int count);
            // Keeping the stored value while one hashed part still matches lets the ID survive
            // partial machine changes; stored {a, b, c} and current {a, x} share a, so the stored
            // ID wins.
            if (stored is not null && stored.Parts.Length > 0 && stored.Parts.Intersect(current.Parts, StringComparer.Ordinal).Count() >= 1)
            {
                cached = stored;
                return stored;
            }
            // Only a fingerprint backed by two or more real sources is saved; one that needed the
            // machine-name fallback is used for this run only.
            if (count >= 2) SaveCached(current);
            cached = current;
            return current;
        }
    }

    private static MachineFingerprint Compute(out int count)
    {
        List<string> parts = [];
        AddPart(parts, ReadRegistryValue());
        AddPart(parts, QueryValue(StringTable.GetString98(), StringTable.GetString99()));
        AddPart(parts, QueryValue(StringTable.GetString100(), StringTable.GetString101()));
        AddPart(parts, QueryValue(StringTable.GetString102(), StringTable.GetString103()));
        count = parts.Count;
        // count is taken before this fallback, so the machine name never counts toward the save
        // threshold.
        if (parts.Count < 2) AddPart(parts, Environment.MachineName);
        string[] hashed = parts.Select(value => Hash(value)).Distinct(StringComparer.Ordinal).ToArray();
        // Sorting makes the ID independent of source order; the ID is the first 20 hex characters
        // of a SHA-256 over the sorted, deduplicated part hashes.
        return new(Hash(string.Join(StringTable.GetString104(), hashed.OrderBy(value => value, StringComparer.Ordinal))).Substring(0, 20), hashed);
    }

    private static MachineFingerprint? LoadCached()
    {
        try
        {
            if (!File.Exists(cachePath)) return null;
            MachineFingerprint? value = JsonSerializer.Deserialize<MachineFingerprint>(NativeMethods.Unprotect(File.ReadAllBytes(cachePath)));
            // Any read, unprotect or JSON failure, a blank ID or an empty part list counts as no
            // cache.
            if (value is null || string.IsNullOrWhiteSpace(value.Id) || value.Parts is null || value.Parts.Length == 0)
                return null;
            return value;
        }
        catch { return null; }
    }

    private static void SaveCached(MachineFingerprint fingerprint)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.StateDirectory);
            // Write failures are ignored; the next process just recomputes and tries again.
            File.WriteAllBytes(cachePath, NativeMethods.Protect(JsonSerializer.SerializeToUtf8Bytes(fingerprint)));
        }
        catch { }
    }

    private static void AddPart(List<string> parts, string? value)
    {
        // Blank values and values containing a string-table substring, ignoring case, are dropped;
        // kept values are trimmed.
        if (!string.IsNullOrWhiteSpace(value) && !value.Contains(StringTable.GetString105(), StringComparison.OrdinalIgnoreCase))
            parts.Add(value.Trim());
    }

    /// <summary>
    /// Registry.GetValue gives null for a missing key and the default for a missing value name;
    /// both end at the same default.
    /// </summary>
    private static string? ReadRegistryValue() => Microsoft.Win32.Registry.GetValue(StringTable.GetString106(), StringTable.GetString107(), StringTable.GetString46())?.ToString() ?? StringTable.GetString46();

    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    public static string BuildToken()
    {
        MachineFingerprint fingerprint = GetFingerprint();
        // The token carries a fixed version 1, the ID and the hashed parts, never the raw source
        // values.
        string json = JsonSerializer.Serialize(new Dictionary<string, object> { [StringTable.GetString110()] = 1, [StringTable.GetString49()] = fingerprint.Id, [StringTable.GetString111()] = fingerprint.Parts });
        return StringTable.GetString112() + Base64Url.Encode(Encoding.UTF8.GetBytes(json));
    }
}

internal static class Base64Url
{
    /// <summary>
    /// Padding is dropped and + and / become - and _, so the text fits in URLs.
    /// </summary>
    public static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string text)
    {
        text = text.Replace('-', '+').Replace('_', '/');
        // Restores padding: 6 characters get (4 - 2) % 4 = 2 '=' signs and 8 get none; remainder 1
        // is never valid Base64, so FromBase64String throws.
        text += new string('=', (4 - text.Length % 4) % 4);
        return Convert.FromBase64String(text);
    }
}

internal sealed class MachineFingerprint
{
    public string Id { get => this.id; set => this.id = value; }
    public string[] Parts { get => this.parts; set => this.parts = value; }

    private string id = StringTable.GetString46();
    private string[] parts = Array.Empty<string>();

    /// <summary>
    /// The parameterless constructor and settable properties let System.Text.Json rebuild a cached
    /// fingerprint.
    /// </summary>
    public MachineFingerprint()
    { }

    public MachineFingerprint(string id, string[] parts)
    {
        this.Id = id;
        this.Parts = parts;
    }
}
