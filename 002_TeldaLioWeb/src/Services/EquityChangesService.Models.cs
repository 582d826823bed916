/*
 * Data shapes for a statement of changes in equity: one column per equity component, with a code
 * prefix. Each row holds string-keyed column values and a total, and each account line holds its
 * opening, movement and closing amounts. A DTO bundles these with the period, totals, net income,
 * currency and warnings.
 */
namespace TeldaLio.Web.Services;

public sealed record EquityColumn(EquityComponent Component, string Title, string CodePrefix);

public sealed record EquityRow(
    string Key, string Title, string? Note, bool IsSubtotal,
    IReadOnlyDictionary<string, decimal> Values, decimal Total);

public sealed record EquityAccountLine(
    string AccountCode, string AccountName, string Component,
    decimal Opening, decimal Movement, decimal Closing);

public sealed record EquityChangesDto(
    DateTime FromDate, DateTime ToDate,
    IReadOnlyList<EquityColumn> Columns,
    IReadOnlyList<EquityRow> Rows,
    IReadOnlyList<EquityAccountLine> Accounts,
    decimal OpeningTotal, decimal ClosingTotal,
    decimal NetIncome,
    string CurrencyCode,
    IReadOnlyList<string> Warnings);
