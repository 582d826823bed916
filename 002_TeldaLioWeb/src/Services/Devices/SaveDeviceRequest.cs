/*
 * Immutable record holding a device's name, location, connection address, credentials and
 * settings.
 */
namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Callers that leave out the optional parameters get an enabled device, AutoSyncClock on,
/// PollMinutes 5, and null AcceptMinors and Notes.
/// </summary>
public sealed record SaveDeviceRequest(
    string DeviceName,
    string Location,
    string Host,
    int Port,
    bool UseHttps,
    string UserName,
    string Password,
    bool IsEnabled = true,
    bool AutoSyncClock = true,
    int PollMinutes = 5,
    string? AcceptMinors = null,
    string? Notes = null
);
