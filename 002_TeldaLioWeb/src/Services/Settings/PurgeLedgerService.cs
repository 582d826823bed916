/*
 * Declares four immutable positional records for purge ledger data: a purge execution outcome, one
 * ledger row, a page of rows, and a per-entry check with status and detail text.
 */
namespace TeldaLio.Web.Services.Settings;

public sealed record PurgeExecutionResult(
    int PurgeLedgerID,
    int TotalRecordsPurged,
    int FinancialOperationsCount,
    string TamperProofHash,
    DateTime ExecutedAt,
    string Message);

/// <summary>
/// OldestRecordDate and NewestRecordDate are nullable, so a row can carry no date range.
/// </summary>
public sealed record PurgeLedgerRow(
    int PurgeLedgerID,
    DateTime ExecutedAt,
    int UserID,
    string UserName,
    string IpAddress,
    int TotalRecordsPurged,
    string PurgeScope,
    DateTime? OldestRecordDate,
    DateTime? NewestRecordDate,
    int FinancialOperationsCount,
    string FinancialBreakdownJson,
    string TamperProofHash,
    string Reason);

/// <summary>
/// Total is stored apart from Rows, so it can exceed the count of Rows held in one page.
/// </summary>
public sealed record PurgeLedgerPage(int Total, int Page, int PageSize, IReadOnlyList<PurgeLedgerRow> Rows);

public sealed record PurgeLedgerCheck(
    int PurgeLedgerID,
    DateTime ExecutedAt,
    int TotalRecordsPurged,
    string Status,
    string Detail,
    bool HasAnchor);
