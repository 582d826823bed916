namespace TeldaLio.Web.Models
{
    public sealed record DeleteStudentResult(
        string Action,
        string Message);

    /// <summary>
    /// HasHistory defaults to false, so callers that omit it report no history.
    /// </summary>
    public sealed record StudentDeleteInfo(
        string Recommendation,
        string Message,
        bool CanHardDelete,
        bool HasFinancialHistory,
        bool HasHistory = false);

    /// <summary>
    /// Both targets are nullable; either may be omitted.
    /// </summary>
    public sealed record TransferStudentRequest(
        int? ClassID,
        int? SectionID);

    public sealed record StudentMovementRow(
        int MovementID,
        string MovementType,
        DateTime MovementDate,
        string? Reason,
        string? FromGrade,
        string? ToGrade,
        string? FromSection,
        string? ToSection,
        string? CreatedBy);

    /// <summary>
    /// One ledger line; RunningBalance and RunningNatural default to zero when not supplied, so a
    /// zero may mean not computed rather than an actual nil balance.
    /// </summary>
    public sealed record AccountLedgerLine(
        DateTime TransDate,
        string? EntryCode,
        string? Description,
        decimal DebitAmount,
        decimal CreditAmount,
        decimal RunningBalance,
        string? CostCenterName,
        string CurrencyCode,
        decimal ExchangeRate,
        string? SourceDocType,
        long? SourceDocID = null,
        string? DocCode = null,
        string? AccountCode = null,
        decimal RunningNatural = 0m);
}
