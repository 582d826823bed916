/*
 * Exposes the school's official-letter features under api/letters: letterhead, recipient lookup,
 * templates, letter lists, next-number preview, save, status change and delete. Every action
 * except the permissions query first reads the caller's id through PermissionService and calls
 * EnsureAsync for a right on the "School.Letters" form. Only after that check does the action call
 * OfficialLetterService, wrapping the result in Ok or NotFound. The controller keeps no state
 * besides the two injected services and the form name.
 */
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/letters")]
public sealed class LettersController : ControllerBase
{
    private readonly OfficialLetterService _letters;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Every permission call in this controller passes this key, so changing it moves all actions
    /// onto a different permission set.
    /// </summary>
    private const string FormName = "School.Letters";

    public LettersController(OfficialLetterService letters, PermissionService permissions)
    {
        _letters = letters;
        _permissions = permissions;
    }

    /// <summary>
    /// Reads the user id from the current HttpContext on each call rather than caching it.
    /// </summary>
    private int CurrentUserId() => _permissions.GetUserId(HttpContext);

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // No EnsureAsync check precedes this call, so the caller's rights on the form are returned
        // without first requiring View.
        var p = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(p);
    }

    [HttpGet("letterhead")]
    public async Task<IActionResult> GetLetterhead()
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        return Ok(await _letters.GetLetterheadAsync());
    }

    [HttpGet("recipient-search")]
    public async Task<IActionResult> SearchRecipients([FromQuery] string? kind, [FromQuery] string? q, [FromQuery] int limit = 25)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        // kind and q may be null and are forwarded as they are; limit is 25 when the query omits
        // it.
        return Ok(await _letters.SearchRecipientsAsync(kind, q, limit));
    }

    [HttpGet("recipient-bulk")]
    public async Task<IActionResult> BulkRecipients([FromQuery] int? yearId, [FromQuery] int? classId, [FromQuery] int? sectionId, [FromQuery] string? status)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        // All four filters are optional, and nulls go to BulkStudentsAsync unchanged.
        var list = await _letters.BulkStudentsAsync(yearId, classId, sectionId, status);
        return Ok(list);
    }

    [HttpGet("templates")]
    public async Task<IActionResult> GetTemplates([FromQuery] string? category)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        return Ok(await _letters.GetTemplatesAsync(category, true));
    }

    [HttpPut("templates/{id:int}")]
    public async Task<IActionResult> SaveTemplate(int id, [FromBody] SaveTemplateRequest req)
    {
        var uid = CurrentUserId();
        await _permissions.EnsureAsync(uid, FormName, "Edit");
        // Null Subject, BodyTemplate and DesignKey become empty strings before the call, while
        // DefaultRecipient and ShortCode are passed through as possibly null; the acting user id
        // goes along with them.
        await _letters.SaveTemplateAsync(id, req.Subject ?? "", req.BodyTemplate ?? "", req.DefaultRecipient, req.DesignKey ?? "", uid, req.ShortCode);
        return Ok(new { message = "متن ذخیره شد" });
    }

    [HttpGet]
    public async Task<IActionResult> GetLetters([FromQuery] string? category, [FromQuery] string? status,
        [FromQuery] int? templateId, [FromQuery] DateTime? from, [FromQuery] DateTime? to, [FromQuery] string? q)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        var list = await _letters.GetLettersAsync(category, status, templateId, from, to, q);
        return Ok(list);
    }

    [HttpGet("next-number")]
    public async Task<IActionResult> NextNumber([FromQuery] int? templateId)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        // templateId may be null; the result is wrapped as { number } rather than returned bare.
        var n = await _letters.PreviewNextNumberAsync(templateId);
        return Ok(new { number = n });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetLetter(int id)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        var detail = await _letters.GetLetterAsync(id);
        // A null detail from the service becomes a 404 carrying a message object instead of an
        // empty body.
        if (detail is null) return NotFound(new { message = "نامه یافت نشد" });
        return Ok(detail);
    }

    [HttpPost]
    public async Task<IActionResult> SaveLetter([FromBody] SaveLetterRequest req)
    {
        var uid = CurrentUserId();
        // The right needed depends on the body: a request with LetterID needs Edit and one without
        // needs Add, so this one endpoint serves both create and update.
        await _permissions.EnsureAsync(uid, FormName, req.LetterID.HasValue ? "Edit" : "Add");
        var id = await _letters.SaveLetterAsync(req, uid);
        // Reloads the letter by the id the service returned, so the response reflects what was
        // stored rather than echoing the request body.
        var detail = await _letters.GetLetterAsync(id);
        return Ok(detail);
    }

    [HttpPost("{id:int}/status")]
    public async Task<IActionResult> SetStatus(int id, [FromBody] SetLetterStatusRequest req)
    {
        var uid = CurrentUserId();
        await _permissions.EnsureAsync(uid, FormName, "Edit");
        // req.Status may be null; it is passed to the service unchanged together with the acting
        // user id.
        await _letters.SetStatusAsync(id, req.Status, uid);
        return Ok(new { message = "وضعیت نامه به‌روز شد" });
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteLetter(int id)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, "Delete");
        await _letters.DeleteLetterAsync(id);
        return Ok(new { message = "نامه حذف شد" });
    }
}

/// <summary>
/// ShortCode defaults to null so a client may omit it from the JSON body; the other fields are
/// nullable and are defaulted in SaveTemplate.
/// </summary>
public sealed record SaveTemplateRequest(string? Subject, string? BodyTemplate, string? DefaultRecipient, string? DesignKey, string? ShortCode = null);
public sealed record SetLetterStatusRequest(string? Status);
