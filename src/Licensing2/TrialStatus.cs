/*
 * Result of a trial check: whether use is allowed, a kind string, days remaining, the caller's
 * request code echoed back and an optional message. The parameterless constructor and setters let
 * it be filled property by property.
 */
namespace Licensing2;

using Resources;

internal sealed class TrialStatus
{
	private bool allowed;

	private int daysLeft;

	private string message;

	public bool Allowed
	{
		get => allowed;

		set => allowed = value;
	}

	public string Kind
	{
		get => kind;

		set => kind = value;
	}

	public int DaysLeft
	{
		get => daysLeft;

		set => daysLeft = value;
	}

	public string RequestCode
	{
		get => requestCode;

		set => requestCode = value;
	}

	public string Message
	{
		get => message;

		set => message = value;
	}

	/// <summary>
	/// Kind and request code start as a table default string, while message starts as null.
	/// </summary>
	private string kind = StringTable.GetString46();

	private string requestCode = StringTable.GetString46();

	public TrialStatus()
	{
	}

	public TrialStatus(bool allowed, string kind, int daysLeft, string requestCode, string message = null)
	{
		Allowed = allowed;
		Kind = kind;
		DaysLeft = daysLeft;
		RequestCode = requestCode;
		Message = message;
	}
}
