using System.Text.Json;

namespace Licensing;

/// <summary>
/// Keeps the last payload the page saved, for the restore script at the next start.
/// </summary>
internal sealed class ResponseCache
{
    private readonly string path = Path.Combine(AppPaths.StateDirectory, "payload.json");

    public object SavePayload(string? payload)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        AtomicFile.WriteVerified(path, bytes, written => written.AsSpan().SequenceEqual(bytes));
        return new { ok = true };
    }

    /// <summary>
    /// A missing or unreadable file gives null.
    /// </summary>
    public string? GetLatestPayload()
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<string?>(File.ReadAllBytes(path)) : null; }
        catch { return null; }
    }
}
