/*
 * Records for a fee plan preview: one installment row and the plan summary.
 */
namespace TeldaLio.Web.Services;

public sealed record FeePlanPreviewInstallment(int No, string DueDate, decimal Amount);

/// <summary>
/// Installments holds tuples with DateTime due dates, unlike the string-dated row record.
/// </summary>
public sealed record FeePlanPreview(
    int FeePlanId,
    string PlanName,
    decimal TotalAmount,
    int InstallmentCount,
    string DuePolicy,
    IReadOnlyList<(int InstallmentNo, DateTime DueDate, decimal Amount)> Installments);
