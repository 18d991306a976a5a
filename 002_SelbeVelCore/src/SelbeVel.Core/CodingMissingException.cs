/*
 * Exception with a fixed message saying the head unit coding is missing.
 */
namespace SelbeVel.Core;

using System;

public sealed class CodingMissingException : Exception
{
    public CodingMissingException() : base("кодирование головного устройства отсутствует")
    {
    }
}
