namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// One row of device connection info loaded from the DB. Vendor-agnostic.
/// </summary>
/// <param name="Vendor">'hikvision' | 'zkteco' | 'generic_webhook'.</param>
/// <param name="Port">TCP port of the device.</param>
public sealed record DeviceConnection(
    int    DeviceId,
    string Vendor,
    string Host,
    int    Port,
    bool   UseHttps,
    string UserName,
    string Password);

/// <summary>Identification fields a device returns about itself.</summary>
public sealed record DeviceIdentity(
    string DeviceName,
    string Model,
    string SerialNo,
    string Firmware,
    string MacAddress);

/// <summary>
/// Device's current wall-clock + timezone configuration.
/// </summary>
/// <param name="WallTime">Parsed from the device's ISO-8601 local time,
/// which carries the device's configured timezone offset.</param>
/// <param name="TimeZone">Timezone string the device reports.</param>
/// <param name="TimeMode">NTP vs manual mode string.</param>
public sealed record DeviceClock(
    DateTime WallTime,
    string TimeZone,
    string TimeMode);

/// <summary>
/// One log row pulled from a device's event log. Vendor-agnostic;
/// the per-adapter mapper converts its native field names into this shape.
/// </summary>
/// <param name="EmployeeNo">The device-side reference number.</param>
/// <param name="EventTime">Local device time (no UTC offset).</param>
/// <param name="Major">Vendor-specific major code.</param>
/// <param name="Minor">Vendor-specific minor code. Together with Major this
/// picks out the kind of event.</param>
/// <param name="VerifyMode">"cardOrFaceOrFp" / "face" / "fp" / etc.</param>
/// <param name="AttendanceStatus">Vendor-specific attendance hint; may be
/// empty.</param>
/// <param name="SerialNo">Per-device counter the device returns with each
/// row. Null on firmware that doesn't emit it.</param>
/// <param name="Name">Display name from the device's user info.</param>
/// <param name="CardNo">Card number when the event arrived as a card
/// swipe. Free-form string.</param>
public sealed record RawDeviceEvent(
    string    EmployeeNo,
    DateTime  EventTime,
    int       Major,
    int       Minor,
    string    VerifyMode,
    string    AttendanceStatus,
    long?     SerialNo,
    string    Name,
    string    CardNo);

/// <summary>
/// Vendor-neutral view of one user enrolled on a device.
/// </summary>
public sealed record DeviceUserInfo(
    string EmployeeNo,
    string Name,
    bool   Enabled,
    int    FaceCount,
    int    FingerCount,
    int    CardCount);
