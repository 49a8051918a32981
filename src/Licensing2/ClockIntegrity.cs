/*
 * Produces a UTC time that does not move backwards across runs, by keeping the highest time it has
 * returned in two protected files and a per-user registry value, all tied to a random marker that
 * is kept in a file and in the registry. NextMonotonicTime reads every copy and throws if the two
 * markers disagree or if state exists without any marker. It then restores a missing marker copy,
 * takes the later of the wall clock and the stored maximum, and writes that value back to all
 * three state copies. Readers swallow errors and return null, so an unreadable copy counts as
 * missing. RequestValidator separately checks that a request record carries its identifying fields
 * and a server time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RalreTor;
using Licensing;
using Microsoft.Win32;
using Resources;

namespace Licensing2;

internal sealed record ClockState(DateTimeOffset MaximumSeenUtc);

internal sealed record ClockMarker(string Nonce);

internal sealed class MonotonicClock : IClock
{
    /// <summary>
    /// Allowed lag of the wall clock behind the stored maximum: with 12:00 stored, a wall time of
    /// 06:30 passes and returns 12:00, while 05:59 throws.
    /// </summary>
    private static readonly TimeSpan MaximumCrossTierGap = TimeSpan.FromHours(6);

    private readonly string dpaiStatePath =
        Path.Combine(AppPaths.StateDirectory, "clock-v2.state.bin");
    private readonly string dpaiMarkerPath =
        Path.Combine(AppPaths.BaseDirectory, "clock-v2.marker.bin");
    private readonly string lowAttackStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        StringTable.GetString27(),
        "clock-v2.state.bin");

    /// <summary>
    /// Every call persists state, so this is not a pure read.
    /// </summary>
    public DateTimeOffset A() => NextMonotonicTime();

    public DateTimeOffset NextMonotonicTime()
    {
        var wallUtc = DateTimeOffset.UtcNow;
        var dpaiMarker =
            ReadDpapiFile<ClockMarker>(dpaiMarkerPath);
        var registryMarker = ReadRegistryValue<ClockMarker>("ClockV2Marker");
        // A mismatch is fatal only when both copies are present; a single missing copy is restored
        // from the other below.
        if (dpaiMarker is not null && registryMarker is not null
            && !string.Equals(dpaiMarker.Nonce, registryMarker.Nonce, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Authoritative and independent clock markers disagree.");
        }

        var marker = dpaiMarker ?? registryMarker;
        var dpaiState = ReadDpapiFile<ClockState>(dpaiStatePath);
        var lowAttackState = ReadDpapiFile<ClockState>(lowAttackStatePath);
        var independentState = ReadRegistryValue<ClockState>("ClockV2State");
        if (marker is not null && dpaiState is null)
            throw new InvalidOperationException(StringTable.GetString305());
        // State without any marker is rejected rather than silently starting over.
        if (marker is null && (dpaiState is not null || lowAttackState is not null || independentState is not null))
            throw new InvalidOperationException(
                "Clock state exists but marker is missing; possible reinstall or state staging.");
        // First run: 24 random bytes become 48 lowercase hex characters, and that marker is
        // written to both stores.
        if (marker is null)
        {
            marker = new ClockMarker(Convert.ToHexString(
                RandomNumberGenerator.GetBytes(24)).ToLowerInvariant());
            WriteMarkers(marker);
        }
        else if (dpaiMarker is null || registryMarker is null)
        {
            // Rewrites whichever single marker copy is missing.
            WriteMarkers(marker);
        }
        // Taking Max over all present copies means that removing one copy does not lower the
        // result, and DefaultIfEmpty makes the first run use the wall clock.
        var persistedUtc = new[] { dpaiState, lowAttackState, independentState }
            .Where(state => state is not null)
            .Cast<ClockState>()
            .Select(state => state.MaximumSeenUtc)
            .DefaultIfEmpty(wallUtc)
            .Max();
        if (wallUtc < persistedUtc - MaximumCrossTierGap)
        {
            throw new InvalidOperationException(
                "Windows clock is inconsistent with RalreTor's DPAPI/ACL-protected state.");
        }
        // With 12:00 stored, a wall time of 11:00 returns 12:00, and a wall time of 13:00 returns
        // 13:00, which becomes the new stored maximum.
        var trustedUtcNow = wallUtc > persistedUtc ? wallUtc : persistedUtc;
        // The new maximum is written before returning, so later calls never see an earlier time;
        // write errors propagate because the writers do not catch them.
        WriteStates(new ClockState(trustedUtcNow));
        return trustedUtcNow;
    }

    private static T? ReadDpapiFile<T>(string path) where T : class
    {
        try
        {
            // A missing file, or any read, unprotect or parse failure, yields null, so a corrupt
            // copy can trigger the marker and state checks above.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(NativeMethods.Unprotect(File.ReadAllBytes(path)))
                : null;
        }
        catch
        {
            return default;
        }
    }

    private static T? ReadRegistryValue<T>(string name) where T : class
    {
        try
        {
            // The key is opened read-only; an absent key gives null.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\RalreTor");
            return key?.GetValue(name) is byte[] bytes
                ? JsonSerializer.Deserialize<T>(NativeMethods.Unprotect(bytes))
                : null;
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Serializes to UTF-8 JSON and then protects it, the inverse of both readers.
    /// </summary>
    private static byte[] ProtectState<T>(T value) =>
        NativeMethods.Protect(JsonSerializer.SerializeToUtf8Bytes(value));

    private static void WriteDpapiFile<T>(string path, T value)
    {
        // Creating the parent directory first lets the first write succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectState(value));
    }

    private static void WriteRegistryValue<T>(string name, T value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\RalreTor");
        key.SetValue(name, ProtectState(value), RegistryValueKind.Binary);
    }

    private void WriteMarkers(ClockMarker marker)
    {
        // The file is written before the registry, so a failed registry write leaves the file copy
        // updated.
        WriteDpapiFile(dpaiMarkerPath, marker);
        WriteRegistryValue("ClockV2Marker", marker);
    }

    private void WriteStates(ClockState state)
    {
        WriteDpapiFile(dpaiStatePath, state);
        WriteDpapiFile(lowAttackStatePath, state);
        WriteRegistryValue("ClockV2State", state);
    }
}

internal sealed record RequestRecord(
    string AccountId,
    string DeviceId,
    string IdempotencyKey,
    DateTimeOffset ServerReceivedAt);

internal static class RequestValidator
{
    public static void Validate(RequestRecord? attestation)
    {
        // Rejects a null record, blank identifiers or key, or a default timestamp, and returns
        // silently otherwise.
        if (attestation is null
            || string.IsNullOrWhiteSpace(attestation.AccountId)
            || string.IsNullOrWhiteSpace(attestation.DeviceId)
            || string.IsNullOrWhiteSpace(attestation.IdempotencyKey)
            || attestation.ServerReceivedAt == default)
        {
            throw new InvalidOperationException(
                "Time helper attestation is missing or corrupt.");
        }
    }
}
