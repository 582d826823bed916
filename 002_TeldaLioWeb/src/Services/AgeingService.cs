#nullable disable

namespace TeldaLio.Web.Services;

/// <summary>
/// One ageing bucket.
/// </summary>
public sealed record AgeingRow(
    int? CatID,
    string? CatName,
    int Students,
    decimal NotDue,
    decimal Days30,
    decimal Days60,
    decimal Days90,
    decimal Over90,
    decimal Total);

/// <summary>The assembled report: buckets plus grand totals.
/// <see cref="OverduePercent"/> is the share of the receivable past its due date;
/// <see cref="LedgerReceivable"/> is the reconciliation anchor.</summary>
public sealed record AgeingReport(
    string DimensionLabel,
    string Dimension,
    DateTime AsOf,
    string? CurrencyCode,
    IReadOnlyList<AgeingRow> Rows,
    decimal TotalNotDue,
    decimal TotalDays30,
    decimal TotalDays60,
    decimal TotalDays90,
    decimal TotalOver90,
    decimal GrandTotal,
    decimal OverduePercent,
    decimal LedgerReceivable,
    string ReconcileNote);
