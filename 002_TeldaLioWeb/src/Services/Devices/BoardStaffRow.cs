namespace TeldaLio.Web.Services.Devices;

/// <summary>ردیف کارکنان در تابلو.</summary>
public sealed record BoardStaffRow(
    int StaffID,
    string StaffCode,
    string FullName,
    string StaffType,
    string JobTitle,
    string? PhotoPath,
    string Status,
    string StatusSource,
    DateTime? CheckInAt,
    DateTime? CheckOutAt,
    int PunchCount,
    string PunchSource,
    bool OnLeave,
    bool OnDevice,
    int LateMinutes,
    int EarlyLeaveMinutes,
    int ExcusedMinutes,
    bool MissingCheckout,
    bool PendingAbsence,
    string? ShiftName);
