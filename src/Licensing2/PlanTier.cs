/*
 * Declares plan tiers numbered 0 to 4, with the Confirm names aliasing tiers 1 through 4.
 */
namespace Licensing2;

internal enum PlanTier
{
    Level0,
    Level1,
    Level2,
    Level3,
    Level4,
    ConfirmWithoutCredentials = Level1,
    ConfirmWithUsername = Level2,
    ConfirmWithPassword = Level3,
    ConfirmWithPassphrase = Level4,
}
