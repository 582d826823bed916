/*
 * Immutable records that carry a saved payroll run, its staff payslips and journal preview lines.
 */
using MySqlConnector;
using Microsoft.Extensions.Configuration;

namespace TeldaLio.Web.Services.Payroll;

#region records
/// <summary>
/// Stored payslip for one staff member; grade, step and cert name may be null.
/// </summary>
public sealed record SavedPayslip(
    int LineID,
    int StaffID,
    string StaffCode,
    string FullName,
    string JobTitle,
    int? GradeNo,
    int? StepNo,
    string? CertName,
    int WorkingDays,
    int AttendedDays,
    int AbsentDays,
    int HalfDays,
    decimal NominalSalary,
    decimal TotalEarnings,
    decimal TotalDeductions,
    decimal NetSalary,
    IReadOnlyList<SavedPayslipItem> Items);

/// <summary>
/// Pairs a run's summary header with its payslips and warnings.
/// </summary>
public sealed record PayrollRunFull(
    PayrollRunSummary Header,
    IReadOnlyList<SavedPayslip> Payslips,
    IReadOnlyList<string> Warnings);

/// <summary>
/// One account row with separate debit and credit amounts.
/// </summary>
public sealed record PayrollJournalPreviewLine(
    int AccountID, string AccountCode, string AccountName,
    decimal Debit, decimal Credit, string Notes);
#endregion
