/*
 * Carries a device failure's error kind and optional device code, so callers can branch on the
 * kind rather than parse the message.
 */
using System;

namespace TeldaLio.Web.Services.Devices;

public sealed class DeviceException : InvalidOperationException
{
    public DeviceException(DeviceErrorKind kind, string message, string? deviceCode = null, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
        DeviceCode = deviceCode;
    }

    public DeviceErrorKind Kind { get; }
    public string? DeviceCode { get; }

    /// <summary>
    /// True only for the Duplicate and Rejected kinds.
    /// </summary>
    public bool BlocksCredentials => Kind is DeviceErrorKind.Duplicate or DeviceErrorKind.Rejected;
}
