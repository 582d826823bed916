/*
 * Immutable positional records that carry item sales, item purchase, aging and returnable-invoice
 * rows; they hold values with value equality and compute nothing themselves.
 */
using System;

namespace TeldaLio.Web.Services;
public sealed record ItemSalesRow(
    string ItemCode,
    string ItemName,
    string UnitName,
    decimal NetQty,
    decimal NetSales,
    decimal NetCost,
    decimal NetProfit,
    decimal ProfitPct);
public sealed record ItemPurchaseRow(
    string ItemCode,
    string ItemName,
    string UnitName,
    decimal NetQty,
    decimal NetPurchases,
    decimal AvgUnitCost);
/// <summary>
/// The bucket fields are separate decimals, and nothing here checks that they add up to Total.
/// </summary>
public sealed record AgingRow(
    string AccName,
    int InvoiceCount,
    decimal Total,
    decimal D30,
    decimal D60,
    decimal D90,
    decimal D120,
    decimal D120Plus);
public sealed record ReturnSourceInvoice(
    int InvoiceID,
    string InvoiceCode,
    DateTime InvoiceDate,
    decimal TotalAmount,
    decimal ReturnableQty);
