namespace TeldaLio.Web.Data;

/// <summary>
/// SQL and texts of the client-device register (table client_devices) that ClientDeviceService
/// runs; values always travel as parameters.
/// </summary>
public static partial class SqlText
{
    public const string StatusApproved = "Approved";
    public const string StatusPending = "Pending";
    public const string StatusBlocked = "Blocked";

    /// <summary>Appended to a hex token prefix for the LIKE lookup.</summary>
    public const string LikeSuffix = "%";

    /// <summary>The arrow a copied device code may start with.</summary>
    public const string StrArrow = "→";

    public const string NoteUnlimited = "تأیید خودکار: ظرفیت دستگاه کاربر نامحدود است.";
    public const string RateLimitMessage = "تعداد دستگاه‌های جدید از این نشانی در یک ساعت از حد مجاز گذشته است؛ بعداً دوباره تلاش کنید.";
    public const string NoClientSeatMessage = "مجوز فعلی ظرفیتی برای دستگاه کاربر ندارد؛ ورود فقط از خود سرور ممکن است.";
    public const string BlockedMessage = "این دستگاه توسط مدیر مسدود شده است.";
    public const string PendingMessage = "این دستگاه در انتظار تأیید مدیر است.";

    public const string CountUnknownDevicesByIp =
        "SELECT COUNT(*) FROM client_devices WHERE LastIPAddress = @ip AND FirstSeenAt >= NOW() - INTERVAL 1 HOUR";

    /// <summary>
    /// A new token inserts a row; a known one refreshes its agent, address and last-seen time. A
    /// loopback call writes the row as an approved console row.
    /// </summary>
    public const string UpsertDeviceReturnClientId = @"
INSERT INTO client_devices (DeviceToken, Status, UserAgent, LastIPAddress, IsServerConsole, FirstSeenAt, LastSeenAt, ApprovedAt)
VALUES (@token, @kind, @ua, @ip, @console, NOW(), NOW(), IF(@console = 1, NOW(), NULL))
ON DUPLICATE KEY UPDATE UserAgent = VALUES(UserAgent), LastIPAddress = VALUES(LastIPAddress), LastSeenAt = NOW(),
  Status = IF(VALUES(IsServerConsole) = 1, VALUES(Status), Status),
  IsServerConsole = GREATEST(IsServerConsole, VALUES(IsServerConsole))";

    public const string SelectDeviceStatusByToken = "SELECT Status FROM client_devices WHERE DeviceToken = @token";

    public const string ListDevicesAllFields = @"
SELECT DeviceID, DeviceToken, DeviceName, Status, UserAgent, LastIPAddress, IsServerConsole, FirstSeenAt, ApprovedAt, LastSeenAt, Notes
FROM client_devices ORDER BY IsServerConsole DESC, FirstSeenAt DESC, DeviceID DESC";

    public const string SelectDeviceStatusAndConsoleById = "SELECT Status, IsServerConsole FROM client_devices WHERE DeviceID = @id";

    public const string UpdateDeviceApprove =
        "UPDATE client_devices SET Status = '" + StatusApproved + "', DeviceName = COALESCE(@name, DeviceName), ApprovedAt = NOW(), ApprovedBy = @uid WHERE DeviceID = @id";

    public const string SelectDeviceFlagsIsConsole = "SELECT IsServerConsole FROM client_devices WHERE DeviceID = @id";

    public const string UpdateDeviceBlock =
        "UPDATE client_devices SET Status = '" + StatusBlocked + "', BlockedAt = NOW(), BlockedBy = @uid WHERE DeviceID = @id";

    public const string DeleteDeviceById = "DELETE FROM client_devices WHERE DeviceID = @id";

    public const string SelectDeviceIdByFullToken = "SELECT DeviceID FROM client_devices WHERE DeviceToken = @token";

    public const string SelectDeviceIdsByTokenPrefix = "SELECT DeviceID FROM client_devices WHERE DeviceToken LIKE @pre";

    public const string UpdateDeviceApproveByCodeAndNote =
        "UPDATE client_devices SET Status = '" + StatusApproved + "', ApprovedAt = NOW(), Notes = @note WHERE DeviceToken = @token AND Status = '" + StatusPending + "'";

    /// <summary>Seats are counted over client devices; the server's own console takes none.</summary>
    public const string CountDevicesByStatus = "SELECT COUNT(*) FROM client_devices WHERE Status = @s AND IsServerConsole = 0";
}
