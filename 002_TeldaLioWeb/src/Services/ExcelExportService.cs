/*
 * Builds an XLSX workbook in memory from a sequence of row dictionaries and returns its bytes.
 * Export writes one right-to-left worksheet with an optional merged title row and a styled header
 * row taken from the first row's keys. Each row becomes one line, with its values converted to
 * native cell types, and money columns get a thousands-separated number format. Save serializes
 * the workbook to a byte array.
 */
using System.IO;
using System.Text.Json;
using ClosedXML.Excel;

namespace TeldaLio.Web.Services;

/// <summary>
/// تصدير بيانات شاشات الويب إلى Excel (XLSX) برؤوس ملونة واتجاه من اليمين
/// لليسار الموافق للغة العربية، مع تنسيق رقمي اختياري لأعمدة المبالغ
/// (moneyColumns/moneyDecimals).
/// </summary>
public sealed class ExcelExportService
{
    public byte[] Export(
        IEnumerable<Dictionary<string, object?>> rows,
        string sheetName = "البيانات",
        string? title = null,
        IReadOnlyCollection<string>? moneyColumns = null,
        int? moneyDecimals = null)
    {
        // Money formatting is active only when at least one column name is given and moneyDecimals
        // is set, and names are matched case-sensitively. The format clamps the decimals to 0..6:
        // 2 gives "#,##0.00", 9 gives six zeros, and 0 or a negative value falls back to "#,##0".
        var money = moneyColumns is { Count: > 0 } && moneyDecimals is not null
            ? new HashSet<string>(moneyColumns) : null;
        var fmt = moneyDecimals is > 0
            ? "#,##0." + new string('0', Math.Clamp(moneyDecimals.Value, 0, 6))
            : "#,##0";

        using var wb = new XLWorkbook();
        wb.Style.Font.FontName = "Arial";
        var ws = wb.AddWorksheet(sheetName);
        ws.RightToLeft = true;

        // Rows are materialized once because the code needs the count and indexed access. With no
        // rows, the sheet holds only a placeholder message, with no title or header.
        var data = rows.ToList();
        if (data.Count == 0)
        {
            ws.Cell(1, 1).Value = "لا توجد بيانات";
            return Save(wb);
        }

        // Columns come only from the first row's keys. Keys missing from later rows become blank
        // cells, and extra keys in later rows are dropped.
        var headers = data[0].Keys.ToList();
        var headerRow = 1;

        if (title is not null)
        {
            ws.Cell(1, 1).Value = title;
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;
            // The title spans as many columns as there are headers and pushes the header row down
            // to row 2.
            ws.Range(1, 1, 1, headers.Count).Merge();
            ws.Cell(1, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRow = 2;
        }

        for (var c = 0; c < headers.Count; c++)
        {
            var cell = ws.Cell(headerRow, c + 1);
            cell.Value = headers[c];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(30, 64, 142);
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        for (var r = 0; r < data.Count; r++)
        {
            for (var c = 0; c < headers.Count; c++)
            {
                var raw = data[r].GetValueOrDefault(headers[c]);
                // JsonElement values are unwrapped so that they land as typed cells. An integral
                // number that fits in a long stays a long, any other number becomes a double, and
                // arrays or objects are written as their raw JSON text.
                if (raw is JsonElement je)
                {
                    raw = je.ValueKind switch
                    {
                        JsonValueKind.Number => je.TryGetInt64(out var l) ? l : je.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Null or JsonValueKind.Undefined => null,
                        JsonValueKind.String => je.GetString(),
                        _ => je.GetRawText()
                    };
                }
                var cell = ws.Cell(headerRow + 1 + r, c + 1);
                switch (raw)
                {
                    case null: cell.Value = Blank.Value; break;
                    case int i: cell.Value = i; break;
                    case long l: cell.Value = l; break;
                    case decimal m: cell.Value = (double)m; break;
                    case double d: cell.Value = d; break;
                    case bool b: cell.Value = b; break;
                    case DateTime dt:
                        cell.Value = dt;
                        cell.Style.DateFormat.Format = "dd-MM-yyyy hh:mm";
                        break;
                    default: cell.Value = raw.ToString(); break;
                }
                // The money format is applied only to values that are numeric after JSON
                // unwrapping, so text in a money column keeps the default format.
                if (money is not null && money.Contains(headers[c]) && raw is int or long or decimal or double)
                {
                    cell.Style.NumberFormat.Format = fmt;
                }
                // Odd indexes shade the second, fourth and later data rows, which gives
                // alternating stripes.
                if (r % 2 == 1)
                {
                    cell.Style.Fill.BackgroundColor = XLColor.FromArgb(240, 244, 255);
                }
            }
        }

        ws.Columns().AdjustToContents();
        // The bordered range runs from the header row through the last data row and leaves out the
        // title row.
        var tableRange = ws.Range(headerRow, 1, headerRow + data.Count, headers.Count);
        tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Hair;

        return Save(wb);
    }

    /// <summary>
    /// The workbook is saved to a memory stream and copied out as bytes before the caller's using
    /// statement disposes the workbook.
    /// </summary>
    private static byte[] Save(XLWorkbook wb)
    {
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }
}
