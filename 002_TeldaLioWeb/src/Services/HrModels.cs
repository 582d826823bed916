/*
 * Immutable records that carry payroll data: one staff member's line in a payroll run with
 * attendance counts and salary amounts, the inputs for generating a run, and the two editable
 * fields of a line.
 */
namespace TeldaLio.Web.Services;

public sealed record PayrollLineItem(
    int LineID,
    int RunID,
    int StaffID,
    string StaffCode,
    string FullName,
    string StaffType,
    int? AccountID,
    string AccountCode,
    string AccountName,
    int WorkingDays,
    int AttendedDays,
    int AbsentDays,
    int HalfDays,
    decimal BaseSalary,
    decimal AllowancesTotal,
    decimal GrossSalary,
    decimal AbsenceDeduction,
    decimal DeductionsTotal,
    decimal ManualAdjustment,
    decimal NetSalary,
    string? Notes);

public sealed record GenerateRunRequest(
    int AcademicYearID,
    int PayrollMonth,
    int PayrollYear,
    int WorkingDays,
    int? SalariesPayableAccountID,
    int? DeductionsPayableAccountID,
    int? CurrencyID,
    decimal ExchangeRate,
    string? Notes);

/// <summary>
/// Carries only ManualAdjustment and Notes, so a line's other amounts cannot be set through this
/// request.
/// </summary>
public sealed record UpdatePayrollLineRequest(
    decimal ManualAdjustment,
    string? Notes);
