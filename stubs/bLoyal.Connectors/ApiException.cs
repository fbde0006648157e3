// Stand-in for the loyalty service's client library (see stubs/README in the root README).
using System;

namespace bLoyal.Connectors
{
    /// <summary>
    /// An answer of the loyalty service that is not a success: its message and its code.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
