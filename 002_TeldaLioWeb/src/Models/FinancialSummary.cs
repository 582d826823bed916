/*
 * Holds immutable month and last-month collections, arrears, cash, revenue, expense totals, a
 * six-month list typed as objects, and one currency code.
 */
namespace TeldaLio.Web.Models;

public sealed record FinancialSummary(
    decimal        MonthCollections,
    decimal        LastMonthCollections,
    decimal        TotalArrears,
    decimal        CashBalance,
    decimal        MonthRevenue,
    decimal        MonthExpenses,
    IReadOnlyList<object> Last6Months,
    string         CurrencyCode);
