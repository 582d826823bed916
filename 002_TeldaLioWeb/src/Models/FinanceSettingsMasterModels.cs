/*
 * Immutable records carry cost center and currency data for saving and listing, plus a deletion
 * outcome; they hold plain values and do no checking of their own.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// ParentID is nullable, so a cost center can be saved without a parent.
/// </summary>
public sealed record SaveCostCenterRequest(
    string CenterCode,
    string CenterName,
    int? ParentID,
    bool IsActive,
    string CenterType,
    string Notes);

public sealed record DeleteCostCenterResult(string Action, string Message);

/// <summary>
/// Unlike the save request, a listed currency also carries its CurrencyID and the IsBase flag.
/// </summary>
public sealed record CurrencyListItem(
    int CurrencyID,
    string CurrencyCode,
    string CurrencyName,
    string Symbol,
    int DecimalPlaces,
    decimal RateToBase,
    bool IsBase,
    bool IsActive,
    bool IsOperationalEnabled,
    int DisplayOrder);

public sealed record SaveCurrencyRequest(
    string CurrencyCode,
    string CurrencyName,
    string Symbol,
    int DecimalPlaces,
    decimal RateToBase,
    bool IsActive,
    bool IsOperationalEnabled,
    int DisplayOrder);
