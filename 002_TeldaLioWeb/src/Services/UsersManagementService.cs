/*
 * Manages user accounts, roles and permission rows in a MySQL database through the injected
 * connection factory, which is the only state the class keeps. Each public method opens its own
 * connection, runs parameterized SQL and maps the rows to models, so calls never share a
 * connection or a transaction. Creating and updating a user each run a duplicate-name check,
 * reference validation and the write inside one transaction. After commit, the saved user is
 * re-read through GetUserByIdAsync on a fresh connection. Password writes go through
 * ValidatePasswordStrength, store a BCrypt hash and clear tracked login attempts for the account
 * once a row is written.
 */
using System.Data;
using Microsoft.AspNetCore.Http;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>منطق صفحه مدیریت کاربران و نقش‌ها.</summary>
public sealed class UsersManagementService
{
/// <summary>
/// Only a factory is held. Every method calls CreateConnection and disposes the connection it gets,
/// so no connection stays open between calls.
/// </summary>
private readonly MelroliaConnectionFactory _db;
public UsersManagementService(MelroliaConnectionFactory db)
{
_db = db;
}

/// <summary>
/// With a null, empty or whitespace q this returns every user; otherwise it returns users whose
/// UserName or FullName contains the trimmed q. Active users come first, then users are sorted by
/// FullName. The LEFT JOINs keep users whose role, cash box, cost center or bank account row is
/// missing.
/// </summary>
public async Task<IReadOnlyList<UserListItem>> SearchUsersAsync(string? q)
{
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
// BankAccountTitle is BankName alone when BranchName is null or blank, and "BankName - BranchName"
// otherwise, so "A" and "B" give "A - B". VoucherCount counts the vouchers whose CreatedBy is the
// user.
const string sql = @"
SELECT u.UserID,
       u.UserName,
       u.FullName,
       u.IsActive,
       u.RoleID,
       r.RoleName,
       u.CashBoxID,
       cb.Title AS CashBoxTitle,
       u.DefaultCostCenterID,
       cc.Title AS CostCenterTitle,
       u.DefaultBankAccountId,
       CONCAT(b.BankName, IF(TRIM(COALESCE(b.BranchName,'')) = '', '', CONCAT(' - ', b.BranchName))) AS BankAccountTitle,
       u.StaffId,
       (SELECT COUNT(*) FROM vouchers v WHERE v.CreatedBy = u.UserID) AS VoucherCount,
       u.IsSystem
FROM users u
LEFT JOIN roles r ON r.RoleID = u.RoleID
LEFT JOIN cash_boxes cb ON cb.ID = u.CashBoxID
LEFT JOIN cost_centers cc ON cc.ID = u.DefaultCostCenterID
LEFT JOIN bank_accounts b ON b.ID = u.DefaultBankAccountId
WHERE (@q IS NULL OR u.UserName LIKE CONCAT('%', @q, '%') OR u.FullName LIKE CONCAT('%', @q, '%'))
ORDER BY u.IsActive DESC, u.FullName;
";
await using var cmd = new MySqlCommand(sql, conn);
// A blank q becomes DBNull, so the "@q IS NULL" branch of the WHERE clause matches all rows. A
// non-blank q is trimmed, and the SQL wraps it in % wildcards with CONCAT.
cmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
await using var reader = await cmd.ExecuteReaderAsync();
var users = new List<UserListItem>();
while (await reader.ReadAsync())
{
// IsActive and IsSystem count as true only when equal to 1. A user who created vouchers has a
// financial history (DeleteUserAsync keeps such users).
users.Add(new UserListItem(
DbRows.Int(reader, "UserID"),
DbRows.Text(reader, "UserName"),
DbRows.Text(reader, "FullName"),
DbRows.Int(reader, "IsActive") == 1,
reader.IsDBNull(reader.GetOrdinal("RoleID")) ? null : DbRows.Int(reader, "RoleID"),
DbRows.Text(reader, "RoleName"),
reader.IsDBNull(reader.GetOrdinal("CashBoxID")) ? null : DbRows.Int(reader, "CashBoxID"),
DbRows.Text(reader, "CashBoxTitle"),
reader.IsDBNull(reader.GetOrdinal("DefaultCostCenterID")) ? null : DbRows.Int(reader, "DefaultCostCenterID"),
DbRows.Text(reader, "CostCenterTitle"),
reader.IsDBNull(reader.GetOrdinal("DefaultBankAccountId")) ? null : DbRows.Int(reader, "DefaultBankAccountId"),
DbRows.Text(reader, "BankAccountTitle"),
DbRows.Int(reader, "VoucherCount") > 0,
DbRows.Int(reader, "IsSystem") == 1
));
}
return users;
}
/// <summary>دریافت یک کاربر بر اساس آی‌دی، بدون فیلتر</summary>
public async Task<UserListItem?> GetUserByIdAsync(int id)
{
// Uses the same columns and mapping as SearchUsersAsync but filters on a single id, with no
// activity or text filter. Create and update call it after commit so they return the row as
// stored.
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
const string sql = @"
SELECT u.UserID, u.UserName, u.FullName, u.IsActive, u.RoleID, r.RoleName,
       u.CashBoxID, cb.Title AS CashBoxTitle, u.DefaultCostCenterID, cc.Title AS CostCenterTitle,
       u.DefaultBankAccountId,
       CONCAT(b.BankName, IF(TRIM(COALESCE(b.BranchName,'')) = '', '', CONCAT(' - ', b.BranchName))) AS BankAccountTitle,
       u.StaffId,
       (SELECT COUNT(*) FROM vouchers v WHERE v.CreatedBy = u.UserID) AS VoucherCount,
       u.IsSystem
FROM users u
LEFT JOIN roles r ON r.RoleID = u.RoleID
LEFT JOIN cash_boxes cb ON cb.ID = u.CashBoxID
LEFT JOIN cost_centers cc ON cc.ID = u.DefaultCostCenterID
LEFT JOIN bank_accounts b ON b.ID = u.DefaultBankAccountId
WHERE u.UserID = @id;
";
await using var cmd = new MySqlCommand(sql, conn);
cmd.Parameters.AddWithValue("@id", id);
await using var reader = await cmd.ExecuteReaderAsync();
// When no row comes back, the id does not exist and the caller gets null rather than an exception.
if (!await reader.ReadAsync()) return null;
return new UserListItem(
DbRows.Int(reader, "UserID"),
DbRows.Text(reader, "UserName"),
DbRows.Text(reader, "FullName"),
DbRows.Int(reader, "IsActive") == 1,
reader.IsDBNull(reader.GetOrdinal("RoleID")) ? null : DbRows.Int(reader, "RoleID"),
DbRows.Text(reader, "RoleName"),
reader.IsDBNull(reader.GetOrdinal("CashBoxID")) ? null : DbRows.Int(reader, "CashBoxID"),
DbRows.Text(reader, "CashBoxTitle"),
reader.IsDBNull(reader.GetOrdinal("DefaultCostCenterID")) ? null : DbRows.Int(reader, "DefaultCostCenterID"),
DbRows.Text(reader, "CostCenterTitle"),
reader.IsDBNull(reader.GetOrdinal("DefaultBankAccountId")) ? null : DbRows.Int(reader, "DefaultBankAccountId"),
DbRows.Text(reader, "BankAccountTitle"),
DbRows.Int(reader, "VoucherCount") > 0,
DbRows.Int(reader, "IsSystem") == 1
);
}

/// <summary>
/// Checks run before any database work: a non-blank UserName and FullName, then a non-blank
/// password, then password strength against the user name. So these failures never open a
/// connection.
/// </summary>
public async Task<UserListItem> CreateUserAsync(SaveUserRequest req)
{
if (string.IsNullOrWhiteSpace(req.UserName) || string.IsNullOrWhiteSpace(req.FullName))
throw new InvalidOperationException("نام کاربری و نام نمایشی الزامی است.");
if (string.IsNullOrWhiteSpace(req.Password))
throw new InvalidOperationException("برای ساخت کاربر جدید باید یک رمز عبور قوی تعریف شود.");
ValidatePasswordStrength(req.Password, req.UserName);
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
// The duplicate check, the defaults lookup, validation and the insert share this transaction. Any
// exception rolls it back and is rethrown unchanged.
await using var tx = await conn.BeginTransactionAsync();
try
                                        {
const string chkSql = @"SELECT COUNT(*) FROM users WHERE UserName = @un;";
await using (var chk = new MySqlCommand(chkSql, conn, tx))
{
// The name is trimmed both here and at insert, so " ann " is checked and stored as "ann".
chk.Parameters.AddWithValue("@un", req.UserName.Trim());
var exists = Convert.ToInt32(await chk.ExecuteScalarAsync());
if (exists > 0) throw new InvalidOperationException("نام کاربری تکراری است.");
}
var passwordHash = BCrypt.Net.BCrypt.HashPassword(req.Password);
// A missing or non-positive cash box or cost center id is replaced by the system default read in
// the same transaction, so CashBoxID 0 becomes defaults.CashAccountID. A positive id is kept as
// given. ValidateUserDefaultsAsync then checks the resulting ids, so defaults go through the same
// checks as chosen values.
var defaults = await AccountingDefaultsService.GetSystemDefaultsAsync(conn, tx);
req = req with
{
CashBoxID     = req.CashBoxID     is null or <= 0 ? defaults.CashAccountID : req.CashBoxID,
DefaultCostCenterID = req.DefaultCostCenterID is null or <= 0 ? defaults.CostCenterID : req.DefaultCostCenterID,
};
await ValidateUserDefaultsAsync(conn, tx, req);
const string sql = @"
INSERT INTO users
(UserName, FullName, PasswordHash, IsActive, RoleID, CashBoxID, DefaultCostCenterID, DefaultBankAccountId, CreatedAt)
VALUES
(@un, @fn, @ph, @active, @role, @cashbox, @cc, @bank, CURRENT_TIMESTAMP);
SELECT LAST_INSERT_ID();
";
await using var cmd = new MySqlCommand(sql, conn, tx);
cmd.Parameters.AddWithValue("@un", req.UserName.Trim());
cmd.Parameters.AddWithValue("@fn", req.FullName.Trim());
cmd.Parameters.AddWithValue("@ph", passwordHash);
// An IsActive of false stores 0; any other value stores 1.
cmd.Parameters.AddWithValue("@active", req.IsActive == false ? 0 : 1);
cmd.Parameters.AddWithValue("@role", req.RoleID.HasValue ? req.RoleID.Value : DBNull.Value);
cmd.Parameters.AddWithValue("@cashbox", req.CashBoxID.HasValue ? req.CashBoxID.Value : DBNull.Value);
cmd.Parameters.AddWithValue("@cc", req.DefaultCostCenterID.HasValue ? req.DefaultCostCenterID.Value : DBNull.Value);
cmd.Parameters.AddWithValue("@bank", req.DefaultBankAccountId.HasValue ? req.DefaultBankAccountId.Value : DBNull.Value);
// The INSERT and SELECT LAST_INSERT_ID() run as one batch on this connection, so the scalar is the
// id this insert generated.
var idObj = await cmd.ExecuteScalarAsync();
var newId = Convert.ToInt32(idObj);
await tx.CommitAsync();
                                        // The re-read runs after commit on its own connection. The
                                        // null-forgiving operator relies on the just-committed row
                                        // being found.
                                        return (await GetUserByIdAsync(newId))!;
                                        }
catch
{
// Rollback is attempted only while the transaction still reports a connection. In either case the
// original exception is rethrown.
if (tx.Connection is not null) await tx.RollbackAsync();
throw;
}
}

/// <summary>
/// Unlike create, update applies no system defaults, and the password is optional. A blank password
/// keeps the stored hash; a non-blank one is strength-checked, hashed and saved. When no user has
/// the id, the update touches no row and the re-read returns null.
/// </summary>
public async Task<UserListItem?> UpdateUserAsync(int id, SaveUserRequest req, int actorUserId = 0)
{
if (string.IsNullOrWhiteSpace(req.UserName) || string.IsNullOrWhiteSpace(req.FullName))
throw new InvalidOperationException("نام کاربری و نام نمایشی الزامی است.");
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
await using var tx = await conn.BeginTransactionAsync();
try
                                        {
// جلوگیری از تکراری شدن UserName روی رکورد دیگر
const string chkSql = @"SELECT COUNT(*) FROM users WHERE UserName = @un AND UserID <> @id;";
// The check leaves out the user's own id, so keeping the current name is allowed but taking
// another user's name is refused.
await using var chk = new MySqlCommand(chkSql, conn, tx);
chk.Parameters.AddWithValue("@un", req.UserName.Trim());
chk.Parameters.AddWithValue("@id", id);
var exists = Convert.ToInt32(await chk.ExecuteScalarAsync());
if (exists > 0) throw new InvalidOperationException("نام کاربری تکراری است.");
await ValidateUserDefaultsAsync(conn, tx, req);
string sql;
// One command object is reused. Whichever branch runs clears its parameters and sets the SQL text
// before executing.
await using var cmd = new MySqlCommand("", conn, tx);
if (!string.IsNullOrWhiteSpace(req.Password))
{
ValidatePasswordStrength(req.Password, req.UserName);
var hash = BCrypt.Net.BCrypt.HashPassword(req.Password);
sql = @"
UPDATE users
SET
    UserName          = @un,
    FullName          = @fn,
    PasswordHash      = @ph,
    IsActive          = @active,
    RoleID            = @role,
    CashBoxID         = @cashbox,
    DefaultCostCenterID = @cc,
    DefaultBankAccountId = @bank,
    LastForcedLogoutAt = CASE WHEN @logout = 1 THEN CAST(UNIX_TIMESTAMP(CURRENT_TIMESTAMP(3)) * 1000 AS UNSIGNED) ELSE LastForcedLogoutAt END
WHERE UserID = @id;
";
cmd.Parameters.Clear();
cmd.CommandText = sql;
cmd.Parameters.AddWithValue("@id", id);
cmd.Parameters.AddWithValue("@un", req.UserName.Trim());
cmd.Parameters.AddWithValue("@fn", req.FullName.Trim());
cmd.Parameters.AddWithValue("@ph", hash);
// @logout is 0 when actors edit their own account and 1 otherwise; the default actorUserId of 0
// counts as another actor for any positive id. With 1, LastForcedLogoutAt becomes the current time
// in epoch milliseconds, so 12.345 seconds becomes 12345. With 0 the column keeps its value. This
// only happens on the password branch.
cmd.Parameters.AddWithValue("@logout", actorUserId == id ? 0 : 1);
cmd.Parameters.AddWithValue("@active", req.IsActive == false ? 0 : 1);
cmd.Parameters.AddWithValue("@role", req.RoleID.HasValue ? req.RoleID.Value : DBNull.Value);
cmd.Parameters.AddWithValue("@cashbox", req.CashBoxID.HasValue ? req.CashBoxID.Value : DBNull.Value);
cmd.Parameters.AddWithValue("@cc", req.DefaultCostCenterID.HasValue ? req.DefaultCostCenterID.Value : DBNull.Value);
cmd.Parameters.AddWithValue("@bank", req.DefaultBankAccountId.HasValue ? req.DefaultBankAccountId.Value : DBNull.Value);
await cmd.ExecuteNonQueryAsync();
// Tracked login attempts are cleared on the same connection and transaction as the password write.
await LoginAttemptsTracker.ClearAccountAsync(conn, id, tx);
}
else
{
// Without a new password, PasswordHash and LastForcedLogoutAt are left untouched and login
// attempts are not cleared.
sql = @"
UPDATE users
SET
    UserName          = @un,
    FullName          = @fn,
    IsActive          = @active,
    RoleID            = @role,
    CashBoxID         = @cashbox,
    DefaultCostCenterID = @cc,
    DefaultBankAccountId = @bank
WHERE UserID = @id;
";
cmd.Parameters.Clear();
cmd.CommandText = sql;
cmd.Parameters.AddWithValue("@id", id);
cmd.Parameters.AddWithValue("@un", req.UserName.Trim());
cmd.Parameters.AddWithValue("@fn", req.FullName.Trim());
cmd.Parameters.AddWithValue("@active", req.IsActive == false ? 0 : 1);
cmd.Parameters.AddWithValue("@role", req.RoleID.HasValue ? req.RoleID.Value : DBNull.Value);
cmd.Parameters.AddWithValue("@cashbox", req.CashBoxID.HasValue ? req.CashBoxID.Value : DBNull.Value);
cmd.Parameters.AddWithValue("@cc", req.DefaultCostCenterID.HasValue ? req.DefaultCostCenterID.Value : DBNull.Value);
cmd.Parameters.AddWithValue("@bank", req.DefaultBankAccountId.HasValue ? req.DefaultBankAccountId.Value : DBNull.Value);
await cmd.ExecuteNonQueryAsync();
}
await tx.CommitAsync();
// خواندن کامل کاربر ویرایش‌شده برای بازگشت به فرانت‌اند
return await GetUserByIdAsync(id);
                                        }
catch
{
if (tx.Connection is not null) await tx.RollbackAsync();
throw;
}
}

/// <summary>حذف یک کاربر</summary>
public async Task<bool> DeleteUserAsync(int id)
{
// Three steps run on one connection without a transaction: the status check, the voucher-usage
// check, then the delete. An unknown id finds no status row, throws nothing and deletes no row, so
// the method returns false.
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
const string checkSql = @"
SELECT u.IsSystem, u.IsActive,
       (SELECT COUNT(*) FROM users o WHERE o.IsActive = 1 AND o.UserID <> u.UserID) AS OtherActiveUsers
FROM users u
WHERE u.UserID = @id";
await using (var checkCmd = new MySqlCommand(checkSql, conn))
{
checkCmd.Parameters.AddWithValue("@id", id);
await using var reader = await checkCmd.ExecuteReaderAsync();
if (await reader.ReadAsync())
                                        {
// A user with IsSystem equal to 1 is never deleted.
if (Convert.ToInt32(reader.GetValue(0)) == 1)
                                        throw new InvalidOperationException("کاربر سیستمی را نمی‌توان حذف کرد.");
// An active user is refused here only when no other active user exists, that is, when
// OtherActiveUsers is 0. If at least one other user is active, an active user passes this check.
if (Convert.ToInt32(reader.GetValue(1)) == 1 && Convert.ToInt32(reader.GetValue(2)) == 0)
throw new InvalidOperationException("این کاربر فعال است و نمی‌تواند حذف شود.");
}
}
// Any voucher created by the user blocks the delete, so users with recorded history stay in place.
await using (var usageCmd = new MySqlCommand("SELECT COUNT(*) FROM vouchers WHERE CreatedBy = @id", conn))
{
usageCmd.Parameters.AddWithValue("@id", id);
if (Convert.ToInt32(await usageCmd.ExecuteScalarAsync()) > 0)
throw new InvalidOperationException("این کاربر دارای سوابق ثبت‌شده است و قابل حذف نیست.");
}
await using var delCmd = new MySqlCommand("DELETE FROM users WHERE UserID = @id", conn);
delCmd.Parameters.AddWithValue("@id", id);
int rows = await delCmd.ExecuteNonQueryAsync();
return rows > 0;
}

/// <summary>
/// Only positive ids are checked, both in the caller's transaction. A cash box must pass
/// IsEligibleCashAccountAsync, and a cost center must pass IsActiveCostCenterAsync. Null or
/// non-positive ids skip the check, and role and bank account ids are not checked here.
/// </summary>
private static async Task ValidateUserDefaultsAsync(MySqlConnection conn, MySqlTransaction tx, SaveUserRequest req)
{
if (req.CashBoxID is > 0 && !await AccountingDefaultsService.IsEligibleCashAccountAsync(conn, tx, req.CashBoxID.Value))
throw new InvalidOperationException("صندوق انتخاب‌شده معتبر نیست.");
if (req.DefaultCostCenterID is > 0 && !await AccountingDefaultsService.IsActiveCostCenterAsync(conn, tx, req.DefaultCostCenterID.Value))
throw new InvalidOperationException("مرکز هزینه انتخاب‌شده فعال نیست.");
}

/// <summary>Prevents system roles from being edited or deleted through UI service calls.</summary>
private static async Task EnsureNotSystemRoleAsync(MySqlConnection conn, int roleId, string action)
{
// Runs on the caller's connection without a transaction. A null or DBNull scalar means the role
// was not found and throws before the system flag is read. The action text is placed into the
// error message.
const string sql = "SELECT IsSystem FROM roles WHERE RoleID = @rid;";
await using var cmd = new MySqlCommand(sql, conn);
cmd.Parameters.AddWithValue("@rid", roleId);
var val = await cmd.ExecuteScalarAsync();
if (val == null || val == DBNull.Value)
throw new InvalidOperationException("نقش مورد نظر یافت نشد.");
if (Convert.ToInt32(val) == 1)
throw new InvalidOperationException("نقش‌های سیستمی قابل " + action + " نیستند.");
}

/// <summary>
/// Trims the name and requires 1 to 100 characters after trimming. For example, "  Sales  " becomes
/// "Sales", while a null or all-space name is rejected.
/// </summary>
private static string CleanRoleName(string? name)
{
var roleName = (name ?? "").Trim();
if (roleName.Length == 0)
throw new InvalidOperationException("نام نقش الزامی است.");
if (roleName.Length > 100)
throw new InvalidOperationException("نام نقش نباید بیش از ۱۰۰ کاراکتر باشد.");
return roleName;
}

/// <summary>ایجاد نقش جدید</summary>
public async Task<RoleListItem> CreateRoleAsync(string name, int? copyFromRoleId)
{
// The name is cleaned before a connection opens, and the duplicate check compares the cleaned
// name.
var roleName = CleanRoleName(name);
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
await using var tx = await conn.BeginTransactionAsync();
try
                                        {
await using (var chk = new MySqlCommand("SELECT COUNT(*) FROM roles WHERE RoleName = @n;", conn, tx))
{
chk.Parameters.AddWithValue("@n", roleName);
if (Convert.ToInt32(await chk.ExecuteScalarAsync()) > 0)
throw new InvalidOperationException("نقشی با این نام وجود دارد.");
}
// New roles are always created with IsSystem 0, so RenameRoleAsync and DeleteRoleAsync accept
// them.
const string sqlIns = "INSERT INTO roles (RoleName, IsSystem) VALUES (@n, 0); SELECT LAST_INSERT_ID();";
int newId;
await using (var cmd = new MySqlCommand(sqlIns, conn, tx))
{
cmd.Parameters.AddWithValue("@n", roleName);
var newIdObj = await cmd.ExecuteScalarAsync();
newId = Convert.ToInt32(newIdObj);
}
// A source role is copied only for a positive id. The column list is read from INFORMATION_SCHEMA
// at run time and skips RoleID and any auto-increment column. So every other current column of
// role_permissions is copied without being named in code.
if (copyFromRoleId is > 0)
                                        {
var permColumns = new List<string>();
const string colSql = @"
SELECT COLUMN_NAME
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'role_permissions'
  AND COLUMN_NAME <> 'RoleID'
  AND EXTRA NOT LIKE '%auto_increment%'
ORDER BY ORDINAL_POSITION;";
await using (var colCmd = new MySqlCommand(colSql, conn, tx))
await using (var cr = await colCmd.ExecuteReaderAsync())
{
while (await cr.ReadAsync())
permColumns.Add("`" + cr.GetString(0).Replace("`", "``") + "`");
}
var cols = string.Join(", ", permColumns);
// With columns form_name and can_view, this becomes INSERT INTO role_permissions (RoleID,
// `form_name`, `can_view`) SELECT @rid, `form_name`, `can_view` FROM role_permissions WHERE RoleID
// = @src. That copies every row of the source role under the new id; a source with no rows copies
// nothing.
var copySql = $"INSERT INTO role_permissions (RoleID, {cols}) SELECT @rid, {cols} FROM role_permissions WHERE RoleID = @src;";
await using var copyCmd = new MySqlCommand(copySql, conn, tx);
copyCmd.Parameters.AddWithValue("@src", copyFromRoleId.Value);
copyCmd.Parameters.AddWithValue("@rid", newId);
await copyCmd.ExecuteNonQueryAsync();
}
{
// This runs whether or not a source role was copied, and inserts a form_name row for every menu
// whose menu_key equals its form_name. A RoleID and form_name pair that the copy already produced
// keeps its copied grants; IGNORE skips the stub row that the unique key refuses.
const string sqlStub = "INSERT IGNORE INTO role_permissions (RoleID, form_name) SELECT @rid, form_name FROM menus WHERE menu_key = form_name AND form_name IS NOT NULL;";
await using var stubCmd = new MySqlCommand(sqlStub, conn, tx);
stubCmd.Parameters.AddWithValue("@rid", newId);
await stubCmd.ExecuteNonQueryAsync();
}
await tx.CommitAsync();
// The item is built without a re-read, reporting a non-system role with zero users, which holds
// for a role just created.
return new RoleListItem(newId, roleName, false, 0);
                                        }
catch { await tx.RollbackAsync(); throw; }
}

/// <summary>تغییر نام یک نقش غیرسیستمی</summary>
public async Task RenameRoleAsync(int roleId, string name)
{
// The rename checks only the name format and the system flag. A missing role or a system role
// throws before the update runs.
var roleName = CleanRoleName(name);
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
await EnsureNotSystemRoleAsync(conn, roleId, "ویرایش");
await using var cmd = new MySqlCommand("UPDATE roles SET RoleName = @n WHERE RoleID = @rid;", conn);
cmd.Parameters.AddWithValue("@n", roleName);
cmd.Parameters.AddWithValue("@rid", roleId);
if (await cmd.ExecuteNonQueryAsync() == 0)
throw new InvalidOperationException("تغییر نام نقش انجام نشد.");
}

/// <summary>حذف یک نقش غیرسیستمی که به هیچ کاربری اختصاص ندارد</summary>
public async Task DeleteRoleAsync(int roleId)
{
// The user-count check runs before the transaction; only the two deletes share it.
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
await EnsureNotSystemRoleAsync(conn, roleId, "حذف");
await using (var countCmd = new MySqlCommand("SELECT COUNT(*) FROM users WHERE RoleID = @rid;", conn))
{
countCmd.Parameters.AddWithValue("@rid", roleId);
var usersCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());
if (usersCount > 0)
throw new InvalidOperationException($"این نقش به {usersCount} کاربر اختصاص داده شده و قابل حذف نیست.");
}
// Permission rows are deleted before the role row. If the role delete affects no row, the
// exception skips CommitAsync. Disposing the uncommitted transaction then discards the permission
// deletes as well.
await using var tx = await conn.BeginTransactionAsync();
await using (var delPerms = new MySqlCommand("DELETE FROM role_permissions WHERE RoleID = @rid;", conn, tx))
{
delPerms.Parameters.AddWithValue("@rid", roleId);
await delPerms.ExecuteNonQueryAsync();
}
await using (var delRole = new MySqlCommand("DELETE FROM roles WHERE RoleID = @rid;", conn, tx))
{
delRole.Parameters.AddWithValue("@rid", roleId);
if (await delRole.ExecuteNonQueryAsync() == 0)
throw new InvalidOperationException("نقش مورد نظر یافت نشد.");
}
await tx.CommitAsync();
}

/// <summary>
/// Throws when a password is too short or too long, lacks letters or digits, is one of the
/// well-known weak passwords, or contains the user name.
/// </summary>
public static void ValidatePasswordStrength(string password, string? userName = null)
{
// Checks run in this order, and the first failure throws. Length must be 8 to 128, counted on the
// raw string. There must be at least one letter and one digit. The password must not be in
// WeakPasswords or contain the user name. For example, "admin123" passes the length and
// letter-digit checks but is in the set, while "Password" fails earlier for lack of a digit.
if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
throw new InvalidOperationException("رمز عبور باید حداقل ۸ کاراکتر باشد.");
if (password.Length > 128)
throw new InvalidOperationException("رمز عبور بیش از حد طولانی است.");
var hasLetter = password.Any(char.IsLetter);
var hasDigit = password.Any(char.IsDigit);
if (!hasLetter || !hasDigit)
throw new InvalidOperationException("رمز عبور باید شامل حرف و عدد باشد.");
// The lookup trims the password and ignores case, so " ADMIN123 " matches the entry "admin123".
if (WeakPasswords.Contains(password.Trim()))
throw new InvalidOperationException("این رمز عبور بسیار رایج و ناامن است.");
// This check is skipped for a null or blank user name. Otherwise it ignores case, so user "ali"
// rejects "Ali90xyz1".
if (!string.IsNullOrWhiteSpace(userName) && password.Trim().Contains(userName.Trim(), StringComparison.OrdinalIgnoreCase))
throw new InvalidOperationException("رمز عبور نباید شامل نام کاربری باشد.");
}

/// <summary>
/// The set compares with OrdinalIgnoreCase, so entries that differ only in case, such as "admin"
/// and "Admin", match the same inputs.
/// </summary>
private static readonly HashSet<string> WeakPasswords = new(StringComparer.OrdinalIgnoreCase)
                                        {
"123456", "1234567", "12345678", "123456789", "1234567890", "0000", "1111", "password", "Password", "Admin", "admin", "admin123", "Admin123", "changeme", "temp1234", "letmein", "qwerty", "qwerty123"
};

/// <summary>تغییر رمز عبور یک کاربر توسط خودش</summary>
public async Task<bool> ChangePasswordAsync(int userId, ChangePasswordRequest req)
{
// The stored hash and user name are read first. Next comes the strength of the new password, then
// the current password against the stored hash. Last, a new password that matches the current hash
// is refused. An unknown id yields a null hash and name, so the name check is skipped and the call
// fails as a wrong current password.
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
string? currentHash = null;
const string getHashSql = "SELECT PasswordHash, UserName FROM users WHERE UserID = @id";
await using var getCmd = new MySqlCommand(getHashSql, conn);
getCmd.Parameters.AddWithValue("@id", userId);
string? userName = null;
await using (var r = await getCmd.ExecuteReaderAsync())
{
if (await r.ReadAsync())
{
currentHash = r.IsDBNull(0) ? null : r.GetString(0);
userName = r.IsDBNull(1) ? null : r.GetString(1);
}
}
// The strength check also rejects passwords that contain the user name.
ValidatePasswordStrength(req.NewPassword, userName);
if (string.IsNullOrEmpty(currentHash) || !BCrypt.Net.BCrypt.Verify(req.CurrentPassword, currentHash)) throw new InvalidOperationException("رمز فعلی اشتباه است.");
if (BCrypt.Net.BCrypt.Verify(req.NewPassword, currentHash)) throw new InvalidOperationException("رمز جدید نباید با رمز فعلی یکسان باشد.");
var newHash = BCrypt.Net.BCrypt.HashPassword(req.NewPassword);
// A successful write also sets MustChangePassword to 0. Login attempts are cleared, and true is
// returned, only when a row was updated.
const string updSql = "UPDATE users SET PasswordHash = @ph, MustChangePassword = 0 WHERE UserID = @id";
await using var cmd = new MySqlCommand(updSql, conn);
cmd.Parameters.AddWithValue("@ph", newHash);
cmd.Parameters.AddWithValue("@id", userId);
var rows = await cmd.ExecuteNonQueryAsync();
if (rows > 0)
await LoginAttemptsTracker.ClearAccountAsync(conn, userId);
return rows > 0;
}

/// <summary>تغییر رمز عبور یک کاربر توسط مدیر</summary>
public async Task<bool> AdminChangePasswordAsync(int targetUserId, string newPassword, bool forceChange = true)
{
// An admin reset checks no current password. For an unknown id the scalar is null, and
// Convert.ToString turns it into an empty string, which skips the user-name check. The update then
// matches no row and the method returns false.
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
const string getUserSql = "SELECT UserName FROM users WHERE UserID = @id";
await using var gc = new MySqlCommand(getUserSql, conn);
gc.Parameters.AddWithValue("@id", targetUserId);
var uname = await gc.ExecuteScalarAsync();
ValidatePasswordStrength(newPassword, Convert.ToString(uname));
var newHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
const string updSql = "UPDATE users SET PasswordHash = @ph, MustChangePassword = @fcp WHERE UserID = @id";
await using var cmd = new MySqlCommand(updSql, conn);
// With forceChange true, MustChangePassword is set to 1 for the user; sign-in reads it.
cmd.Parameters.AddWithValue("@fcp", forceChange ? 1 : 0);
cmd.Parameters.AddWithValue("@ph", newHash);
cmd.Parameters.AddWithValue("@id", targetUserId);
var rows = await cmd.ExecuteNonQueryAsync();
// Login attempts are cleared only when the update wrote a row.
if (rows > 0)
await LoginAttemptsTracker.ClearAccountAsync(conn, targetUserId);
return rows > 0;
}

/// <summary>
/// Reads the v_roles_with_users view: system roles first, then by user count descending, then by
/// name. The role with RoleID 7 is left out unless includeLegacy is true. IsSystem maps to true
/// only when it equals 1.
/// </summary>
public async Task<IReadOnlyList<RoleListItem>> GetRolesAsync(bool includeLegacy = false)
{
await using var connection = _db.CreateConnection();
await connection.OpenAsync();
const string sql = @"
SELECT RoleID, RoleName, IsSystem, UsersCount
FROM v_roles_with_users
WHERE @includeLegacy = 1 OR RoleID <> 7
ORDER BY IsSystem DESC, UsersCount DESC, RoleName;
";
await using var command = new MySqlCommand(sql, connection);
command.Parameters.AddWithValue("@includeLegacy", includeLegacy ? 1 : 0);
await using var reader = await command.ExecuteReaderAsync();
var roles = new List<RoleListItem>();
while (await reader.ReadAsync())
{
roles.Add(new RoleListItem(
DbRows.Int(reader, "RoleID"),
DbRows.Text(reader, "RoleName"),
DbRows.Int(reader, "IsSystem") == 1,
DbRows.Int(reader, "UsersCount")));
}
return roles;
}

/// <summary>دسترسی‌های یک نقش به تفکیک فرم</summary>
public async Task<IReadOnlyList<RolePermissionListItem>> GetRolePermissionsAsync(int roleId)
{
// Returns the stored rows for the role, ordered by form_name; a form with no row is simply absent.
// Each flag is true only when its column equals 1.
await using var connection = _db.CreateConnection();
await connection.OpenAsync();
const string sql = @"
SELECT RoleID, form_name,
       can_view, can_add, can_edit, can_delete, can_print, can_export,
       can_review, can_cancel, can_approve, can_post, can_void
FROM role_permissions
WHERE RoleID = @roleId
ORDER BY form_name;
";
await using var command = new MySqlCommand(sql, connection);
command.Parameters.AddWithValue("@roleId", roleId);
await using var reader = await command.ExecuteReaderAsync();
var list = new List<RolePermissionListItem>();
while (await reader.ReadAsync())
{
list.Add(new RolePermissionListItem(
DbRows.Int(reader, "RoleID"),
DbRows.Text(reader, "form_name"),
DbRows.Int(reader, "can_view") == 1, DbRows.Int(reader, "can_add") == 1, DbRows.Int(reader, "can_edit") == 1, DbRows.Int(reader, "can_delete") == 1, DbRows.Int(reader, "can_print") == 1, DbRows.Int(reader, "can_export") == 1, DbRows.Int(reader, "can_review") == 1, DbRows.Int(reader, "can_cancel") == 1, DbRows.Int(reader, "can_approve") == 1,
DbRows.Int(reader, "can_post") == 1, DbRows.Int(reader, "can_void") == 1));
}
return list;
}

/// <summary>ذخیره یک ردیف از دسترسی‌های یک نقش</summary>
public async Task<bool> SaveRolePermissionAsync(int roleId, SaveRolePermissionsRequest req)
{
// Upserts one row for the role and the trimmed form name. A new pair inserts a row, and a pair
// that hits an existing unique key has its eleven flags overwritten. Each flag writes 0 only when
// the request value is false, and 1 otherwise.
await using var connection = _db.CreateConnection();
await connection.OpenAsync();
const string sql = @"
INSERT INTO role_permissions
(RoleID, form_name,
 can_view, can_add, can_edit, can_delete, can_print, can_export, can_review, can_cancel, can_approve, can_post, can_void)
VALUES
(@roleId, @form,
 @cv, @ca, @ce, @cd, @cp, @cx, @cr, @cl, @capp, @cpost, @cvoid)
ON DUPLICATE KEY UPDATE
can_view=VALUES(can_view), can_add=VALUES(can_add), can_edit=VALUES(can_edit),
can_delete=VALUES(can_delete), can_print=VALUES(can_print), can_export=VALUES(can_export),
can_review = VALUES(can_review), can_cancel = VALUES(can_cancel), can_approve=VALUES(can_approve),
can_post=VALUES(can_post), can_void=VALUES(can_void);
";
await using var command = new MySqlCommand(sql, connection);
command.Parameters.AddWithValue("@roleId", roleId);
command.Parameters.AddWithValue("@form", req.FormName.Trim());
command.Parameters.AddWithValue("@cv", req.CanView == false ? 0 : 1);
command.Parameters.AddWithValue("@ca", req.CanAdd == false ? 0 : 1);
command.Parameters.AddWithValue("@ce", req.CanEdit == false ? 0 : 1);
command.Parameters.AddWithValue("@cd", req.CanDelete == false ? 0 : 1);
command.Parameters.AddWithValue("@cp", req.CanPrint == false ? 0 : 1);
command.Parameters.AddWithValue("@cx", req.CanExport == false ? 0 : 1);
command.Parameters.AddWithValue("@cr", req.CanReview == false ? 0 : 1);
command.Parameters.AddWithValue("@cl", req.CanCancel == false ? 0 : 1);
command.Parameters.AddWithValue("@capp", req.CanApprove == false ? 0 : 1);
command.Parameters.AddWithValue("@cpost", req.CanPost == false ? 0 : 1);
command.Parameters.AddWithValue("@cvoid", req.CanVoid == false ? 0 : 1);
var rows = await command.ExecuteNonQueryAsync();
return rows > 0;
}
public async Task<IReadOnlyList<UserPermissionRow>> GetUserPermissionsAsync(int userId)
{
await using var connection = _db.CreateConnection();
await connection.OpenAsync();
// The ORDER BY puts the eleven listed form names first, in the given order. Every other form gets
// rank 50 and follows, sorted by name.
await using var cmd = new MySqlCommand(
"SELECT * FROM user_permissions WHERE user_id = @uid " +
@"ORDER BY CASE form_name
WHEN 'vouchers' THEN 1
                                        WHEN 'bank_requests' THEN 2
                                        WHEN 'customer_invoices' THEN 3
                                        WHEN 'vendor_invoices' THEN 4
                                        WHEN 'cash_requests' THEN 5
                                        WHEN 'cash_payments' THEN 6
                                        WHEN 'auditing' THEN 7
                                        WHEN 'auditing_settings' THEN 8
                                        WHEN 'reports' THEN 9
                                        WHEN 'settings' THEN 10
                                        WHEN 'security' THEN 11
                                        ELSE 50
                                        END, form_name;", connection);
cmd.Parameters.AddWithValue("@uid", userId);
await using var r = await cmd.ExecuteReaderAsync();
var list = new List<UserPermissionRow>();
while (await r.ReadAsync())
{
    // The base flags come from columns cv through cap and count as true when greater than zero.
    var form = r.GetString("form_name");
    var cv = r.GetInt32("cv") > 0;
    var ca = r.GetInt32("ca") > 0;
    var ce = r.GetInt32("ce") > 0;
    var cd = r.GetInt32("cd") > 0;
    var cp = r.GetInt32("cp") > 0;
    var cx = r.GetInt32("cx") > 0;
    var cr = r.GetInt32("cr") > 0;
var cl = r.GetInt32("cl") > 0;
var cap = r.GetInt32("cap") > 0;
int? id = r.IsDBNull(r.GetOrdinal("id")) ? null : r.GetInt32("id");
// Get reads a nullable voucher column: null when it is NULL, otherwise true when greater than
// zero.
bool? Get(string col)
            {
                var o = r.GetOrdinal(col);
                return r.IsDBNull(o) ? null : r.GetInt32(o) > 0;
            }
            var vv = Get("can_view_vouchers");
            var va = Get("can_add_vouchers");
            var ve = Get("can_edit_vouchers");
            var vd = Get("can_delete_vouchers");
            var vp = Get("can_print_vouchers");
            var vx = Get("can_export_vouchers");
            var vr = Get("can_review_vouchers");
            var vl = Get("can_cancel_vouchers");
            var vap = Get("can_approve_vouchers");
// Each row carries the base flags, the nullable voucher values and the effective values, where a
// non-null voucher value overrides the base flag. So cv true with can_view_vouchers false gives
// false, while with NULL it gives true. A NULL id becomes 0.
list.Add(new UserPermissionRow(id ?? 0, userId, form, FormTitle(form), cv, ca, ce, cd, cp, cx, cr, cl, cap, vv, va, ve, vd, vp, vx, vr, vl, vap,
vv ?? cv, va ?? ca, ve ?? ce, vd ?? cd, vp ?? cp,
vx ?? cx, vr ?? cr, vl ?? cl, vap ?? cap));
}
return list;
}

internal static string FormTitle(string form) => FormCatalog.NameOf(form);

public async Task<bool> SaveUserPermissionAsync(int userId, SaveUserPermissionRequest req)
{
// The user id must be positive and the form name non-blank before a connection opens.
if (userId <= 0) throw new InvalidOperationException("شناسه کاربر نامعتبر است.");
if (string.IsNullOrWhiteSpace(req.FormName)) throw new InvalidOperationException("نام فرم نامعتبر است.");
await using var connection = _db.CreateConnection();
await connection.OpenAsync();
await using var tx = await connection.BeginTransactionAsync();
try
                                        {
// The nine core flags are passed as given, nulls included, as a single patch for the trimmed form
// name. UserPermissionMatrixService.ApplyCoreAsync stores them inside this transaction, and the
// method returns true whenever the commit succeeds.
var core = new Dictionary<string, bool?>
                                        {
                                        ["can_view"] = req.CanView,
                        ["can_add"] = req.CanAdd,
                        ["can_edit"] = req.CanEdit,
                        ["can_delete"] = req.CanDelete,
                        ["can_print"] = req.CanPrint,
                        ["can_export"] = req.CanExport,
                        ["can_review"] = req.CanReview,
                        ["can_cancel"] = req.CanCancel,
                        ["can_approve"] = req.CanApprove
};
await UserPermissionMatrixService.ApplyCoreAsync(connection, tx, userId, [new PermissionPatch(req.FormName.Trim(), core)]);
await tx.CommitAsync();
return true;
}
catch { await tx.RollbackAsync(); throw; }
}

/// <summary>
/// Links a user to a staff record, or clears the link when no staff id is given.
/// </summary>
public async Task LinkUserToStaffAsync(int userId, int? staffId)
{
// The link is cleared first and then, only when staffId has a value, set again, so a null staffId
// leaves the user unlinked. The two updates run as separate statements without a transaction.
await using var conn = _db.CreateConnection();
await conn.OpenAsync();
await using (var clr = new MySqlCommand("UPDATE users SET StaffId = NULL WHERE UserID = @uid", conn) { })
{
clr.Parameters.AddWithValue("@uid", userId);
await clr.ExecuteNonQueryAsync();
}
if (staffId.HasValue)
{
await using var clr = new MySqlCommand(
"UPDATE users SET StaffId = @sid WHERE UserID = @uid", conn) { };
clr.Parameters.AddWithValue("@uid", userId);
clr.Parameters.AddWithValue("@sid", staffId.Value);
await clr.ExecuteNonQueryAsync();
}
}

private static object DbValue(string? value) =>
string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
}
