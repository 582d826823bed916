/*
 * Serves the student import wizard over HTTP: template downloads, a setup payload, file
 * validation, revalidation of edited rows and final execution. Every endpoint first checks a
 * permission on the FrmStudents form. Validate reads the uploaded Excel or CSV into rows and
 * notes. Revalidate and Execute take the rows posted back inline, so fixing a field does not
 * require uploading the file again. Options arrive as a JSON string on upload and as a typed body
 * afterward, and the invoice and auto fee modes also need insert permission on the Fees form.
 */
using System.Text.Json;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/school/students-import")]
[RequireFeature("Students")]
public sealed class StudentsImportController : ControllerBase
{
    private readonly StudentsImportService _importService;
    private readonly StudentService _studentService;
    private readonly PermissionService _permissions;

    /// <summary>
    /// Every endpoint checks its permission against this one form name, so changing it moves all
    /// import rights together.
    /// </summary>
    private const string Form = "FrmStudents";

    public StudentsImportController(
        StudentsImportService importService,
        StudentService studentService,
        PermissionService permissions)
    {
        _importService = importService;
        _studentService = studentService;
        _permissions = permissions;
    }

    // قالب Excel قياسي للطلاب القدامى
    [HttpGet("template")]
    public async Task<IActionResult> DownloadTemplate([FromQuery] int? yearId)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.ViewAction);
        var bytes = await _importService.BuildTemplateAsync(yearId);
        return File(bytes,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "students-import-template.xlsx");
    }

    // قالب CSV فارغ
    [HttpGet("template.csv")]
    public async Task<IActionResult> DownloadCsvTemplate()
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.ViewAction);
        var bytes = StudentsImportService.BuildCsvTemplate();
        return File(bytes, "text/csv; charset=utf-8", "students-import-template.csv");
    }

    // إعداد شاشة المعالج: السنوات النشطة + السنة المختارة + هيكل الجداول
    [HttpGet("setup")]
    public async Task<IActionResult> Setup([FromQuery] int? yearId)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.InsertAction);

        var years = await _studentService.GetActiveYearsAsync();
        // With no yearId the first active year's ID is used; if there are no active years, null is
        // passed on.
        var (year, stages) = await _importService.LoadStructureAsync(yearId ?? years.FirstOrDefault()?.ID);

        // تنفيذ الاستيراد الفعلي يتطلب الصلاحية نفسها المستخدمة في واجهة الطلاب
        var canExecute = await _permissions.HasPermissionAsync(Uid(), Form, PermissionCatalog.InsertAction);

        // maxRows matches the 2000-row cap that Validate and Revalidate enforce, while Execute
        // applies a lower cap of 200.
        return Ok(new
        {
            items = years,
            selectedYearId = year?.YearID,
            selectedYearName = year?.Name,
            stages,
            canExecute,
            maxRows = 2000
        });
    }

    // مرحلة التدقيق: الملف يُرسَل كوحدة واحدة فقط على هذا المسار.
    [HttpPost("validate")]
    [RequestSizeLimit(15 * 1024 * 1024)]
    public async Task<IActionResult> Validate([FromForm] IFormFile file, [FromForm] string options)
    {
        // The request body is limited to 15 * 1024 * 1024 = 15,728,640 bytes by the attribute
        // before this method runs, and an empty file is rejected below.
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.InsertAction);

        if (file == null || file.Length == 0)
            return BadRequest(new { message = "يجب اختيار ملف بصيغة Excel أو CSV." });

        // The fee permission is checked before the file is opened, so a fee mode the user may not
        // use fails without reading the upload.
        var opt = ParseOptions(options);
        await EnsureFeesAsync(opt);

        List<ImportRow> rows;
        List<string> notes;
        try
        {
            // Only an InvalidOperationException from ReadFile becomes a 400 carrying its message;
            // other exceptions propagate.
            await using var stream = file.OpenReadStream();
            (rows, notes) = StudentsImportService.ReadFile(stream, file.FileName);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }

        if (rows.Count == 0)
            return BadRequest(new { message = "الملف لا يحتوي أي صفوف بيانات." });
        if (rows.Count > 2000)
            return BadRequest(new { message = $"عدد الصفوف ({rows.Count}) يتجاوز الحد المسموح (2000)." });

        var result = await _importService.ValidateAsync(rows, opt, notes);
        return Ok(result);
    }

    // إعادة التدقيق بعد تصحيح ملف الخطأ:
    // الواجهة تُعيد الصفوف مضمّنة فنُعيد فحصها فقط — تصحيح حقل لا يتطلب إعادة رفع الملف.
    [HttpPost("revalidate")]
    public async Task<IActionResult> Revalidate([FromBody] ImportExecuteRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.InsertAction);
        if (req.Rows == null || req.Rows.Count == 0)
            return BadRequest(new { message = "لا توجد صفوف لإعادة فحصها." });
        if (req.Rows.Count > 2000)
            return BadRequest(new { message = "عدد الصفوف يتجاوز الحد المسموح (2000)." });
        await EnsureFeesAsync(req.Options);

        // Notes are passed as null because no file is read here; only the posted rows are checked.
        var result = await _importService.ValidateAsync(req.Rows, req.Options, null);
        return Ok(result);
    }

    // مرحلة التنفيذ.
    [HttpPost("execute")]
    public async Task<IActionResult> Execute([FromBody] ImportExecuteRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionCatalog.InsertAction);
        if (req.Rows == null || req.Rows.Count == 0)
            return BadRequest(new { message = "لا توجد صفوف للاستيراد." });
        // A file of 500 rows can pass validation with its 2000-row cap yet be rejected here if
        // sent in one request.
        if (req.Rows.Count > 200)
            return BadRequest(new { message = "عدد الصفوف يتجاوز حد التنفيذ (200)." });

        await EnsureFeesAsync(req.Options);
        var result = await _importService.ExecuteAsync(req, Uid());
        return Ok(result);
    }

    /// <summary>
    /// Web defaults make property matching case-insensitive, so a camelCase key such as feePlanMode
    /// binds to FeePlanMode.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A blank value, malformed JSON or the literal null all fall back to default options instead
    /// of failing the request; for example, an options value of "{" yields new ImportOptions().
    /// </summary>
    private static ImportOptions ParseOptions(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new ImportOptions();
        try
        {
            return JsonSerializer.Deserialize<ImportOptions>(json, Json) ?? new ImportOptions();
        }
        catch (JsonException)
        {
            return new ImportOptions();
        }
    }

    // السماح بالإنشاء عبر الاستيراد لا يكفي — إنشاء القسط مقيّد بصلاحيته.
    private async Task EnsureFeesAsync(ImportOptions opt)
    {
        // Only the FeeInvoice and FeeAuto modes trigger the extra insert check on the Fees form;
        // any other mode skips it.
        if (opt.FeePlanMode == ImportOptions.FeeInvoice || opt.FeePlanMode == ImportOptions.FeeAuto)
            await _permissions.EnsureAsync(Uid(), ModuleForms.Fees, PermissionCatalog.InsertAction);
    }

    private int Uid() => _permissions.GetUserId(HttpContext);
}
