/*
 * Immutable record for one staff advance, with its amounts held as decimals and nullable RegHeadID
 * and RegHeadCode.
 */
namespace TeldaLio.Web.Services.Payroll;

public sealed record StaffAdvanceItem(
        int AdvanceID, int StaffID, string StaffCode, string FullName,
        string AdvanceDate,
        decimal Amount, decimal InstallmentAmount,
        decimal PaidAmount, decimal RemainingAmount,
        string Status, string Reason,
        int? RegHeadID, string? RegHeadCode);
