/*
 * Serves the accounting partners list over HTTP. Each action first checks the caller's permission
 * on the form named by FormName, then hands the work to PartnersService and wraps the result in an
 * OK response. The user id is looked up through PermissionService on every call, so nothing is
 * kept between requests.
 */
using TeldaLio.Web.Constants;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController, Route("api/accounting/partners"), RequireFeature(FeatureNames.Accounting)]
public sealed class PartnersController : ControllerBase
{
    private readonly PartnersService _partners;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Permission checks for every action in this controller are made against this form key.
    /// </summary>
    private const string FormName = "FrmFiscalYearClosing";

    public PartnersController(PartnersService partners, PermissionService permissions)
    { _partners = partners; _permissions = permissions; }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var perms = await _permissions.GetPermissionsAsync(Uid(), FormName);
        return Ok(perms);
    }

    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] bool includeInactive = false)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.CanView);
        var list = await _partners.GetAllAsync(includeInactive);
        // The active total share comes from a separate call that takes no arguments, so
        // includeInactive does not change it.
        var totalShare = await _partners.GetTotalShareAsync();
        return Ok(new { partners = list, totalShareActive = totalShare });
    }

    [HttpPost]
    public async Task<IActionResult> Save([FromBody] PartnerSaveRequest request)
    {
        // A PartnerID above zero counts as an edit and needs CanEdit. A null, zero or negative id
        // counts as a new partner and needs CanAdd.
        await _permissions.EnsureAsync(Uid(), FormName,
            request.PartnerID.HasValue && request.PartnerID.Value > 0 ? PermissionCols.CanEdit : PermissionCols.CanAdd);
        var id = await _partners.SaveAsync(request);
        return Ok(new { partnerId = id, message = "شریک با موفقیت ذخیره شد." });
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.CanDelete);
        await _partners.DeleteAsync(id);
        return Ok(new { message = "شریک حذف شد." });
    }

    private int Uid() => _permissions.GetUserId(HttpContext);
}
