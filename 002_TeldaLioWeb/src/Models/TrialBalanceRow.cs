namespace TeldaLio.Web.Models;

/// <summary>
/// يمثل صفاً واحداً من صفوف ميزان المراجعة.
/// </summary>
public sealed record TrialBalanceRow(
    int AccountID,
    string AccountCode,
    string AccountName,
    int AccLevel,
    string AccountType,
    int DMType,
    bool IsMainAccount,
    decimal OpeningDebit,
    decimal OpeningCredit,
    decimal MovementDebit,
    decimal MovementCredit,
    decimal ClosingDebit,
    decimal ClosingCredit,
    int? ParentAccountID = null);
