/*
 * Immutable record that gathers a student's identity, guardian contact, fee totals, open credit
 * and installments for a receipt.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Models
{
    /// <summary>
    /// OpenInvoices is the only optional parameter; it defaults to null, so callers may leave it
    /// out.
    /// </summary>
    public sealed record StudentReceiptSummary(
        int StudentID,
        string StudentName,
        string StudentCode,
        string GradeSection,
        string GuardianName,
        string GuardianPhone,
        decimal TotalFees,
        decimal TotalDiscount,
        decimal TotalFines,
        decimal Paid,
        decimal Remaining,
        decimal DueNow,
        int DueInstallments,
        decimal OpenCredit,
        IReadOnlyList<InstallmentForReceipt> Installments,
        IReadOnlyList<OpenInvoiceForReceipt>? OpenInvoices = null
    );
}
