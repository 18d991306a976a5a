using System.Net.Http;
using System.Text.Json.Nodes;

namespace SelbeVel.Core;

public sealed class HeadUnitException : Exception
{
    public HeadUnitException(string message) : base(message) { }
}
