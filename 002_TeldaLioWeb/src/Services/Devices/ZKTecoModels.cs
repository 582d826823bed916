namespace TeldaLio.Web.Services.Devices;

/// <summary>Shift assignment joined with staff and shift.</summary>
public sealed record AssignmentRow(
    int AssignmentID,
    int StaffID,
    string StaffCode,
    string FullName,
    int ShiftID,
    string ShiftName,
    DateTime FromDate,
    DateTime? ToDate,
    string? Notes);

/// <summary>Assigns one shift to several staff members over a date range.</summary>
public sealed record AssignShiftRequest(
    int[] StaffIds,
    int ShiftID,
    DateTime FromDate,
    DateTime? ToDate,
    string? Notes);

/// <summary>An official school holiday (تعطیلات).</summary>
public sealed record HolidayRow(
    int HolidayID,
    string HolidayName,
    DateTime FromDate,
    DateTime ToDate,
    string HolidayType,
    bool IsRecurring,
    string? Notes);

/// <summary>
/// Save payload for a holiday: like HolidayRow without HolidayID, and ToDate is required here,
/// unlike the open-ended ToDate of a shift assignment. Nothing shown here checks that ToDate falls
/// on or after FromDate.
/// </summary>
public sealed record SaveHolidayRequest(
    string HolidayName,
    DateTime FromDate,
    DateTime ToDate,
    string HolidayType,
    bool IsRecurring,
    string? Notes);
