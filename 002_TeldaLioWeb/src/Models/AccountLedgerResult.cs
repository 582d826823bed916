using System.Collections.Generic;

namespace TeldaLio.Web.Models;

/// <summary>
/// A filtered account-ticket extract: the account, the echoed date span, the
/// opening and closing balances, the period totals, the reporting currency,
/// the posted lines and the natural-sign opening and closing balances.
/// </summary>
/// <param name="Truncated">Whether the maximum line-count guard cut this report short.</param>
/// <param name="MaxLines">The applied line ceiling.</param>
/// <param name="TotalLines">The number of matching posted lines.</param>
public sealed record AccountLedgerResult(
    LedgerAccountInfo Account,
    System.DateTime? FromDate,
    System.DateTime? ToDate,
    decimal OpeningBalance,
    decimal TotalDebit,
    decimal TotalCredit,
    decimal ClosingBalance,
    string CurrencyCode,
    IReadOnlyList<AccountLedgerLine> Lines,
    decimal OpeningNatural = 0m,
    decimal ClosingNatural = 0m,
    bool Truncated = false,
    int MaxLines = 0,
    int TotalLines = 0);
