namespace TeldaLio.Web.Services.Licensing;

/// <summary>
/// اطلاعات بلیتِ جفت‌سازی دستگاه و رکوردِ دستگاهِ کلاینتِ ثبت‌شده.
/// </summary>
public sealed record PairingTicketInfo(
    string TicketCode, string SuggestedDeviceName, int CreatedByUserId,
    DateTime CreatedAtUtc, DateTime ExpiresAtUtc, int SeatLimit, int SeatsLeft);

/// <summary>
/// IsServerConsole marks the server's own console. LastSeenAt and ApprovedAt stay null until they
/// happen.
/// </summary>
public sealed record ClientDevice(
    int DeviceID, string DeviceToken, string DeviceName, string Status,
    string UserAgent, string LastIPAddress, bool IsServerConsole,
    DateTime FirstSeenAt, DateTime? LastSeenAt, DateTime? ApprovedAt, string Notes);
