/*
 * Immutable records for an account statement: a header carrying the date range and opening, total
 * and closing amounts, plus a read-only list of per-invoice lines.
 */
namespace TeldaLio.Web.Services;

/// <summary>
/// One statement row per invoice; the last three parameters default to null, so positional
/// construction may stop after UserName.
/// </summary>
public sealed record StatementLine(
    int      InvoiceID,
    string   InvoiceCode,
    int      InvoiceType,
    string   InvoiceDate,
    decimal  NetAmount,
    decimal  Debit,
    decimal  Credit,
    decimal  RunningBalance,
    decimal  PaidAmount,
    decimal  Remaining,
    int      PayType,
    string   StoreName,
    string   UserName,
    string?  Description = null,
    string?  SourceDocType = null,
    string?  EntryCode = null);

/// <summary>
/// Truncated defaults to false when omitted; the range dates are held as strings, not parsed dates.
/// </summary>
public sealed record AccountStatementResult(
    int                        AccountID,
    string                     AccountName,
    bool                       IsCustomer,
    string                     FromDate,
    string                     ToDate,
    decimal                    OpeningBalance,
    decimal                    TotalDebit,
    decimal                    TotalCredit,
    decimal                    TotalPaid,
    decimal                    TotalRemaining,
    decimal                    ClosingBalance,
    IReadOnlyList<StatementLine> Lines,
    bool                       Truncated = false);
