namespace TeldaLio.Web.Services.Devices;

/// <summary>Status texts the device sync shows on the device card.</summary>
public static class Ui
{
    public const string DeviceSyncDisabled = "Disabled — not synchronised.";
    public const string DeviceSyncUnauthorised = "The device refused the stored credentials.";
    public const string DeviceSyncNoPassword = "No device password stored.";
    public const string DeviceSyncConnecting = "Connecting…";
    public const string DeviceSyncIdentityMismatch = "Another unit answers at ";
    public const string DeviceSyncFastBy = "device was fast by";
    public const string DeviceSyncSlowBy = "device was slow by";
}

/// <summary>Runtime states beyond the connection ones on <see cref="DeviceRuntime"/>.</summary>
public static class DeviceState
{
    /// <summary>A different unit now answers at the device's address.</summary>
    public const string Replaced = "replaced";
    /// <summary>The last session failed; the worker retries.</summary>
    public const string Offline = "offline";
}
