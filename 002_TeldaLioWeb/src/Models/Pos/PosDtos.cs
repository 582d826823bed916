/*
 * Immutable positional records that carry point-of-sale data: a short summary of a held cart, the
 * full held cart with its lines, and per-item return lines.
 */
using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Models.Pos;

public sealed record PosHeldSummaryDto(long HeldID, string HoldLabel, int LineCount, decimal TotalAmount, string CustomerName, DateTime CreatedAt);

/// <summary>
/// Lines is typed as a read-only list, so code holding this record gets no add or remove methods
/// through it.
/// </summary>
public sealed record PosHeldCartDto(
    long HeldID,
    string HoldLabel,
    int StoreID,
    int? CustomerAccountID,
    string CustomerName,
    int PriceTier,
    decimal HeaderDiscount,
    string Notes,
    DateTime CreatedAt,
    IReadOnlyList<PosHeldLineDto> Lines);

public sealed record PosHeldLineDto(
    int ItemUnitID,
    string Name,
    string UnitName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal Balance,
    string Notes);

/// <summary>
/// Sold, returned and returnable quantities travel side by side; the record itself does not check
/// how they relate.
/// </summary>
public sealed record PosReturnLineDto(
    int ItemUnitID,
    string Name,
    string UnitName,
    decimal SoldQuantity,
    decimal ReturnedQuantity,
    decimal Returnable,
    decimal UnitPrice,
    decimal Discount,
    int StoreID);
