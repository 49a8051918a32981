/*
 * Decides whether a selection may proceed. It is allowed when current is already among the choices
 * (compared ordinally) or when there are fewer than two choices. Otherwise selected must be
 * non-blank and listed, and only that last case passes selected as the revoke value.
 */
namespace Licensing2;

using System;
using static Resources.StringTable;

internal static class ChoiceValidator
{
	public static LicenseDecision Evaluate(string[] choices, string current, string selected)
	{
		if (new ReadOnlySpan<string>(choices).Contains(current, StringComparer.Ordinal))
		  return new LicenseDecision(true, GetString279(), choices);
		if (choices.Length < 2)
		  return new LicenseDecision(true, GetString280(), choices);
		if (string.IsNullOrWhiteSpace(selected))
		  return new LicenseDecision(false, GetString281(), choices);
		if (!new ReadOnlySpan<string>(choices).Contains(selected, StringComparer.Ordinal))
		  return new LicenseDecision(false, GetString282(), choices);
		return new LicenseDecision(true, GetString283(), choices, selected);
	}
}
