/*
 * Two immutable records carry a payroll run's header with its totals and one saved payslip line
 * with an optional ledger account.
 */
using MySqlConnector;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// RegHeadID and PostedAt may be null.
/// </summary>
public sealed record PayrollRunSummary(
    int RunID,
    string RunTitle,
    int PayrollMonth,
    int PayrollYear,
    int WorkingDays,
    string Status,
    decimal TotalGross,
    decimal TotalDeductions,
    decimal TotalNet,
    int StaffCount,
    int? RegHeadID,
    string RegHeadCode,
    DateTime? PostedAt,
    DateTime CreatedAt);

/// <summary>
/// AccountID may be null even though AccountCode and AccountName are non-nullable strings.
/// </summary>
public sealed record SavedPayslipItem(
    string ItemKind,
    string ItemCode,
    string ItemName,
    decimal Amount,
    int? AccountID,
    string AccountCode,
    string AccountName);
