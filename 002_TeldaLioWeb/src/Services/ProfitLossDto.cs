/*
 * Carries an income statement for one date range: revenue, cost and operating expense sections
 * with totals, gross profit, net income, inventory summary and currency.
 */
namespace TeldaLio.Web.Services
{
    /// <summary>
    /// The record stores totals, GrossProfit and NetIncome exactly as passed; it neither derives
    /// them from the sections nor checks them.
    /// </summary>
    public sealed record ProfitLossDto(
        DateTime FromDate,
        DateTime ToDate,

        // Revenue
        IReadOnlyList<IncomeStatementSection> RevenueSections,
        decimal TotalRevenue,

        // COGS
        IReadOnlyList<IncomeStatementSection> COGSSections,
        decimal TotalCOGS,
        decimal GrossProfit,

        // Operating Expenses
        IReadOnlyList<IncomeStatementSection> OpExpSections,
        decimal TotalOpExp,
        decimal NetIncome,

        // For reference
        InventorySummaryDto InventorySummary,
        string CurrencyCode
    );
}
