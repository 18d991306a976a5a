/*
 * Exception that carries only a message supplied by the caller.
 */
namespace SelbeVel.Core;

using System;

public sealed class AppsException : Exception
{
    public AppsException(string message) : base(message)
    {
    }
}
