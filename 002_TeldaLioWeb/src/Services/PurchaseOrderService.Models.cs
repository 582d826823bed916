/*
 * Immutable records carry purchase order data: a flat summary row for listings, and a detail
 * record that pairs header fields with its lines.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Services;

public sealed record PoListItem(
    long   PoID,
    string PoCode,
    int    PoType,
    string PoDate,
    int    Status,
    string AccountName,
    decimal Net,
    long?  ConvertedToInvoiceID,
    string Notes,
    int    LineCount);

public sealed record PoLine(
    long    LineID,
    int     ItemUnitID,
    string  ItemName,
    string  UnitName,
    decimal Qty,
    decimal UnitCost,
    decimal Discount,
    decimal LineTotal,
    string  Notes);

/// <summary>
/// Lines is a read-only list of PoLine. Record equality compares it by reference, so two details
/// holding equal lines in separate lists are unequal.
/// </summary>
public sealed record PoDetail(
    long    PoID,
    string  PoCode,
    int     PoType,
    string  PoDate,
    int     Status,
    int?    AccID,
    string  AccountName,
    int?    StoreID,
    string  StoreName,
    int?    FiscalYearID,
    string  Notes,
    decimal TotalAmount,
    decimal TotalDiscount,
    long?   ConvertedToInvoiceID,
    IReadOnlyList<PoLine> Lines);
