/*
 * Holds a fiscal year's profit-distribution result: waterfall steps, partner rows, nullable tax,
 * closing, reserve, distribution and opening entry IDs, amounts running from pre-tax profit
 * through tax and legal reserve to distributed and retained, plus a message; Empty builds a zeroed
 * report carrying a message.
 */
namespace TeldaLio.Web.Services;

public sealed record ProfitDistributionReport(
    int FiscalYearID,
    string FiscalYearName,
    DateTime StartDate,
    DateTime EndDate,
    IReadOnlyList<WaterfallStep> Waterfall,
    IReadOnlyList<PartnerDistributionRow> Partners,
    int? TaxEntryID,
    int? ClosingEntryID,
    int? ReserveEntryID,
    int? DistributionEntryID,
    int? OpeningEntryID,
    decimal NetProfitBeforeTax,
    decimal TaxRate,
    decimal TaxAmount,
    decimal NetProfitAfterTax,
    decimal LegalReserveRate,
    decimal LegalReserveAmount,
    decimal DistributableProfit,
    decimal DistributedAmount,
    decimal RetainedAmount,
    string CurrencyCode,
    IReadOnlyList<ClosedYear> AvailableYears,
    string Message)
{
    /// <summary>
    /// FiscalYearID is 0, both dates are default(DateTime) and every entry ID is null; a null years
    /// argument becomes an empty array, so AvailableYears is never null from this factory.
    /// </summary>
    public static ProfitDistributionReport Empty(string message, IReadOnlyList<ClosedYear>? years = null)
        => new(0, "", default, default, Array.Empty<WaterfallStep>(), Array.Empty<PartnerDistributionRow>(),
            null, null, null, null, null, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, "",
            years ?? Array.Empty<ClosedYear>(), message);
}
