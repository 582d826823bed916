/*
 * Immutable records that hold one snapshot of business dashboard data: monthly sales against
 * purchases, top items, recent invoices and four age buckets, all gathered with cash, inventory
 * value and warnings into BusinessDashData.
 */
using System.Text.Json;

namespace TeldaLio.Web.Services;

// -----------------------------
// داده‌های پایه‌ای ویژه تاوانو
// -----------------------------
public sealed record BizMonthSales(string Month, decimal NetSales, decimal NetPurchases);
public sealed record BizTopItem(string ItemName, string UnitName, decimal NetQty, decimal NetAmount);
/// <summary>
/// InvoiceDate is kept as a string, and InvoiceType and PayType as plain integer codes.
/// </summary>
public sealed record BizRecentInvoice(int InvoiceID, string InvoiceCode, int InvoiceType, string InvoiceDate, string AccountName, decimal NetAmount, decimal PaidAmount, decimal Remaining, int PayType);
/// <summary>
/// Each field holds an amount for one age bucket; D90Plus covers anything beyond the D90 bucket.
/// </summary>
public sealed record BizAgingSummary(decimal D30, decimal D60, decimal D90, decimal D90Plus);

public sealed record BusinessDashData(
    BizInvoiceKpis Invoice,
    decimal CashBalance,
    decimal InventoryValue,
    IReadOnlyList<BizMonthSales> MonthlySales,
    IReadOnlyList<BizTopItem> TopItems,
    IReadOnlyList<BizRecentInvoice> RecentInvoices,
    BizAgingSummary AgingSummary,
    BizAccounting Accounting,
    IReadOnlyList<string> Warnings);
