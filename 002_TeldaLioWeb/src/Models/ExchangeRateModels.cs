/*
 * Immutable records carrying exchange-rate and currency data: list rows join both currencies' IDs
 * with their codes and names, save requests carry only IDs, deletes report an action with a
 * message, and fetched rates are identified by codes and provider.
 */
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Models;

public sealed record ExchangeRateListItem(
    long RateID,
    int FromCurrencyID,
    string FromCode,
    string FromName,
    int ToCurrencyID,
    string ToCode,
    string ToName,
    DateTime RateDate,
    string RateType,
    decimal ExchangeRate,
    string? Source,
    string? Notes,
    bool IsManual,
    bool IsActive,
    DateTime CreatedAt);

/// <summary>
/// Has no RateID, IsManual or CreatedAt, unlike the list row.
/// </summary>
public sealed record SaveExchangeRateRequest(
    int FromCurrencyID,
    int ToCurrencyID,
    DateTime RateDate,
    string RateType,
    decimal ExchangeRate,
    string? Source,
    string? Notes,
    bool IsActive);

public sealed record DeleteCurrencyResult(string Action, string Message);

/// <summary>
/// Same shape as the currency result but a separate type.
/// </summary>
public sealed record DeleteExchangeRateResult(string Action, string Message);

public sealed record FetchedExchangeRate(
    string Provider,
    string FromCode,
    string ToCode,
    decimal Rate,
    DateTime FetchedAt);
