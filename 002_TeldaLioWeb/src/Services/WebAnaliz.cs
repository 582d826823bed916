/*
 * Immutable records carry report results: a two-period comparison with totals, monthly and
 * per-item rows, and a ranked account list. As records, they compare by value.
 */
using System.Collections.Generic;
namespace TeldaLio.Web.Services
{
    // ── Report DTOs ───────────────────────────────────────────────────────────────

    public sealed record ItemPeriodRow(
        string  ItemName,
        decimal P1Qty,
        decimal P1Amount,
        decimal P2Amount);

    /// <summary>
    /// Period bounds are plain strings, and nothing here parses or validates them.
    /// </summary>
    public sealed record PeriodComparisonResult(
        string  P1From,      string  P1To,
        string  P2From,      string  P2To,
        decimal P1Sales,     decimal P1Purchases,  decimal P1NetProfit,
        decimal P2Sales,     decimal P2Purchases,  decimal P2NetProfit,
        IReadOnlyList<MonthlyData> MonthlyBreakdown,
        IReadOnlyList<ItemPeriodRow> ItemComparison);

    /// <summary>
    /// Rank and ProfitPct are stored as given, and nothing here derives or checks them.
    /// </summary>
    public sealed record TopAccountRow(
        int     Rank,
        int     AccountID,
        string  AccountName,
        int     InvoiceCount,
        decimal NetAmount,
        decimal TotalPaid,
        decimal TotalRemaining,
        decimal TotalCost,
        decimal Profit,
        decimal ProfitPct);
}
