/*
 * Immutable records carry student distribution report data, with each history row holding its
 * delivered items as a nested read-only list of item details.
 */
namespace TeldaLio.Web.Services;

/// <summary>
/// One summary row per student; the last-distribution date and invoice fields, status and label are
/// nullable.
/// </summary>
public sealed record DistributionReportRow(
    int StudentID,
    string StudentCode,
    string FullNameAr,
    string FullNameEn,
    string GradeName,
    string SectionName,
    int DistributionCount,
    string? Status,
    string? StatusLabel,
    decimal TotalAmountPaid,
    DateTime? LastDistributionDate,
    string? LastInvoiceCode,
    int? LastInvoiceID,
    bool HasAlert);

public sealed record StudentDistributionHistoryRow(
    int DistributionID,
    int PlanID,
    string? PlanName,
    DateTime DistributionDate,
    int DistributionNo,
    string DistributionMode,
    string Status,
    decimal TotalAmount,
    int? InvoiceID,
    string? InvoiceCode,
    string? ReceivedBy,
    string? Notes,
    IReadOnlyList<DistributionItemDetail> Items);

/// <summary>
/// Planned and delivered quantities are stored separately as decimals, and no total is computed
/// here.
/// </summary>
public sealed record DistributionItemDetail(
    string ItemName,
    string? UnitName,
    decimal PlannedQty,
    decimal DeliveredQty,
    decimal UnitPrice);
