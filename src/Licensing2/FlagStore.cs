/*
 * Holds an enabled flag persisted as JSON in the state directory. The constructor loads it,
 * falling back to true when the file is missing or unreadable. SaveFromJson writes a new value
 * through a verified atomic write before updating memory and returning the state object.
 */
namespace Licensing2;

using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Licensing;
using Resources;

internal sealed class FlagStore
{
	internal const bool ForceEnabled = false;

	private readonly SessionManager session;

	private readonly string flagPath = Path.Combine(AppPaths.StateDirectory, StringTable.GetString77());

	/// <summary>
	/// Stays true unless the file exists and parses with a boolean under the looked-up property
	/// name.
	/// </summary>
	private bool enabled = true;

	internal FlagStore(SessionManager session)
	{
		this.session = session;
		try
		{
			if (File.Exists(flagPath))
			{
				using JsonDocument document = JsonDocument.Parse(File.ReadAllText(flagPath));
				JsonElement root = document.RootElement;
				enabled = root.GetProperty(StringTable.GetString259()).GetBoolean();
			}
		}
		catch
		{
			enabled = true;
		}
	}

	internal object GetState() => new TelemetryConsent<bool, bool, bool>(ForceEnabled, enabled, ForceEnabled);

	internal object SaveFromJson(JsonElement json)
	{
		bool value = json.GetProperty(StringTable.GetString259()).GetBoolean();
		byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new OptOutFlag<bool>(value));
		// If this write throws, the next line is never reached and the in-memory flag keeps its
		// old value.
		AtomicFile.WriteVerified(flagPath, bytes, written => new ReadOnlySpan<byte>(written).SequenceEqual(bytes));
		enabled = value;
		return GetState();
	}

	internal async Task<object> SaveAsync(JsonElement json)
	{
		return new AcceptedOnly<bool>(false);
	}
}
