/*
 * Serves the JSON for the student profile page: a header with identity and KPIs, and paged detail
 * tabs. Both endpoints first require view rights on the student-change form and user-scope access
 * to the given student, and return 403 before any data is read. The header then has its balance
 * and account fields cleared when the user holds none of three finance view rights. Each detail
 * tab adds its own institution-type feature gate and permission check before handing off to
 * StudentProfileQueryService.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// Unified Student Profile page.
/// Endpoints: /api/student-profile/{id} — header + tabbed details.
/// </summary>
[ApiController]
[Route("api/student-profile")]
[RequireFeature("Students")]
public sealed class StudentProfileController : ControllerBase
{
    private readonly StudentProfileQueryService _queryService;
    private readonly PermissionService _permissions;
    private readonly FeatureGateService _featureGate;
    /// <summary>
    /// The institution type read from this service decides which detail tabs are enabled.
    /// </summary>
    private readonly InstitutionContextService _contextService;
    /// <summary>
    /// Per-student access rules, checked in addition to the form permissions.
    /// </summary>
    private readonly UserScopeService _userScope;

    public StudentProfileController(
        StudentProfileQueryService queryService,
        PermissionService permissions,
        FeatureGateService featureGate,
        InstitutionContextService contextService,
        UserScopeService userScope)
    {
        _queryService = queryService;
        _permissions = permissions;
        _featureGate = featureGate;
        _contextService = contextService;
        _userScope = userScope;
    }

    /// <summary>
    /// GET /api/student-profile/{id} — Profile header (KPIs + identity).
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetHeader(int id)
    {
        var userId = CurrentUserId();
        if (!await _permissions.HasPermissionAsync(userId, TeldaLio.Web.SystemFormNames.StudChange, Col.Ac.View))
            return StatusCode(403, new { message = "دسترسی به مشاهده پروفایل دانش‌آموز را ندارید." });
        // The scope check runs after the form permission check, so a user lacking both gets the
        // form-permission message.
        if (!await _userScope.CanAccessStudentAsync(userId, id))
            return StatusCode(403, new { message = "شما به این دانش‌آموز دسترسی ندارید." });

        var header = await _queryService.GetProfileHeaderAsync(id);
        // Access checks run before this lookup, so a user without access gets 403 even for an id
        // with no student; only permitted users can get 404.
        if (header == null)
            return NotFound(new { message = "دانش‌آموز یافت نشد." });

        // Any one of the three view rights is enough, and the || short-circuits, so later
        // permission calls are skipped once one succeeds.
        var canViewFinance = await _permissions.HasPermissionAsync(userId, TeldaLio.Web.SystemFormNames.StudViewBalance, Col.Ac.View)
                          || await _permissions.HasPermissionAsync(userId, TeldaLio.Web.SystemFormNames.ReceiptViewList, Col.Ac.View)
                          || await _permissions.HasPermissionAsync(userId, TeldaLio.Web.SystemFormNames.ReceiptRcRecv, Col.Ac.View);
        if (!canViewFinance)
            header = header with { Balance = null, AccountID = null, AccountCode = "" };

        return Ok(header);
    }

    /// <summary>
    /// GET /api/student-profile/{id}/details?tab=installments|receipts|attendance|activity
    /// </summary>
    [HttpGet("{id:int}/details")]
    public async Task<IActionResult> GetDetails(
        int id,
        [FromQuery] string tab,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 10)
    {
        var userId = CurrentUserId();
        if (!await _permissions.HasPermissionAsync(userId, TeldaLio.Web.SystemFormNames.StudChange, Col.Ac.View))
            return StatusCode(403, new { message = "دسترسی به مشاهده پروفایل دانش‌آموز را ندارید." });
        if (!await _userScope.CanAccessStudentAsync(userId, id))
            return StatusCode(403, new { message = "شما به این دانش‌آموز دسترسی ندارید." });

        // Validate tab
        if (string.IsNullOrWhiteSpace(tab))
            return BadRequest(new { message = "پارامتر tab الزامی است." });

        // Lowercasing lets values such as "Receipts" or "RECEIPTS" match the allowed tab names.
        tab = tab.ToLowerInvariant();
        if (tab != "installments" && tab != "receipts" && tab != "attendance" && tab != "activity")
            return BadRequest(new { message = "مقدار tab نامعتبر است. مقادیر مجاز: installments، receipts، attendance، activity" });

        // Pagination limits
        if (page < 1) page = 1;
        // Out-of-range values are clamped rather than rejected: page -3 becomes 1, pageSize 0
        // becomes 10 and pageSize 200 becomes 50.
        if (pageSize <= 0) pageSize = 10;
        if (pageSize > 50) pageSize = 50;

        // Fetched once whichever tab is chosen, though the activity tab does not use it.
        var instType = await _contextService.GetInstitutionTypeAsync();

        switch (tab)
        {
            case "installments":
                if (!_featureGate.IsFeatureEnabled(InstitutionFeatures.StudentInstallments, instType))
                    return StatusCode(403, new { message = "این ماژول برای این نوع مؤسسه فعال نیست." });
                // Installments accept either the balance-view or the receipt-receive right, while
                // the receipts tab needs receipt-receive alone.
                if (!(await _permissions.HasPermissionAsync(userId, TeldaLio.Web.SystemFormNames.StudViewBalance, Col.Ac.View)
                   || await _permissions.HasPermissionAsync(userId, TeldaLio.Web.SystemFormNames.ReceiptRcRecv, Col.Ac.View)))
                    return StatusCode(403, new { message = "دسترسی به مشاهده بدهی را ندارید." });
                var installments = await _queryService.GetInstallmentsAsync(id, page, pageSize);
                return Ok(installments);

            case "receipts":
                if (!_featureGate.IsFeatureEnabled(InstitutionFeatures.StudentReceipts, instType))
                    return StatusCode(403, new { message = "این ماژول برای این نوع مؤسسه فعال نیست." });
                if (!await _permissions.HasPermissionAsync(userId, TeldaLio.Web.SystemFormNames.ReceiptRcRecv, Col.Ac.View))
                    return StatusCode(403, new { message = "دسترسی به مشاهده فیش‌های واریزی را ندارید." });
                var receipts = await _queryService.GetReceiptsAsync(id, page, pageSize);
                return Ok(receipts);

            case "attendance":
                if (!_featureGate.IsFeatureEnabled(InstitutionFeatures.Attendance, instType))
                    return StatusCode(403, new { message = "این ماژول برای این نوع مؤسسه فعال نیست." });
                if (!await _permissions.HasPermissionAsync(userId, TeldaLio.Web.SystemFormNames.AttnRecord, Col.Ac.View))
                    return StatusCode(403, new { message = "دسترسی به مشاهده حضور و غیاب را ندارید." });
                var attendance = await _queryService.GetAttendanceAsync(id, page, pageSize);
                return Ok(attendance);

            case "activity":
                // Always available, no feature gate
                var activity = await _queryService.GetActivityAsync(id, page, pageSize);
                return Ok(activity);

            default:
                // The earlier validation admits only the four handled values, so the current
                // checks never reach this branch.
                return BadRequest();
        }
    }

    /// <summary>
    /// Reads the user id from the request's HttpContext through PermissionService. Each action
    /// calls it once and reuses the value for every check.
    /// </summary>
    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
}
