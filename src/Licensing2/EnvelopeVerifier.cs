/*
 * Checks a signed envelope: its three identifiers must equal the caller's, an HMAC-SHA256 over the
 * identifiers and the formatted creation time joined by a separator must match the stored hex
 * signature, and the creation time must be earlier than now.
 */
namespace Licensing2;

using System;
using System.Security.Cryptography;
using System.Text;
using Resources;

internal static class EnvelopeVerifier
{
	public static bool Verify(SignedEnvelope envelope, string accountId, string deviceId, string recordId, DateTimeOffset now, byte[] key)
	{
		// A null envelope returns false before any field is read, and keys shorter than 32 bytes
		// are rejected outright.
		if (envelope == null || envelope.AccountId != accountId || envelope.DeviceId != deviceId || envelope.RecordId != recordId || string.IsNullOrWhiteSpace(envelope.Signature) || key.Length < 32)
		  return false;
		string payload = $"{envelope.AccountId}{StringTable.GetString297()}{envelope.DeviceId}{StringTable.GetString297()}{envelope.RecordId}{StringTable.GetString297()}{envelope.ProtectedCreatedAt.ToString(StringTable.GetString62())}";
		var expected = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
		// Both hex strings are lowercased and compared in fixed time, so the signature's letter
		// case does not matter.
		return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(envelope.Signature.ToLowerInvariant())) && envelope.ProtectedCreatedAt < now;
	}
}
