using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// فلتر فترة الاستحقاق عند إنشاء/تعديل جدولة أقساط.
/// مصدر فترة الاستحقاق: جدول academicyears فقط (DateFrom/DateTo).
/// مسموح: (شهر قبل DateFrom) … (6 أشهر بعد DateTo).
/// </summary>
public static class InstallmentDueBounds
{
    /// <summary>
    /// Min and Max are whole dates, a month before the year's start and six months after its end,
    /// both inclusive.
    /// </summary>
    public sealed record Bounds(DateTime Min, DateTime Max, string YearName);

    public static async Task<Bounds?> GetAsync(DbConnection conn, DbTransaction? tx, int academicYearId)
    {
        await using var cmd = conn.CreateCommand("select DateFrom, DateTo, Name from academicyears where AcademicYearID=@y", tx);
        cmd.Parameters.AddWithValue("@y", academicYearId);
        await using var r = await cmd.ExecuteReaderAsync();
        // A missing year or an unset start or end date yields null, which Check treats as no
        // limit, so the due date passes.
        if (!await r.ReadAsync() || r.IsDBNull(0) || r.IsDBNull(1)) return null;
        var from = Convert.ToDateTime(r.GetValue(0)).Date;
        var to = Convert.ToDateTime(r.GetValue(1)).Date;
        // AddMonths clamps to the month's last day; for example an end of 31 August gives a Max of
        // 28 or 29 February.
        return new Bounds(from.AddMonths(-1), to.AddMonths(6), r.GetString(2));
    }

    /// <summary>رسالة خطأ إن خرج due_date عن الفترة (أو null إن ضمنها/غير محدودة السنة).</summary>
    public static string? Check(Bounds? b, DateTime due)
        => b != null && (due.Date < b.Min || due.Date > b.Max)
            ? $"تاريخ الاستحقاق {due:yyyy-MM-dd} خارج فترة السنة الدراسية «{b.YearName}» ({b.Min:yyyy-MM-dd} — {b.Max:yyyy-MM-dd})."
            : null;

    /// <summary>تحقق جماعي داخل نفس الترانزكشن قبل أي كتابة؛ يرمي على أول خارج.</summary>
    public static async Task EnsureAsync(DbConnection conn, DbTransaction? tx, int academicYearId, IEnumerable<DateTime> dues)
    {
        // Bounds are read once through the same transaction, and the first out-of-range date
        // throws; an empty list passes.
        var b = await GetAsync(conn, tx, academicYearId);
        foreach (var d in dues)
        {
            var msg = Check(b, d);
            if (msg != null) throw new InvalidOperationException(msg);
        }
    }
}
