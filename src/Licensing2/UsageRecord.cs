/*
 * Trial usage record holding when the trial began and when it was last checked. TrialService
 * combines stores by taking the earliest start and the latest last-seen value.
 */
namespace Licensing2;

using System;

internal sealed class UsageRecord
{
	private DateTimeOffset startUtc;

	private DateTimeOffset lastSeenUtc;

	public DateTimeOffset StartUtc
	{
		get => startUtc;

		set => startUtc = value;
	}

	public DateTimeOffset LastSeenUtc
	{
		get => lastSeenUtc;

		set => lastSeenUtc = value;
	}

	public UsageRecord()
	{
	}

	public UsageRecord(DateTimeOffset startUtc, DateTimeOffset lastSeenUtc)
	{
		StartUtc = startUtc;
		LastSeenUtc = lastSeenUtc;
	}
}
