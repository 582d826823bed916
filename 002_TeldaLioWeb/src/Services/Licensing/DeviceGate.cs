namespace TeldaLio.Web.Services.Licensing;

/// <summary>
/// Result of evaluating whether the current device may use the application.
/// </summary>
public enum DeviceGate
{
    /// <summary>Device is allowed to proceed.</summary>
    Allowed,

    /// <summary>Device is waiting for admin approval.</summary>
    Pending,

    /// <summary>Device has been blocked.</summary>
    Blocked,

    /// <summary>No seat is available for this device.</summary>
    NoSeat,
}
