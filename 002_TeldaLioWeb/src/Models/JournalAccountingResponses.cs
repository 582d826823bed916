/*
 * Immutable records carrying a page of journal entry list items with its paging counts, and one
 * account's lookup details.
 */
namespace TeldaLio.Web.Models;

public sealed record JournalEntrySearchResult(
    IReadOnlyList<JournalEntryListItem> Items,
    int TotalCount,
    int Page,
    int PageSize);

/// <summary>
/// Nullable fields may be absent for an account, while IsMonetary and OpeningBalance always carry a
/// value.
/// </summary>
public sealed record AccountLookupItem(
    int AccountID,
    string AccountCode,
    string AccountName,
    int DMType,
    string? CurrencyPolicy,
    int? DefaultCurrencyID,
    string? DefaultCurrencyCode,
    bool IsMonetary,
    int? AccountCatID,
    string? AccountCatName,
    decimal OpeningBalance,
    int? DefaultCenterID,
    string? DefaultCenterName);
