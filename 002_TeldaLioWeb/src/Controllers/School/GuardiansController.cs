/*
 * Serves guardian records and their links to students, gated by the "Guardians" feature. Every
 * action first runs EnsureAsync, which passes when the user holds the requested column on either
 * the guardians form or the students form. Actions that address an existing guardian then check
 * section scope: UserScopeService supplies the user's allowed sections, GuardianService decides
 * whether the guardian falls within them, and a miss returns 403 before any data is read or
 * changed. Search and the student list pass the same allowed sections on so the service can limit
 * what it returns.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/[controller]")]
[RequireFeature("Guardians")]
public sealed class GuardiansController : ControllerBase
{
    private readonly GuardianService _guardianService;
    private readonly PermissionService _permissions;
    private readonly UserScopeService _userScope;

    /// <summary>
    /// Either form's rights satisfy a check, so staff with student-form rights can manage guardians
    /// too.
    /// </summary>
    private const string FormName = "FrmGuardians";
    private const string StudentsForm = "FrmStudents";

    public GuardiansController(GuardianService guardianService, PermissionService permissions, UserScopeService userScope)
    {
        _guardianService = guardianService;
        _permissions = permissions;
        _userScope = userScope;
    }

    [HttpGet]
    public async Task<IActionResult> Search([FromQuery] string? q)
    {
        await EnsureAsync(PermissionSchema.AllowView);
        // The allowed-section value, possibly null, goes unchanged to the service, which applies
        // it to the search.
        var allowed = await _userScope.GetAllowedSectionsOrNullAsync(UserId());
        var result = await _guardianService.SearchGuardiansAsync(q, allowed);
        return Ok(result);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        await EnsureAsync(PermissionSchema.AllowView);
        // Scope is checked after the permission and before the lookup, so an out-of-scope guardian
        // yields 403, not its data or a 404.
        if (await DeniedByScopeAsync(id)) return OutOfScope();
        var result = await _guardianService.GetGuardianByIdAsync(id);
        return result is null ? NotFound(new { error = "ولي الأمر غير موجود." }) : Ok(result);
    }

    [HttpGet("{id:int}/students")]
    public async Task<IActionResult> GetStudents(int id)
    {
        await EnsureAsync(PermissionSchema.AllowView);
        if (await DeniedByScopeAsync(id)) return OutOfScope();
        // After the guardian passes scope, the section list is fetched again and handed to the
        // service so it can limit which linked students come back.
        var allowed = await _userScope.GetAllowedSectionsOrNullAsync(UserId());
        var result = await _guardianService.GetGuardianStudentsAsync(id, allowed);
        return Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveGuardianRequest request)
    {
        await EnsureAsync(PermissionSchema.AllowAdd);
        // No scope check here because there is no existing guardian to test yet.
        var created = await _guardianService.CreateGuardianAsync(request, UserId());
        return Created($"/api/guardians/{created.GuardianID}", created);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] SaveGuardianRequest request)
    {
        await EnsureAsync(PermissionSchema.AllowEdit);
        if (await DeniedByScopeAsync(id)) return OutOfScope();
        var result = await _guardianService.UpdateGuardianAsync(id, request, UserId());
        return Ok(result);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        await EnsureAsync(PermissionSchema.AllowDelete);
        if (await DeniedByScopeAsync(id)) return OutOfScope();
        var result = await _guardianService.DeleteGuardianAsync(id);
        return Ok(result);
    }

    [HttpPost("{id:int}/link")]
    public async Task<IActionResult> LinkStudent(int id, [FromBody] GuardianStudentLink link)
    {
        await EnsureAsync(PermissionSchema.AllowEdit);
        // Both the guardian and the student must be in scope. The || stops at the guardian check,
        // so the student check runs only when the guardian is allowed.
        if (await DeniedByScopeAsync(id) || !await _userScope.CanAccessStudentAsync(UserId(), link.StudentID))
            return OutOfScope();
        // The relation type and the primary, messaging and financial-alert flags come straight
        // from the request body.
        var result = await _guardianService.LinkStudentAsync(id, link.StudentID, link.RelationType,
            link.IsPrimary, link.CanReceiveMessages, link.CanReceiveFinancialAlerts, UserId());
        return Ok(result);
    }

    [HttpPost("{id:int}/unlink/{studentId:int}")]
    public async Task<IActionResult> UnlinkStudent(int id, int studentId)
    {
        await EnsureAsync(PermissionSchema.AllowEdit);
        // Unlinking uses the same two-sided scope rule as linking, with the student id taken from
        // the route.
        if (await DeniedByScopeAsync(id) || !await _userScope.CanAccessStudentAsync(UserId(), studentId))
            return OutOfScope();
        var result = await _guardianService.UnlinkStudentAsync(id, studentId);
        return Ok(result);
    }

    /// <summary>
    /// Fetches the allowed sections anew on each call and returns true when the service reports the
    /// guardian outside them.
    /// </summary>
    private async Task<bool> DeniedByScopeAsync(int guardianId)
    {
        var allowed = await _userScope.GetAllowedSectionsOrNullAsync(UserId());
        return !await _guardianService.IsGuardianInScopeAsync(guardianId, allowed);
    }

    /// <summary>
    /// Returns a 403 with an error body instead of Forbid(), so clients receive a readable message.
    /// </summary>
    private IActionResult OutOfScope() => StatusCode(403, new { error = "ولي الأمر خارج نطاق صلاحية المستخدم." });

    private int UserId() => _permissions.GetUserId(HttpContext);
    /// <summary>
    /// EnsureAnyAsync with both form names, so the right on either form is enough.
    /// </summary>
    private Task EnsureAsync(string col) => _permissions.EnsureAnyAsync(UserId(), col, [FormName, StudentsForm]);
}
