/*
 * Reads and saves the subject display settings for each print document. Reads need view permission
 * on the PrintSettings form and saves need update permission. The allowed document keys come from
 * SubjectPrintConfigService.DocKeys and are returned with every read so the client can list them.
 */
using System.Threading.Tasks;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

// إعداد عرض المواد لكل وثيقة طباعة.
// الإدارة: صلاحية تعديل نموذج إعدادات الطباعة.
[ApiController]
[Route("api/school/subject-print")]
public sealed class SubjectPrintConfigController : ControllerBase
{
    private readonly SubjectPrintConfigService _service;
    private readonly PermissionService _permissions;

    private const string FormName = "PrintSettings";

    public SubjectPrintConfigController(SubjectPrintConfigService service, PermissionService permissions)
    {
        _service = service;
        _permissions = permissions;
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);

    // gradeId اختياري
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] string docKey, [FromQuery] int? gradeId)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionCatalog.ViewAction);
        // A blank docKey falls back to the exam sheet key; any other key is trimmed but, unlike in
        // Save, is not checked against DocKeys.
        var items = await _service.GetAsync(string.IsNullOrWhiteSpace(docKey) ? SubjectPrintConfigService.DocExamSheet : docKey.Trim(), gradeId);
        return Ok(new { docKeys = SubjectPrintConfigService.DocKeys, items });
    }

    [HttpPut]
    public async Task<IActionResult> Save([FromBody] SaveSubjectPrintRequest req)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, PermissionCatalog.UpdateAction);
        // Keys are compared after trimming; a null DocKey skips this check and goes to SaveAsync
        // unchanged.
        if (req.DocKey != null && !System.Array.Exists(SubjectPrintConfigService.DocKeys,
            d => d == req.DocKey.Trim()))
            return BadRequest(new { message = "نوع الوثيقة غير معروف." });
        await _service.SaveAsync(req, CurrentUserId());
        return Ok(new { message = "تم حفظ إعداد عرض المواد." });
    }
}
