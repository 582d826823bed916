/*
 * Turns a posted list of JSON rows into an .xlsx download. The body binds to ExportRequest and the
 * sheet name is cleaned. A decimals value is read from MoneyFormatService only when money columns
 * are listed. ExcelExportService then builds the bytes, which are returned as a spreadsheet file.
 */
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers;

[ApiController]
[Route("api/export")]
public sealed class ExportController : ControllerBase
{
    private readonly ExcelExportService _excel;
    private readonly MoneyFormatService _moneyFormat;

    public ExportController(ExcelExportService excel, MoneyFormatService moneyFormat)
    {
        _excel = excel;
        _moneyFormat = moneyFormat;
    }

    /// <summary>
    /// Replaces each of : \ / ? * [ ] with a space, strips apostrophes and spaces at the ends,
    /// falls back to "Sheet1" when nothing is left and cuts to 31 characters. For example, " Q1/Q2
    /// " is trimmed to "Q1/Q2" and then becomes "Q1 Q2".
    /// </summary>
    private static string SafeSheetName(string? sheet)
    {
        var s = string.IsNullOrWhiteSpace(sheet) ? "Sheet1" : sheet.Trim();
        foreach (var c in ":\\/?*[]") s = s.Replace(c, ' ');
        s = s.Trim('\'').Trim();
        if (s.Length == 0) s = "Sheet1";
        return s.Length <= 31 ? s : s[..31];
    }

    [HttpPost]
    public async Task<IActionResult> ExportJson([FromBody] ExportRequest req)
    {
        // قالب پول فقط برای با خبر کردن اکسل از ستون‌های پول است.
        // نباید export را شکست بدهد؛ پس خراب بودن تنظیمات قالب
        // فقط ستون‌های پول را بی‌قالب می‌گذارد، نه کل اکسل را.
        int? decimals = null;
        if (req.MoneyColumns is { Count: > 0 })
        {
            // Only InvalidOperationException leaves decimals null; any other exception still fails
            // the request.
            try { decimals = (await _moneyFormat.GetAsync()).Decimals; }
            catch (InvalidOperationException) { decimals = null; }
        }

        var bytes = _excel.Export(req.Rows, SafeSheetName(req.Sheet), req.Title, req.MoneyColumns, decimals);
        // A null FileName gives "export.xlsx".
        var name  = (req.FileName ?? "export") + ".xlsx";
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", name);
    }
}

public sealed record ExportRequest(
    string? Title,
    string? Sheet,
    string? FileName,
    List<Dictionary<string, object?>> Rows,
    List<string>? MoneyColumns = null);
