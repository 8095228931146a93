/*
 * Exception carrying a failed call's message, a numeric status code and an optional error code.
 */
using System;

namespace GarteRio.App.Services;

public sealed class AlsatroApiException : Exception
{
    public AlsatroApiException(string message, int statusCode, string? code = null) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }
    public string? Code { get; }
}
