/*
 * Declares immutable positional records for point-of-sale data: a request for holding a sale and a
 * sale result with totals, saved lines and payments.
 */
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Models.Pos;

/// <summary>
/// Label and CustomerAccountID are nullable, so a hold can be sent without them; Lines is a mutable
/// list of sale lines.
/// </summary>
public sealed record PosHoldRequest(
    long ShiftID,
    string? Label,
    int StoreID,
    int? CustomerAccountID,
    int PriceTier,
    decimal HeaderDiscount,
    string? Notes,
    List<PosSaleLineRequest> Lines);

/// <summary>
/// RegHeadID, RegHeadCode and Message are nullable, so a result may carry none of them.
/// </summary>
public sealed record PosSaleResultDto(
    int InvoiceID,
    string InvoiceCode,
    int DailyOrderNo,
    DateTime InvoiceDate,
    long ShiftID,
    string CashierName,
    string StoreName,
    string CustomerName,
    bool IsCredit,
    decimal SubTotal,
    decimal LineDiscounts,
    decimal HeaderDiscount,
    decimal TaxAmount,
    decimal NetTotal,
    decimal Paid,
    decimal ChangeDue,
    decimal Remaining,
    int? RegHeadID,
    string? RegHeadCode,
    IReadOnlyList<PosSavedLineDto> Lines,
    IReadOnlyList<PosSavedPaymentDto> Payments,
    string? Message);
