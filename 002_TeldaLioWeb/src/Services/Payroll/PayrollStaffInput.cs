/*
 * Bundles one staff member's payroll inputs into an immutable positional record: identity, cost
 * placement, scale position, certificate and family data, allowances, deductions and the period's
 * attendance counts.
 */
namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// The last five parameters default to zero, so callers may leave them out.
/// </summary>
public sealed record PayrollStaffInput(
    int StaffId,
    string StaffCode,
    string FullName,
    int? AccountId,
    int? CostCenterId,
    int? GradeNo,
    int? StepNo,
    string? CertCode,
    decimal CertPercent,
    string? MaritalStatus,
    int ChildrenCount,
    decimal PositionAllowance,
    decimal ProfessionalAllowancePercent,
    decimal NominalFromScale,
    decimal FallbackSalary,
    decimal ExtraAllowances,
    decimal ExtraDeductions,
    decimal AdvanceInstallment,
    int WorkingDays,
    int AbsentDays,
    int HalfDays,
    int UnpaidLeaveDays,
    decimal OvertimeAmount,
    decimal BonusAmount,
    decimal PreHireDays = 0m,
    decimal LateDeductionDays = 0m,
    decimal LateDeductionAmount = 0m,
    int ChargeableLateMinutes = 0,
    decimal PostLeaveDays = 0m);
