/*
 * Identifiers, creation time and hex signature that EnvelopeVerifier checks together.
 */
namespace Licensing2;

using System;

sealed record SignedEnvelope(string AccountId, string DeviceId, string RecordId, DateTimeOffset ProtectedCreatedAt, string Signature);
