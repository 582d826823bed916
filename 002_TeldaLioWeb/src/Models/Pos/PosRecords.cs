using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Models.Pos;

/// <summary>
/// A historical invoice the cashier can pick as the original sale
/// of a return, with its code, header and lines.
/// </summary>
public sealed record PosReturnSourceDto(
    int InvoiceID,
    string InvoiceCode,
    DateTime InvoiceDate,
    int? CustomerAccountID,
    string? CustomerName,
    int? ShiftID,
    IReadOnlyList<PosReturnLineDto> Lines);

/// <summary>
/// One line of a return as sent to the server, carrying its item unit, quantity, unit price and
/// discount, plus the display name and unit name.
/// </summary>
public sealed record PosReturnLineRequest(
    int ItemUnitID,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    string Name,
    string UnitName);

/// <summary>
/// A return posted against a shift and store. ParentInvoiceID and CustomerAccountID are nullable,
/// so a return can be sent without an original invoice or customer.
/// </summary>
public sealed record PosReturnRequest(
    long ShiftID,
    int  StoreID,
    int? ParentInvoiceID,
    int? CustomerAccountID,
    string? Notes,
    List<PosReturnLineRequest> Lines);

/// <summary>
/// One account the cashier can bind to their POS shift, with its
/// book balance and whether another user already holds it.
/// </summary>
public sealed record PosCashBoxDto(
    int     AccountID,
    string  AccountCode,
    string  AccountName,
    decimal BookBalance,
    bool    IsBusy,
    string? BusyByUserName);
