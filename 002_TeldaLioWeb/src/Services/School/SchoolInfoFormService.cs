/*
 * Gathers everything for one school-info form in a single call: GetAsync opens one connection and
 * runs four queries in turn on it. The queries fetch the year's name, per-grade section counts,
 * active staff with any leave running today, and the year's status-4 leaves. Their results go into
 * one SchoolInfoForm. Num and Date are the NULL-tolerant readers used for the count and date
 * columns.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

/// <summary>Data behind the compact full-school info forms (اطلاعات مدرسه ۱/۲):
/// grade make-up, active personnel, and the year's approved leaves.</summary>
public sealed class SchoolInfoFormService
{
    private readonly MelroliaConnectionFactory _db;

    public SchoolInfoFormService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// Each command and reader is disposed before the next query starts. The staff query ignores
    /// yearId and always lists every active staff member.
    /// </summary>
    public async Task<SchoolInfoForm> GetAsync(int yearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var yearName = "";
        await using (var cmd = conn.CreateCommand(@"SELECT fiscal_year_name FROM fiscal_years WHERE fiscal_year_id=@y"))
        {
            cmd.Parameters.AddWithValue("@y", yearId);
            // A missing year row gives null, and a NULL name gives DBNull, whose ToString is
            // empty, so both end as "".
            yearName = (await cmd.ExecuteScalarAsync())?.ToString() ?? "";
        }

        var grades = new List<GradeCount>();
        // Because the section filters sit in the ON clause of the LEFT JOIN, active grades with no
        // matching sections still appear, with classes 0 and NULL sums that Num turns into 0. The
        // sums count section rows, not pupils: two boy sections and one girl section give boys 2,
        // girls 1, total 3.
        await using (var cmd = conn.CreateCommand(@"
SELECT gl.grade_name,
       COUNT(DISTINCT s.section_id) AS classes,
       SUM(s.section_sex='پسر') AS boys,
       SUM(s.section_sex='دختر') AS girls,
       SUM(s.section_sex IN ('پسر','دختر')) AS total
FROM grade_level_years gly
JOIN grade_levels gl USING(grade_level_id)
LEFT JOIN sections s ON s.grade_level_id=gl.grade_level_id AND s.fiscal_year_id=@y AND s.reference=4
WHERE gly.fiscal_year_id=@y AND gly.grade_is_active=1
GROUP BY gl.grade_level_order,gl.grade_name ORDER BY gl.grade_level_order"))
        {
            cmd.Parameters.AddWithValue("@y", yearId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                grades.Add(new GradeCount(DbRows.Text(r, "grade_name"),
                    Num(r, "classes"), Num(r, "total"), Num(r, "boys"), Num(r, "girls")));
        }

        var staff = new List<StaffBrief>();
        // The leave subquery tests today's date rather than the chosen year, and LIMIT 1 keeps one
        // row when leaves overlap. COALESCE makes a typeless leave return '' so it stays distinct
        // from NULL, which means no leave.
        await using (var cmd = conn.CreateCommand(@"
SELECT s.staff_name,s.staff_type,ss.item_name AS type_name,s.staff_job,s.staff_qualification,
       sub.item_name AS specialty,s.staff_gender,s.staff_phone,s.staff_birth_date,s.staff_first_appointment,
       s.staff_school_start_date,s.staff_address,
       (SELECT COALESCE(t.item_name,'') FROM staff_leave ls LEFT JOIN system_settings_items t ON t.item_id=ls.leave_type_id AND t.item_group='t'
        WHERE ls.staff_id=s.staff_id AND ls.leave_status=4 AND CURDATE() BETWEEN ls.leave_date_from AND ls.leave_date_to LIMIT 1) AS leave_name
FROM staffs s
LEFT JOIN system_settings_items ss ON ss.item_id=s.staff_type AND ss.item_group='f'
LEFT JOIN subjects sub ON sub.subject_id=s.staff_specialty_subject_id
WHERE s.staff_is_active=1
ORDER BY s.staff_type,s.staff_id"))
        {
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Only NULL means not on leave; an empty string still sets the on-leave flag
                // below, with a blank leave name.
                var leave = r.IsDBNull(r.GetOrdinal("leave_name")) ? null : DbRows.Text(r, "leave_name");
                staff.Add(new StaffBrief(
                    DbRows.Text(r, "staff_name"), DbRows.Text(r, "staff_type"),
                    StaffLoadService.TypeNames.GetValueOrDefault(DbRows.Text(r, "staff_type"), DbRows.Text(r, "staff_type")),
                    DbRows.Text(r, "staff_job"), DbRows.Text(r, "staff_qualification"), DbRows.Text(r, "specialty"),
                    DbRows.Text(r, "staff_gender"), DbRows.Text(r, "staff_phone"), DbRows.Text(r, "staff_address"),
                    Date(r, "staff_birth_date"), Date(r, "staff_first_appointment"), Date(r, "staff_school_start_date"),
                    leave != null, leave));
            }
        }

        var leaves = new List<LeaveBrief>();
        // The inner join to staffs drops leave rows whose staff row is missing, and rows come
        // oldest start date first.
        await using (var cmd = conn.CreateCommand(@"
SELECT s.staff_name,ls.leave_reason,ls.leave_date_from,ls.leave_date_to,ls.leave_days,t.item_name AS leave_type
FROM staff_leave ls
JOIN staffs s ON s.staff_id=ls.staff_id
LEFT JOIN system_settings_items t ON t.item_id=ls.leave_type_id AND t.item_group='t'
WHERE ls.fiscal_year_id=@y AND ls.leave_status=4
ORDER BY ls.leave_date_from"))
        {
            cmd.Parameters.AddWithValue("@y", yearId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                leaves.Add(new LeaveBrief(
                    DbRows.Text(r, "staff_name"), DbRows.Text(r, "leave_type"),
                    DbRows.DateVal(r, "leave_date_from"), DbRows.DateVal(r, "leave_date_to"),
                    DbRows.Int(r, "leave_days"), DbRows.Text(r, "leave_reason")));
        }

        return new SchoolInfoForm(yearName, grades, staff, leaves);
    }

    /// <summary>
    /// NULL reads as 0, and Convert.ToInt32 accepts the wider numeric types that COUNT and SUM can
    /// return.
    /// </summary>
    private static int Num(DbDataReader r, string col) =>
        r.IsDBNull(r.GetOrdinal(col)) ? 0 : Convert.ToInt32(r.GetValue(r.GetOrdinal(col)));

    /// <summary>
    /// NULL dates stay null instead of reaching GetDateTime, which would throw on them.
    /// </summary>
    private static DateTime? Date(DbDataReader r, string col) =>
        r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetDateTime(r.GetOrdinal(col));
}
