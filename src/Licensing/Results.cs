/*
 * Generic positional records: the lowercase parameter names become the property names, and so the
 * JSON keys, while each use site picks the types through its type arguments.
 */
namespace Licensing;

// Answers and stored entries; each property carries the JSON name its reader uses.
internal sealed record EnabledReason<T1, T2>(T1 enabled, T2 reason);

internal sealed record EnabledOnly<T>(T enabled);

internal sealed record Snapshot<T1, T2, T3>(T1 revision, T2 lastSeen, T3 payloadHash);

internal sealed record Announcement<T1, T2, T3, T4, T5, T6, T7>(T1 enabled, T2 id, T3 text, T4 link, T5 expiresAt, T6 revision, T7 image);

internal sealed record Stamp<T>(T storedRevision);

internal sealed record AccountOnly<T>(T accountId);

internal sealed record DeviceSession<T1, T2, T3, T4>(T1 signedIn, T2 deviceId, T3 accountId, T4 expiresAt);

internal sealed record KeyedEntry<T1, T2, T3>(T1 accountId, T2 requestId, T3 body);

internal sealed record RevisionedEntry<T1, T2, T3, T4>(T1 accountId, T2 requestId, T3 body, T4 revision);

internal sealed record ResolvedOnly<T>(T resolved);

/// <summary>
/// On an unconstrained type parameter, T2? makes request nullable only when T2 is a reference type;
/// for a value type it stays T2.
/// </summary>
internal sealed record PendingPayload<T1, T2>(T1 pending, T2? request);

internal sealed record SessionStatus<T1, T2, T3, T4, T5>(T1 enabled, T2 signedIn, T3 signInNeeded, T4 bound, T5 service);
