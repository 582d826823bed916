/*
 * Exposes an HTTP API for user accounts, roles and the permissions attached to roles and to
 * individual users. Every action first checks the caller's permission for a form name and an
 * action such as View or Edit through PermissionService. Actions that change another account or a
 * role's grants then run a UserAdminGuardService check before UsersManagementService does the
 * work. A successful change is then written to the audit log, and the response is returned. The
 * caller's id is read from the HTTP context on each use, so every step in one request acts for the
 * same signed-in user.
 */
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>
/// With ApiController, a request body that fails model binding or validation gets an automatic 400
/// before any action code runs, so no permission check or audit runs for it.
/// </summary>
[ApiController]
[Route("api/users-management")]
public sealed class UsersManagementController : ControllerBase
{
    /// <summary>
    /// All five collaborators come from dependency injection. Permission checks, guards and
    /// auditing are done here in the controller, not inside the users service.
    /// </summary>
    private readonly UsersManagementService _usersService;
    private readonly PermissionService _permissions;
    private readonly UserScopeService _userScope;
    private readonly UserAdminGuardService _guard;
    private readonly AuditLogService _auditLog;

    /// <summary>
    /// Form keys passed to EnsureAsync. User endpoints, role endpoints and per-user permission
    /// endpoints are each authorised against their own form, so a caller can hold rights on one and
    /// not the others.
    /// </summary>
    private const string UsersForm = "System.Users";
    private const string RolesForm = "System.Roles";
    private const string UserPermsForm = "System.UserPermissions";

    public UsersManagementController(
        UsersManagementService usersService,
        PermissionService permissions,
        UserScopeService userScope,
        UserAdminGuardService guard,
        AuditLogService auditLog)
    {
        _usersService = usersService;
        _permissions = permissions;
        _userScope = userScope;
        _guard = guard;
        _auditLog = auditLog;
    }

    // ── Users ────────────────────────────────────────────────

    [HttpGet("users")]
    public async Task<IActionResult> SearchUsers([FromQuery] string? q)
    {
        await _permissions.EnsureAsync(CurrentUserId(), UsersForm, "View");
        var data = await _usersService.SearchUsersAsync(q);
        return Ok(data);
    }

    [HttpGet("users/{id:int}")]
    public async Task<IActionResult> GetUserById(int id)
    {
        await _permissions.EnsureAsync(CurrentUserId(), UsersForm, "View");
        var data = await _usersService.GetUserByIdAsync(id);
        // A null from the service becomes a 404 with a message body rather than an empty 200.
        return data != null ? Ok(data) : NotFound(new { message = "کاربر پیدا نشد" });
    }

    [HttpPost("users")]
    public async Task<IActionResult> CreateUser([FromBody] SaveUserRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), UsersForm, "Create");
        // The guard receives a null target id because the user does not exist yet. It inspects the
        // request itself, which can include RoleID and IsActive, before anything is written.
        await _guard.EnsureCanSaveUserAsync(CurrentUserId(), null, request);
        var result = await _usersService.CreateUserAsync(request);

        // Audit comes after the create succeeds, so a failed create leaves no entry. Only a chosen
        // set of request fields is recorded as the after state, and there is no before state.
        await _auditLog.SafeLogAsync(
            AuditProcedure.UsersSaveUser,
            AuditEntityKeys.User,
            result.UserID.ToString(),
            entityLabel: request.UserName,
            before: null,
            after: new { request.UserName, request.FullName, request.IsActive, request.RoleID },
            reason: AuditReason.Settings,
            $"ایجاد کاربر {request.UserName}");

        // The Location header is built from the new UserID returned by the service.
        return Created($"/api/users-management/users/{result.UserID}", result);
    }

    [HttpPut("users/{id:int}")]
    public async Task<IActionResult> UpdateUser(int id, [FromBody] SaveUserRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), UsersForm, "Edit");
        await _guard.EnsureCanSaveUserAsync(CurrentUserId(), id, request);
        // Unlike create, the update also passes the caller's id to the service along with the
        // target id.
        var result = await _usersService.UpdateUserAsync(id, request, CurrentUserId());
        // A missing user returns 404 before the audit step, so no audit entry is written for it.
        if (result == null) return NotFound(new { message = "کاربر پیدا نشد" });

        await _auditLog.SafeLogAsync(
            AuditProcedure.UsersUpdateUser,
            AuditEntityKeys.User,
            id.ToString(),
            entityLabel: request.UserName,
            before: null,
            after: new { request.UserName, request.FullName, request.IsActive, request.RoleID },
            reason: AuditReason.Settings,
            $"ویرایش کاربر {request.UserName}");

        return Ok(result);
    }

    [HttpDelete("users/{id:int}")]
    public async Task<IActionResult> DeleteUser(int id)
    {
        await _permissions.EnsureAsync(CurrentUserId(), UsersForm, "Delete");
        // Checks, by target id alone, whether the caller may act on this account. A message is
        // passed to the guard for the refusal case.
        await _guard.EnsureCanTouchUserAsync(CurrentUserId(), id,
            "حذف کاربر سیستم‌مدیر توسط مدیر معمولی مجاز نیست");

        // The service result is returned as-is. There is no not-found branch here, unlike update.
        var result = await _usersService.DeleteUserAsync(id);

        await _auditLog.SafeLogAsync(
            AuditProcedure.UsersDeleteUser,
            AuditEntityKeys.User,
            id.ToString(),
            entityLabel: null,
            before: null,
            after: null,
            reason: AuditReason.UserAccount,
            $"حذف کاربر شناسه {id}");

        return Ok(result);
    }

    [HttpPost("change-password")]
    public async Task<IActionResult> ChangeCurrentPassword([FromBody] ChangePasswordRequest request)
    {
        // Only authentication is required, with no form permission, because the password being
        // changed is always the caller's own.
        _permissions.EnsureAuthenticated(HttpContext);
        var result = await _usersService.ChangePasswordAsync(CurrentUserId(), request);

        await _auditLog.SafeLogAsync(
            AuditProcedure.UsersChangePassword,
            AuditEntityKeys.User,
            CurrentUserId().ToString(),
            entityLabel: null,
            before: null,
            after: null,
            reason: AuditReason.Settings,
            "تغيير رمز عبور");

        return Ok(result);
    }

    [HttpPost("users/{id:int}/reset-password")]
    public async Task<IActionResult> ResetPassword(int id, [FromBody] AdminChangePasswordRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), UsersForm, "Edit");
        await _guard.EnsureCanTouchUserAsync(CurrentUserId(), id, "تغییر رمز کاربر سیستم‌مدیر مجاز نیست");

        // The third argument is true when an admin resets someone else's password. For example,
        // caller 3 resetting user 7 passes true, while caller 3 resetting user 3 passes false.
        var result = await _usersService.AdminChangePasswordAsync(id, request.NewPassword, id != CurrentUserId());

        await _auditLog.SafeLogAsync(
            AuditProcedure.UsersAdminChangePassword,
            AuditEntityKeys.User,
            id.ToString(),
            entityLabel: null,
            before: null,
            after: null,
            reason: AuditReason.UserAccount,
            $"ریست رمز کاربر شناسه {id}");

        return Ok(result);
    }

    // ── نقش‌ها ───────────────────────────────────────────────

    [HttpGet("roles")]
    public async Task<IActionResult> GetRoles()
    {
        await _permissions.EnsureAsync(CurrentUserId(), RolesForm, "View");
        // The roles list is requested with the flag set to false.
        var data = await _usersService.GetRolesAsync(false);
        return Ok(data);
    }

    [HttpPost("roles")]
    public async Task<IActionResult> CreateRole([FromBody] SaveRoleRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), RolesForm, "Create");

        // The property pattern skips the guard when CopyFromRoleId is null, 0 or negative. A value
        // of 5 runs the guard on role 5 before the copy.
        if (request.CopyFromRoleId is > 0)
            await _guard.EnsureCanCopyRoleAsync(CurrentUserId(), request.CopyFromRoleId.Value);

        // CopyFromRoleId is passed through unchanged, including null or non-positive values that
        // skipped the guard.
        var role = await _usersService.CreateRoleAsync(request.RoleName, request.CopyFromRoleId);

        await _auditLog.SafeLogAsync(
            AuditProcedure.UsersSaveRole,
            AuditEntityKeys.Role,
            role.RoleID.ToString(),
            entityLabel: role.RoleName,
            before: null,
            after: new { request.RoleName, request.CopyFromRoleId },
            reason: AuditReason.Settings,
            $"ایجاد نقش {role.RoleName}");

        // Unlike user creation, the audit label and the Location URL use the name and id returned
        // by the service, not the request.
        return Created($"/api/users-management/roles/{role.RoleID}", role);
    }

    [HttpPut("roles/{roleId:int}")]
    public async Task<IActionResult> RenameRole(int roleId, [FromBody] SaveRoleRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), RolesForm, "Edit");
        // Renaming and deleting roles rely only on the RolesForm permission check. No guard call
        // runs before them.
        await _usersService.RenameRoleAsync(roleId, request.RoleName);

        await _auditLog.SafeLogAsync(
            AuditProcedure.UsersRenameRole,
            AuditEntityKeys.Role,
            roleId.ToString(),
            entityLabel: request.RoleName,
            before: null,
            after: null,
            reason: AuditReason.Settings,
            $"تغییر نام نقش شناسه {roleId} به {request.RoleName}");

        return Ok(new { message = "نام نقش بروزرسانی شد" });
    }

    [HttpDelete("roles/{roleId:int}")]
    public async Task<IActionResult> DeleteRole(int roleId)
    {
        await _permissions.EnsureAsync(CurrentUserId(), RolesForm, "Delete");
        await _usersService.DeleteRoleAsync(roleId);

        await _auditLog.SafeLogAsync(
            AuditProcedure.UsersDeleteRole,
            AuditEntityKeys.Role,
            roleId.ToString(),
            entityLabel: null,
            before: null,
            after: null,
            reason: AuditReason.UserAccount,
            $"حذف نقش شناسه {roleId}");

        return Ok(new { message = "نقش حذف شد" });
    }

    [HttpGet("roles/{roleId:int}/permissions")]
    public async Task<IActionResult> GetRolePermissions(int roleId)
    {
        await _permissions.EnsureAsync(CurrentUserId(), RolesForm, "View");
        var data = await _usersService.GetRolePermissionsAsync(roleId);
        return Ok(data);
    }

    [HttpPost("roles/{roleId:int}/permissions")]
    public async Task<IActionResult> SaveRolePermission(int roleId, [FromBody] SaveRolePermissionsRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), RolesForm, "Edit");

        // The whole permission request goes to the guard with the role id, so it can refuse the
        // save before the service applies any change.
        await _guard.EnsureCanSaveRolePermissionAsync(CurrentUserId(), roleId, request);

        var savedRole = await _usersService.SaveRolePermissionAsync(roleId, request);

        await _auditLog.SafeLogAsync(
            AuditProcedure.PermissionsSaveRolePermission,
            AuditEntityKeys.Role,
            roleId.ToString(),
            entityLabel: null,
            before: null,
            after: request,
            reason: AuditReason.UserAccount,
            $"تغییر مجوزهای نقش شناسه {roleId}");

        return Ok(savedRole);
    }

    // ── مجوزهای کاربر ───────────────────────────────────────

    [HttpGet("users/{id:int}/permissions")]
    public async Task<IActionResult> GetUserPermissions(int id)
    {
        await _permissions.EnsureAsync(CurrentUserId(), UserPermsForm, "View");
        var data = await _usersService.GetUserPermissionsAsync(id);
        return Ok(data);
    }

    [HttpPost("users/{id:int}/permissions")]
    public async Task<IActionResult> SaveUserPermission(int id, [FromBody] SaveUserPermissionRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), UserPermsForm, "Edit");

        // Same guard-then-save order as for role permissions, but checked against the target
        // user's id.
        await _guard.EnsureCanSaveUserPermissionAsync(CurrentUserId(), id, request);

        var savedUser = await _usersService.SaveUserPermissionAsync(id, request);

        await _auditLog.SafeLogAsync(
            AuditProcedure.PermissionsSaveUserPermission,
            AuditEntityKeys.User,
            id.ToString(),
            entityLabel: null,
            before: null,
            after: request,
            reason: AuditReason.UserAccount,
            $"تغییر مجوزهای کاربر شناسه {id}");

        return Ok(savedUser);
    }

    [HttpGet("my-scope")]
    public async Task<IActionResult> GetMyScope()
    {
        var userId = CurrentUserId();
        // The scope is looked up for the caller only, with no form permission check in this
        // action.
        var scope = await _userScope.GetScopeAsync(userId);
        // Only these eight scope members are projected into the response. Other members of the
        // scope object are not sent to the client.
        return Ok(new
        {
            scope.RoleCategory,
            scope.IsTeacher,
            scope.IsSchoolAccountant,
            scope.IsPrincipal,
            scope.IsAdmin,
            scope.IsRestricted,
            scope.AllowedSectionIds,
            scope.StaffId
        });
    }

    [HttpPut("users/{id:int}/staff-link")]
    public async Task<IActionResult> LinkUserToStaff(int id, [FromBody] LinkStaffRequest req)
    {
        await _permissions.EnsureAsync(CurrentUserId(), UsersForm, "Edit");
        await _guard.EnsureCanTouchUserAsync(CurrentUserId(), id, "اتصال کاربر سیستم‌مدیر مجاز نیست");

        // StaffId is nullable and is passed on as-is.
        await _usersService.LinkUserToStaffAsync(id, req.StaffId);

        await _auditLog.SafeLogAsync(
            AuditProcedure.UsersLinkUserToStaff,
            AuditEntityKeys.User,
            id.ToString(),
            entityLabel: null,
            before: null,
            after: new { req.StaffId },
            reason: AuditReason.Settings,
            $"اتصال کاربر شناسه {id} به کارمند شناسه {req.StaffId}");

        return Ok(new { message = "اتصال با موفقیت انجام شد" });
    }

    /// <summary>
    /// Reads the id afresh on each call. Some actions call this several times, each time from the
    /// same HttpContext.
    /// </summary>
    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
}

/// <summary>
/// Body of the staff-link endpoint. StaffId may be null.
/// </summary>
public sealed record LinkStaffRequest(int? StaffId);
/// <summary>
/// Shared by role create and rename. Rename reads only RoleName, and create uses CopyFromRoleId
/// only when it is set.
/// </summary>
public sealed record SaveRoleRequest(string? RoleName, int? CopyFromRoleId);
