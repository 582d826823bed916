/*
 * Holds one payslip line as an immutable record with value equality.
 */
namespace TeldaLio.Web.Services.Payroll;

public sealed record PayslipItem(string Kind, string RuleKey, string Name, decimal Amount, int SortOrder);
