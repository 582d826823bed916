/*
 * Immutable records hold financial report data: per-account line items with opening, period and
 * closing amounts, a comparative period summary, and an income statement that groups revenue and
 * expense sections with totals. They only carry values and compute nothing.
 */
using System;
using System.Collections.Generic;
using MySqlConnector;

namespace TeldaLio.Web.Services
{
    // ─────────────────────────────────────────────────────────────────────────────
    // DTO ها
    // ─────────────────────────────────────────────────────────────────────────────
    public sealed record FinancialLineItem(
        int AccountID, string AccountCode, string AccountName, int DMType,
        int RootCatID, int L1CatID, string L1CatName, int L1CatCode,
        decimal OpeningBalance, decimal PeriodDebit, decimal PeriodCredit, decimal ClosingBalance);

    /// <summary>
    /// Totals for one date range, plus a map from int keys to decimal amounts. Nothing here checks
    /// that NetIncome matches revenue minus expenses.
    /// </summary>
    public sealed record ComparativePeriodDto(
        DateTime FromDate, DateTime ToDate,
        decimal TotalRevenue, decimal TotalExpenses, decimal NetIncome,
        decimal TotalAssets, decimal TotalLiabilitiesEquity,
        IReadOnlyDictionary<int, decimal> ByAccount);

    /// <summary>
    /// Comparative defaults to null, so callers may leave it out. When set, it carries a second
    /// period's totals alongside this statement.
    /// </summary>
    public sealed record IncomeStatementDto(
        DateTime FromDate, DateTime ToDate,
        IReadOnlyList<IncomeStatementSection> RevenueSections,
        IReadOnlyList<IncomeStatementSection> ExpenseSections,
        decimal TotalRevenue, decimal TotalExpenses, decimal NetIncome,
        string CurrencyCode, ComparativePeriodDto? Comparative = null);
}
