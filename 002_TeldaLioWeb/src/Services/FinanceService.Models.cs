/*
 * Declares immutable records that carry finance, exam-result and staff-attendance data; each has
 * positional constructor parameters, so callers must pass values in the order listed.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;
public sealed record ReceiptLine(int ShID, DateTime Date, decimal Amount, string? Notes);
/// <summary>
/// NextDueDate is nullable, so a status can hold no next due date.
/// </summary>
public sealed record FinancialStatus(int TotalInstallments, decimal TotalFees, decimal TotalPaid, decimal TotalRemaining, int OverdueCount, DateTime? NextDueDate);
public sealed record ExamTermGroup(string TermName, IReadOnlyList<ExamResultRow> Results);
public sealed record StaffAttendanceSummary(int StaffID, string StaffCode, string FullName, string StaffType, int PresentDays, int AbsentDays, int LeaveDays, int HalfDays, int TotalDays);
public sealed record StaffAttendanceDay(int StaffAttendID, int StaffID, string StaffCode, string FullName, string StaffType, string AttendanceDate, string Status);
