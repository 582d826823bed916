namespace TeldaLio.Web.Services.Devices;

/// <summary>Closed failure taxonomy shared by every adapter.</summary>
public enum DeviceErrorKind
{
    /// <summary>Network/timeout.</summary>
    Unreachable,
    AuthFailed,
    /// <summary>Credential lockout on the device.</summary>
    Locked,
    NotSupported,
    /// <summary>Device responded with a non-OK status.</summary>
    Rejected,
    BadResponse,
    /// <summary>The record already exists on the device.</summary>
    Duplicate,
    Timeout,
    ProtocolError,
}

/// <summary>Typed signals from <c>WatchAsync</c>.</summary>
public enum DeviceSignal
{
    Heartbeat,
    /// <summary>A punch was reported. The event itself is fetched via FetchEventsAsync.</summary>
    AccessEvent,
}

/// <summary>
/// Common driver contract for attendance devices.
/// </summary>
public interface IAttendanceDeviceAdapter : IDisposable
{
    /// <summary>
    /// Each adapter maps device failures onto DeviceErrorKind so callers handle one closed set.
    /// </summary>
    Task<DeviceIdentity> GetIdentityAsync(CancellationToken ct);
    Task<DeviceClock> GetClockAsync(CancellationToken ct);
    /// <summary>
    /// The server wall time and its UTC offset are passed separately, so the adapter receives the
    /// offset alongside the wall time.
    /// </summary>
    Task SetClockAsync(DateTime serverWallTime, TimeSpan utcOffset, CancellationToken ct);

    /// <summary>
    /// Events within the device-clock wall-time window [fromWall, toWall].
    /// </summary>
    Task<IReadOnlyList<RawDeviceEvent>> FetchEventsAsync(DateTime fromWall, DateTime toWall, CancellationToken ct);

    /// <summary>
    /// Only typed signals are yielded, and AccessEvent carries no payload, so a punch must still be
    /// pulled with FetchEventsAsync.
    /// </summary>
    IAsyncEnumerable<DeviceSignal> WatchAsync(CancellationToken ct);

    Task<IReadOnlyList<DeviceUserInfo>> ListUsersAsync(CancellationToken ct);

    Task UpsertUserAsync(DeviceUserSpec user, CancellationToken ct);

    /// <summary>
    /// Users are addressed by employee number in delete, card, face and fingerprint calls.
    /// </summary>
    Task DeleteUserAsync(string employeeNo, CancellationToken ct);

    Task SetCardAsync(string employeeNo, string cardNo, CancellationToken ct);

    Task UploadFaceAsync(string employeeNo, byte[] jpeg, CancellationToken ct);

    /// <summary>
    /// The finger number picks which finger slot the capture is bound to for that employee.
    /// </summary>
    Task CaptureFingerprintAsync(string employeeNo, int fingerNo, CancellationToken ct);

    /// <summary>
    /// Capture calls return raw face bytes or the card number read rather than writing them to a
    /// user.
    /// </summary>
    Task<byte[]> CaptureFaceAsync(CancellationToken ct);

    Task<string> CaptureCardAsync(CancellationToken ct);
}
