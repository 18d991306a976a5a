/*
 * Defines a sealed exception type whose only data is the message passed to the base Exception.
 */
namespace SelbeVel.Core;

public sealed class OpenRefusedException : Exception
{
	public OpenRefusedException(string message) : base(message)
	{
	}
}
