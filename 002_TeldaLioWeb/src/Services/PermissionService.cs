/*
 * Answers authorisation questions for a web request by reading grant flags from
 * user_permissions_master and the admin flag from user_user over MySQL. GetUserId resolves the
 * caller, and every other check takes that id, treating zero or below as anonymous. A system admin
 * passes every check before any form rows are read. Single checks go through HasPermissionAsync,
 * which turns action names into grant columns, rejects unknown columns and caches each answer per
 * instance. GetPermissionsAsync instead reads all eleven grants for one form in one query.
 */
using MySqlConnector;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Services;

/// <summary>
/// The instance holds per-user cache fields, so its answers are reused only while the same positive
/// user id keeps being passed in.
/// </summary>
public sealed class PermissionService(MelroliaConnectionFactory db, IWebHostEnvironment env, Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>The grant columns of user_permissions_master, in PermissionSet order.</summary>
    private static readonly string[] GrantColumns =
        ["allow_show", "allow_add", "allow_edit", "allow_del", "allow_print", "allow_all", "allow_pay", "allow_lock", "allow_year_change", "allow_main_menu", "allow_validation"];

    /// <summary>Declared after GrantColumns, which static initialisation must have filled first.</summary>
    private static readonly HashSet<string> AllowedColumns = new(PermissionColumns.All.Select(c => c.Key).Concat(GrantColumns), StringComparer.OrdinalIgnoreCase);

    /// <summary>The action names callers check by, and the grant column each one reads.</summary>
    private static readonly Dictionary<string, string> ActionColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["View"] = "allow_show", ["CanView"] = "allow_show", ["Show"] = "allow_show", ["Read"] = "allow_show", ["AllowRead"] = "allow_show",
        ["Add"] = "allow_add", ["CanAdd"] = "allow_add", ["Create"] = "allow_add", ["Insert"] = "allow_add", ["New"] = "allow_add",
        ["Edit"] = "allow_edit", ["CanEdit"] = "allow_edit", ["Update"] = "allow_edit", ["Save"] = "allow_edit", ["Write"] = "allow_edit", ["InsertOrUpdate"] = "allow_edit",
        ["Delete"] = "allow_del", ["CanDelete"] = "allow_del", ["Remove"] = "allow_del",
        ["Print"] = "allow_print", ["CanPrint"] = "allow_print", ["Export"] = "allow_print", ["CanExport"] = "allow_print",
        ["All"] = "allow_all", ["Pay"] = "allow_pay", ["Lock"] = "allow_lock", ["YearChange"] = "allow_year_change", ["MainMenu"] = "allow_main_menu",
        ["Validation"] = "allow_validation", ["Review"] = "allow_validation", ["CanReview"] = "allow_validation",
        ["Approve"] = "allow_validation", ["CanApprove"] = "allow_validation", ["Post"] = "allow_validation", ["CanPost"] = "allow_validation",
        ["Cancel"] = "allow_validation", ["CanCancel"] = "allow_validation", ["Void"] = "allow_validation", ["CanVoid"] = "allow_validation",
        ["FinancialView"] = "allow_all", ["ChkSeeProfit"] = "allow_all", ["IsAssociated"] = "allow_edit", ["InsFlag"] = "allow_add",
        ["Process"] = "allow_validation", ["Register"] = "allow_show", ["Confirm"] = "allow_validation",
        ["ApproveHistoricalProcessing"] = "allow_validation",
    };

    /// <summary>
    /// Each alias resolves to a grant column name, so any of them can be passed straight to
    /// HasPermissionAsync or EnsureAsync as the permission column.
    /// </summary>
    public const string View = "allow_show", ActionView = View, PermView = View, ColSee = View;
    public const string Add = "allow_add", ActionCreate = Add;
    public const string Edit = "allow_edit", ActionEdit = Edit, PermEdit = Edit, ColEdit = Edit, ColSave = Edit, ColumnEdit = Edit, ColumnCanEdit = Edit, ColumnSave = Edit, RU = Edit;
    public const string Delete = "allow_del", ActionDelete = Delete, ColDel = Delete, ColumnDelete = Delete, RD = Delete;
    public const string ColLock = "allow_lock", PermFees = "allow_pay", ActionCredit = "allow_pay", ActionCashSale = "allow_pay", ActionApply = "allow_validation";
    /// <summary>
    /// Unlike the constants above, these hold form names for the formName arguments, not grant
    /// columns.
    /// </summary>
    public const string FormFinanceImport = "FrmFinanceImport", FormFinanceAssign = "FrmFeePlanAssign", FormFeePlans = "FrmFeePlans";
    public const string FormPrintSettingsSystem = "PrintSettings", FormPrintSettingsUser = "PrintSettings.User", FormPrintSettingsClient = "PrintSettings.Client";

    /// <summary>Role-level actions.</summary>
    public static class Roles
    {
        /// <summary>
        /// ModifyAll is written as a literal, yet it holds the same value as the All action's
        /// column.
        /// </summary>
        public const string Data = View, Entry = Edit, Add = PermissionService.Add, Del = Delete, ModifyAll = "allow_all";
    }

    /// <summary>Generic actions.</summary>
    public static class Actions
    {
        public const string ViewAll = View, Create = Add, Edit = PermissionService.Edit, Delete = PermissionService.Delete;
    }
    /// <summary>
    /// Maps a key of the form "form\0column" to the answer already found for _cachedForUserId.
    /// </summary>
    private readonly Dictionary<string, bool> _permissionCache = new(StringComparer.Ordinal);
    private bool? _isSystemAdminCache;
    /// <summary>
    /// Starts at 0, a value no check ever caches, because every public check returns before the
    /// reset when the id is zero or below.
    /// </summary>
    private int _cachedForUserId;

    /// <summary>
    /// Both the development environment and the TeldaLio:DevUserHeader setting must be on; either
    /// one alone leaves the header ignored.
    /// </summary>
    public bool DevUserHeaderEnabled => env.IsDevelopment() && configuration.GetValue<bool>("TeldaLio:DevUserHeader");

    /// <summary>
    /// Called before any cache read, so a service asked about a different user drops every cached
    /// answer instead of returning the previous user's.
    /// </summary>
    private void ResetCacheIfUserChanged(int userId)
    {
        if (_cachedForUserId == userId)
            return;
        _cachedForUserId = userId;
        _permissionCache.Clear();
        _isSystemAdminCache = null;
    }

    public int GetUserId(HttpContext context)
    {
        if (context.User.Identity?.IsAuthenticated == true)
        {
            // A claim that is missing, not numeric or not positive falls through to the dev header
            // path rather than failing.
            var claim = context.User.FindFirst("UserId");
            if (claim != null && int.TryParse(claim.Value, out var id) && id > 0) return id;
        }
        // Allow dev header only on loopback connections — defends against forgery even when
        // DevUserHeader is misconfigured on in a deployed environment.
        if (DevUserHeaderEnabled)
        {
            var remote = context.Connection.RemoteIpAddress;
            if (remote == null || System.Net.IPAddress.IsLoopback(remote))
            {
                if (int.TryParse(context.Request.Headers["X-Dev-User-Id"].FirstOrDefault(), out var devId) && devId > 0)
                    return devId;
            }
        }
        // Zero means anonymous, and every check below treats it as a denial.
        return 0;
    }

    /// <summary>
    /// An authenticated identity counts here even without a usable UserId claim, so this can return
    /// true where GetUserId returns 0.
    /// </summary>
    public bool IsAuthenticated(HttpContext context) => context.User.Identity?.IsAuthenticated == true || (DevUserHeaderEnabled && GetUserId(context) > 0);

    public void EnsureAuthenticated(HttpContext context)
    {
        if (GetUserId(context) <= 0)
            throw new UnauthorizedAccessException("لطفاً وارد حساب کاربری خود شوید.");
    }

    /// <summary>
    /// User-level grants come from a MIN over UserColumn expressions and role-level grants from a
    /// MAX of the raw columns, both across every equivalent form name. Flag then merges each pair.
    /// </summary>
    public async Task<PermissionSet> GetPermissionsAsync(int userId, string formName)
    {
        // Anonymous callers get all thirteen flags false without opening a connection.
        if (userId <= 0) return new PermissionSet(false, false, false, false, false, false, false, false, false, false, false, false, false);
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        // Admins get all thirteen flags true, including the last two, which the database path
        // always returns as false.
        if (await IsSystemAdminAsync(connection, userId)) return new PermissionSet(true, true, true, true, true, true, true, true, true, true, true, true, true);
        var names = FormCatalog.EquivalentNames(formName);
        // For two equivalent names this yields "@form0,@form1"; each placeholder is bound in the
        // loop below.
        var inList = string.Join(",", names.Select((_, i) => $"@form{i}"));
        // One round-trip for the whole permission set.
        var sql = $"""
            SELECT u.*, r.*
            FROM (
                SELECT
                    MIN({UserColumn("allow_show")}) AS `us`,
                    MIN({UserColumn("allow_add")}) AS `ua`,
                    MIN({UserColumn("allow_edit")}) AS `ue`,
                    MIN({UserColumn("allow_del")}) AS `ud`,
                    MIN({UserColumn("allow_print")}) AS `up`,
                    MIN({UserColumn("allow_all")}) AS `uall`,
                    MIN({UserColumn("allow_pay")}) AS `upay`,
                    MIN({UserColumn("allow_lock")}) AS `ulock`,
                    MIN({UserColumn("allow_year_change")}) AS `uyear`,
                    MIN({UserColumn("allow_main_menu")}) AS `umain`,
                    MIN({UserColumn("allow_validation")}) AS `uval`
                FROM user_permissions_master
                WHERE userid = @userId AND id_form IN ({inList})
            ) u
            CROSS JOIN (
                SELECT
                    MAX(allow_show) AS `rs`,
                    MAX(allow_add) AS `ra`,
                    MAX(allow_edit) AS `re`,
                    MAX(allow_del) AS `rd`,
                    MAX(allow_print) AS `rp`,
                    MAX(allow_all) AS `rall`,
                    MAX(allow_pay) AS `rpay`,
                    MAX(allow_lock) AS `rlock`,
                    MAX(allow_year_change) AS `ryear`,
                    MAX(allow_main_menu) AS `rmain`,
                    MAX(allow_validation) AS `rval`
                FROM user_permissions_master
                WHERE userid = @userId AND id_form IN ({inList})
            ) r
            """;
        await using var cmd = new MySqlCommand(sql, connection);
        cmd.Parameters.AddWithValue("@userId", userId);
        // Reading names[0] needs EquivalentNames to return at least one name.
        cmd.Parameters.AddWithValue("@primaryForm", names[0]);
        for (var i = 0; i < names.Count; i++)
            cmd.Parameters.AddWithValue($"@form{i}", names[i]);

        await using var reader = await cmd.ExecuteReaderAsync();
        // Both subqueries are aggregates, so the cross join returns one row, with NULLs when no
        // form rows match.
        if (!await reader.ReadAsync()) return new PermissionSet(false, false, false, false, false, false, false, false, false, false, false, false, false);
        return new PermissionSet(
            Flag(reader, "us", "rs"), Flag(reader, "ua", "ra"), Flag(reader, "ue", "re"),
            Flag(reader, "ud", "rd"), Flag(reader, "up", "rp"), Flag(reader, "uall", "rall"),
            Flag(reader, "upay", "rpay"), Flag(reader, "ulock", "rlock"), Flag(reader, "uyear", "ryear"),
            Flag(reader, "umain", "rmain"), Flag(reader, "uval", "rval"), false, false);
    }

    /// <summary>A user-level permission wins; it falls back to the role value only when the
    /// user-level value is NULL.</summary>
    private static bool Flag(MySqlDataReader r, string userCol, string roleCol)
    {
        // NULL means no matching row set this grant column to 1, so the role value decides.
        // Otherwise MIN has already let any negating row force 0.
        bool? user = r.IsDBNull(r.GetOrdinal(userCol)) ? null : r.GetInt32(userCol) > 0;
        // A NULL role value also counts as denied, so the final result is never null.
        var role = !r.IsDBNull(r.GetOrdinal(roleCol)) && r.GetInt32(roleCol) > 0;
        return user ?? role;
    }

    /// <summary>
    /// Anonymous and denied callers get different messages, so the caller can tell a login prompt
    /// from a refusal.
    /// </summary>
    public async Task EnsureAsync(int userId, string formName, string permissionColumn)
    {
        if (userId <= 0)
            throw new UnauthorizedAccessException("لطفاً وارد حساب کاربری خود شوید.");
        if (!await HasPermissionAsync(userId, formName, permissionColumn))
            throw new UnauthorizedAccessException("شما برای این بخش مجوز ورود یا عملیات ندارید.");
    }

    /// <summary>Permits a mutation when the user holds <paramref name="permissionColumn"/> on ANY of the
    /// named catalog forms.</summary>
    public async Task EnsureAnyAsync(int userId, string permissionColumn, params string[] formNames)
    {
        // With an empty formNames list the loop never runs and the call is denied.
        if (userId <= 0)
            throw new UnauthorizedAccessException("لطفاً وارد حساب کاربری خود شوید.");
        // Forms are checked in the order given, and the first match returns early, so later forms
        // are never queried or cached.
        foreach (var form in formNames)
            if (await HasPermissionAsync(userId, form, permissionColumn))
                return;
        throw new UnauthorizedAccessException("شما برای این بخش مجوز ورود یا عملیات ندارید.");
    }

    public async Task<bool> HasPermissionAsync(int userId, string formName, string permissionColumn)
    {
        if (userId <= 0) return false;
        // Action names such as "CanApprove" become "allow_validation", while raw names like
        // "allow_edit" are not in the map and pass through unchanged.
        permissionColumn = ActionColumns.GetValueOrDefault(permissionColumn, permissionColumn);
        // This check runs before the cache, so only names in AllowedColumns are ever interpolated
        // into QueryPermissionAsync's SQL.
        if (!AllowedColumns.Contains(permissionColumn))
            throw new InvalidOperationException($"ستون دسترسی {permissionColumn} مجاز نیست.");

        ResetCacheIfUserChanged(userId);
        // The NUL separator stops pairs like ("a","bc") and ("ab","c") from sharing a key.
        var cacheKey = $"{formName}\0{permissionColumn}";
        // Denials are cached too, so a grant changed in the database is not seen until the user id
        // changes or a new instance is used.
        if (_permissionCache.TryGetValue(cacheKey, out var cached)) return cached;
        var allowed = await QueryPermissionAsync(userId, formName, permissionColumn);
        _permissionCache[cacheKey] = allowed;
        return allowed;
    }

    private async Task<bool> QueryPermissionAsync(int userId, string formName, string permissionColumn)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();

        // Admin status is looked up again here on every cache miss, not through
        // _isSystemAdminCache.
        if (await IsSystemAdminAsync(connection, userId))
            return true;

        // Per-user override wins. Match any name in the form's equivalence chain.
        var names = FormCatalog.EquivalentNames(formName);
        // The same placeholder list serves both queries below, since both bind @form0…@formN.
        var inList = string.Join(",", names.Select((_, i) => $"@form{i}"));
        // A row counts only when the grant column equals 1; its is_minus_allow_ column, when it is
        // 1, turns that grant into 0. With several qualifying rows, LIMIT 1 without ORDER BY takes
        // whichever row the server returns first.
        var sql = $"SELECT IF(IFNULL(is_minus_allow_{permissionColumn}, 0) = 1, 0, 1) AS allowed FROM user_permissions_master WHERE userid = @userId AND id_form IN ({inList}) AND {permissionColumn} = 1 LIMIT 1";
        await using var uCmd = new MySqlCommand(sql, connection);
        uCmd.Parameters.AddWithValue("@userId", userId);
        uCmd.Parameters.AddWithValue("@primaryForm", names[0]);
        for (var i = 0; i < names.Count; i++)
            uCmd.Parameters.AddWithValue($"@form{i}", names[i]);
        var userValue = await uCmd.ExecuteScalarAsync();
        // Any row with the grant set decides the result here, whether it grants or negates.
        if (userValue is not null && userValue is not DBNull)
            return Convert.ToInt32(userValue) > 0;

        // Fall back to role permissions with the same chain.
        var roleSql = $"SELECT MAX({permissionColumn}) FROM user_permissions_master WHERE userid = @userId AND id_form IN ({inList})";
        await using var rCmd = new MySqlCommand(roleSql, connection);
        rCmd.Parameters.AddWithValue("@userId", userId);
        for (var i = 0; i < names.Count; i++)
            rCmd.Parameters.AddWithValue($"@form{i}", names[i]);
        // This is reached only when no matching row has the column equal to 1, so MAX here sees 0,
        // NULL or other values. A NULL result, as with no rows, denies.
        var roleValue = await rCmd.ExecuteScalarAsync();
        return roleValue is not null && roleValue is not DBNull && Convert.ToInt32(roleValue) > 0;
    }

    /// <summary>
    /// Grant 1 with no negation gives 1, grant 1 with negation gives 0, and any other grant value
    /// gives NULL, which MIN then ignores.
    /// </summary>
    private static string UserColumn(string col) => $"(CASE WHEN {col} = 1 THEN IF(IFNULL(is_minus_allow_{col}, 0) = 1, 0, 1) ELSE NULL END)";

    /// <summary>
    /// The answer is cached per user id alongside the permission cache and cleared by the same
    /// reset.
    /// </summary>
    public async Task<bool> IsSystemAdminAsync(int userId)
    {
        if (userId <= 0) return false;
        ResetCacheIfUserChanged(userId);
        var cached = _isSystemAdminCache;
        if (cached is not null) return cached.Value;
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        var result = await IsSystemAdminAsync(connection, userId);
        _isSystemAdminCache = result;
        return result;
    }

    /// <summary>
    /// The action text is placed at the start of the denial message, so it should read as the name
    /// of an operation.
    /// </summary>
    public async Task EnsureSystemAdminAsync(int userId, string action)
    {
        if (!await IsSystemAdminAsync(userId))
            throw new UnauthorizedAccessException($"{action} فقط برای مدیر سیستم مجاز است.");
    }

    /// <summary>
    /// Deleted users, where isdelete is non-zero, and users with no row both come back as
    /// non-admin.
    /// </summary>
    private static async Task<bool> IsSystemAdminAsync(MySqlConnection connection, int userId)
    {
        await using var command = new MySqlCommand("SELECT is_admin_user FROM user_user WHERE _infoid = @userId AND IFNULL(isdelete, 0) = 0 LIMIT 1", connection);
        command.Parameters.AddWithValue("@userId", userId);
        var value = await command.ExecuteScalarAsync();
        // Any positive is_admin_user value counts as admin, not only 1.
        return value is not null && value is not DBNull && Convert.ToInt32(value) > 0;
    }

    /// <summary>بسته‌های مجوز کاربر (برای منو) — نامی که کاربر در تب Authority دارد.</summary>
    public async Task<List<string>> GetAllowedFormNamesAsync(int userId)
    {
        // Anonymous users get an empty list without any database access.
        if (userId <= 0) return [];
        // Admins get just the main menu name instead of every form they could reach.
        if (await IsSystemAdminAsync(userId)) return [FormCatalog.MainMenu];
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        // Every row for the user is read, whatever its grant flags, so a form appears even when
        // all of its grants are 0.
        await using var command = new MySqlCommand("SELECT id_form FROM user_permissions_master WHERE userid = @userId", connection);
        command.Parameters.AddWithValue("@userId", userId);
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var f = reader.GetString(0);
            if (string.IsNullOrWhiteSpace(f)) continue;
            allowed.Add(f);
            // Each stored form also adds its equivalent names, so menu code can match by any name
            // in the chain.
            foreach (var n in FormCatalog.EquivalentNames(f)) allowed.Add(n);
        }
        // The list comes from a HashSet, so duplicates differing only in case are merged and the
        // order is not the row order.
        return allowed.ToList();
    }
}
