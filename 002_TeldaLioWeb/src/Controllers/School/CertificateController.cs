/*
 * Serves certificate endpoints under api/school/certificates, behind the "Transcripts" feature
 * filter. Listing, print data, issuing and voiding each resolve the caller's id from the HTTP
 * context and check one permission column on the "FrmTranscripts" form before calling the
 * certificate service. The permissions and types endpoints run no such check. The caller's id is
 * also passed to the service when issuing or voiding.
 */
using Microsoft.AspNetCore.Mvc;
using CertificateService       = TeldaLio.Web.Services.CertificateService;
using PermissionService        = TeldaLio.Web.Services.PermissionService;
using IssueCertificateRequest  = TeldaLio.Web.Services.IssueCertificateRequest;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/certificates")]
[Filters.RequireFeature("Transcripts")]
public sealed class CertificateController(
    CertificateService certService,
    PermissionService permissions) : ControllerBase
{
    /// <summary>
    /// Form key shared by every permission lookup in this controller.
    /// </summary>
    private const string Form = "FrmTranscripts";
    /// <summary>
    /// Re-reads the user id on each call, so IssueCertificate resolves it twice in one request.
    /// </summary>
    private int Uid() => permissions.GetUserId(HttpContext);

    [HttpGet]
    public async Task<IActionResult> GetCertificates([FromQuery] int? yearId, [FromQuery] int? studentId,
        [FromQuery] string? type, [FromQuery] bool includeVoid = false)
    {
        await permissions.EnsureAsync(Uid(), Form, PermissionCols.CanView);
        var items = await certService.GetCertificatesAsync(yearId, studentId, type, includeVoid);
        return Ok(items);
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var perms = await permissions.GetPermissionsAsync(Uid(), Form);
        return Ok(perms);
    }

    [HttpGet("types")]
    public IActionResult GetTypes() =>
        Ok(CertificateService.GetTypes().Select(kv => new { value = kv.Key, label = kv.Value }));

    [HttpGet("{id:int}/print")]
    public async Task<IActionResult> GetPrintData(int id)
    {
        await permissions.EnsureAsync(Uid(), Form, PermissionCols.CanView);
        var data = await certService.GetPrintDataAsync(id);
        // A null result from the service becomes a 404 carrying a message body instead of an empty
        // 200.
        return data is null ? NotFound(new { message = "گواهی یافت نشد" }) : Ok(data);
    }

    [HttpPost]
    public async Task<IActionResult> IssueCertificate([FromBody] IssueCertificateRequest req)
    {
        await permissions.EnsureAsync(Uid(), Form, PermissionCols.CanAdd);
        var item = await certService.IssueCertificateAsync(req, Uid());
        return Ok(item);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> VoidCertificate(int id, [FromQuery] string? reason)
    {
        await permissions.EnsureAsync(Uid(), Form, PermissionCols.CanDelete);
        // A missing reason query value is passed on as an empty string, so the service never
        // receives null here.
        await certService.VoidCertificateAsync(id, reason ?? "", Uid());
        return Ok(new { success = true });
    }
}
