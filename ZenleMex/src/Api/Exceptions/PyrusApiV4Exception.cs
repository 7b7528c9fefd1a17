/*
 * Reports a Lorlerex API v4 error with its message and an optional error code.
 */
using System;

namespace ZenleMex.Api.Exceptions
{
    public class LorlerexApiV4Exception : Exception
    {
        public string ErrorCode { get; }
        public LorlerexApiV4Exception(string message, string errorCode = null) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
