/*
 * Declares immutable positional records that carry staff time permissions, absence reviews and day
 * closures as data, with value equality and no validation or behavior of their own.
 */
using System;

namespace TeldaLio.Web.Services.Devices
{
    /// <summary>
    /// FromTime and ToTime are nullable strings that are never parsed here.
    /// </summary>
    public sealed record TimePermissionRow(int PermissionID, int StaffID, string StaffCode, string FullName,
        DateTime PermDate, string? FromTime, string? ToTime, string Reason, string Status, DateTime CreatedAt);

    /// <summary>درخواست اجازهٔ ساعتی یک فقره.</summary>
    public sealed record SaveTimePermissionRequest(int StaffID, DateTime PermDate, string? FromTime, string? ToTime, string Reason);

    public sealed record AbsenceReviewRow(int ReviewID, int StaffID, string StaffCode, string FullName,
        string JobTitle, DateTime AbsenceDate, string Status, string? Note);

    /// <summary>
    /// AbsentCount and PendingCount are plain ints with no range check.
    /// </summary>
    public sealed record DayClosureRow(DateTime CloseDate, DateTime ClosedAt, string Mode, int AbsentCount,
        int PendingCount, string ClosedByName, string? Notes);
}
