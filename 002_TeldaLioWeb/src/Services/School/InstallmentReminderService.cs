/*
 * Finds installments that are due and still have a balance, groups them per student, and turns
 * each group into a reminder for the guardian with a normalized phone and an optional skip reason.
 * BuildAsync opens one connection, reads the school name and the currency decimals first, then
 * runs the grouped query and builds each message through BuildMessage. A target whose phone is
 * missing or fails normalization stays in the batch but carries a skip reason. Nothing is sent
 * here; callers get the batch with ready and skipped counts.
 */
using System.Data.Common;
using System.Linq;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

/// <summary>A prepared reminder for one student's parent/guardian.</summary>
public sealed record ReminderTarget(
    int StudentID, string StudentCode, string StudentName, string GuardianName,
    string? RawPhone, string? Phone, int DueCount, decimal DueAmount, DateTime? EarliestDue,
    string? Message, string? SkipReason);

/// <summary>
/// Total always equals Ready plus Skipped, and Targets holds the skipped entries as well.
/// </summary>
public sealed record ReminderBatch(int Total, int Ready, int Skipped, IReadOnlyList<ReminderTarget> Targets);

/// <summary>
/// Builds Arabic late-installment reminders: unpaid/partial installments with due date ≤ today
/// (optionally overdue-only), grouped per student, each with a personalised Arabic message for the guardian
/// (👨‍👩‍👧 {guardian}, 🎓 {student}, 🧾 {N}, 💰 amount, 📅 earliest due, 🏫 {schoolName}).
/// </summary>
public sealed class InstallmentReminderService
{
    private readonly MelroliaConnectionFactory db;
    public InstallmentReminderService(MelroliaConnectionFactory db) => this.db = db;

    /// <summary>
    /// The limit caps how many students are returned, not how many installments, and students with
    /// the oldest due date come first. When onlyOverdue is true, installments due exactly today are
    /// left out.
    /// </summary>
    public async Task<ReminderBatch> BuildAsync(bool onlyOverdue, int limit = 200)
    {
        await using DbConnection conn = db.CreateConnection();
        await conn.OpenAsync();
        string? schoolName = await GetSchoolNameAsync(conn);
        int decimals = await BaseCurrency.DecimalsAsync(conn);

        // The balance test drops installments whose paid amount already covers the amount,
        // whatever their status. For example, installments of 100 with 40 paid and 50 with 0 paid
        // give DueCount 2 and DueAmount 110. Only a fixed SQL fragment is interpolated, and the
        // limit is passed as a parameter.
        string sql = $"""
            SELECT st.StudentID, st.StudentCode, st.StudentName,
                   NULLIF(TRIM(st.FatherName),'') AS GuardianName,
                   COALESCE(NULLIF(TRIM(st.FatherPhone),''), NULLIF(TRIM(st.ParentPhone),'')) AS RawPhone,
                   COUNT(*) AS DueCount, COALESCE(SUM(i.Amount-i.PaidAmount),0) AS DueAmount,
                   MIN(i.DueDate) AS EarliestDue
            FROM school_Installments i
            JOIN school_Students st ON st.StudentID = i.StudentID
            WHERE i.Status IN ('Unpaid','Partial') AND (i.Amount - i.PaidAmount) > 0
              AND i.DueDate <= CURDATE()
              {(onlyOverdue ? "AND i.DueDate < CURDATE()" : "")}
            GROUP BY st.StudentID, st.StudentCode, st.StudentName, st.FatherName, st.FatherPhone, st.ParentPhone
            ORDER BY MIN(i.DueDate)
            LIMIT @limit
            """;
        await using DbCommand cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("@limit", limit);
        var targets = new List<ReminderTarget>();
        await using (DbDataReader r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                // In the SQL, RawPhone is the trimmed father phone, or the trimmed parent phone if
                // that is blank, or NULL.
                string? raw = r.IsDBNull(r.GetOrdinal("RawPhone")) ? null : DbRows.Text(r, "RawPhone");
                string? phone = NotificationDispatchService.NormalizePhone(raw);
                string student = DbRows.Text(r, "StudentName");
                string? guardian = DbRows.Text(r, "GuardianName");
                int count = DbRows.Int(r, "DueCount");
                decimal amount = DbRows.Decimal(r, "DueAmount");
                DateTime? earliest = r.IsDBNull(r.GetOrdinal("EarliestDue")) ? null : r.GetDateTime(r.GetOrdinal("EarliestDue"));
                string? skip = null;
                // A blank raw phone takes precedence, so the invalid-number reason only applies
                // when a number exists but normalization returns null.
                if (string.IsNullOrWhiteSpace(raw)) skip = "لا يوجد هاتف مسجّل";
                else if (phone is null) skip = "رقم الهاتف غير صالح";

                // The message is built even for skipped targets, so it can still be shown.
                targets.Add(new ReminderTarget(
                    DbRows.Int(r, "StudentID"), DbRows.Text(r, "StudentCode"), student, guardian,
                    raw, phone, count, amount, earliest,
                    BuildMessage(guardian, student, count, amount, earliest, schoolName, decimals), skip));
            }
        }
        // A target counts as ready only when it has no skip reason.
        int ready = targets.Count(t => t.SkipReason is null);
        return new ReminderBatch(targets.Count, ready, targets.Count - ready, targets);
    }

    private static string BuildMessage(string? guardian, string student, int count, decimal amount,
        DateTime? earliest, string? schoolName, int moneyDecimals)
    {
        // A missing or blank guardian name is replaced with a generic guardian term.
        string g = string.IsNullOrWhiteSpace(guardian) ? "ولي الأمر" : guardian;
        var lines = new List<string>
        {
            $"👨‍👩‍👧 الأهل: {g}",
            "",
            "عندكم تنبيه عن التزامات مالية مطلوب دفعها مع اقتراب الموعد 📌",
            "لهذا السبب يُرجى مراجعة المحاسبة 💉",
            $"🎓 الطالب: {student}",
            $"🧾 عدد الأقساط غير المدفوعة: {count}",
            $"💰 نسبة المبالغ: {BaseCurrency.Format(amount, moneyDecimals)}"
        };
        // The earliest-due line is omitted when the date is null.
        if (earliest.HasValue) lines.Add($"📅 أقدم استحقاق: {earliest:yyyy-MM-dd}");

        lines.Add("");
        lines.Add("رجاءً تسديد الأقساط في مواعيدها لتجنّب أي إزعاج أو رسوم تأخير عند اقتراب الموعد.");
        lines.Add("🏫 " + schoolName);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The school name comes from the row with the lowest SchoolInfoID. Any read error is logged
    /// and replaced by the fallback name, so a failure here does not stop the batch from being
    /// built.
    /// </summary>
    private static async Task<string?> GetSchoolNameAsync(DbConnection conn)
    {
        try
        {
            await using DbCommand cmd = conn.CreateCommand("SELECT SchoolName FROM school_SchoolInfo ORDER BY SchoolInfoID ASC LIMIT 1");
            object? v = await cmd.ExecuteScalarAsync();
            string? name = v == null || v is DBNull ? null : Convert.ToString(v);
            // A missing or blank school name falls back to "TeldaLio" so the signature line is
            // never empty.
            return string.IsNullOrWhiteSpace(name) ? "TeldaLio" : name;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("installments.school-name.read: " + ex.Message);
            return "TeldaLio";
        }
    }
}
