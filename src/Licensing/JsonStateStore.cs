/*
 * Keeps one JSON state document in a file under the app state directory, passing its bytes through
 * NativeMethods.Unprotect when reading and NativeMethods.Protect when writing. Both public methods
 * hold the same lock. A read fails unless the document passes ValidateDocument and its
 * installation id matches the one in a separate key file. A save only goes ahead when the caller's
 * revision matches the stored one, then writes the next revision number through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RalreTor;
using Resources;

namespace Licensing;

internal sealed class JsonStateStore {
	private readonly string DataPath = Path.Combine(AppPaths.StateDirectory, StringTable.GetString54());
	private readonly object Sync = new();

	public JsonElement? ReadSnapshot() {
		lock (Sync) {
			// A missing file is not an error; callers get null, which SaveSnapshot treats as
			// revision 0.
			if (!File.Exists(DataPath)) {
				return null;
			}
			try {
				using JsonDocument document = JsonDocument.Parse(NativeMethods.Unprotect(File.ReadAllBytes(DataPath)));
				ValidateDocument(document.RootElement);
				if (!document.RootElement.TryGetProperty(StringTable.GetString70(), out JsonElement installationId) || installationId.GetString() != ReadRuntimeInstallationId()) {
					throw new InvalidOperationException(StringTable.GetString225());
				}
				// Clone is needed because the element would otherwise point into the document that
				// is disposed on return.
				return document.RootElement.Clone();
			} catch {
				// Every failure, including the installation id mismatch thrown above, comes out as
				// this single exception.
				throw new InvalidOperationException(StringTable.GetString226());
			}
		}
	}

	public object SaveSnapshot(JsonElement replacement) {
		lock (Sync) {
			ValidateDocument(replacement);
			// A missing or null installation id is accepted, because it is overwritten below
			// anyway.
			if (replacement.TryGetProperty(StringTable.GetString70(), out JsonElement suppliedInstallationId) && suppliedInstallationId.ValueKind != JsonValueKind.Null && suppliedInstallationId.GetString() != ReadRuntimeInstallationId()) {
				throw new InvalidOperationException(StringTable.GetString225());
			}
			// Calling ReadSnapshot while holding Sync works because C# locks are re-entrant on the
			// same thread.
			JsonElement? current = ReadSnapshot();
			long suppliedRevision = replacement.TryGetProperty(StringTable.GetString227(), out JsonElement revisionElement) && revisionElement.TryGetInt64(out long parsedRevision) ? parsedRevision : 0L;
			long currentRevision = current is JsonElement document && document.TryGetProperty(StringTable.GetString228(), out JsonElement storedRevision) && storedRevision.TryGetInt64(out long parsedCurrent) ? parsedCurrent : 0L;
			// Missing or non-integer revisions count as 0. For example, stored 4 and supplied 4
			// passes and writes 5, while supplied 3 throws.
			if (suppliedRevision != currentRevision) {
				throw new InvalidOperationException(StringTable.GetString229());
			}
			Dictionary<string, JsonElement> map = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(replacement.GetRawText())!;
			map[StringTable.GetString70()] = JsonSerializer.SerializeToElement(ReadRuntimeInstallationId());
			// checked makes a revision at long.MaxValue throw instead of wrapping to a negative
			// number.
			map[StringTable.GetString228()] = JsonSerializer.SerializeToElement(checked(currentRevision + 1));
			byte[] encrypted = NativeMethods.Protect(JsonSerializer.SerializeToUtf8Bytes(map));
			string temporaryPath = DataPath + StringTable.GetString73();
			using (FileStream output = new(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
				output.Write(encrypted);
				// Flush(true) pushes the bytes to disk before the temporary file takes the place
				// of the real one.
				output.Flush(true);
			}
			if (File.Exists(DataPath)) {
				// File.Replace swaps the file in place and keeps the previous contents under the
				// backup name.
				File.Replace(temporaryPath, DataPath, DataPath + StringTable.GetString230(), true);
			} else {
				File.Move(temporaryPath, DataPath);
			}
			return new Stamp<long>(currentRevision + 1);
		}
	}

	private static string ReadRuntimeInstallationId() {
		string installationKeyPath = Path.Combine(AppPaths.StateDirectory, StringTable.GetString53());
		if (!File.Exists(installationKeyPath)) {
			throw new InvalidOperationException(StringTable.GetString231());
		}
		using JsonDocument document = JsonDocument.Parse(NativeMethods.Unprotect(File.ReadAllBytes(installationKeyPath)));
		string installationId = document.RootElement.GetProperty(StringTable.GetString70()).GetString()!;
		// An id that is empty or only whitespace is rejected rather than used for matching.
		return string.IsNullOrWhiteSpace(installationId) ? throw new InvalidOperationException(StringTable.GetString71()) : installationId;
	}

	private static void ValidateDocument(JsonElement document) {
		// 9007199254740991 is 2^53 − 1, the largest integer a JavaScript number holds exactly.
		if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty(StringTable.GetString232(), out JsonElement format) || !format.TryGetInt64(out long suppliedFormat) || suppliedFormat < 0 || suppliedFormat > 9007199254740991) {
			throw new InvalidOperationException(StringTable.GetString233());
		}
		// The nested object must carry a package format of exactly 1 and its own object-valued
		// entry of the same name.
		if (!document.TryGetProperty(StringTable.GetString234(), out JsonElement syncIndex) || syncIndex.ValueKind != JsonValueKind.Object || !syncIndex.TryGetProperty(StringTable.GetString110(), out JsonElement packageFormat) || packageFormat.GetInt32() != 1 || !syncIndex.TryGetProperty(StringTable.GetString234(), out JsonElement packages) || packages.ValueKind != JsonValueKind.Object) {
			throw new InvalidOperationException(StringTable.GetString235());
		}
		if (!document.TryGetProperty(StringTable.GetString210(), out JsonElement lengthElement) || !lengthElement.TryGetInt64(out long serializedLength) || serializedLength < 0) {
			throw new InvalidOperationException(StringTable.GetString236());
		}
		// The limit is 64 MiB (64 × 1024 × 1024 bytes) of UTF-8 text.
		if (System.Text.Encoding.UTF8.GetByteCount(document.GetRawText()) > 67108864) {
			throw new InvalidOperationException(StringTable.GetString237());
		}
	}
}
