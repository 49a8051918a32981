/*
 * Allow flag and reason with an optional end time, which GraceEvaluator leaves null on denial.
 */
namespace Licensing2;

using System;

sealed record UntilDecision(bool Allow, string Reason, DateTimeOffset? Until = default);
