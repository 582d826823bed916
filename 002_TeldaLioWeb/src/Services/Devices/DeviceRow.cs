/*
 * Carries one device's connection settings, identity details, sync state and last error as a
 * single immutable value.
 */
namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Being a record, two rows compare equal when every field matches, and the password appears only
/// as the HasPassword flag.
/// </summary>
public sealed record DeviceRow(int DeviceID, string DeviceName, string Location,
    string Vendor, string Host, int Port, bool UseHttps,
    string UserName, bool HasPassword, string Model, string SerialNo, string Firmware, string MacAddress,
    bool IsEnabled, bool AutoSyncClock, int PollMinutes, string AcceptMinors,
    DateTime? LastSeenAt, DateTime? LastEventTime, DateTime? LastSyncAt, string LastError, DateTime? LastErrorAt,
    bool AuthBlocked, string Notes, DateTime CreatedAt, DateTime? ModifiedAt);
