/*
 * Exposes posting account rules as a REST resource. Reads are filtered through
 * PostingAccountRuleService, and each change is checked against the FrmPostingRules form,
 * performed, and then recorded through AuditLogService. Listing also asks
 * InstitutionContextService whether the education fees feature is on, so fee-only rules can be
 * hidden. CurrentUserId reads the user from the current HttpContext on each call.
 */
using TeldaLio.Web.Constants;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/posting-rules")]
[RequireFeature(FeatureNames.Accounting)]
public sealed class PostingAccountRulesController : ControllerBase
{
    private readonly PostingAccountRuleService _ruleService;
    private readonly PermissionService _permissions;
    private readonly AuditLogService _auditLog;
    private readonly InstitutionContextService _contextService;
    private const string FormName = "FrmPostingRules";

    public PostingAccountRulesController(
        PostingAccountRuleService ruleService,
        PermissionService permissions,
        AuditLogService auditLog,
        InstitutionContextService contextService)
    {
        _ruleService = ruleService;
        _permissions = permissions;
        _auditLog = auditLog;
        _contextService = contextService;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var perms = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(perms);
    }

    [HttpGet]
    public async Task<IActionResult> GetRules(
        [FromQuery] string? module,
        [FromQuery] string? q,
        [FromQuery] bool? enabled)
    {
        await EnsureAsync(PermissionCols.CanView);
        var rules = await _ruleService.GetRulesAsync(module, q, enabled);
        // When EducationFees is disabled, rules whose RuleKey appears in
        // SettingCatalog.FeeOnlyPostingRules are dropped from the response. Otherwise the service
        // result is returned unchanged.
        if (!await _contextService.IsFeatureEnabledAsync(FeatureNames.EducationFees))
            return Ok(rules.Where(r => !SettingCatalog.FeeOnlyPostingRules.Contains(r.RuleKey)).ToList());
        return Ok(rules);
    }

    [HttpPost]
    public async Task<IActionResult> CreateRule([FromBody] SavePostingAccountRuleRequest request)
    {
        await EnsureAsync(PermissionCols.CanAdd);
        var result = await _ruleService.CreateRuleAsync(request);
        // The audit entry takes the new RuleID from the service result as its record key and
        // stores the request as the new values.
        await _auditLog.SafeLogAsync("SYSTEM_POSTING_RULE", "CREATE", result.RuleID.ToString(), request.RuleKey, null, request, "SETTING", $"افزودن قاعده مانده: {request.RuleKey}");
        // Returns 201 with a Location header that points at the new rule. For RuleID 42 that is
        // /api/accounting/posting-rules/42.
        return Created($"/api/accounting/posting-rules/{result.RuleID}", result);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateRule(int id, [FromBody] SavePostingAccountRuleRequest request)
    {
        await EnsureAsync(PermissionCols.CanEdit);
        var result = await _ruleService.UpdateRuleAsync(id, request);
        await _auditLog.SafeLogAsync("SYSTEM_POSTING_RULE", "UPDATE", id.ToString(), request.RuleKey, null, request, "SETTING", $"ویرایش قاعده مانده: {request.RuleKey}");
        // A null result from the service means no rule has that id, and it is turned into a 404
        // with a message.
        return result is null ? NotFound(new { message = "قاعده مانده یافت نشد." }) : Ok(result);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteRule(int id)
    {
        await EnsureAsync(PermissionCols.CanDelete);
        var deletedRule = await _ruleService.DeleteRuleAsync(id);
        // The delete audit entry carries only the id, with no key or old values.
        await _auditLog.SafeLogAsync("SYSTEM_POSTING_RULE", "DELETE", id.ToString(), null, null, null, "SETTING", $"حذف قاعده مانده: {id}");
        return Ok(deletedRule);
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
    /// <summary>
    /// Every action except GetPermissions goes through this helper, so the form key and the user
    /// lookup are the same for view, add, edit and delete.
    /// </summary>
    private Task EnsureAsync(string col) => _permissions.EnsureAsync(CurrentUserId(), FormName, col);
}
