/*
 * Immutable records carry an aging report: each account row splits its balance into four age
 * ranges, and the result adds per-range totals, a grand total and the rows.
 */
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// OldestDate and LatestDate are nullable strings rather than date types.
/// </summary>
public sealed record AccountAgingRow(
    int AccountID, string AccountName, int InvoiceCount,
    decimal Bucket0_30, decimal Bucket31_60, decimal Bucket61_90, decimal BucketOver90,
    decimal TotalBalance, string? OldestDate, string? LatestDate, decimal TotalPaid
);

public sealed record AgingReportResult(
    string AsOf, bool IsCustomer,
    decimal Total0_30, decimal Total31_60, decimal Total61_90, decimal TotalOver90, decimal GrandTotal,
    IReadOnlyList<AccountAgingRow> Rows
);
