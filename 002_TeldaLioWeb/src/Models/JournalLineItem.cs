namespace TeldaLio.Web.Models
{
    /// <summary>
    /// جزئیات ردیف سند
    /// </summary>
    public sealed record JournalLineItem(
        int RegID,
        int RegHeadID,
        int RegAccID,
        string AccountCode,
        string AccountName,
        int DMType,
        string CurrencyPolicy,
        int? DefaultCurrencyID,
        string RegNotes,
        string RegNoPaper,
        decimal RegM,
        decimal RegD,
        decimal RegMFC,
        decimal RegDFC,
        int? CostCenterID,
        string CostCenterName,
        string RegType,
        int? RegNo);
}
