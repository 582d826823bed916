/*
 * Loads a teacher dashboard from the database: it maps a user to a staff id, lists all staff, and
 * builds one staff member's profile, assignments for a year, current timetable and counts.
 * GetDashboardAsync resolves the user first and hands off to GetDashboardByStaffAsync. That method
 * opens one connection and passes it to the private timetable and stats helpers, so its queries
 * run one after another on it. GetClassStudentsAsync checks the staff member's assignments in a
 * class before returning the enrolled students. Each public method opens its own connection and
 * disposes it on return; only the factory is kept between calls.
 */
using TeldaLio.Web.Data;
using System.Data.Common;
namespace TeldaLio.Web.Services.School;

public sealed class TeacherDashboardService(MelroliaConnectionFactory db)
{
    /// <summary>
    /// Every method gets a fresh connection from this factory and opens it itself.
    /// </summary>
    private readonly MelroliaConnectionFactory _db = db;

    public async Task<int?> GetStaffIdForUserAsync(int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // A user mapped to several staff rows still yields one id, because LIMIT 1 stops at the
        // first row returned.
        await using var cmd = conn.CreateCommand(@"
SELECT staff_id
FROM icc_staff_user_map
WHERE user_entry_id = @uid
LIMIT 1");
        cmd.Parameters.AddWithValue("@uid", userId);
        var v = await cmd.ExecuteScalarAsync();
        // Both a missing row and a NULL staff_id come back as null, which GetDashboardAsync treats
        // as "no dashboard".
        return v is null or DBNull ? null : Convert.ToInt32(v);
    }

    public async Task<IReadOnlyList<TeacherOption>> ListTeachersAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Returns every staff row unfiltered, sorted by staffNameAra.
        await using var cmd = conn.CreateCommand(@"
SELECT staffCode, staffNameAra, staffNo, staffPosition
FROM icc_staff
ORDER BY staffNameAra");
        var list = new List<TeacherOption>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new TeacherOption(
                r.Int("staffCode"),
                r.Text("staffNameAra"),
                r.Text("staffNo"),
                r.Text("staffPosition")
            ));
        }
        return list;
    }

    public async Task<TeacherDashboardData?> GetDashboardAsync(int userId, int yearId)
    {
        var staffId = await GetStaffIdForUserAsync(userId);
        // A user with no staff mapping gets null without any further query running.
        if (staffId is null) return null;
        return await GetDashboardByStaffAsync(staffId.Value, yearId);
    }

    public async Task<TeacherDashboardData?> GetDashboardByStaffAsync(int staffId, int yearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        StaffInfo? staff;
        await using (var cmd = conn.CreateCommand(@"
SELECT s.staffCode, s.staffNameAra, s.staffNo, s.staffType, s.staffPhone, s.staffEmail, s.staffSpecialization
FROM icc_staff s
WHERE s.staffCode = @staffId
LIMIT 1"))
        {
            cmd.Parameters.AddWithValue("@staffId", staffId);
            await using var r = await cmd.ExecuteReaderAsync();
            // An unknown staff code also returns null, before the assignment, timetable and stats
            // queries run.
            if (!await r.ReadAsync()) return null;
            staff = new StaffInfo(
                r.Int("staffCode"),
                r.Text("staffNameAra"),
                r.Text("staffNo"),
                r.Text("staffType"),
                r.IsDBNull(r.GetOrdinal("staffEmail")) ? null : r.Text("staffEmail"),
                r.IsDBNull(r.GetOrdinal("staffPhone")) ? null : r.Text("staffPhone"),
                r.IsDBNull(r.GetOrdinal("staffSpecialization")) ? null : r.Text("staffSpecialization")
            );
        }

        var assignments = new List<TeacherAssignment>();
        // The LEFT JOINs keep an assignment row even when its subject or section row is missing.
        // Rows are limited to this staff member and year, sorted by section and then subject name.
        await using (var cmd = conn.CreateCommand(@"
SELECT ss.section_assgID, ss.year_id, ss.subject_id, subj.engSubj, subj.subjectName,
       ss.class_id, ss.is_required, ss.weekly_hours, ss.grade_id,
       class.className, class.gradeName,
       sec.section_id, sec.section_name
FROM icc_section_staff ss
LEFT JOIN icc_subjects subj ON subj.subjectCode = ss.subject_id
LEFT JOIN icc_section class ON class.section_id = ss.section_id
LEFT JOIN icc_section sec ON sec.section_id = ss.section_id
WHERE ss.staff_id = @staffId AND ss.year_id = @yearId
ORDER BY ss.section_id, subj.subjectName"))
        {
            cmd.Parameters.AddWithValue("@staffId", staff.StaffID);
            cmd.Parameters.AddWithValue("@yearId", yearId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                assignments.Add(new TeacherAssignment(
                    r.Int("section_assgID"),
                    r.Text("gradeName"),
                    r.Text("className"),
                    r.Text("section_name"),
                    r.Text("engSubj"),
                    r.Text("subjectName"),
                    r.Int("weekly_hours"),
                    r.Int("is_required") == 1,
                    r.IsDBNull(r.GetOrdinal("class_id")) ? null : r.Int("class_id"),
                    r.IsDBNull(r.GetOrdinal("section_id")) ? null : r.Int("section_id"),
                    r.IsDBNull(r.GetOrdinal("grade_id")) ? null : r.Int("grade_id")
                ));
            }
        }

        // Each earlier reader is disposed when its using block ends. The timetable and stats
        // commands can therefore reuse this open connection one at a time.
        var timetable = await GetTimetableAsync(conn, staff.StaffID, yearId);
        var stats = await GetTeacherStatsAsync(conn, staff.StaffID, yearId);
        return new TeacherDashboardData(staff, yearId, assignments, timetable, stats);
    }

    /// <summary>
    /// Keeps rows whose sst_to_date is NULL or not yet past at the database's NOW(), sorted by week
    /// day code and then start time.
    /// </summary>
    private static async Task<List<TimetableEntry>> GetTimetableAsync(DbConnection conn, int staffId, int yearId)
    {
        try
        {
            await using var cmd = conn.CreateCommand(@"
SELECT sst_section_staff_timetableID, section_staff_assgID, timetable_id, week_day_code,
       subject_id, staff_id, startTime, endTime, sst_to_date, subjectName, className, sectionName, roomName
FROM icc_section_staff_timetable
WHERE staff_id = @staffId
  AND (sst_to_date IS NULL OR sst_to_date >= NOW())
ORDER BY week_day_code, startTime");
            cmd.Parameters.AddWithValue("@staffId", staffId);
            cmd.Parameters.AddWithValue("@yearId", yearId);
            var list = new List<TimetableEntry>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new TimetableEntry(
                    r.Int("sst_section_staff_timetableID"),
                    r.Int("week_day_code"),
                    r.Int("timetable_id"),
                    r.IsDBNull(r.GetOrdinal("startTime")) ? null : r.Text("startTime"),
                    r.IsDBNull(r.GetOrdinal("endTime")) ? null : r.Text("endTime"),
                    r.Text("subjectName"),
                    r.Text("className"),
                    r.Text("sectionName"),
                    r.Text("roomName")
                ));
            }
            return list;
        }
        catch
        {
            // Any exception in this query yields an empty list, so the dashboard is still built
            // without a timetable.
            return new List<TimetableEntry>();
        }
    }

    /// <summary>
    /// Counts for the dashboard in one round trip, limited to the year: subjects, classes, pupils
    /// taught and weekly hours.
    /// </summary>
    private static async Task<TeacherStats> GetTeacherStatsAsync(DbConnection conn, int staffId, int yearId)
    {
        // Each column is its own scalar subquery. COALESCE turns SUM over no rows into 0. In
        // student_count, an assignment with a NULL section_id matches every section of its class,
        // so class 5 with no section covers all of class 5 that year, while class 5 with section 2
        // covers only section 2. COUNT DISTINCT counts a student reached by two assignments once.
        await using var cmd = conn.CreateCommand(@"
SELECT
  (SELECT COUNT(DISTINCT section_assgID) FROM icc_section_staff WHERE staff_id = @staffId AND year_id = @yearId) as assignment_count,
  (SELECT COUNT(DISTINCT subject_id) FROM icc_section_staff WHERE staff_id = @staffId AND year_id = @yearId) as subject_count,
  (SELECT COUNT(DISTINCT class_id) FROM icc_section_staff WHERE staff_id = @staffId AND year_id = @yearId) as class_count,
  (SELECT COUNT(*) FROM icc_section_staff_timetable WHERE staff_id = @staffId AND (sst_to_date IS NULL OR sst_to_date >= NOW())) as timetable_count,
  (SELECT COUNT(DISTINCT se.student_id) FROM icc_section_student se JOIN icc_section_staff ss ON ss.class_id = se.class_id AND (ss.section_id IS NULL OR ss.section_id = se.section_id)
   WHERE ss.staff_id = @staffId AND ss.year_id = @yearId AND se.student_year = @yearId) as student_count,
  (SELECT COALESCE(SUM(weekly_hours), 0) FROM icc_section_staff WHERE staff_id = @staffId AND year_id = @yearId) as weekly_hours");
        cmd.Parameters.AddWithValue("@staffId", staffId);
        cmd.Parameters.AddWithValue("@yearId", yearId);
        await using var r = await cmd.ExecuteReaderAsync();
        // Without a result row all four counts are zero. Only four of the six selected columns go
        // into TeacherStats.
        if (!await r.ReadAsync()) return new TeacherStats(0, 0, 0, 0);
        return new TeacherStats(
            r.Int("subject_count"),
            r.Int("class_count"),
            r.Int("student_count"),
            r.Int("weekly_hours")
        );
    }

    /// <summary>
    /// Students enrolled in one class for this teacher. The caller's distinct
    /// section_id list for the class is loaded first; a teacher with no
    /// assignment in the class gets UnauthorizedAccessException, as does one
    /// requesting a section outside that list unless an assignment without a
    /// section exists. When sectionId is null and every assignment carries a
    /// section, the query is limited to the teacher's sections.
    /// </summary>
    public async Task<List<TeacherClassStudent>> GetClassStudentsAsync(int staffId, int yearId, int classId, int? sectionId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Nullable entries keep assignments that carry no section, which later widen access to the
        // whole class.
        var sectionIds = new List<int?>();
        await using (var sectionsCmd = conn.CreateCommand(@"
SELECT DISTINCT section_id
FROM icc_section_staff
WHERE staff_id = @staffId AND year_id = @yearId AND class_id = @classId"))
        {
            sectionsCmd.Parameters.AddWithValue("@staffId", staffId);
            sectionsCmd.Parameters.AddWithValue("@yearId", yearId);
            sectionsCmd.Parameters.AddWithValue("@classId", classId);
            await using var r = await sectionsCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                sectionIds.Add(r.IsDBNull(0) ? null : r.GetInt32(0));
            }
        }

        // No assignment at all in this class and year means the caller may not list its students.
        if (sectionIds.Count == 0)
        {
            throw new UnauthorizedAccessException(
                "Staff member has no assignment in this class for the requested year.");
        }
        var hasNullSection = sectionIds.Any(x => x is null);
        var nonNullSections = sectionIds.Where(x => x is not null).Select(x => x!.Value).Distinct().ToList();
        // With sections [null], any requested section passes. With [3, 4], a request for 5 throws
        // and a request for 3 passes.
        if (sectionId is not null && !hasNullSection && !nonNullSections.Contains(sectionId.Value))
        {
            throw new UnauthorizedAccessException(
                "Staff member is not assigned to the requested section.");
        }

        // A requested section 3 becomes "AND se.section_id = @sectionId". With no request, a NULL
        // section gives no filter (the whole class), and sections [3, 4] give "AND se.section_id
        // IN (3,4)", written from the integer ids read above.
        var sectionFilter = sectionId is not null
            ? "AND se.section_id = @sectionId"
            : hasNullSection
                ? ""
                : "AND se.section_id IN (" + string.Join(",", nonNullSections) + ")";

        // Results are sorted by full_name_eng, a column used only for ordering and not returned.
        await using var cmd = conn.CreateCommand(@"
SELECT se.enrollment_id, se.student_id, stud.full_name, stud.student_code, se.section_name
FROM icc_section_student se
JOIN icc_student stud ON stud.studentCode = se.student_id
WHERE se.student_year = @yearId AND se.class_id = @classId " + sectionFilter + @"
ORDER BY stud.full_name_eng");
        cmd.Parameters.AddWithValue("@yearId", yearId);
        cmd.Parameters.AddWithValue("@classId", classId);
        // @sectionId is bound only in the one branch whose filter text refers to it.
        if (sectionId is not null)
        {
            cmd.Parameters.AddWithValue("@sectionId", sectionId.Value);
        }

        var list = new List<TeacherClassStudent>();
        await using var r2 = await cmd.ExecuteReaderAsync();
        while (await r2.ReadAsync())
        {
            list.Add(new TeacherClassStudent(
                r2.Int("enrollment_id"),
                r2.Int("student_id"),
                r2.Text("full_name"),
                r2.Text("student_code"),
                r2.Text("section_name")
            ));
        }
        return list;
    }
}
