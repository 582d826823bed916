/*
 * Immutable request record with the fields for creating a receipt: date, student, cash box
 * account, optional center, currency with exchange rate, notes and allocations.
 */
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Models
{
    /// <summary>
    /// Amount, AutoAllocate, UseCredit and InvoiceAllocations default to null, false, 0 and null,
    /// so callers may omit them.
    /// </summary>
    public sealed record CreateReceiptRequest(
        DateTime ReceiptDate,
        int StudentID,
        int CashBoxAccountID,
        int? CenterID,
        int CurrencyID,
        decimal ExchangeRate,
        string? Notes,
        string? NoPaper,
        IReadOnlyList<ReceiptAllocationRequest> Allocations,
        decimal? Amount = null,
        bool AutoAllocate = false,
        decimal UseCredit = 0,
        IReadOnlyList<ReceiptInvoiceAllocationRequest>? InvoiceAllocations = null);
}
