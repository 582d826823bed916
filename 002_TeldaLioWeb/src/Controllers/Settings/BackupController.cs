/*
 * Exposes HTTP endpoints to list, create, download and delete backup files and to read or change
 * how many backups of each kind are kept. Every action first awaits a permission check against the
 * shared backup form code and then delegates the file and retention work to the backup service.
 * Creating a backup, deleting one or changing retention is also written to the audit log after the
 * service call returns. The logout endpoint starts an automatic backup on a background task, at
 * most once per session lock, and replies without waiting for it.
 */
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>Backup management: list, create, download, retention.
/// All endpoints gate on permission code <c>FrmBackup</c>.</summary>
[ApiController]
[Route("api/backup")]
public sealed class BackupController : ControllerBase
{
    /// <summary>
    /// Does the actual file, label and retention work; the controller only checks permissions,
    /// normalises input and shapes responses.
    /// </summary>
    private readonly BackupService backupService;
    private readonly PermissionService permissions;
    private readonly AuditLogService auditLog;

    /// <summary>
    /// Shared permission form code for every action here, and also recorded as the form in each
    /// audit entry.
    /// </summary>
    private const string FormName = "FrmBackup";

    public BackupController(BackupService backupService, PermissionService permissions,
                            AuditLogService auditLog)
    {
        this.backupService = backupService;
        this.permissions = permissions;
        this.auditLog = auditLog;
    }

    [HttpGet("list")]
    public async Task<IActionResult> List()
    {
        // The permission check is awaited before the service is touched, so the listing is built
        // only after the caller's View right has been checked.
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "View");
        return this.Ok(this.backupService.GetBackups());
    }

    [HttpPost("create")]
    public async Task<IActionResult> Create([FromQuery] string label = "manual")
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "Insert");
        // A missing, empty or whitespace label falls back to "manual"; anything else is trimmed,
        // so " nightly " becomes "nightly".
        label = string.IsNullOrWhiteSpace(label) ? "manual" : label.Trim();
        // For example, if "safety" does not classify as manual, it is stored as "manual-safety".
        if (BackupService.ClassifyLabel(label) != "manual")
        {
            // Defence in depth: a UI that lets the admin pass safety/session
            // in this query string would let us write those labels into
            // filenames, bypassing the per-type retention rules.
            label = "manual-" + label;
        }
        // The service returns the created file name, which the audit entry and the response both
        // reuse.
        var fileName = await this.backupService.CreateBackupAsync(label);
        await this.auditLog.SafeLogAsync("Backup_Create", FormName, fileName, label, null, null, "Info",
            "Manual backup " + fileName);
        return this.Ok(new { fileName, message = "پشتیبان ایجاد شد: " + fileName });
    }

    [HttpGet("retention")]
    public async Task<IActionResult> GetRetention()
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "View");
        var config = await this.backupService.GetRetentionAsync();
        return this.Ok(config);
    }

    [HttpPut("retention")]
    public async Task<IActionResult> SaveRetention([FromBody] BackupRetention body)
    {
        var uid = this.permissions.GetUserId(this.HttpContext);
        await this.permissions.EnsureAsync(uid, FormName, "Edit");
        // Changing retention needs both Edit and Delete rights. Both checks run before the
        // null-body check, so an unauthorised caller gets no validation response.
        await this.permissions.EnsureAsync(uid, FormName, "Delete");
        if (body == null) return this.BadRequest(new { message = "بدنهٔ درخواست نامعتبر است." });
        await this.backupService.SaveRetentionAsync(body);
        await this.auditLog.SafeLogAsync("Backup_RetentionUpdated", FormName, "Retention", null, null, null, "Info",
            $"Retention: داده {body.Daily}, نشست {body.Session}, دستی {body.Manual}, ایمنی {body.Safety}");
        // The configuration is read back rather than echoing the body, so the client sees the
        // values as the service stored them.
        return this.Ok(new { message = "سیاست نگهداری ذخیره شد.", retention = await this.backupService.GetRetentionAsync() });
    }

    [HttpGet("download/{fileName}")]
    public async Task<IActionResult> Download(string fileName)
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "View");
        var (stream, contentType, name) = this.backupService.OpenBackup(fileName);
        // The service supplies the stream, content type and download name. The file result writes
        // the stream to the response and disposes it afterwards.
        return this.File(stream, contentType, name);
    }

    [HttpDelete("{fileName}")]
    public async Task<IActionResult> Delete(string fileName)
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "Delete");
        this.backupService.DeleteBackup(fileName);
        await this.auditLog.SafeLogAsync("Backup_Delete", FormName, fileName, null, null, null, "Info", "Backup deleted: " + fileName);
        return this.Ok(new { message = "پشتیبان حذف شد." });
    }

    /// <summary>Logout-time backup: only runs when ClassLogback is on AND
    /// the existing session-backup lock isn't held. Background task so the
    /// HTTP response returns immediately.</summary>
    [HttpPost("logout-backup")]
    public async Task<IActionResult> LogoutBackup()
    {
        await this.permissions.EnsureAsync(this.permissions.GetUserId(this.HttpContext), FormName, "View");
        // The setting is resolved from the request's service provider; if the key is missing, the
        // default of true below means logout backups are on.
        var cfg = this.HttpContext.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()
            .GetSection("DatabaseSettings");
        if (!cfg.GetValue("ClassLogback", true)) return this.Ok(new { skipped = true });
        // Taking the session lock before starting work means a second logout request in the same
        // session returns skipped instead of queueing another backup.
        if (!this.backupService.TryBeginSessionBackup())
            return this.Ok(new { skipped = true, reason = "در این نشست پشتیبان گرفته شده." });
        // The task is not awaited, so the reply is sent at once. Its "auto" label goes through no
        // manual-label rewriting, and any exception it throws is caught inside the task.
        _ = Task.Run(async () =>
        {
            try { await this.backupService.CreateBackupAsync("auto"); } catch { }
        });
        return this.Ok(new { message = "پشتیبان‌گیری در پس‌زمینه آغاز شد." });
    }
}
