/*
 * Immutable positional records that carry attendance results: a per-staff summary of day counts,
 * minute totals and a decimal deduction, and one timesheet day.
 */
namespace TeldaLio.Web.Services.Devices;

public sealed record AttendanceSummaryRow(
    int StaffID,
    string StaffCode,
    string FullName,
    string JobTitle,
    int WorkDays,
    int PresentDays,
    int HalfDays,
    int AbsentDays,
    int LeaveDays,
    int NoRecordDays,
    int PendingAbsences,
    int LateCount,
    int LateMinutes,
    int EarlyCount,
    int EarlyMinutes,
    int ExcusedMinutes,
    int MissingCheckouts,
    int WorkedMinutes,
    int ChargeableMinutes,
    decimal DeductionDays);

/// <summary>
/// Check-in, check-out and worked minutes are nullable, so a day can be represented without them; a
/// missing checkout is carried as its own flag.
/// </summary>
public sealed record TimesheetDay(
    DateTime Date,
    string DayKind,
    string? DayNote,
    string? ShiftName,
    string Status,
    string StatusSource,
    DateTime? CheckInAt,
    DateTime? CheckOutAt,
    int LateMinutes,
    int EarlyLeaveMinutes,
    int ExcusedMinutes,
    int? WorkedMinutes,
    bool MissingCheckout,
    string? Notes);
