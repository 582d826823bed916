namespace TeldaLio.Web.Models;

/// <summary>
/// Identity of one account, echoed back on a ledger result.
/// </summary>
public sealed record LedgerAccountInfo(
    int AccountID,
    string AccountCode,
    string AccountName,
    string AccountType,
    int AccountLevel,
    string? ParentAccountName,
    int DMType = 0);
