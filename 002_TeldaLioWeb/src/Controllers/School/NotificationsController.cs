/*
 * Serves notification settings, single and bulk sends, installment reminders, a test message and
 * the send log under api/notifications, and carries a RequireFeature("Students") filter. Each
 * action checks a right first: EnsureAsync when one form is required, EnsureAnyAsync when any of
 * several forms suffices. It then delegates to NotificationDispatchService or
 * InstallmentReminderService. Settings pass through a masking round trip, where secret-looking
 * values go out as a fixed placeholder and incoming values equal to it are dropped before saving.
 * Reminder sends rebuild their recipient list on the server instead of taking one from the client.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/notifications")]
[RequireFeature("Students")]
public sealed class NotificationsController : ControllerBase
{
    private readonly NotificationDispatchService _svc;
    private readonly PermissionService _permissions;
    private readonly InstallmentReminderService _reminders;
    /// <summary>
    /// Placeholder returned in place of secret values; SaveSettings drops any incoming value equal
    /// to this exact string, so a setting whose real value matched it could not be saved.
    /// </summary>
    private const string Masked = "••••••••";

    public NotificationsController(NotificationDispatchService svc, PermissionService permissions, InstallmentReminderService reminders)
    {
        _svc = svc;
        _permissions = permissions;
        _reminders = reminders;
    }

    private int Uid() => _permissions.GetUserId(HttpContext);

    // The in-page test buttons send the TYPED key, so a masked "••••" must never be sent back
    // as the real value. Show it masked; persist only keys the admin explicitly changed.
    private static bool IsSecretKey(string key)
    {
        // Matching is a case-insensitive substring test, so "SmsApiKey" lowers to "smsapikey" and
        // matches "apikey", while "Api_Key" lowers to "api_key" and matches none of the six words.
        var k = key.ToLowerInvariant();
        return k.Contains("token") || k.Contains("apikey") || k.Contains("password")
            || k.Contains("passwd") || k.Contains("webhook") || k.Contains("secret");
    }

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings()
    {
        await _permissions.EnsureAsync(Uid(), "School.Notifications", "View");
        var dict = await _svc.GetSettingsAsync();
        // ToList snapshots the keys first, because assigning into the dictionary while enumerating
        // its Keys would throw; empty secret values stay empty, so the page can tell an unset key
        // from a set one.
        foreach (var k in dict.Keys.Where(IsSecretKey).ToList())
            if (!string.IsNullOrEmpty(dict[k])) dict[k] = Masked;
        return Ok(dict);
    }

    [HttpPost("settings")]
    public async Task<IActionResult> SaveSettings([FromBody] Dictionary<string, string> settings)
    {
        await _permissions.EnsureAsync(Uid(), "School.Notifications", "Edit");
        // Masked values are filtered out, so {"SmsToken":"••••••••","Sender":"3000"} passes only
        // Sender to SaveSettingsAsync.
        var toSave = settings.Where(kv => kv.Value != Masked).ToDictionary(kv => kv.Key, kv => kv.Value);
        await _svc.SaveSettingsAsync(toSave);
        return Ok(new { message = "تنظیمات ذخیره شد" });
    }

    [HttpPost("send")]
    public async Task<IActionResult> Send([FromBody] SendRequest req)
    {
        await _permissions.EnsureAnyAsync(Uid(), "Add", "School.Students", "School.Notifications");
        // The with-expression overwrites CreatedBy with the caller's id, replacing whatever the
        // client sent.
        var r = req with { CreatedBy = Uid() };
        var (ok, error, msgId) = await _svc.SendAsync(r);
        return Ok(new { success = ok, message = ok ? "پیام ارسال شد" : "خطا: " + error, messageId = msgId });
    }

    [HttpPost("send-bulk")]
    public async Task<IActionResult> SendBulk([FromBody] List<SendRequest> requests)
    {
        await _permissions.EnsureAnyAsync(Uid(), "Add", "School.Students", "School.Notifications");
        var rs = requests.Select(r => r with { CreatedBy = Uid() }).ToList();
        var ok = await _svc.BulkSendAsync(rs);
        // total counts the requests received, while sent is whatever count BulkSendAsync returns.
        return Ok(new { sent = ok, total = requests.Count, message = $"{ok} از {requests.Count} پیام ارسال شد" });
    }

    // Build a per-student installment reminder queue (returns preview + recipients).
    [HttpGet("reminders/installments")]
    public async Task<IActionResult> BuildReminders([FromQuery] bool onlyOverdue = true)
    {
        await _permissions.EnsureAnyAsync(Uid(), "View", "School.Payments", "School.Students", "School.Notifications");
        // The cap of 200 matches the one SendReminders uses when it rebuilds the same batch.
        var batch = await _reminders.BuildAsync(onlyOverdue, 200);
        return Ok(batch);
    }

    // Send the reminders. Recipients are resolved server-side from the same query the preview
    // used; we only accept the IDs the admin chose (or all of them) and never trust a phone
    // number sent up from the browser.
    [HttpPost("reminders/installments/send")]
    public async Task<IActionResult> SendReminders([FromBody] SendRemindersBody body)
    {
        await _permissions.EnsureAsync(Uid(), "School.Notifications", "Edit");
        var batch = await _reminders.BuildAsync(body.OnlyOverdue ?? true, 200);
        // A null or empty StudentIDs list selects every target; ids absent from the rebuilt batch
        // are ignored, so [5, 9] against a batch holding only 5 yields one target.
        var wanted = body.StudentIDs is { Count: > 0 }
            ? batch.Targets.Where(t => body.StudentIDs.Contains(t.StudentID)).ToList()
            : batch.Targets.ToList();

        // Targets with a SkipReason or no phone are left out here and reported as skipped rather
        // than as failed.
        var sendable = wanted.Where(t => t.SkipReason is null && t.Phone is not null).ToList();
        var results = new List<object>();
        var okCount = 0;

        foreach (var t in sendable)
        {
            var (ok, error, _) = await _svc.SendAsync(new SendRequest(
                body.Channel ?? "sms", t.Phone!, t.StudentID, null, t.Message, "system/installment_reminder", Uid()));
            if (ok) okCount++;
            results.Add(new { t.StudentID, t.StudentName, t.Phone, ok, error });
        }

        // With 10 wanted, 7 sendable and 5 successes, the response gives sent 5, failed 2, skipped
        // 3, and the message gets the extra clause because 10 > 7.
        return Ok(new
        {
            total = wanted.Count,
            sent = okCount,
            failed = sendable.Count - okCount,
            skipped = wanted.Count - sendable.Count,
            results,
            message = $"{okCount} از {sendable.Count} پیام ارسال شد" +
                      (wanted.Count > sendable.Count ? $" — {wanted.Count - sendable.Count} رکورد بدون شماره معتبر حذف شد" : "")
        });
    }

    [HttpPost("test")]
    public async Task<IActionResult> Test([FromBody] TestNotifyBody body)
    {
        await _permissions.EnsureAnyAsync(Uid(), "Edit", "School.Notifications", "School.Students");
        // The recipient is taken exactly as typed in the body, with no student id, and the text
        // embeds the server's local time.
        var (ok, error, _) = await _svc.SendAsync(new SendRequest(
            body.Channel, body.Recipient, null, null,
            $"پیام آزمایشی اسکول دقیق — {DateTime.Now:yyyy/MM/dd HH:mm}", "system/test", Uid()));
        return Ok(new { success = ok, message = ok ? "پیام آزمایشی ارسال شد" : "خطا: " + error });
    }

    [HttpGet("log")]
    public async Task<IActionResult> GetLog([FromQuery] string? channel, [FromQuery] string? status,
        [FromQuery] int? studentId, [FromQuery] int page = 1, [FromQuery] string? type = null,
        [FromQuery] int pageSize = 50)
    {
        await _permissions.EnsureAsync(Uid(), "School.Notifications", "View");
        // The service takes pageSize before type, which differs from the query parameter order;
        // page defaults to 1 and pageSize to 50.
        var log = await _svc.GetLogAsync(channel, status, studentId, page, pageSize, type);
        return Ok(log);
    }
}
