namespace Licensing2;

// Answers and stored entries; each property carries the JSON name its reader uses.
internal sealed record TelemetryConsent<T1, T2, T3>(T1 forced, T2 enabled, T3 locked);

internal sealed record OptOutFlag<T>(T enabled);

internal sealed record AcceptedOnly<T>(T accepted);
