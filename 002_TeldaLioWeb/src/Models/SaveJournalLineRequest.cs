/*
 * Carries one journal line's account, four amounts, notes, paper number, and an optional cost
 * center.
 */
namespace TeldaLio.Web.Models
{
    public sealed record SaveJournalLineRequest(
        int AccountID,
        decimal DebitBC,
        decimal CreditBC,
        decimal DebitFC,
        decimal CreditFC,
        string Notes,
        string NoPaper,
        int? CostCenterID);
}
