namespace Licensing2;

using System;

/// <summary>
/// The time source that licence decisions trust.
/// </summary>
internal interface IClock
{
	DateTimeOffset A();
}
