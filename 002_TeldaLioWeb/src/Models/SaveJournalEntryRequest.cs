/*
 * Immutable request record holding a journal entry's header fields, currency and exchange-rate
 * details and its lines, where Lines may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Models;

public sealed record SaveJournalEntryRequest(
    DateTime EntryDate,
    int EntryType,
    string Status,
    string? Notes,
    int CurrencyID,
    int BaseCurrencyID,
    decimal ExchangeRate,
    DateTime? RateDate,
    string? RateType,
    string? RateSource,
    long? ExchangeRateID,
    int? CenterID,
    IReadOnlyList<SaveJournalLineRequest>? Lines);
