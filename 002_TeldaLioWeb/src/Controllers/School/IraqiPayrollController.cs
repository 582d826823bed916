/*
 * Provides the payroll API, gated by the "Payroll" feature: monthly preview, settings, service-due
 * staff and their step actions, and the payroll run lifecycle. That lifecycle covers generating a
 * run, previewing its journal lines, posting it to create a journal entry, unposting, deleting and
 * exporting a bank transfer file. It also maintains service cards, salary-scale rows, certificate
 * allowances and reference tables through StaffServiceCardService. Every action enforces one
 * permission column on FrmPayroll. Any rule about which run step may follow which is left to the
 * services: where wrapped, their InvalidOperationException becomes a 400 carrying the exception
 * message.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Payroll;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/iraqi-payroll")]
[RequireFeature("Payroll")]
public sealed class IraqiPayrollController : ControllerBase
{
    private readonly IraqiPayrollService _payroll;
    private readonly IraqiPayrollRunService _runs;
    private readonly StaffServiceCardService _cards;
    private readonly PermissionService _permissions;
    /// <summary>
    /// One form key serves every action. Reads need View, generating needs Add, edits need Edit,
    /// posting needs Process, unposting and deleting need Delete, and the bank export needs Print.
    /// </summary>
    private const string FormName = "FrmPayroll";

    public IraqiPayrollController(
        IraqiPayrollService payroll,
        IraqiPayrollRunService runs,
        StaffServiceCardService cards,
        PermissionService permissions)
    {
        _payroll = payroll;
        _runs = runs;
        _cards = cards;
        _permissions = permissions;
    }

    [HttpGet("preview")]
    public async Task<IActionResult> Preview([FromQuery] int year, [FromQuery] int month, [FromQuery] int? academicYearId)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowView);
        // Both bounds are inclusive. For example, month=13 or year=1999 returns 400 before the
        // service runs, while month=12 and year=2100 pass.
        if (month is < 1 or > 12) return BadRequest(new { error = "الشهر غير صالح." });
        if (year is < 2000 or > 2100) return BadRequest(new { error = "السنة غير صالحة." });

        var preview = await _payroll.PreviewAsync(year, month, academicYearId);
        return Ok(preview);
    }

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings()
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowView);
        // Resolves the connection factory from request services and opens a connection disposed
        // when the action ends, since GetSettingsAsync takes an open connection. Null is passed as
        // its second argument.
        await using var conn = HttpContext.RequestServices.GetRequiredService<MelroliaConnectionFactory>().CreateConnection();
        await conn.OpenAsync();
        var s = await _payroll.GetSettingsAsync(conn, null);
        return Ok(s);
    }

    [HttpGet("service-due")]
    public async Task<IActionResult> ServiceDue([FromQuery] DateTime? asOf)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowView);
        // Without asOf, the server's local date is used.
        var rows = await _payroll.GetServiceDueAsync(asOf ?? DateTime.Today);
        return Ok(rows);
    }

    [HttpPost("service-action")]
    public async Task<IActionResult> ApplyService([FromBody] ServiceActionRequest req)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowEdit);
        // Only the two listed kinds are accepted. Any other value, including null, returns 400
        // before the service is called.
        if (req.Kind is not ("stepUp" or "extraStepping")) return BadRequest(new { error = "الإجراء غير مدعوم." });
        try
        {
            // A missing effective date defaults to today, and the acting user id is passed on.
            var result = await _payroll.ApplyServiceActionAsync(req.StaffId, req.Kind, req.EffectiveDate ?? DateTime.Today, Uid());
            return Ok(new { result });
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    // ── تشغيلات الرواتب (قيود/أوامر الصرف) ──

    [HttpGet("runs")]
    public async Task<IActionResult> ListRuns([FromQuery] int? year)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowView);
        var rows = await _runs.ListRunsAsync(year);
        return Ok(rows);
    }

    [HttpGet("runs/{id:int}")]
    public async Task<IActionResult> GetRun(int id)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowView);
        // Unlike the other run actions, an InvalidOperationException here is read as a missing run
        // and mapped to 404.
        try { return Ok(await _runs.GetRunAsync(id)); }
        catch (InvalidOperationException ex) { return NotFound(new { error = ex.Message }); }
    }

    [HttpGet("runs/{id:int}/bank-transfer")]
    public async Task<IActionResult> BankTransfer(int id, [FromServices] MelroliaConnectionFactory db)
    {
        // Exporting bank transfers needs the Print right, not View.
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowPrint);
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        try
        {
            var export = await PayrollBankExport.BuildAsync(conn, id);
            return Ok(export);
        }
        catch (KeyNotFoundException ex) { return NotFound(new { error = ex.Message }); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpPost("runs")]
    public async Task<IActionResult> GenerateRun([FromBody] GenerateIraqiRunRequest req)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowAdd);
        try
        {
            // ReplaceExisting is handed to the service, which decides what happens when a run for
            // that period already exists.
            var r = await _runs.GenerateRunAsync(req.Year, req.Month, req.AcademicYearId, Uid(), req.ReplaceExisting);
            return Ok(r);
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpGet("runs/{id:int}/journal-preview")]
    public async Task<IActionResult> JournalPreview(int id)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowView);
        try
        {
            var lines = await _runs.PreviewJournalAsync(id);
            return Ok(lines);
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpPost("runs/{id:int}/post")]
    public async Task<IActionResult> PostRun(int id)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowProcess);
        try
        {
            // Posting returns the id of the journal entry the service created.
            var jeId = await _runs.PostRunAsync(id, Uid());
            return Ok(new { journalEntryID = jeId, message = "تم إنشاء قيد صرف الرواتب وترحيله." });
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpPost("runs/{id:int}/unpost")]
    public async Task<IActionResult> UnpostRun(int id, [FromBody] UnpostRunRequest? req)
    {
        // Unposting is guarded by the Delete right.
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowDelete);
        try
        {
            // The body is optional. With none, req is null and a null reason is passed.
            await _runs.UnpostRunAsync(id, Uid(), req?.Reason);
            return Ok(new { message = "تم إلغاء ترحيل التشغيل." });
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpDelete("runs/{id:int}")]
    public async Task<IActionResult> DeleteRun(int id)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowDelete);
        try
        {
            await _runs.DeleteRunAsync(id);
            return Ok(new { message = "تم حذف التشغيل." });
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpGet("service-cards")]
    public async Task<IActionResult> ServiceCards([FromQuery] bool activeOnly = true)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowView);
        var rows = await _cards.GetCardsAsync(activeOnly);
        return Ok(rows);
    }

    [HttpGet("reference")]
    public async Task<IActionResult> Reference()
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowView);
        var reference = await _cards.GetReferenceAsync();
        return Ok(reference);
    }

    [HttpPut("service-cards")]
    public async Task<IActionResult> SaveServiceCard([FromBody] SaveServiceCardRequest req)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowEdit);
        try
        {
            await _cards.SaveCardAsync(req, Uid());
            return Ok(new { message = "تم حفظ البطاقة." });
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpPut("settings")]
    public async Task<IActionResult> SaveSettings([FromBody] Dictionary<string, string> values)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowEdit);
        try
        {
            // Settings arrive as a string-to-string map, and the response reports how many entries
            // the service saved.
            var count = await _cards.SaveSettingsAsync(values, Uid());
            return Ok(new { saved = count, message = "تم حفظ الإعدادات." });
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpPut("scale")]
    public async Task<IActionResult> SaveScale([FromBody] SaveScaleRequest req)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowEdit);
        try
        {
            // Saves one nominal salary for a grade and step pair of the scale.
            await _cards.SaveScaleRowAsync(req.GradeNo, req.StepNo, req.NominalSalary, Uid());
            return Ok(new { message = "تم حفظ الراتب الاسمي." });
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpPut("certificates")]
    public async Task<IActionResult> SaveCertificate([FromBody] SaveCertificateRequest req)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionSchema.AllowEdit);
        try
        {
            // Saves the allowance percentage for one certificate code.
            await _cards.SaveCertificateAsync(req.CertCode, req.AllowancePercent, Uid());
            return Ok(new { message = "تم حفظ مخصصات الشهادة." });
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    private int Uid() => _permissions.GetUserId(HttpContext);
}
