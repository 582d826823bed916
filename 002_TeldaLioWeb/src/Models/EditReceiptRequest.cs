/*
 * Record for editing a receipt: the create fields plus an optional Reason and ConcurrencyStamp,
 * with a conversion to a create request.
 */
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Models
{
    public sealed record EditReceiptRequest(
        DateTime ReceiptDate,
        int StudentID,
        int CashBoxAccountID,
        int? CenterID,
        int CurrencyID,
        decimal ExchangeRate,
        string? Notes,
        string? NoPaper,
        IReadOnlyList<ReceiptAllocationRequest> Allocations,
        string? Reason,
        string? ConcurrencyStamp,
        decimal? Amount = null,
        bool AutoAllocate = false,
        decimal UseCredit = 0,
        IReadOnlyList<ReceiptInvoiceAllocationRequest>? InvoiceAllocations = null)
    {
        /// <summary>
        /// The create record has no Reason or ConcurrencyStamp parameter, so this conversion drops
        /// both values.
        /// </summary>
        public CreateReceiptRequest ToCreateRequest()
        {
            // A null Allocations list becomes an empty array, so the result never carries null
            // there; a null InvoiceAllocations stays null.
            return new CreateReceiptRequest(
                ReceiptDate,
                StudentID,
                CashBoxAccountID,
                CenterID,
                CurrencyID,
                ExchangeRate,
                Notes,
                NoPaper,
                Allocations ?? Array.Empty<ReceiptAllocationRequest>(),
                Amount,
                AutoAllocate,
                UseCredit,
                InvoiceAllocations);
        }
    }
}
