/*
 * Loads the timetable rules once through LoadAsync into private lookup tables, then answers every
 * check from memory without touching the database again. SlotAllowed gives a yes or no for one
 * placement, CheckSlot words the first rule a placement breaks, and Validate runs CheckSlot over a
 * whole grid and adds slot clashes and daily-cap counts. Period rules compare a period's order
 * number, not its ID.
 */
using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services.School;

// The institution's timetable rules, read from the settings tables: periods
// per day by stage, teacher absences, per-teacher and per-subject daily caps,
// and each subject's lesson order preference.
public sealed class TimetableRuleBook
{
    /// <summary>
    /// Of these preference values, only NotFirst is enforced here, by rejecting the subject from
    /// the lowest-order period.
    /// </summary>
    public const string Any = "Any";
    public const string Morning = "Morning";
    public const string NotFirst = "NotFirst";
    public const string Late = "Late";

    public static readonly string[] Preferences = { Any, Morning, NotFirst, Late };
    /// <summary>
    /// Indexed by day number 0 to 6; DayName falls back to the bare number outside that range.
    /// </summary>
    public static readonly string[] DayNames = { Tr.txt("ayU"), Tr.txt("ayR"), Tr.txt("ayr"), Tr.txt("ayS"), Tr.txt("ays"), Tr.txt("ayT"), Tr.txt("ayt") };

    /// <summary>
    /// Section and staff may be null; the name fields only word problem messages.
    /// </summary>
    public sealed record Lesson(int? SectionID, int SubjectID, int? StaffID, int Day,
        int PeriodID, string SectionName, string SubjectName, string StaffName);

    /// <summary>
    /// Lowest order among loaded periods, or 0 when none are loaded; it defines the first period
    /// for NotFirst.
    /// </summary>
    public int MinOrder { get; private set; }

    public static async Task<TimetableRuleBook> LoadAsync(DbConnection conn, int yearId,
        DbTransaction? tx = null)
    {
        var b = new TimetableRuleBook();

        // Each reader is disposed before the next command runs, so one reader at a time is open on
        // the connection, and every command joins the caller's transaction if given.
        await using (var cmd = conn.CreateCommand(Tr.sql("cki"), tx)) await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) b._periodOrder[r.GetInt32(0)] = r.GetInt32(1);
        // Min throws on an empty sequence, hence the explicit zero when the period table has no
        // rows.
        b.MinOrder = b._periodOrder.Count == 0 ? 0 : b._periodOrder.Values.Min();

        await using (var cmd = conn.CreateCommand(Tr.sql("ckJ"), tx)) await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                b._stageDay[(r.GetInt32(0), Convert.ToInt32(r.GetValue(1)))] = Convert.ToInt32(r.GetValue(2));

        await using (var cmd = conn.CreateCommand(Tr.sql("ckj"), tx))
        {
            // Only the section-to-stage query is scoped to the academic year; the other tables are
            // read whole.
            cmd.Parameters.AddWithValue(Tr.txt("BgN"), yearId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) b._sectionStage[r.GetInt32(0)] = r.GetInt32(1);
        }

        await using (var cmd = conn.CreateCommand(Tr.sql("ckK"), tx)) await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                b._unavailable.Add((r.GetInt32(0), Convert.ToInt32(r.GetValue(1)), r.GetInt32(2)));

        await using (var cmd = conn.CreateCommand(Tr.sql("ckk"), tx)) await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) b._teacherMax[r.GetInt32(0)] = Convert.ToInt32(r.GetValue(1));

        await using (var cmd = conn.CreateCommand(Tr.sql("ckL"), tx)) await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
            {
                var sid = r.GetInt32(0);
                // A null or non-positive cap is not stored, so SubjectMaxPerDay returns null and
                // the subject has no daily limit.
                if (!r.IsDBNull(1) && Convert.ToInt32(r.GetValue(1)) > 0) b._subjectMax[sid] = Convert.ToInt32(r.GetValue(1));
                // A null preference becomes Any, matching what SubjectPreference returns for
                // subjects with no row.
                b._subjectPref[sid] = r.IsDBNull(2) ? Any : r.GetString(2);
            }

        return b;
    }

    public int OrderOf(int periodId) => _periodOrder.GetValueOrDefault(periodId);
    public bool IsActivePeriod(int periodId) => _periodOrder.ContainsKey(periodId);

    /// <summary>
    /// Two lookups: section to stage, then (stage, day) to the highest allowed order; null from
    /// either means no limit. Section 12 in stage 3 with (3, 2) set to 6 allows orders up to 6 on
    /// day 2.
    /// </summary>
    public int? PeriodLimit(int sectionId, int day)
        => _sectionStage.TryGetValue(sectionId, out var st) && _stageDay.TryGetValue((st, day), out var max) ? max : null;

    // A slot is unusable for a teacher when he is excused that day or that
    // period. PeriodID 0 is the whole-day absence marker.
    public bool IsTeacherUnavailable(int staffId, int day, int periodId)
        => _unavailable.Contains((staffId, day, 0)) || _unavailable.Contains((staffId, day, periodId));

    public int TeacherUnavailableSlots(int staffId, IEnumerable<(int Day, int PeriodID)> slots)
        => slots.Count(s => IsTeacherUnavailable(staffId, s.Day, s.PeriodID));

    public int? TeacherMaxPerDay(int staffId)
        => _teacherMax.TryGetValue(staffId, out var v) ? v : null;

    public int? SubjectMaxPerDay(int subjectId)
        => _subjectMax.TryGetValue(subjectId, out var v) ? v : null;

    public string SubjectPreference(int subjectId) => _subjectPref.GetValueOrDefault(subjectId, Any);

    /// <summary>
    /// A staffId of 0 or less means no teacher, so only the period limit and subject preference
    /// apply.
    /// </summary>
    public bool SlotAllowed(int sectionId, int subjectId, int staffId, int day, int periodId)
    {
        var order = OrderOf(periodId);
        if (PeriodLimit(sectionId, day) is { } lim && order > lim) return false;
        if (staffId > 0 && IsTeacherUnavailable(staffId, day, periodId)) return false;
        if (order == MinOrder && SubjectPreference(subjectId) == NotFirst) return false;
        return true;
    }

    // Inspector wording. Hard violations come first; the order preference is
    // reported only when nothing harder applies.
    public string? CheckSlot(int? sectionId, int subjectId, int? staffId, int day, int periodId,
        string? subjectName = null, string? staffName = null)
    {
        // Same rules and order as SlotAllowed, returning the first broken rule's message; a null
        // section skips the period limit.
        var order = OrderOf(periodId);
        if (sectionId is { } sid && PeriodLimit(sid, day) is { } lim && order > lim)
            return $"{Tr.txt("BHv")}{DayName(day)}{Tr.txt("Db")}{lim}{Tr.txt("BHW")}{order}{Tr.txt("BHw")}";
        // A whole-day absence gets its own wording; otherwise the message names the excused
        // period's order.
        if (staffId is { } tid && tid > 0 && IsTeacherUnavailable(tid, day, periodId))
            return _unavailable.Contains((tid, day, 0))
                ? $"{Tr.txt("BHX")}{Quote(staffName)}{Tr.txt("BHx")}{DayName(day)}{Tr.txt("BHy")}"
                : $"{Tr.txt("BHX")}{Quote(staffName)}{Tr.txt("BHx")}{DayName(day)}{Tr.txt("BHY")}{order}{Tr.txt("iF")}";
        if (order == MinOrder && SubjectPreference(subjectId) == NotFirst)
            return $"پریود اول برای {Quote(subjectName)} ترجیح داده نمی‌شود.";
        return null;
    }

    // Whole grid against every rule.
    public List<string> Validate(IReadOnlyCollection<Lesson> lessons)
    {
        var problems = new List<string>();
        // Per section, subject and day, each entry keeps a running count plus the latest lesson,
        // whose names word the cap message.
        var sectionLoad = new Dictionary<(int Sid, int Subj, int Day), (int Count, Lesson Last)>();
        var staffLoad = new Dictionary<(int Stf, int Day), (int Count, Lesson Last)>();
        // HashSet.Add returning false marks a repeated slot, and each further repeat adds another
        // message.
        var active = new HashSet<(int Sid, int Day, int Period)>();
        var activeStaff = new HashSet<(int Stf, int Day, int Period)>();

        foreach (var l in lessons)
        {
            // An undefined period is reported here and still passes through CheckSlot with order
            // 0.
            if (!IsActivePeriod(l.PeriodID))
                problems.Add($"{l.SectionName} — {l.SubjectName}: پریود {l.PeriodID} در تنظیمات تعریف یا فعال نیست.");
            if (CheckSlot(l.SectionID, l.SubjectID, l.StaffID, l.Day, l.PeriodID, l.SubjectName, l.StaffName) is { } why)
                problems.Add($"{l.SectionName} — {l.SubjectName}: {why}");

            // Lessons without a section skip the section clash and subject-cap checks; those
            // without a positive staff ID skip the teacher ones.
            if (l.SectionID is { } sid)
            {
                if (!active.Add((sid, l.Day, l.PeriodID)))
                    problems.Add($"{l.SectionName}{Tr.txt("BhB")}{DayName(l.Day)}{Tr.txt("Bhb")}{OrderOf(l.PeriodID)}{Tr.txt("fa")}{l.SubjectName}{Tr.txt("ic")}");

                var key = (sid, l.SubjectID, l.Day);
                sectionLoad[key] = (sectionLoad.GetValueOrDefault(key).Count + 1, l);
            }
            if (l.StaffID is { } stid && stid > 0)
            {
                if (!activeStaff.Add((stid, l.Day, l.PeriodID)))
                    problems.Add($"{Tr.txt("BDb")}{l.StaffName}{Tr.txt("BhC")}{DayName(l.Day)}{Tr.txt("Bhb")}{OrderOf(l.PeriodID)}{Tr.txt("fa")}{l.SectionName}{Tr.txt("ic")}");
                var key = (stid, l.Day);
                staffLoad[key] = (staffLoad.GetValueOrDefault(key).Count + 1, l);
            }
        }
        // Caps are compared after all counting, one message per key: cap 2 with three lessons
        // reports 3 against 2.
        foreach (var ((_, subj, day), (count, last)) in sectionLoad)
            if (SubjectMaxPerDay(subj) is { } max && count > max)
                problems.Add($"{last.SectionName} — {last.SubjectName}: {count}{Tr.txt("Bhc")}{DayName(day)}{Tr.txt("BhD")}{max}{Tr.txt("iF")}");
        foreach (var ((stid, day), (count, last)) in staffLoad)
            if (TeacherMaxPerDay(stid) is { } max && count > max)
                problems.Add($"{Tr.txt("BDb")}{last.StaffName}{Tr.txt("tm")}{count}{Tr.txt("Bhc")}{DayName(day)}{Tr.txt("BhD")}{max}{Tr.txt("iF")}");
        return problems;
    }

    public static string DayName(int d) => d is >= 0 and < 7 ? DayNames[d] : d.ToString();

    static string Quote(string? name) => string.IsNullOrWhiteSpace(name) ? Tr.txt("cr") : Tr.txt("Bhd") + name + Tr.txt("pF");

    readonly Dictionary<(int Stage, int Day), int> _stageDay = new();
    readonly Dictionary<int, int> _sectionStage = new();
    readonly HashSet<(int Staff, int Day, int Period)> _unavailable = new();
    readonly Dictionary<int, int> _teacherMax = new();
    readonly Dictionary<int, int> _subjectMax = new();
    readonly Dictionary<int, string> _subjectPref = new();
    /// <summary>
    /// Holds only active periods, which IsActivePeriod tests; values are the order numbers the
    /// period rules compare.
    /// </summary>
    readonly Dictionary<int, int> _periodOrder = new();
}
