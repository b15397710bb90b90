using System;

namespace VPN.API;

/// <summary>
/// An error that the account server answered with: its error code (such as "TooManyRequests" or
/// "InvalidVerificationCode") and its message, both as the server sent them.
/// </summary>
public class ApiException : Exception
{
    public string ErrorCode { get; }

    public ApiException(string errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }
}
