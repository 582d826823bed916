/*
 * Manages currencies and their exchange rates behind the Currencies feature flag. Every action
 * except the permission lookup and the currency list first awaits a permission check against the
 * currency form, using the action that matches the request. It then hands the request to
 * CurrencyService, which for most writes also receives the current user id. The currency list is
 * marked AllowAnonymous, so it answers without a signed-in user. The live-rate endpoint validates
 * its two currency codes before asking the service and maps an empty result to 404.
 */
using TeldaLio.Web.Constants;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Forms;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/currencies")]
[RequireFeature(FeatureNames.Currencies)]
public sealed class CurrenciesController : ControllerBase
{
    private readonly CurrencyService _currencyService;
    private readonly PermissionService _permissions;
    private const string FormName = PermissionForms.FrmCurrencies;

    public CurrenciesController(CurrencyService currencyService, PermissionService permissions)
    {
        _currencyService = currencyService;
        _permissions = permissions;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var permissions = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(permissions);
    }

    /// <summary>
    /// AllowAnonymous lets this list be read without authentication. activeOnly defaults to true,
    /// so inactive currencies appear only when the query sets activeOnly=false.
    /// </summary>
    [AllowAnonymous]
    [HttpGet]
    public async Task<IActionResult> GetCurrencies([FromQuery] bool activeOnly = true)
    {
        var rows = await _currencyService.GetCurrenciesAsync(activeOnly);
        return Ok(rows);
    }

    [HttpPost]
    public async Task<IActionResult> CreateCurrency([FromBody] SaveCurrencyRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionService.ActionCreate);
        // A null id tells SaveCurrencyAsync to create a record, and UpdateCurrency passes the
        // route id through the same method.
        var created = await _currencyService.SaveCurrencyAsync(null, request, CurrentUserId());
        return Ok(created);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateCurrency(int id, [FromBody] SaveCurrencyRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionService.ActionEdit);
        var updated = await _currencyService.SaveCurrencyAsync(id, request, CurrentUserId());
        return Ok(updated);
    }

    [HttpPut("{id:int}/set-base")]
    public async Task<IActionResult> SetBaseCurrency(int id)
    {
        // Switching the base currency is guarded by the edit right rather than by a right of its
        // own.
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionService.ActionEdit);
        var updated = await _currencyService.SetBaseCurrencyAsync(id, CurrentUserId());
        return Ok(updated);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteCurrency(int id)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionService.ActionDelete);
        // Unlike the exchange-rate delete, no user id is passed here.
        var result = await _currencyService.DeleteCurrencyAsync(id);
        return Ok(result);
    }

    [HttpGet("exchange-rates")]
    public async Task<IActionResult> GetExchangeRates([FromQuery] int? fromCurrencyId, [FromQuery] int? toCurrencyId, [FromQuery] DateTime? startDate, [FromQuery] DateTime? endDate, [FromQuery] int pageSize = 100)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionService.ActionView);
        // All filters are optional and forwarded unchanged, and pageSize defaults to 100 when the
        // query omits it.
        var rows = await _currencyService.GetExchangeRatesAsync(fromCurrencyId, toCurrencyId, startDate, endDate, pageSize);
        return Ok(rows);
    }

    [HttpPost("exchange-rates")]
    public async Task<IActionResult> SaveExchangeRate([FromBody] SaveExchangeRateRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionService.ActionCreate);
        var saved = await _currencyService.SaveExchangeRateAsync(request, CurrentUserId());
        return Ok(saved);
    }

    /// <summary>
    /// Rate ids are long, and a non-numeric id does not match this route.
    /// </summary>
    [HttpPut("exchange-rates/{rateId:long}")]
    public async Task<IActionResult> UpdateExchangeRate(long rateId, [FromBody] SaveExchangeRateRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionService.ActionEdit);
        var saved = await _currencyService.UpdateExchangeRateAsync(rateId, request, CurrentUserId());
        return Ok(saved);
    }

    [HttpDelete("exchange-rates/{rateId:long}")]
    public async Task<IActionResult> DeleteExchangeRate(long rateId)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionService.ActionDelete);
        var result = await _currencyService.DeleteExchangeRateAsync(rateId, CurrentUserId());
        return Ok(result);
    }

    [HttpGet("fetch-live")]
    public async Task<IActionResult> FetchLiveRate([FromQuery] string from, [FromQuery] string to)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionService.ActionView);
        // Both codes must be non-blank. This check runs after the permission check, so a caller
        // without the view right fails there first.
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
            return BadRequest(new { error = "Query parameters 'from' and 'to' are required." });
        var result = await _currencyService.FetchLiveRateAsync(from, to);
        // A null result means no live rate came back for the pair, and it is answered with 404
        // naming the pair.
        if (result is null)
            return NotFound(new { error = $"نرخ لحظه‌ای برای {from}/{to} دریافت نشد." });
        return Ok(result);
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
}
