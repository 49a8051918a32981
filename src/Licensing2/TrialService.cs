/*
 * Tracks a seven-day local trial. Check gathers usage records from three protected files and the
 * registry, reconciles a nonce marker kept in both a file and the registry, then saves an updated
 * record everywhere and reports the result. Every reader swallows failures and returns null, so a
 * corrupt or missing store simply drops out of the calculation. Marker and registry writes ignore
 * errors, while record file writes let exceptions reach the caller of Check.
 */
namespace Licensing2;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RalreTor;
using Licensing;
using Microsoft.Win32;
using Resources;

/// <summary>
/// Local trial tracking across several protected file stores with registry HKCU as
/// secondary. Tampering/deleting one store does not reset trial because min(start)
/// is used; back-travel denied via LastSeenUtc.
/// </summary>
internal sealed class TrialService
{
	/// <summary>
	/// Portable installs use a different subkey, so the marker and the registry record live under
	/// one of two HKCU paths.
	/// </summary>
	private static string RegPath => AppPaths.IsPortable ? StringTable.GetString261() : StringTable.GetString260();

	/// <summary>
	/// Three record files sit in the state directory, roaming app data and local app data, while
	/// the marker file sits in the base directory.
	/// </summary>
	private readonly string statePath = Path.Combine(AppPaths.StateDirectory, StringTable.GetString270());

	private readonly string roamingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppPaths.FolderName, StringTable.GetString271());

	private readonly string localPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppPaths.FolderName, StringTable.GetString272());

	private readonly string markerPath = Path.Combine(AppPaths.BaseDirectory, StringTable.GetString273());

	public TrialStatus Check(string requestCode)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(roamingPath));
		DateTimeOffset utcNow = DateTimeOffset.UtcNow;
		List<UsageRecord> old = new List<UsageRecord>();
		// Each store that exists and decrypts adds one record, so together with the registry zero
		// to four records are collected.
		foreach (string path in new[]
		{
			statePath,
			roamingPath,
			localPath
		})
		{
			var existing = ReadRecord(path);
			if (existing != null)
			  old.Add(existing);
		}
		var reg = ReadRegistryRecord();
		if (reg != null)
		  old.Add(reg);
		var marker = ReadMarkerFile();
		var regMarker = ReadMarkerRegistry();
		// When both marker copies exist but hold different nonces, the trial is refused before
		// anything is written.
		if (marker != null && regMarker != null && !string.Equals(marker.Nonce, regMarker.Nonce, StringComparison.Ordinal))
		{
			return new TrialStatus(false, StringTable.GetString262(), 0, requestCode, StringTable.GetString263());
		}
		var current = marker ?? regMarker;
		// A marker with no usage record in any store is refused rather than treated as a first
		// run.
		if (current != null && old.Count == 0)
		{
			return new TrialStatus(false, StringTable.GetString262(), 0, requestCode, StringTable.GetString264());
		}
		if (current == null)
		{
			// A first run creates 24 random bytes, hex-encoded as 48 lowercase characters, and
			// writes the marker to both locations.
			current = new NonceRecord(utcNow, Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant());
			WriteMarker(current);
		}
		else if (marker == null || regMarker == null)
		{
			// When only one copy exists it is rewritten, so the file and the registry hold the
			// same nonce again.
			WriteMarker(current);
		}
		// Use earliest start across all stores, so that clearing one
		// location (LocalAppData or registry) cannot reset the 7-day countdown.
		// Max(LastSeenUtc) is used for the backward-clock check.
		var started =
		old.Count == 0 ? new UsageRecord(utcNow, utcNow) :
		new UsageRecord(old.Min(r => r.StartUtc), old.Max(r => r.LastSeenUtc));
		// The clock may lag the latest LastSeenUtc by up to six hours. Example: last seen at 12:00
		// allows any now from 06:00 on, while 05:00 is refused.
		if (utcNow < started.LastSeenUtc.AddHours(-6))
		{
			return new TrialStatus(false, StringTable.GetString223(), 0, requestCode, StringTable.GetString265());
		}
		// LastSeenUtc moves to now while StartUtc keeps the earliest start. All four stores are
		// then overwritten with this record, which also restores any that were missing.
		started = new UsageRecord(started.StartUtc, utcNow);
		SaveRecord(started);
		var endsAt = started.StartUtc.AddDays(7);
		// Ceiling rounds partial days up: a start 6.2 days ago leaves 0.8 days, which is reported
		// as 1.
		int daysLeft = Math.Max(0, (int)Math.Ceiling((endsAt - utcNow).TotalDays));
		// Expiry is decided from endsAt, not daysLeft, and the record has already been saved, so
		// an expired trial keeps its timestamps.
		if (!(utcNow < endsAt))
		{
			return new TrialStatus(false, StringTable.GetString266(), 0, requestCode);
		}
		return new TrialStatus(true, StringTable.GetString267(), daysLeft, requestCode);
	}

	private NonceRecord ReadMarkerFile()
	{
		try
		{
			if (!File.Exists(markerPath))
			{
				return null;
			}
			// Bytes are unprotected and then parsed, and any failure, including a decrypt or JSON
			// error, reads as no marker.
			return JsonSerializer.Deserialize<NonceRecord>(NativeMethods.Unprotect(File.ReadAllBytes(markerPath)));
		}
		catch
		{
			return null;
		}
	}

	private NonceRecord ReadMarkerRegistry()
	{
		try
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath))
			{
				// A missing key or a value that is not a byte array also yields null.
				if (key?.GetValue(StringTable.GetString268()) is not byte[] data)
				{
					return null;
				}
				return JsonSerializer.Deserialize<NonceRecord>(NativeMethods.Unprotect(data));
			}
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// The same protected bytes go to the file and to the registry, and each write is attempted
	/// separately so one failing does not stop the other.
	/// </summary>
	private void WriteMarker(NonceRecord marker)
	{
		var bytes = NativeMethods.Protect(JsonSerializer.SerializeToUtf8Bytes(marker));
		try
		{
			Directory.CreateDirectory(AppPaths.BaseDirectory);
			File.WriteAllBytes(markerPath, bytes);
		}
		catch
		{
		}
		try
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
			{
				key.SetValue(StringTable.GetString268(), bytes, RegistryValueKind.Binary);
			}
		}
		catch
		{
		}
	}

	private UsageRecord ReadRecord(string path)
	{
		try
		{
			if (!File.Exists(path))
			{
				return null;
			}
			return JsonSerializer.Deserialize<UsageRecord>(NativeMethods.Unprotect(File.ReadAllBytes(path)));
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Unlike the other writers this one does not catch, so an I/O failure propagates out of
	/// SaveRecord and Check.
	/// </summary>
	private void WriteRecord(string path, UsageRecord record)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllBytes(path, NativeMethods.Protect(JsonSerializer.SerializeToUtf8Bytes(record)));
	}

	private UsageRecord ReadRegistryRecord()
	{
		try
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath))
			{
				if (key?.GetValue(StringTable.GetString269()) is not byte[] data)
				{
					return null;
				}
				return JsonSerializer.Deserialize<UsageRecord>(NativeMethods.Unprotect(data));
			}
		}
		catch
		{
			return null;
		}
	}

	private void WriteRegistryRecord(UsageRecord record)
	{
		try
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
			key.SetValue(StringTable.GetString269(), NativeMethods.Protect(JsonSerializer.SerializeToUtf8Bytes(record)), RegistryValueKind.Binary);
		}
		catch
		{
		}
	}

	/// <summary>
	/// File writes run first, and if one throws, the remaining files and the registry are not
	/// updated.
	/// </summary>
	private void SaveRecord(UsageRecord record)
	{
		WriteRecord(statePath, record);
		WriteRecord(roamingPath, record);
		WriteRecord(localPath, record);
		WriteRegistryRecord(record);
	}
}
