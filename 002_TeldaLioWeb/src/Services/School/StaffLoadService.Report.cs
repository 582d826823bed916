/*
 * Builds a per-year teaching-load report for active staff. GetAsync opens one connection and runs
 * four reads on it in turn: the Staff- settings map, the year name, the staff list (optionally of
 * one type), and the year's current subject assignments grouped by staff ID. It then joins the two
 * lists in memory, sums each member's planned and scheduled hours, grades the planned sum against
 * the setting for their type within a tolerance, and totals the rows into a summary. The small
 * reader helpers turn NULL columns into "", null or, for I, an exception.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// One staff member with their teaching-load figures.
/// <list type="bullet">
/// <item>PlannedHours: the planned hours summed over their current subject assignments.</item>
/// <item>ScheduledHours: the scheduled hours summed over the same assignments.</item>
/// </list>
/// LoadStatus compares PlannedHours with the hours prescribed for the post. Staff types outside
/// the teaching set are not compared.
/// </summary>
public sealed record StaffLoadRow(
    int StaffID, string Code, string Name, string StaffType, string StaffTypeLabel,
    string Department, string Phone, int? SpecialtyID, string Specialty,
    int PlannedHours, int ScheduledHours, int PrescribedHours, int Variance,
    string LoadStatus, bool SpecialtyMismatch, IReadOnlyList<StaffLoadLine> Lines,
    string Email, DateTime? HireDate, DateTime? LeaveDate, DateTime? ContractEnd,
    string Notes);

/// <summary>
/// Totals over the report rows; Teaching plus NonTeaching always equals TotalStaff, and rows marked
/// "N/A" or "Not prescribed" count in none of Over, Under or Matching.
/// </summary>
public sealed record StaffLoadSummary(
    int TotalStaff, int Teaching, int NonTeaching,
    int PlannedHours, int ScheduledHours,
    int Over, int Under, int Matching, int Mismatches);

/// <summary>
/// PrescribedByType is the whole settings map with the "Staff-" prefix removed, so it can hold keys
/// that are not staff types.
/// </summary>
public sealed record StaffLoadReport(
    string YearName, IReadOnlyList<StaffLoadRow> Rows, StaffLoadSummary Summary,
    IReadOnlyDictionary<string, int> PrescribedByType);

/// <summary>
/// Staff & teaching-load report. Compares each staff member's planned teaching hours with the
/// hours prescribed for their post, and flags a teacher teaching outside their specialty.
/// </summary>
public sealed class StaffLoadService(MelroliaConnectionFactory db)
{
    /// <summary>
    /// A NULL value is not mapped here and makes Convert.ToInt32 throw; NI is the nullable variant.
    /// </summary>
    private static int I(DbDataReader r, string c) => Convert.ToInt32(r.GetValue(r.GetOrdinal(c)));
    private static string S(DbDataReader r, string c)
    {
        var i = r.GetOrdinal(c);
        return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)) ?? "";
    }

    private static DateTime? ND(DbDataReader r, string col) =>
        r.IsDBNull(r.GetOrdinal(col)) ? null : r.GetDateTime(r.GetOrdinal(col));

    private static int? NI(DbDataReader r, string c)
    {
        var i = r.GetOrdinal(c);
        return r.IsDBNull(i) ? null : Convert.ToInt32(r.GetValue(i));
    }

    /// <summary>
    /// Display labels keyed case-insensitively by type code; a type not listed here is shown by its
    /// raw code.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TypeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    { ["Teacher"] = "Teacher", ["Principal"] = "Principal", ["VicePrincipal"] = "Vice principal",
      ["PExpert"] = "Physical education", ["Admin"] = "Admin", ["Facilities"] = "Facilities",
      ["Security"] = "Security", ["Transport"] = "Transport" };

    /// <summary>
    /// Only these five types have their load graded; Facilities, Security, Transport and any
    /// unlisted type get "N/A" and count as non-teaching.
    /// </summary>
    private static readonly HashSet<string> Teaching = new(StringComparer.OrdinalIgnoreCase)
    { "Principal", "VicePrincipal", "PExpert", "Teacher", "Admin" };

    public async Task<StaffLoadReport> GetAsync(int yearId, string? staffType)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        // The gap, in hours, within which a post counts as on load. Read from the settings,
        // 2 when not set.
        var prescribed = await LoadPrescribedAsync(conn);
        // The lookup runs on the map after "Staff-" has been stripped from the keys, so the value
        // comes only from a setting whose key reduces to StaffLoadTolerance.
        var tolerance = prescribed.GetValueOrDefault("StaffLoadTolerance", 2);

        var yearName = await YearNameAsync(conn, yearId);
        // A null or whitespace-only staffType means no filter; only the fixed clause text enters
        // the SQL, while the value itself is bound as @type.
        var typeClause = string.IsNullOrWhiteSpace(staffType) ? "" : "AND s.StaffType = @type";

        // Active staff, optionally of one type, with their specialty and contact details.
        var staff = new List<(int Id, string Code, string Name, string Type, string Dept, string Phone, int? Spec,
                              (string SpecName, string Email, DateTime? Hire,
                               DateTime? Leave, DateTime? Contract, string Notes) Extra)>();
        var cmd = conn.CreateCommand($"""
            SELECT s.StaffID, s.StaffCode, s.FullName, s.StaffType, s.Department, s.Phone,
                   s.SpecialtyID, sp.SpecialtyName, s.Email, s.HireDate, s.LeaveDate,
                   s.ContractEnd, s.Notes
              FROM dqStaff s
              LEFT JOIN dqSubcollection sp ON sp.SpecialtyID = s.SpecialtyID
             WHERE s.IsActive = 1 {typeClause}
             ORDER BY s.StaffType, s.FullName
            """);
        await using (cmd)
        {
            if (!string.IsNullOrWhiteSpace(staffType)) cmd.Parameters.AddWithValue("@type", staffType);
            // The reader is disposed before the next command runs on the same shared connection.
            await using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                    staff.Add((I(r, "StaffID"), S(r, "StaffCode"), S(r, "FullName"), S(r, "StaffType"),
                               S(r, "Department"), S(r, "Phone"), NI(r, "SpecialtyID"),
                               (S(r, "SpecialtyName"), S(r, "Email"), ND(r, "HireDate"), ND(r, "LeaveDate"),
                                ND(r, "ContractEnd"), S(r, "Notes"))));
        }

        // Assignment lines keyed by staff ID; each list keeps the query order of tier, grade
        // level, then subject name.
        var lines = new Dictionary<int, List<StaffLoadLine>>();
        // Only current assignments on active subjects in grade levels of the requested year are
        // loaded; lines for staff outside the staff list are never read.
        cmd = conn.CreateCommand("""
            SELECT sta.StaffID, sb.Tier, sta.SubjectID, sb.SubjectName, sta.GradeLevel,
                   gl.GradeName, sb.PeriodsPerWeek, sb.SpecialtyID, gl.GradeID, gl.SectionName, sta.WeeklyHours, sta.ScheduledHours
              FROM dqStaffAssignment sta
              JOIN dqStudySubject sb ON sb.SubjectID = sta.SubjectID
              JOIN dqGradeLevel gl ON gl.GradeLevel = sta.GradeLevel
             WHERE sta.CurrentFlag = 1 AND gl.YearID = @id AND sb.IsActive = 1
             ORDER BY sb.Tier, sta.GradeLevel, sb.SubjectName
            """);
        await using (cmd)
        {
            cmd.Parameters.AddWithValue("@id", yearId);
            await using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync())
                {
                    var staffId = I(r, "StaffID");
                    if (!lines.TryGetValue(staffId, out var list)) lines[staffId] = list = [];
                    list.Add(new StaffLoadLine(I(r, "SubjectID"), S(r, "SubjectName"), I(r, "GradeID"),
                        S(r, "GradeName"), I(r, "GradeLevel"), S(r, "SectionName"),
                        I(r, "WeeklyHours"), I(r, "ScheduledHours")));
                }
        }

        var rows = new List<StaffLoadRow>();
        foreach (var m in staff)
        {
            // A member with no assignment gets an empty list, so their planned and scheduled hours
            // are 0.
            var l = lines.GetValueOrDefault(m.Id, []);
            var planned = l.Sum(x => x.PlannedHours);
            var scheduled = l.Sum(x => x.ScheduledHours);
            // The flag is set only when the member has a SpecialtyID above 0, at least one line,
            // and no line whose SubjectID equals that SpecialtyID; a member with no lines or no
            // specialty is never flagged.
            var specMismatch = m.Spec is > 0 && l.Count > 0 && l.All(x => x.SubjectID != m.Spec);

            // The prescription for this post from the settings; -1 when none is set.
            var prescribedHours = prescribed.GetValueOrDefault(m.Type, -1);
            var expected = Teaching.Contains(m.Type);
            var variance = prescribedHours >= 0 ? planned - prescribedHours : 0;
            // With tolerance 2 and a prescription of 18: planned 20 gives variance 2 and "On
            // load", 22 gives 4 and "Over prescription", 14 gives -4 and "Under load". A setting
            // of 0 yields "Not prescribed". With no setting (-1), the variance stays 0 and the row
            // reaches the tolerance test.
            var load = !expected ? "N/A"
                : prescribedHours == 0 ? "Not prescribed"
                : Math.Abs(variance) <= tolerance ? "On load"
                : variance > 0 ? "Over prescription" : "Under load";

            // An unset prescription is reported as 0, and a blank specialty name is shown as "—".
            rows.Add(new StaffLoadRow(m.Id, m.Code, m.Name, m.Type,
                TypeNames.GetValueOrDefault(m.Type, m.Type),
                m.Dept, m.Phone, m.Spec, string.IsNullOrWhiteSpace(m.Extra.SpecName) ? "—" : m.Extra.SpecName,
                planned, scheduled, prescribedHours < 0 ? 0 : prescribedHours, variance,
                load, specMismatch, l,
                m.Extra.Email, m.Extra.Hire, m.Extra.Leave, m.Extra.Contract, m.Extra.Notes));
        }

        var summary = new StaffLoadSummary(
            TotalStaff: rows.Count,
            Teaching: rows.Count(r => Teaching.Contains(r.StaffType)),
            NonTeaching: rows.Count(r => !Teaching.Contains(r.StaffType)),
            PlannedHours: rows.Sum(r => r.PlannedHours),
            ScheduledHours: rows.Sum(r => r.ScheduledHours),
            Over: rows.Count(r => r.LoadStatus == "Over prescription"),
            Under: rows.Count(r => r.LoadStatus == "Under load"),
            Matching: rows.Count(r => r.LoadStatus == "On load"),
            Mismatches: rows.Count(r => r.SpecialtyMismatch));

        return new StaffLoadReport(yearName, rows, summary, prescribed);
    }

    /// <summary>
    /// Every non-empty Staff* setting with a whole-number value, keyed by the rest of its key.
    /// </summary>
    private static async Task<Dictionary<string, int>> LoadPrescribedAsync(DbConnection conn)
    {
        // Keys are case-insensitive, so settings differing only in case land on one entry, with
        // the later row overwriting the earlier.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = conn.CreateCommand(
            "SELECT s.SettingKey, s.SettingValue FROM dqSystemSetting s WHERE s.SettingKey LIKE 'Staff-_%' AND s.SettingValue <> ''");
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Replace removes every "Staff-" occurrence, so "Staff-Teacher" becomes "Teacher".
            // Values that do not parse as an int are skipped, which leaves that type unset.
            var key = S(r, "SettingKey").Replace("Staff-", "");
            if (int.TryParse(S(r, "SettingValue"), out var hrs)) map[key] = hrs;
        }
        return map;
    }

    private static async Task<string> YearNameAsync(DbConnection conn, int yearId)
    {
        await using var cmd = conn.CreateCommand("SELECT YearName FROM dqAcademicYear WHERE YearID=@id");
        cmd.Parameters.AddWithValue("@id", yearId);
        var v = await cmd.ExecuteScalarAsync();
        // An unknown year or a NULL name gives "".
        return v is null or DBNull ? "" : Convert.ToString(v) ?? "";
    }
}
