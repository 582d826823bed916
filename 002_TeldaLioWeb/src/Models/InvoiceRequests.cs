/// فایل: Models/InvoiceRequests.cs
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Models;

/// <summary>
/// یک سطر از بدنه‌ی فاکتور (برای InvoiceSave و InvoiceFinalize / POS).
/// </summary>
public sealed record InvoiceLineRequest(
    int ItemUnitID,
    int StoreID,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    string? Notes,
    List<InvoiceLineBatchInput>? Batches,
    List<InvoiceLineSerialInput>? Serials);

/// <summary>
/// یک ردیف تسویه از POS — همان سه ابزار تنظیمات روش پرداخت را به‌صورت جدا تعیین می‌کند.
/// </summary>
public sealed record InvoiceSettlementLeg(
    int PaymentMethodID,
    int SettlementAccountID,
    int? FeeAccountID,
    decimal Amount,
    decimal FeeAmount,
    bool IsCashDrawer,
    string MethodKind,
    string MethodName,
    int CashBoxID,
    string? ReferenceNo = null,
    string? TerminalNo = null,
    string? ChequeNo = null,
    DateTime? ChequeDueDate = null);

/// <summary>
/// Sale context for a POS invoice. ShiftID is always required, while PosID and HeldID may be
/// absent. Settlements can be null as well as empty, so readers of this record must handle both
/// before summing the Amount and FeeAmount of each leg.
/// </summary>
public sealed record InvoicePosContext(
    long ShiftID,
    int? PosID,
    int SaleMode,
    long? HeldID,
    List<InvoiceSettlementLeg>? Settlements);
