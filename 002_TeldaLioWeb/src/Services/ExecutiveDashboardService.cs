namespace TeldaLio.Web.Services;

/// <summary>
/// یک ردیف درآمد به تفکیک یک بُعد: کلاسِ تحصیلی، دورهٔ مالی یا شیوهٔ
/// پرداخت.
/// </summary>
/// <param name="CatID">
/// شناسهٔ ردیف درآمد؛ ممکن است خالی باشد.
/// </param>
public sealed record CategoryRevenueRow(
    int? CatID,
    string CatName,
    int Students,
    int Installments,
    decimal GrossDue,
    decimal Discount,
    decimal NetDue,
    decimal Collected,
    decimal Remaining,
    decimal Fines,
    decimal CollectionRate,
    decimal ShareOfTotal);

/// <summary>
/// خلاصهٔ درآمد بر حسب یک بُعد در بازهٔ زمانی داده‌شده.
/// </summary>
public sealed record CategoryRevenueReport(
    string DimensionLabel,
    string Dimension,
    DateTime FromDate,
    DateTime ToDate,
    string CurrencyCode,
    IReadOnlyList<CategoryRevenueRow> Rows,
    decimal TotalGross,
    decimal TotalDiscount,
    decimal TotalNet,
    decimal TotalCollected,
    decimal TotalRemaining,
    decimal OverallCollectionRate,
    decimal CollectedInPeriod,
    decimal LedgerFeeRevenue,
    string ReconcileNote);
