/*
 * Immutable positional record for one installment's remaining and allocated amounts in a preview.
 */
namespace TeldaLio.Web.Models
{
    public sealed record AllocationPreviewLine(
        int InstallmentID,
        string FeeName,
        int InstallmentNo,
        System.DateTime DueDate,
        decimal Remaining,
        decimal Allocated,
        string FundedBy
    );
}
