/*
 * Immutable data shapes: a flattened journal-entry row carrying currency, totals and fiscal-year
 * details, plus optional criteria for exchange-rate history queries.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// Positional record, so instances compare by value; currency, center and fiscal-year IDs are
/// nullable while their paired strings are not.
/// </summary>
public sealed record JournalEntryListItem(
    int RegHeadID,
    long RegHeadRef,
    string RegHeadCode,
    DateTime EntryDate,
    int RegHeadType,
    string RegHeadTypeLabel,
    string RegHeadStatus,
    string RegHeadStatusLabel,
    string RegHeadNotes,
    int? CurrencyID,
    string CurrencyCode,
    string CurrencyName,
    decimal ExchangeRate,
    int? BaseCurrencyID,
    string BaseCurrencyCode,
    string RateType,
    string RateSource,
    int? CenterID,
    string CenterName,
    decimal TotalDebit,
    decimal TotalCredit,
    decimal TotalDebitFC,
    decimal TotalCreditFC,
    int LineCount,
    int UserID,
    string UserName,
    int? FiscalYearID,
    string FiscalYearName,
    bool FiscalYearClosed,
    bool IsClosed,
    string SourceDocType);

/// <summary>
/// Every criterion is nullable, so any currency or date bound may be left unset.
/// </summary>
public sealed record ExchangeRateHistoryFilter(
    int? FromCurrencyID,
    int? ToCurrencyID,
    DateTime? StartDate,
    DateTime? EndDate);
