/*
 * Result of a choice check: allow flag, reason, the choices and an optional revoke value.
 */
namespace Licensing2;

sealed record LicenseDecision(bool Allow, string Reason, string[] Choices, string Revoke = null);
