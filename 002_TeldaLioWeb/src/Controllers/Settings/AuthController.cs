/*
 * Handles cookie-based login, logout and session checks for the web API. Login asks the attempts
 * tracker whether the user name and client IP are locked, loads the active user row and verifies
 * the password with BCrypt. It then records a failure or resets the counter and, on success,
 * builds claims and signs in with the cookie scheme on the same open connection. Check reads those
 * claims back and adds system-admin status and allowed forms from PermissionService, so the claim
 * names written in SignInUserAsync and read in Check must stay in step.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TeldaLio.Web.Data;
using System.Security.Claims;

namespace TeldaLio.Web.Controllers.Settings;

[ApiController]
[Route("api/[controller]")]
public sealed class AuthController : ControllerBase
{
    /// <summary>
    /// Gives a MySQL connection per Login call; Login disposes it with await using, and the private
    /// helpers reuse it rather than opening their own.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    // اصلاحیه ثبت-ضد-حدس (کاربر ۱۹ اردیبهشت ۱۴۰۵): شمارندهٔ شکست ورود برای قفل آرم.
    private readonly TeldaLio.Web.Services.Settings.LoginAttemptsTracker _loginAttempts;
    /// <summary>
    /// Compared case-insensitively, and only after a failed lookup, to pick a specific 401 message
    /// instead of the generic one.
    /// </summary>
    private const string LegacyOwnerName = "Onwer";

    public AuthController(
        MelroliaConnectionFactory db,
        TeldaLio.Web.Services.Settings.LoginAttemptsTracker tracker)
    {
        _db = db;
        _loginAttempts = tracker;
    }

    [AllowAnonymous]
    // کلید سیاست نرخ-حد ورود تعریف‌شده در Program.cs؛ دستکاری شمارندهٔ سرور.
    [HttpPost("login")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("login")]
    public async Task<IActionResult> Login([FromBody] LoginRequest request)
    {
        // Blank or whitespace-only names and passwords are rejected here, before the tracker, so
        // they never count toward lockout.
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(request.Password))
            return BadRequest(new { message = "نام کاربری و کلمه عبور الزامی است." });

        // With no remote address, every such request shares the single "unknown" bucket in the
        // tracker.
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";

        // اصلاحیه ثبت-ضد-حدس (کاربر ۱۹ اردیبهشت ۱۴۰۵): حساب/IP قفل → رد پیش از تأیید گذرواژه.
        bool locked;
        int lockMinutes;
        // If the tracker throws LoginLockoutUnavailableException, login stops with 503 and no
        // password is checked.
        try
        {
            (locked, lockMinutes) = _loginAttempts.CheckLockout(request.UserName, ip);
        }
        catch (TeldaLio.Web.Services.Settings.LoginLockoutUnavailableException ex)
        {
            return StatusCode(503, new { message = ex.Message });
        }

        // lockMinutes is used only to word the 429 message.
        if (locked)
            return StatusCode(429, new { message = TeldaLio.Web.Services.Settings.LoginAttemptsTracker.LockoutMessage(lockMinutes) });

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        await using var command = new MySqlConnector.MySqlCommand(@"
            SELECT UserID, UserName, FullName, PasswordHash, RoleID, CashBoxID, DefaultCostCenterID
            FROM users
            WHERE UserName = @userName AND IsActive = 1
            LIMIT 1
        ", connection);

        // The name is trimmed only for this query; the tracker calls pass the untrimmed
        // request.UserName, so "ali" and " ali" are counted as separate keys.
        command.Parameters.AddWithValue("@userName", request.UserName.Trim());

        // اصلاحیه F8 (روشن/مثبت-کاذب قتل-زمان گذرواژه): گذرواژهٔ نادرستِ کاربری که وجود ندارد (یا
        // غیرفعال) فوراً پاسخ ⇒ زمانِ پاسخ مؤیدِ وجود/عدم‌ِ نام کاربری است. ما همیشه پس از خطای خواندن
        // برای یک کاربر پیدا-نشده ⇒ بی‌درنگِ نادرستِ KDF. ثابت و معتبر روی یک هشِ گاماً ساختگیِ ایستا
        // اجرا می‌کنیم تا همهٔ مسیرهای شکست همان KDF را بپردازند (هزینهٔ ما ⇒ نه ستطلاح‌گر).
        await using var reader = await command.ExecuteReaderAsync();

        if (!await reader.ReadAsync())
        {
            // Closed before the dummy verify so the connection holds no open reader while the
            // request finishes.
            await reader.CloseAsync();

            try
            {
                // The result is discarded and any exception is swallowed, so this verify only adds
                // time and never changes the response.
                _ = BCrypt.Net.BCrypt.Verify(request.Password, DummyPasswordHash);
            }
            catch
            {
            }

            _loginAttempts.RecordFailure(request.UserName, ip);

            // The failure is recorded first, so attempts with the legacy name still count toward
            // lockout.
            if (string.Equals(request.UserName.Trim(), LegacyOwnerName, StringComparison.OrdinalIgnoreCase))
                return Unauthorized(new { message = "ورود با نام کاربری «Onwer» دیگر پشتیبانی نمی‌شود. لطفاً با حساب سیستمی جدید وارد شوید." });

            return Unauthorized(new { message = "نام کاربری یا کلمه عبور اشتباه است." });
        }

        var userId = reader.GetInt32(reader.GetOrdinal("UserID"));
        var userName = reader.GetString(reader.GetOrdinal("UserName"));
        // A null FullName falls back to the user name. A null PasswordHash becomes empty, which
        // skips Verify and leaves verified false, so that account cannot log in. A null RoleID
        // becomes 0.
        var fullName = reader.IsDBNull(reader.GetOrdinal("FullName")) ? userName : reader.GetString(reader.GetOrdinal("FullName"));
        var passwordHash = reader.IsDBNull(reader.GetOrdinal("PasswordHash")) ? string.Empty : reader.GetString(reader.GetOrdinal("PasswordHash"));
        var roleId = reader.IsDBNull(reader.GetOrdinal("RoleID")) ? 0 : reader.GetInt32(reader.GetOrdinal("RoleID"));
        int? cashBoxID = reader.IsDBNull(reader.GetOrdinal("CashBoxID")) ? null : reader.GetInt32(reader.GetOrdinal("CashBoxID"));
        int? defaultCostCenterID = reader.IsDBNull(reader.GetOrdinal("DefaultCostCenterID")) ? null : reader.GetInt32(reader.GetOrdinal("DefaultCostCenterID"));

        // Must run before the helper queries below, because MySqlConnector rejects a second
        // command on a connection while a reader is still open.
        await reader.CloseAsync();

        var verified = false;
        // A Verify exception, such as a malformed stored hash, returns 500 without recording a
        // failure.
        try
        {
            // verify با داده نمک و هزینه تنظیم می‌شود
            if (!string.IsNullOrEmpty(passwordHash))
                verified = BCrypt.Net.BCrypt.Verify(request.Password, passwordHash);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"bcrypt verify error: {ex.Message}");
            return StatusCode(500, new { message = "ورود موقتاً در دسترس نیست." });
        }

        if (!verified)
        {
            _loginAttempts.RecordFailure(request.UserName, ip);

            return Unauthorized(new { message = "نام کاربری یا کلمه عبور اشتباه است." });
        }

        // Counters reset as soon as the password matches, so the 403 setup block below still
        // leaves them cleared.
        _loginAttempts.ResetAttempts(request.UserName, ip);

        // ورود از سیستم‌هایِ غیر-سرور، وقتی تغییر رمز اجباری است و اولین راه‌اندازی هنوز
        // تمام نشده، مسدود است تا رمز موقت هرگز در سویِ کاربر نیفتد.
        if (!SetupController.IsServerMachine(HttpContext))
        {
            // Example: a remote client with MustChangePassword = 1 while FirstSetupCompleted is
            // not "1" gets 403 and no cookie. Once the setting is "1", the same user signs in and
            // receives mustChangePassword true. Because the helpers return false on a query error,
            // a failed flag query lets the user through, while a failed setup query counts as not
            // completed.
            var claimsTrip = await GetMustChangePasswordAsync(connection, userId)
                && !await IsFirstSetupCompletedAsync(connection);
            if (claimsTrip)
            {
                return StatusCode(403, new { message = "اولین راه‌اندازی/تغییر رمز باید در سرور اصلی اتمائر انجام شود." });
            }
        }

        return Ok(await SignInUserAsync(connection, userId, userName, fullName, passwordHash, roleId, cashBoxID, defaultCostCenterID, request.RememberMe));
    }

    private async Task<object> SignInUserAsync(
        MySqlConnector.MySqlConnection connection,
        int userId,
        string userName,
        string fullName,
        string passwordHash,
        int roleId,
        int? cashBoxID,
        int? defaultCostCenterID,
        bool rememberMe)
    {
        // Queried again here because Login reads the flag only for non-server requests.
        var mustChangePassword = await GetMustChangePasswordAsync(connection, userId);

        // The id is written both as NameIdentifier, which Check reads, and as "UserId".
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, userId.ToString()),
            // The id under the name that PermissionService, the audit log and the session guard read.
            new("UserId", userId.ToString()),
            new(ClaimTypes.Name, userName),
            new("FullName", fullName),
            new("RoleID", roleId.ToString())
        };

        if (cashBoxID.HasValue) claims.Add(new("CashBoxID", cashBoxID.Value.ToString()));
        if (defaultCostCenterID.HasValue) claims.Add(new("DefaultCostCenterID", defaultCostCenterID.Value.ToString()));
        if (mustChangePassword) claims.Add(new("MustChangePassword", "1"));

        // امنیت هویت برای ابطال نشستِ دارای‌کوکی: اصلاحیه ثبت-ضد-دور بارِ هاش/رمز/غیرفعال‌سازی،
        // برای رُ کارگزارِ ایست‌مانده در تحمل=امضاءِ نمادِ ۳۰-روزه.
        claims.Add(new(TeldaLio.Web.Services.Settings.SessionGuard.StampClaim, TeldaLio.Web.Services.Settings.SessionGuard.StampOf(passwordHash)));

        // The stamp claim added just above comes from StampOf over the stored hash, which ties the
        // cookie to the hash value at sign-in.
        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
        var principal = new ClaimsPrincipal(identity);

        // Example: with rememberMe true, a sign-in at 10:00 UTC yields a persistent cookie
        // expiring 30 days later at 10:00 UTC. With false, ExpiresUtc is null and the cookie is
        // not persistent. AllowRefresh lets the cookie handler renew the ticket.
        var issuedUtc = DateTimeOffset.UtcNow;
        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            principal,
            new AuthenticationProperties
            {
                IsPersistent = rememberMe,
                IssuedUtc = issuedUtc,
                ExpiresUtc = rememberMe ? issuedUtc.AddDays(30) : null,
                AllowRefresh = true
            });

        // Mirrors the fields Check returns, except isSystemAdmin, allowedForms and version, which
        // Check adds.
        return new
        {
            message = "ورود موفقیت‌آمیز بود.",
            userID = userId,
            userName,
            fullName,
            roleID = roleId,
            cashBoxID,
            defaultCostCenterID,
            mustChangePassword
        };
    }

    [AllowAnonymous]
    [HttpPost("logout")]
    public async Task<IActionResult> Logout()
    {
        // Allowed anonymously, so a call without a cookie still gets 200.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return Ok(new { message = "خروج با موفقیت انجام شد." });
    }

    [AllowAnonymous]
    [HttpGet("check")]
    public async Task<IActionResult> Check([FromServices] Services.PermissionService permissions)
    {
        // Only an authenticated cookie reaches the permission lookups; otherwise the response is
        // 401 with isAuthenticated false.
        if (User.Identity?.IsAuthenticated == true)
        {
            var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            var userName = User.Identity.Name ?? string.Empty;
            var fullName = User.FindFirst("FullName")?.Value ?? userName;
            var roleIdClaim = User.FindFirst("RoleID")?.Value;
            var cashBoxIdClaim = User.FindFirst("CashBoxID")?.Value;
            var defaultCostCenterIdClaim = User.FindFirst("DefaultCostCenterID")?.Value;

            // An unparsable id claim becomes 0, which is still passed to both PermissionService
            // calls.
            var userId = int.TryParse(userIdClaim, out var uid) ? uid : 0;

            var isSysAdmin = await permissions.IsSystemAdminAsync(userId);
            var allowed = await permissions.GetAllowedFormNamesAsync(userId);
            return Ok(new
            {
                isAuthenticated = true,
                userID = userId,
                userName,
                fullName,
                roleID = int.TryParse(roleIdClaim, out var rid) ? rid : 0,
                cashBoxID = int.TryParse(cashBoxIdClaim, out var cid) ? cid : (int?)null,
                defaultCostCenterID = int.TryParse(defaultCostCenterIdClaim, out var dcid) ? dcid : (int?)null,
                mustChangePassword = User.FindFirst("MustChangePassword")?.Value == "1",
                isSystemAdmin = isSysAdmin,
                allowedForms = allowed,
                // آرم نسخه در نوار بالای صحفه (همهٔ کاربران ورودی‌دار)
                version = Services.AppInfo.Version
            });
        }

        return Unauthorized(new { isAuthenticated = false });
    }

    /// <summary>
    /// Only a stored value of exactly "1" counts as completed. A missing row, another value or any
    /// exception yields false, which keeps the remote block in Login in effect.
    /// </summary>
    private static async Task<bool> IsFirstSetupCompletedAsync(MySqlConnector.MySqlConnection connection)
    {
        try
        {
            await using var cmd = new MySqlConnector.MySqlCommand(
                "SELECT SettingValue FROM system_settings WHERE SettingKey = @SettingKey",
                connection);
            cmd.Parameters.AddWithValue("@SettingKey", Services.Settings.SettingKeys.FirstSetupCompleted);
            var val = await cmd.ExecuteScalarAsync();
            return (val?.ToString() == "1");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The SQL maps NULL to 0, and a missing user row gives a null scalar. Either case, any value
    /// other than 1, or an exception returns false.
    /// </summary>
    private static async Task<bool> GetMustChangePasswordAsync(MySqlConnector.MySqlConnection connection, int userId)
    {
        try
        {
            await using var cmd = new MySqlConnector.MySqlCommand(@"
                SELECT IFNULL(MustChangePassword,0)
                FROM users
                WHERE UserID = @userId
                LIMIT 1", connection);
            cmd.Parameters.AddWithValue("@userId", userId);
            var val = await cmd.ExecuteScalarAsync();
            return val != null && val != DBNull.Value && Convert.ToInt32(val) == 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Built once for the process from a random GUID, at a cost of one BCrypt hash with the
    /// library's default work factor, so each process gets a different value.
    /// </summary>
    private static readonly string DummyPasswordHash =
        BCrypt.Net.BCrypt.HashPassword(Guid.NewGuid().ToString());
}
