/*
 * Decides access around expiry: before expiresAt access is allowed until then. Afterwards the
 * three credential-confirm tiers are denied, and the no-credential tier gets seven more days only
 * for one specific plan.
 */
namespace Licensing2;

using System;
using static Resources.StringTable;

internal static class GraceEvaluator
{
	public static UntilDecision Evaluate(string plan, DateTimeOffset expiresAt, PlanTier tier, IClock clock)
	{
		var now = clock.A();
		if (now < expiresAt)
		  return new UntilDecision(true, GetString286(), expiresAt);
		var action = tier;
		switch (action)
		{
			case PlanTier.ConfirmWithUsername:
			case PlanTier.ConfirmWithPassword:
			case PlanTier.ConfirmWithPassphrase:
				return new UntilDecision(false, GetString287(), default(DateTimeOffset?));
			// Example: with expiresAt at day 0, now at day 5 allows until day 7, while now at day
			// 8 falls to the default and is denied.
			case PlanTier.ConfirmWithoutCredentials when GetString288() == plan
				&& action == PlanTier.ConfirmWithoutCredentials
				&& now < expiresAt.AddDays(7):
				return new UntilDecision(true, GetString289(), new DateTimeOffset?(expiresAt.AddDays(7)));
			default:
				return new UntilDecision(false, GetString290(), default(DateTimeOffset?));
		}
	}
}
