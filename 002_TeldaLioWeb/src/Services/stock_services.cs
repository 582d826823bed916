/*
 * Immutable records that describe a sales invoice for returns, where each line carries sold,
 * already-returned and returnable quantities, unit price and discount, and batch, serial and
 * expiry flags.
 */
using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Services;

/// <summary>
/// یک سطرِ قابلِ بازگشت از یک فاکتورِ فروش.
/// </summary>
public sealed record ReturnableLine(
    int ItemUnitID,
    string ItemName,
    string? ItemCode,
    string UnitName,
    int? StoreID,
    decimal SoldQty,
    decimal ReturnedQty,
    decimal ReturnableQty,
    decimal UnitPrice,
    decimal DiscountPerUnit,
    bool RequireBatchNo,
    bool RequireSerial,
    bool TrackExpiry);

/// <summary>
/// Invoice header holding its returnable lines; AccID and AccName are nullable, so an invoice may
/// have no account.
/// </summary>
public sealed record ReturnableInvoice(
    int InvoiceID,
    string? InvoiceCode,
    int InvoiceType,
    DateTime InvoiceDate,
    int? AccID,
    string? AccName,
    IReadOnlyList<ReturnableLine> Lines);
