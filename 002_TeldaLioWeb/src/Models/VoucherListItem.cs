using System;

namespace TeldaLio.Web.Models;

/// <summary>
/// عنصر واحد في قائمة السندات المحاسبية - للاستخدام في فهرس السندات
/// </summary>
public sealed record VoucherListItem(
    int ShID,
    long ShRef,
    string ShCode,
    DateTime VoucherDate,
    int ShType,
    string ShTypeName,
    string EntrySource,
    int CashBoxAccountID,
    string? CashBoxCode,
    string? CashBoxName,
    decimal TotalAmountFC,
    decimal TotalAmountBC,
    int CurrencyID,
    string CurrencyCode,
    decimal ExchangeRate,
    string? Notes,
    string? NoPaper,
    string ShStatus,
    string StatusName,
    string? UserName,
    int? ParentBatchID
);
