/*
 * Immutable records carry leave data: one row per leave with staff, type and yearly usage figures,
 * plus the input for a new request.
 */
namespace TeldaLio.Web.Services.Payroll;

public sealed record StaffLeaveItem(
        int LeaveID, int StaffID, string StaffCode, string FullName,
        int LeaveTypeID, string LeaveName, bool IsPaid,
        string FromDate, string ToDate, int DaysCount,
        string Status, string Reason,
        int UsedThisYear, int AnnualBalance);

/// <summary>
/// Dates arrive as strings, and the record itself checks neither their format nor their order.
/// </summary>
public sealed record CreateLeaveRequest(
        int StaffID,
        int LeaveTypeID,
        string FromDate,
        string ToDate,
        string Reason);
