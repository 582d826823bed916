/*
 * Serves password recovery over HTTP. Signed-in users store recovery questions with bcrypt-hashed
 * answers. Anonymous callers can then answer those questions, or, from the loopback address with a
 * one-time token from a local file, set a new password. Answers go through Norm both when hashed
 * on save and when checked on verify, so the two paths must stay in step. Verify and LocalReset
 * both end in ResetPasswordAsync, which writes the new hash and clears the account lock. Failed
 * question checks are recorded in LoginAttemptsTracker under a name-based key together with the
 * client IP, and a success resets that count.
 */
using BCrypt.Net;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using MySqlConnector;
using System.Net;
using System.Text.RegularExpressions;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>
/// بازیابی رمز عبور (فراموشی). این endpoint ها <b>بدون نیاز به ورود</b> هستند
/// (کاربر با نام کاربری خودش سؤال‌هایش را می‌گیرد و با پاسخ‌های درست رمز جدید می‌گیرد).
/// آدرس‌ها زیر <c>/api/auth/recovery/*</c>؛ محدودیت تلاش با LoginAttemptsTracker.
/// </summary>
[ApiController]
[Route("api/auth/recovery")]
public sealed class PasswordRecoveryController : ControllerBase
{
    /// <summary>
    /// Connection factory; each action opens its own connection and disposes it when the action
    /// returns.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Verify consults this counter before any database work. It records a failure on an unknown
    /// name or wrong answers, and resets the count on success.
    /// </summary>
    private readonly LoginAttemptsTracker _tracker;

    public PasswordRecoveryController(
        MelroliaConnectionFactory db,
        LoginAttemptsTracker tracker)
    {
        _db = db;
        _tracker = tracker;
    }

    // ---------------- سؤال‌های بازیابی در پروفایل خودم ----------------
    // نرمال‌سازی پاسخ: حذف فاصلهٔ اضافی و کوچک‌کردن حروف لاتین.
    private static string Norm(string? s) =>
        Regex.Replace((s ?? "").Trim().ToLowerInvariant(), @"\s+", " ");

    /// <summary>سؤال‌های بازیابی خودم را تنظیم (یا تغییر) می‌کنم. نیاز به ورود.</summary>
    public sealed record SaveQuestionsRequest(List<QAItem> Items);
    public sealed record QAItem(string Question, string Answer);

    /// <summary>برای صفحهٔ پروفایل: چند سؤال تنظیم کرده‌ام (بدون نمایش پاسخ).</summary>
    [HttpGet("questions/mine")]
    public async Task<IActionResult> GetMyQuestions([FromServices] PermissionService permissions)
    {
        // A non-positive id from PermissionService is treated as not signed in.
        int uid = permissions.GetUserId(HttpContext);
        if (uid <= 0) return Unauthorized(new { message = "ابتدا وارد شوید." });

        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Only the question text is read; AnswerHash is never returned to the profile page.
        await using MySqlCommand cmd = new("SELECT Question FROM PasswordRecoveryQuestions WHERE UserID = @U ORDER BY QuestionID;", conn);
        cmd.Parameters.AddWithValue("@U", uid);
        var qs = new List<string>();
        await using MySqlDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) qs.Add(r.GetString(0));
        // configured is false for an empty list, so the profile can tell an account without
        // questions from one that has them.
        return Ok(new { configured = qs.Count > 0, questions = qs });
    }

    /// <summary>سؤال‌های بازیابی خودم را (جایگزین) ذخیره می‌کنم. حداقل دو سؤال با پاسخ <u>غیرخالی</u>؛ پاسخ‌ها هش می‌شوند.</summary>
    [HttpPut("questions/mine")]
    public async Task<IActionResult> SaveMyQuestions(
        [FromBody] SaveQuestionsRequest req,
        [FromServices] PermissionService permissions)
    {
        int uid = permissions.GetUserId(HttpContext);
        if (uid <= 0) return Unauthorized(new { message = "ابتدا وارد شوید." });

        // A null list counts as empty. Items with a blank question or answer are dropped rather
        // than rejected, so three items with one blank answer still pass as two.
        var items = (req.Items ?? new List<QAItem>())
            .Where(i => !string.IsNullOrWhiteSpace(i.Question) && !string.IsNullOrWhiteSpace(i.Answer)).ToList();
        if (items.Count < 2)
            return BadRequest(new { message = "حداقل دو سؤال بازیابی با پاسخ معتبر لازم است." });
        // Length is measured after Norm. For example, "  a  " becomes "a" (length 1) and is
        // rejected, while "a   b" becomes "a b" (length 3) and passes.
        if (items.Any(i => Norm(i.Answer).Length < 2))
            return BadRequest(new { message = "پاسخ نباید خالی یا یک‌حرفی باشد." });

        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The delete and the inserts share one transaction, so a failure part way through rolls
        // back to the previous set instead of leaving it partial or empty.
        await using MySqlTransaction tx = await conn.BeginTransactionAsync();
        try
        {
            // Saving replaces the whole set: every old question and hash for the user is removed
            // before the new ones are inserted.
            await using (var del = new MySqlCommand("DELETE FROM PasswordRecoveryQuestions WHERE UserID = @U;", conn, tx))
            { del.Parameters.AddWithValue("@U", uid); await del.ExecuteNonQueryAsync(); }
            foreach (QAItem i in items)
            {
                await using var ins = new MySqlCommand(
                    "INSERT INTO PasswordRecoveryQuestions (UserID, Question, AnswerHash) VALUES (@U, @Q, @A);", conn, tx);
                ins.Parameters.AddWithValue("@U", uid);
                ins.Parameters.AddWithValue("@Q", i.Question.Trim());
                // The answer is hashed after Norm, so Verify must normalise the same way. The
                // question text is stored trimmed but otherwise as typed.
                ins.Parameters.AddWithValue("@A", BCrypt.Net.BCrypt.HashPassword(Norm(i.Answer)));
                await ins.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
            return Ok(new { message = "سؤال‌های بازیابی ذخیره شدند. برای بازیابی به سرپرست اطلاع دهید تا پشتیبانی فعال شود." });
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    // ---------------- بازیابی با سؤال امنیتی ----------------

    public sealed record AnswerItem(int QuestionID, string Answer);
    public sealed record StartRequest(string UserName);
    /// <summary>
    /// Each QuestionID is expected to match an id returned by Start.
    /// </summary>
    public sealed record VerifyRequest(string UserName, List<AnswerItem> Answers, string NewPassword);

    /// <summary>مرحله ۱ بازیابی: فهرست سؤال‌های کاربر برای نمایش در فرم.</summary>
    [AllowAnonymous]
    [HttpPost("start")]
    [EnableRateLimiting("login")]
    public async Task<IActionResult> Start([FromBody] StartRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.UserName))
            return BadRequest(new { message = "نام کاربری را وارد کنید." });

        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The name is trimmed before lookup; Verify and LocalReset trim the same way.
        int userId = await GetUserIdByNameAsync(conn, req.UserName.Trim());
        // نام‌های نامعتبر هم «سؤال وجود ندارد» برمی‌گردانند (جلوگیری از شمارش نام)
        var questions = new List<object>();
        // An unknown name yields userId 0 and skips the query, so the reply matches that of a
        // known user without questions.
        if (userId > 0)
        {
            await using var cmd = new MySqlCommand(
                "SELECT QuestionID, Question FROM PasswordRecoveryQuestions WHERE UserID = @U ORDER BY QuestionID;", conn);
            cmd.Parameters.AddWithValue("@U", userId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                questions.Add(new { QuestionID = r.GetInt32(0), Question = r.GetString(1) });
        }

        if (questions.Count == 0)
            return Ok(new { available = false, questions, reason = "برای این حساب سؤال بازیابی ثبت نشده است." });
        return Ok(new { available = true, questions });
    }

    /// <summary>مرحله ۲ بازیابی: پاسخ‌های سؤال‌ها را بررسی و در صورت تأیید، رمز را بازنشانی می‌کند.</summary>
    [AllowAnonymous]
    [HttpPost("verify")]
    [EnableRateLimiting("login")]
    public async Task<IActionResult> Verify([FromBody] VerifyRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.UserName) || req.Answers == null || req.Answers.Count == 0)
            return BadRequest(new { message = "نام کاربری و پاسخ سؤال‌ها الزامی است." });

        // Strength is checked before the lockout and the database, so a weak password is rejected
        // without counting as an attempt.
        try { UsersManagementService.ValidatePasswordStrength(req.NewPassword, req.UserName); }
        catch (System.InvalidOperationException ex) { return BadRequest(new { message = ex.Message }); }

        string ip = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        // The key uses the trimmed name whether or not the account exists. The tracker pairs it
        // with the client IP, or "unknown" when no address is present.
        string key = "recovery:" + req.UserName.Trim();

        bool locked;
        int wait;
        // When the tracker cannot determine the lock state it throws, and the request ends with
        // 503 instead of going on without a lockout check.
        try { (locked, wait) = _tracker.CheckLockout(key, ip); }
        catch (TeldaLio.Web.Services.Settings.LoginLockoutUnavailableException ex)
        { return StatusCode(503, new { message = ex.Message }); }
        if (locked)
            return StatusCode(429, new { message = $"تلاش زیاد؛ {wait} دقیقه دیگر تلاش کنید." });

        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();

        int userId = await GetUserIdByNameAsync(conn, req.UserName.Trim());
        // An unknown name is recorded as a failed attempt before any answer is checked.
        if (userId <= 0)
        {
            _tracker.RecordFailure(key, ip);
            return Unauthorized(new { message = "تأیید هویت ناموفق بود." });
        }

        // هش پاسخ‌های ذخیره‌شده برای این کاربر
        var stored = new Dictionary<int, string>();
        await using (var cmd = new MySqlCommand(
            "SELECT QuestionID, AnswerHash FROM PasswordRecoveryQuestions WHERE UserID = @U;", conn))
        {
            cmd.Parameters.AddWithValue("@U", userId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) stored[r.GetInt32(0)] = r.GetString(1);
        }

        // This return happens before the tracker is touched, so this case is not recorded as a
        // failed attempt.
        if (stored.Count == 0)
            return BadRequest(new { message = "برای این حساب سؤال بازیابی ثبت نشده است." });

        // Success needs as many answers as stored questions, and every stored id matched by an
        // answer whose normalised text verifies against its hash. With stored ids 5 and 6, answers
        // {5,6} pass if both are right; {5,5} fails because 6 is unmatched; {5,6,7} fails on the
        // count.
        bool ok = stored.Count == req.Answers.Count && stored.All(kv =>
            req.Answers.Any(a => a.QuestionID == kv.Key
                && BCrypt.Net.BCrypt.Verify(Norm(a.Answer), kv.Value)));

        if (!ok)
        {
            _tracker.RecordFailure(key, ip);
            return Unauthorized(new { message = "تأیید هویت ناموفق بود: پاسخ‌ها نادرست هستند." });
        }

        // The hash is written before the counter is reset; if the update throws, the recorded
        // failures remain.
        await ResetPasswordAsync(conn, userId, req.NewPassword);
        _tracker.ResetAttempts(key, ip);
        return Ok(new { message = "رمز عبور با موفقیت بازیابی شد. اکنون با رمز جدید وارد شوید." });
    }

    /// <summary>
    /// مرحله ۰، بازیابی محلی: درخواست نشانهٔ یک‌بار مصرف که در فایل محلی نوشته می‌شود.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("local/challenge")]
    [EnableRateLimiting("login")]
    public IActionResult IssueLocalToken([FromServices] LocalRecoveryTokenService tokens)
    {
        // Issue returns the expiry. The response carries only the file path and the expiry,
        // formatted as hours and minutes in server local time, so the token must be read from that
        // file.
        DateTime exp = tokens.Issue();
        return Ok(new
        {
            message = "نشانهٔ بازیابی در فایل محلی نوشته شد؛ آن را بخوانید و در فرم وارد کنید.",
            tokenFile = tokens.FilePath,
            expiresAtLocal = exp.ToLocalTime().ToString("HH:mm"),
            lifetimeMinutes = (int)LocalRecoveryTokenService.Lifetime.TotalMinutes
        });
    }

    /// <summary>مرحله ۰ بازیابی: تغییر رمز به‌صورت محلی (فقط از خود این کامپیوتر و با نشانهٔ فایلی).</summary>
    public sealed record LocalResetRequest(string UserName, string NewPassword, string Token);

    /// <summary>
    /// Checks run in this order: loopback address, user name, password strength, then token
    /// consumption. A request that fails an earlier check leaves the token unused.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("local")]
    [EnableRateLimiting("login")]
    public async Task<IActionResult> LocalReset([FromBody] LocalResetRequest req, [FromServices] LocalRecoveryTokenService tokens)
    {
        // لایهٔ اول: درخواست باید مستقیماً روی loopback باشد (نه از LAN/اینترنت)
        var remote = HttpContext.Connection.RemoteIpAddress;
        // A missing remote address is refused like a non-loopback one; IsLoopback covers both IPv4
        // and IPv6 loopback addresses.
        if (remote == null || !IPAddress.IsLoopback(remote))
            return StatusCode(403, new { message = "بازیابی از مسیر محلی فقط از خود این کامپیوتر و از روی آدرس خودمیزبان برنامه مجاز است." });

        if (string.IsNullOrWhiteSpace(req.UserName))
            return BadRequest(new { message = "نام کاربری را وارد کنید." });
        try { UsersManagementService.ValidatePasswordStrength(req.NewPassword, req.UserName); }
        catch (System.InvalidOperationException ex) { return BadRequest(new { message = ex.Message }); }

        // لایهٔ دوم: نشانهٔ یک‌بار مصرف از فایل محلی
        if (!tokens.Consume(req.Token))
            return StatusCode(403, new { message = "نشانهٔ بازیابی محلی نامعتبر یا منقضی شده است. دوباره بگیرید و از فایل محلی بخوانید." });

        await using MySqlConnection conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The token is already consumed at this point, so a mistyped name requires a new
        // challenge.
        int userId = await GetUserIdByNameAsync(conn, req.UserName.Trim());
        if (userId <= 0)
            return NotFound(new { message = "کاربری با این نام کاربری یافت نشد." });

        await ResetPasswordAsync(conn, userId, req.NewPassword);
        return Ok(new { message = "رمز عبور به‌صورت محلی بازنشانی شد. اکنون با رمز جدید وارد شوید." });
    }

    /// <summary>UserID بر اساس نام کاربری؛ 0 اگر نبود.</summary>
    private static async Task<int> GetUserIdByNameAsync(MySqlConnection conn, string userName)
    {
        await using var cmd = new MySqlCommand(
            "SELECT UserID FROM Users WHERE UserName = @UN LIMIT 1;", conn);
        cmd.Parameters.AddWithValue("@UN", userName);
        object? o = await cmd.ExecuteScalarAsync();
        // Null or DBNull means no row and gives 0, which callers treat as not found through their
        // userId <= 0 checks.
        return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
    }

    private static async Task ResetPasswordAsync(MySqlConnection conn, int userId, string newPassword)
    {
        // Each call produces a fresh bcrypt hash with its own salt, and any pending forced
        // password change is cleared.
        string hash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        await using var cmd = new MySqlCommand(
            "UPDATE Users SET PasswordHash = @H, MustChangePassword = 0 WHERE UserID = @U;", conn);
        cmd.Parameters.AddWithValue("@H", hash);
        cmd.Parameters.AddWithValue("@U", userId);
        // The affected-row count is ignored; both callers have already resolved the user id by
        // name.
        await cmd.ExecuteNonQueryAsync();

        // رمز عوض شد → قفل حساب (اگر به دلیل حملهٔ قبلی بسته شده بود) باز می‌شود
        await LoginAttemptsTracker.ClearAccountAsync(conn, userId);
    }
}
