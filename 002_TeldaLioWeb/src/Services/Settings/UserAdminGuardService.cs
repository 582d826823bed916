using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// Cross-user safeguards for the admin endpoints. Each form has its own granular view/add/edit/delete/
/// print/export bits owned per-user — but a user with otherwise-decent permissions could still, in an
/// escalation scenario, target an account that out-ranks them (a system admin / owner) or self-grant a
/// form they don't personally hold. These checks reject those attempts server-side regardless of what
/// the UI allows. The single account flagged <c>XActiveSystemAdmin</c> ("Owner") can only be targeted
/// by itself; system admins skip the escalation checks.
/// </summary>
public sealed class UserAdminGuardService
{
    private readonly MelroliaConnectionFactory _db;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Filled once on first use and then shared by every instance for the life of the process. It
    /// is never refreshed, so later changes to Settings.PermissionColumns.All are not picked up.
    /// </summary>
    private static string[]? _permissionColumns;

    public UserAdminGuardService(MelroliaConnectionFactory db, PermissionService permissions)
    {
        _db = db;
        _permissions = permissions;
    }

    public async Task<bool> IsOwnerAsync(int userId)
    {
        if (userId <= 0) return false;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return await IsOwnerAsync(conn, userId);
    }

    private static async Task<bool> IsOwnerAsync(MySqlConnection conn, int userId)
    {
        await using var cmd = new MySqlCommand("SELECT XActiveSystemAdmin FROM XUserMaster WHERE ID=@id", conn);
        cmd.Parameters.AddWithValue("@id", userId);
        object? v = await cmd.ExecuteScalarAsync();
        // ExecuteScalarAsync gives null when no user row matches and DBNull when the flag column
        // is NULL. Both count as "not owner", so an unknown ID is never treated as the owner.
        return v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
    }

    /// <summary>Active, non-owner users that would still hold an active Admin role after <paramref name="exceptUserId"/>.</summary>
    private static async Task<int> OtherActiveAdminsAsync(MySqlConnection conn, int exceptUserId)
    {
        await using var cmd = new MySqlCommand(@"
SELECT COUNT(DISTINCT u.ID)
FROM XUserMaster u
JOIN XUserRole ur ON ur.XUserID = u.ID
JOIN XRole r ON r.ID = ur.XRoleID
WHERE u.XActive = 1 AND r.Name = 'Admin'
  AND NOT (u.XActiveSystemAdmin <=> 1)
  AND u.ID <> @id", conn);
        cmd.Parameters.AddWithValue("@id", exceptUserId);
        object? v = await cmd.ExecuteScalarAsync();
        // Counts by role name 'Admin', not by RoleID 1, and excludes both owner-flagged accounts
        // and the target. So 0 means no other ordinary active admin would remain.
        return Convert.ToInt32(v ?? 0);
    }

    /// <summary>Column keys for the admin grants, ordered.</summary>
    private static string[] PermissionColumns => _permissionColumns ??= Settings.PermissionColumns.All.Select(c => c.Key).ToArray();

    /// <summary>True when the user has the owner flag OR a row of the Admin role (RoleID=1) —
    /// both reflect "this account is in charge" in this tool.</summary>
    public async Task<bool> IsSystemAdminAsync(int userId)
    {
        if (userId <= 0) return false;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return await IsSystemAdminAsync(conn, userId);
    }

    private static async Task<bool> IsSystemAdminAsync(MySqlConnection conn, int userId)
    {
        // When no user row matches, the scalar is null and the method returns false. Any truthy
        // flag or any active RoleID 1 row counts.
        await using var cmd = new MySqlCommand("SELECT (IFNULL(XActiveSystemAdmin, 0) OR EXISTS (SELECT 1 FROM XUserRole WHERE XUserID = @id AND XRoleID = 1 AND XActive = 1)) FROM XUserMaster WHERE ID = @id", conn);
        cmd.Parameters.AddWithValue("@id", userId);
        object? v = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(v ?? 0) > 0;
    }

    /// <summary>True when the role is itself a system / founding one (the seed RoleID = 1 Admin) — these
    /// roles house admin-class access.</summary>
    private static async Task<bool> IsSystemRoleAsync(MySqlConnection conn, int roleId)
    {
        // RoleID 1 is always treated as a system role, even if its XSystemRole column says
        // otherwise, and no query is run for it.
        if (roleId == 1) return true;
        await using var cmd = new MySqlCommand("SELECT IFnull(XSystemRole, 0) FROM XRole WHERE ID = @id", conn);
        cmd.Parameters.AddWithValue("@id", roleId);
        object? v = await cmd.ExecuteScalarAsync();
        // An unknown role ID gives no row, so it is treated as non-system.
        return v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
    }

    /// <summary>Ensures the actor is NOT touching the owner unless the actor is themselves the owner —
    /// no one else (not even another system admin) may edit, reassign, or deactivate that account.</summary>
    public async Task EnsureNotTargetingOwnerAsync(int actorUserId, int targetUserId, string action)
    {
        // The self-check comes first so an actor editing their own account never costs a database
        // round trip here.
        if (targetUserId != actorUserId && await IsOwnerAsync(targetUserId))
            throw new InvalidOperationException("Cannot " + action + @". Owner-only account.");
    }

    /// <summary>True when the user holds an active seed row of the Admin role (RoleID=1). Owner-flag
    /// holders are handled separately by the caller.</summary>
    private static async Task<bool> HasSystemRoleAsync(MySqlConnection conn, int userId)
    {
        await using var cmd = new MySqlCommand(@"
SELECT COUNT(*) FROM XUserRole
WHERE XUserID = @id AND XRoleID = 1 AND XActive = 1", conn);
        cmd.Parameters.AddWithValue("@id", userId);
        object? v = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(v ?? 0) > 0;
    }

    /// <summary>
    /// Ensures the actor may act on another account: never on the owner (unless it is the actor), and
    /// only a system admin may act on another holder of the Admin role.
    /// </summary>
    public async Task EnsureCanTouchUserAsync(int actorUserId, int targetUserId, string action)
    {
        await EnsureNotTargetingOwnerAsync(actorUserId, targetUserId, action);
        // Self-edits skip the rank check. Self role changes are limited later, in
        // EnsureCanSaveUserAsync.
        if (actorUserId == targetUserId) return;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // A system-admin actor may act on any non-owner account, including other admins.
        if (await IsSystemAdminAsync(conn, actorUserId)) return;
        if (await HasSystemRoleAsync(conn, targetUserId))
            throw new UnauthorizedAccessException("Cannot " + action + ": the account is a system admin.");
    }

    /// <summary>
    /// Users can be assigned to many roles at once, so the role-assignment guard only blocks when
    /// a requested role IS a system / founding role (<c>XRole.XSystemRole = 1</c> — the seed Admin
    /// role at minimum: RoleID=1) and the actor is not a system admin.
    /// </summary>
    public async Task EnsureCanSaveUserAsync(int actorUserId, int? targetUserId, SaveUserRequest req)
    {
        // A null target means a new user is being created. Only the system-role assignment check
        // then applies.
        if (targetUserId.HasValue)
            await EnsureCanTouchUserAsync(actorUserId, targetUserId.Value, "save");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Computed once and reused for both the role-assignment rule and the self-role rule below.
        bool actorIsSystemAdmin = await IsSystemAdminAsync(conn, actorUserId);

        // Only system admins can assign a user to a system / founding role: those roles (e.g. seed Admin,
        // RoleID=1) carry privileged access.
        if (req.RoleID is int targetRole && await IsSystemRoleAsync(conn, targetRole) && !actorIsSystemAdmin)
            throw new InvalidOperationException(@"Cannot assign users to a system role (XRole.XSystemRole = 1 — for example the Admin role, RoleID = 1). These roles carry admin-class privileges and are managed by a different process.");

        if (targetUserId is int targetId)
        {
            // The owner account (XActiveSystemAdmin = 1) can't be deactivated and its role can't be changed.
            if (await IsOwnerAsync(conn, targetId))
            {
                await using var cmd = new MySqlCommand(@"
SELECT IFnull(XActiveSystemAdmin,0), XRoleID FROM XUserMaster WHERE ID = @id", conn);
                cmd.Parameters.AddWithValue("@id", targetId);
                await using var r = await cmd.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    bool targetIsOwner = !r.IsDBNull(0) && Convert.ToInt32(r.GetValue(0)) == 1;
                    int? targetCurrentRoleId = r.IsDBNull(1) ? null : Convert.ToInt32(r.GetValue(1));

                    // The flag is read again from the row. Only the owner reaches this point,
                    // because everyone else was rejected by EnsureCanTouchUserAsync.
                    if (targetIsOwner && !req.IsActive)
                        throw new InvalidOperationException(@"Owner account cannot be deactivated. Only the owner can reactivate their own account.");

                    // This is a nullable comparison. A request with no RoleID passes only when the
                    // stored role is also NULL.
                    if (req.RoleID != targetCurrentRoleId)
                        throw new InvalidOperationException(@"Owner account's role cannot be changed.");
                }
            }

            // Admin-level (seed RoleID=1 holders and the owner flag) accounts: the last active system admin
            // can't be deactivated or moved off a system role (bootstrap protection).
            if (await IsSystemAdminAsync(conn, targetId))
            {
                // Example: the target is the only active admin and the request has IsActive =
                // false, or moves the target to RoleID 5 (non-system). OtherActiveAdminsAsync
                // returns 0, so the save is rejected. A move to another system role is still
                // allowed.
                if ((!req.IsActive || req.RoleID == null || !await IsSystemRoleAsync(conn, req.RoleID.Value))
                    && await OtherActiveAdminsAsync(conn, targetId) == 0)
                    throw new InvalidOperationException(@"Cannot deactivate or remove admin privileges from the last active system admin (the XActiveSystemAdmin owner flag or the Admin role, XRoleID = 1).");
            }

            // Never allow a non-admin actor to change their own primary role.
            if (targetId == actorUserId && !actorIsSystemAdmin)
            {
                // A request with no RoleID leaves this rule silent even when the stored role is
                // set. Only an explicit different value is rejected.
                if (req.RoleID != null)
                {
                    await using var cmd = new MySqlCommand("SELECT XRoleID FROM XUserMaster WHERE ID=@id", conn);
                    cmd.Parameters.AddWithValue("@id", targetId);
                    object? curr = await cmd.ExecuteScalarAsync();
                    int? currentRoleId = curr != null && curr != DBNull.Value ? Convert.ToInt32(curr) : null;
                    if (req.RoleID != currentRoleId)
                    {
                        throw new InvalidOperationException(@"Cannot change your own primary role; ask another System Admin.");
                    }
                }
            }
        }
    }

    /// <summary>Gate a role-permission save: a non-admin can't modify any system / founding role —
    /// otherwise they could escalate by stacking extra grants onto a role their own user belongs to.</summary>
    public async Task EnsureCanSaveRolePermissionAsync(int actorUserId, int roleId, SaveRolePermissionsRequest req)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // System admins bypass both the system-role block and the per-grant ownership check.
        if (await IsSystemAdminAsync(conn, actorUserId)) return;

        // 1) System / founding role grants are admin-class: non-admins can't edit them here.
        if (await IsSystemRoleAsync(conn, roleId))
            throw new InvalidOperationException(@"Cannot modify permissions assigned to a system / founding role (XRole.XSystemRole = 1 — for example the Admin role, RoleID = 1).");

        // 2) This form's grants only — block attempts to grant view/add/edit/... outside the actor's own held permissions.
        Dictionary<string, bool> granted = new()
        {
            [Columns.CanView]    = req.CanView,
            [Columns.CanAdd]     = req.CanAdd,
            [Columns.CanEdit]    = req.CanEdit,
            [Columns.CanDelete]  = req.CanDelete,
            [Columns.CanPrint]   = req.CanPrint,
            [Columns.CanExport]  = req.CanExport,
            [Columns.CanReview]  = req.CanReview,
            [Columns.CanCancel]  = req.CanCancel,
            [Columns.CanApprove] = req.CanApprove,
            [Columns.CanPost] = req.CanPost,
            [Columns.CanVoid] = req.CanVoid,
        };
        await EnsureActorOwnsGrantsAsync(actorUserId, req.FormName, granted);
    }

    /// <summary>
    /// Gate a personal-grant save: blocks (a) editing the owner's row unless the actor is the owner
    /// themselves, (b) any escalation past the actor's own held permissions. Returns silently when
    /// all checks pass.
    /// </summary>
    public async Task EnsureCanSaveUserPermissionAsync(int actorUserId, int targetUserId, SaveUserPermissionRequest req)
    {
        await EnsureCanTouchUserAsync(actorUserId, targetUserId, "edit their permissions");

        if (await IsSystemAdminAsync(actorUserId)) return;

        Dictionary<string, bool> granted = new();
        // Only explicit true values are collected. Null (unchanged) and false (revoke) never
        // require the actor to hold the permission.
        static void Add(string col, bool? v, ref Dictionary<string, bool> g) { if (v == true) g[col] = true; }
        Add(Columns.CanView, req.CanView, ref granted);
        Add(Columns.CanAdd, req.CanAdd, ref granted);
        Add(Columns.CanEdit, req.CanEdit, ref granted);
        Add(Columns.CanDelete, req.CanDelete, ref granted);
        Add(Columns.CanPrint, req.CanPrint, ref granted);
        Add(Columns.CanExport, req.CanExport, ref granted);
        Add(Columns.CanReview, req.CanReview, ref granted);
        Add(Columns.CanCancel, req.CanCancel, ref granted);
        Add(Columns.CanApprove, req.CanApprove, ref granted);
        Add(Columns.CanPost, req.CanPost, ref granted);
        Add(Columns.CanVoid, req.CanVoid, ref granted);
        await EnsureActorOwnsGrantsAsync(actorUserId, req.FormName, granted);
    }

    /// <summary>
    /// Gate a bulk grant request. Owner-targeted requests are blocked unless the actor is the owner
    /// themselves; otherwise the values must reference permissions the actor already holds on this form.
    /// </summary>
    public async Task EnsureCanGrantAsync(int actorUserId, int targetUserId, string formName, IDictionary<string, bool?> values)
    {
        await EnsureCanTouchUserAsync(actorUserId, targetUserId, "edit their permissions");

        if (await IsSystemAdminAsync(actorUserId)) return;
        if (values == null || values.Count == 0) return;
        // Keys are matched ignoring case. Keys that are not in PermissionColumns are never
        // checked, because the ownership check only walks that list.
        Dictionary<string, bool> granted = values.Where(kv => kv.Value == true).ToDictionary(kv => kv.Key, kv => true, StringComparer.OrdinalIgnoreCase);
        // A request made only of revokes or nulls passes without any permission lookup.
        if (granted.Count == 0) return;

        await EnsureActorOwnsGrantsAsync(actorUserId, formName, granted);
    }

    /// <summary>Gate a role-permission grant request.</summary>
    public async Task EnsureCanGrantToRoleAsync(int actorUserId, int roleId, string formName, IDictionary<string, bool?> values)
    {
        // The system-role block runs before the admin shortcut, so even system admins cannot grant
        // to a system role through this path. The connection is closed before the later checks
        // open their own.
        await using (var conn = _db.CreateConnection())
        {
            await conn.OpenAsync();
            if (await IsSystemRoleAsync(conn, roleId))
                throw new InvalidOperationException(@"Cannot grant permissions to a system / founding role (XRole.XSystemRole = 1 — for example the Admin role, RoleID = 1).");
        }
        if (await IsSystemAdminAsync(actorUserId)) return;
        if (values == null || values.Count == 0) return;
        Dictionary<string, bool> granted = values.Where(kv => kv.Value == true).ToDictionary(kv => kv.Key, kv => true, StringComparer.OrdinalIgnoreCase);
        if (granted.Count == 0) return;
        await EnsureActorOwnsGrantsAsync(actorUserId, formName, granted);
    }

    /// <summary>Gate a role-copy request by a non-admin: block when the source role is a system / founding one.</summary>
    public async Task EnsureCanCopyRoleAsync(int actorUserId, int sourceRoleId)
    {
        if (await IsSystemAdminAsync(actorUserId)) return;

        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();
        if (await IsSystemRoleAsync(conn, sourceRoleId))
            throw new InvalidOperationException(@"Cannot copy from a system / founding role (XRole.XSystemRole = 1 — for example the Admin role, RoleID = 1).");

        // Pull every grant on the source role; ensure each one is in the actor's held set.
        string[] cols = PermissionColumns;
        // Column names come from the fixed PermissionColumns keys, not from the request, which is
        // why they are placed directly into the SQL text.
        string sumCols = string.Join(", ", cols.Select(c => $"IFnull({c},0) AS {c}"));
        await using MySqlCommand cmd = new($@"
SELECT FormName, {sumCols}
FROM XPermission
WHERE XActive = 1 AND XRoleID = @role", conn);
        cmd.Parameters.AddWithValue("@role", sourceRoleId);
        List<(string FormName, Dictionary<string, bool> Granted)> rows = [];
        // Rows are buffered and the reader is closed before any permission check runs. MySQL
        // allows only one open reader per connection, and the checks run further queries.
        await using (MySqlDataReader r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                Dictionary<string, bool> granted = new(StringComparer.OrdinalIgnoreCase);
                foreach (string col in cols)
                    if (Convert.ToInt32(r[col]) > 0) granted[col] = true;
                // Forms with no granted bits on the source role are skipped. A role with no active
                // rows can therefore be copied by anyone.
                if (granted.Count > 0)
                    rows.Add((r.GetString(0), granted));
            }
        }
        foreach ((string p, Dictionary<string, bool> g) in rows)
            await EnsureActorOwnsGrantsAsync(actorUserId, p, g);
    }

    /// <summary>
    /// Throws when <paramref name="actorUserId"/> doesn't hold the given grant on the form. Used by
    /// both user-save and role-copy paths.
    /// </summary>
    private async Task EnsureActorOwnsGrantsAsync(int actorUserId, string formName, IReadOnlyDictionary<string, bool> granted)
    {
        foreach (string column in PermissionColumns)
        {
            // Only columns set to true are checked. The first permission the actor lacks throws,
            // and any earlier ones that passed have no side effects.
            if (!(granted.TryGetValue(column, out bool v) && v)) continue;
            if (!await _permissions.HasPermissionAsync(actorUserId, formName, column))
                throw new InvalidOperationException($@"Cannot grant '{column}' on '{formName}' — you do not hold that permission yourself.");
        }
    }

    /// <summary>The grant names a saved permission row is checked by.</summary>
    private static class Columns
    {
        public const string CanView = "CanView", CanAdd = "CanAdd", CanEdit = "CanEdit", CanDelete = "CanDelete",
            CanPrint = "CanPrint", CanExport = "CanExport", CanReview = "CanReview", CanCancel = "CanCancel",
            CanApprove = "CanApprove", CanPost = "CanPost", CanVoid = "CanVoid";
    }
}

