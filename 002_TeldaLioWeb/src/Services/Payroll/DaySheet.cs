/*
 * Immutable records for one day's staff sheet: DaySheet holds a date's DaySheetRow list going out,
 * while SaveDaySheetRequest carries per-staff DaySheetEntry status and notes coming back in.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// The last two parameters are optional, so rows built without them get false and null.
/// </summary>
public sealed record DaySheetRow(int StaffID, string StaffCode, string FullName, string JobTitle,
    string StaffType, string Status, bool IsRecorded, string LeaveName, string Notes,
    bool IsDeviceLinked = false, string OffReason = null);

public sealed record DaySheet(string Date, int AcademicYearID, bool IsHoliday, string HolidayName,
    IReadOnlyList<DaySheetRow> Rows);

public sealed record DaySheetEntry(int StaffID, string Status, string Notes);

/// <summary>
/// AcademicYearID may be null here, whereas a DaySheet always carries one.
/// </summary>
public sealed record SaveDaySheetRequest(string Date, int? AcademicYearID,
    IReadOnlyList<DaySheetEntry> Entries);

public sealed record LeaveTypeItem(int LeaveTypeID, string LeaveCode, string LeaveName,
    bool IsPaid, int AnnualBalance);
