/*
 * Serializable marker pairing a creation time with a nonce string. TrialService stores a protected
 * copy in a file and in the registry and compares the two nonces.
 */
namespace Licensing2;

using System;
using Resources;

internal sealed class NonceRecord
{
	private DateTimeOffset createdUtc;

	public DateTimeOffset CreatedUtc
	{
		get => createdUtc;

		set => createdUtc = value;
	}

	public string Nonce
	{
		get => nonce;

		set => nonce = value;
	}

	private string nonce = StringTable.GetString46();

	public NonceRecord()
	{
	}

	public NonceRecord(DateTimeOffset createdUtc, string nonce)
	{
		CreatedUtc = createdUtc;
		Nonce = nonce;
	}
}
