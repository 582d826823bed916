/*
 * Serves the POS return flow through two endpoints: one looks up the original invoice by code and
 * store, the other posts a return. Both check the caller against the POS invoice screen's
 * permissions first, needing Entry rights to look up and Add rights to post, and then hand off to
 * PosReturnService.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models.Pos;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Pos;

/// <summary>
/// v1.9.16 — مرتجع POS: إحضار الفاتورة الأصل + ترحيل مستقل (سالب). صلاحية = شاشة POS.
/// </summary>
[ApiController]
[Route("api/pos/returns")]
[RequireFeature("FullCommercial")]  // v1.9.17 — مرتجع POS تجاري كامل فقط
public sealed class PosReturnsController : ControllerBase
{
    private readonly PosReturnService _returns;
    private readonly PermissionService _permissions;
    private const string FormName = "FrmInvoicePos";

    public PosReturnsController(PosReturnService returns, PermissionService permissions)
    {
        _returns = returns; _permissions = permissions;
    }

    private int Uid() => _permissions.GetUserId(HttpContext);

    [HttpGet("find")]
    public async Task<IActionResult> Find([FromQuery] string code, [FromQuery] int storeId = 0)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionService.Roles.Entry);
        var data = await _returns.FindInvoiceAsync(code, storeId);
        return Ok(data);
    }

    [HttpPost]
    public async Task<IActionResult> Return([FromBody] PosReturnRequest request)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionService.Roles.Add);
        // The current user's id is passed so the service knows who posted the return.
        var result = await _returns.ReturnAsync(request, Uid());
        return Ok(result);
    }
}
