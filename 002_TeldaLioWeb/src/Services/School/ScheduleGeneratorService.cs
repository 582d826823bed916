using System.Diagnostics;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// The offline timetable generator.
///
/// It never talks to a model: it works out, from the stored workload, which
/// (section, subject, teacher, periods-per-week) lessons have to be placed, then
/// searches the week grid for a collision-free seating.
///
/// HARD constraints (never violated):
/// - a section has at most one lesson per slot
/// - a teacher has at most one lesson per slot
/// - the timetable rules allow the slot for the lesson
/// - a subject may repeat on the same day at most N times (rule / settings)
/// - a teacher's per-day cap (rule / settings)
///
/// SOFT objectives (optimized for):
/// - no holes: a section's day is contiguous from its first period
/// - subjects spread across the week instead of stacked on one day
/// - early / late subject preferences
/// - a teacher's lessons kept in neighbouring periods
///
/// When no perfect placement exists it returns the best partial answer with an
/// explicit list of which hours could not be seated and why.
/// </summary>
public sealed class ScheduleGeneratorService
{
    private readonly MelroliaConnectionFactory _db;
    public ScheduleGeneratorService(MelroliaConnectionFactory db) { _db = db; }

    private static readonly int[] DefaultDays = { 1, 2, 3, 4, 5 };
    private static readonly string[] DayNames = { "Sat", "Sun", "Mon", "Tue", "Wed", "Thu", "Fri" };

    private static int I(System.Data.Common.DbDataReader r, string c) => Convert.ToInt32(r.GetValue(r.GetOrdinal(c)));
    private static string S(System.Data.Common.DbDataReader r, string c)
    {
        int o = r.GetOrdinal(c); return r.IsDBNull(o) ? "" : Convert.ToString(r.GetValue(o)) ?? "";
    }
    private static int? NI(System.Data.Common.DbDataReader r, string c)
    {
        int o = r.GetOrdinal(c); return r.IsDBNull(o) ? null : Convert.ToInt32(r.GetValue(o));
    }

    // -------------------------------------------------------------- demand

    /// <summary>The lesson pool: every subject with weekly_periods &gt; 0 that has a
    /// teacher. Expanded so 5 periods becomes 5 individually placeable lessons, which
    /// lets the solver split a subject across days and interleave sections.</summary>
    public async Task<(List<LessonDemand> Lessons, List<string> Warnings)> LoadDemandAsync(int yearId)
    {
        var lessons = new List<LessonDemand>();
        var warnings = new List<string>();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(@"
SELECT ssj.school_section_id AS section_id, sec.class_id,
       ssj.subject_id, ssj.staff_id, ssj.weekly_periods,
       subj.subject_name, stf.staff_name,
       cls.class_arabic_name, sec.section_name, sec.section_arabic_name
  FROM tblSchool_section_subject ssj
  JOIN tblSchool_sections sec ON sec.school_section_id = ssj.school_section_id
  JOIN tblAll_classes cls ON cls.class_id = sec.class_id
  JOIN tblSubjects subj ON subj.subject_id = ssj.subject_id
  LEFT JOIN tblStaff stf ON stf.staff_id = ssj.staff_id
 WHERE ssj.academic_year_id=@y AND ssj.is_deleted=0 AND sec.is_deleted=0 AND cls.is_deleted=0
   AND ssj.weekly_periods > 0
   AND ssj.staff_id IS NOT NULL
 ORDER BY sec.class_id, sec.division_no, ssj.display_order");
        cmd.Parameters.AddWithValue("@y", yearId);
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                int sectionId = NI(r, "section_id") ?? 0;
                int staffId = NI(r, "staff_id") ?? 0;
                int hours = I(r, "weekly_periods");
                string subjectName = S(r, "subject_name");
                string secName = S(r, "section_name");
                string classAr = S(r, "class_arabic_name");
                string label = SectionNames.Label(S(r, "section_arabic_name"), classAr, secName);
                string where = label + " / " + subjectName;

                if (sectionId == 0) { warnings.Add(where + ": the curriculum line has no section"); continue; }
                if (staffId == 0) { warnings.Add(where + ": the subject has no teacher"); continue; }
                if (hours <= 0) { warnings.Add(where + ": weekly_periods is not set"); continue; }

                var l = new LessonDemand(
                    sectionId, label, I(r, "subject_id"), subjectName,
                    staffId, S(r, "staff_name"), NI(r, "class_id") ?? 0);
                for (int i = 0; i < hours; i++) lessons.Add(l);
            }
        }
        return (lessons, warnings);
    }

    // -------------------------------------------------------------- slots

    private async Task<List<SlotRef>> LoadPeriodsAsync(System.Data.Common.DbConnection conn, int[] days)
    {
        var rows = new List<(int Id, int Order, string Name)>();

        await using var cmd = conn.CreateCommand(@"
SELECT period_id, display_order, period_name FROM tblPeriods
 WHERE is_deleted=0 ORDER BY display_order, period_id;");

        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                rows.Add((r.GetInt32(0), r.GetInt32(1), r.GetString(2)));

        var slots = new List<SlotRef>();
        foreach (int d in days)
            foreach (var p in rows)
                slots.Add(new SlotRef(d, p.Id, p.Order, p.Name));
        return slots;
    }

    // -------------------------------------------------------------- generate

    public async Task<GenerateResult> GenerateAsync(GenerateOptions opt)
    {
        var sw = Stopwatch.StartNew();
        // Days are de-duplicated and sorted so each weekday appears in the grid once and in
        // calendar order; an empty or missing list means the default days.
        int[] days = (opt.Days is { Length: > 0 } ? opt.Days : DefaultDays).Distinct().OrderBy(d => d).ToArray();

        var (lessons, warnings) = await LoadDemandAsync(opt.AcademicYearID);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var slots = await LoadPeriodsAsync(conn, days);
        // Every day gets the same period rows, so this division is exact.
        int periodsPerDay = days.Length == 0 ? 0 : slots.Count / days.Length;

        if (slots.Count == 0)
            return Empty("No periods are defined for the school.", lessons, warnings, sw, days.Length, 0);
        // Lessons already seated were not subtracted yet, so an empty list here means no
        // curriculum line has a teacher and weekly periods.
        if (lessons.Count == 0 && !opt.ReplaceExisting)
            return Empty("Every subject already has its weekly periods seated — nothing to place. " +
                         "Tick “Replace existing drafts” to regenerate anyway.", lessons, warnings, sw, days.Length, periodsPerDay);
        if (lessons.Count == 0)
            return Empty("There is no subject workload for this year. Set weekly periods and a teacher " +
                         "on the curriculum lines first.", lessons, warnings, sw, days.Length, periodsPerDay);

        // The rules feed the pre-flight verdict, every placement choice and the final
        // check, so the three never disagree.
        var rules = await TimetableRuleBook.LoadAsync(conn, opt.AcademicYearID, null);

        // What is already seated stays fixed: only the locked rows when the drafts are
        // about to be replaced, every row otherwise.
        var (occupied, kept) = await LoadExistingOccupancyAsync(conn, opt.AcademicYearID, opt.ReplaceExisting);
        // Each kept row cancels one matching hour, so only the missing hours of a subject are
        // searched for.
        lessons = SubtractKept(lessons, kept);

        // Room candidates, when asked for. A slot without a free room is not used.
        var rooms = opt.AssignRooms
            ? await LoadRoomsAsync(conn)
            : new List<(int Id, string Name)>();

        // The verdict is worked out before solving and only changes the wording of the message;
        // the solver runs either way.
        var verdict = Judge(lessons, slots, rules);

        var solver = new Solver(lessons, slots, days, opt, occupied, rooms, rules);
        var (placed, failed, repairs) = solver.Solve(sw, opt.TimeBudgetSeconds);

        // The plan is checked again after solving; any clash or broken rule throws away the whole
        // result.
        string? conflict = FindConflict(placed) ?? rules.Validate(placed.Select(p => new TimetableRuleBook.Lesson(
            p.SectionID, p.SubjectID, p.StaffID, p.DayOfWeekNo, p.PeriodID,
            p.SectionName, p.SubjectName, p.StaffName)).ToList()).FirstOrDefault();
        if (conflict != null)
            return new GenerateResult(false,
                "Internal solver error — a constraint was violated: " + conflict +
                " No plan was produced. Please report the scenario.",
                Array.Empty<PlacedLesson>(), Array.Empty<UnplacedLesson>(),
                Stats(sw, days.Length, periodsPerDay, lessons), null);

        // Teacher gaps and section gaps are counted over the placed hours only; rows kept from
        // earlier are not included.
        int gapsT = CountGaps(placed, p => p.StaffID, days, periodsPerDay, slots);
        int gapsS = CountGaps(placed, p => p.SectionID, days, periodsPerDay, slots);

        var stats = new GenerateStats(
            lessons.Count,
            placed.Count,
            failed.Sum(u => u.RemainingHours),
            lessons.Select(l => l.SectionID).Distinct().Count(),
            lessons.Select(l => l.StaffID).Distinct().Count(),
            days.Length,
            periodsPerDay,
            lessons.Select(l => l.SectionID).Distinct().Count() * slots.Count,
            lessons.Select(l => l.StaffID).Distinct().Count() * slots.Count,
            gapsT, gapsS,
            sw.ElapsedMilliseconds, repairs);

        string message = failed.Count == 0
            ? $"Placed {placed.Count} lesson hours — every hour is seated."
            : !verdict.Feasible
                ? $"Placed {placed.Count} of {lessons.Count} hours; the remaining staffing shortage is impossible — {verdict.Verdict}"
                : $"Placed {placed.Count} of {lessons.Count} hours; {stats.UnplacedHours} remain unseated. " +
                  "The list below explains exactly why each one failed.";

        return new GenerateResult(true, message,
            placed, failed, stats, verdict);
    }

    /// <summary>Pre-flight readiness: is the staffing itself enough for the curriculum?
    /// A class of N periods needs N distinct cells; a teacher of N periods needs N
    /// distinct cells. If their combined weekly load exceeds the week, nothing a
    /// solver does can place the lessons — say that plainly rather than reporting a
    /// list of unexplained leftovers.</summary>
    private static CapacityVerdict Judge(List<LessonDemand> lessons, List<SlotRef> slots,
                                         TimetableRuleBook rules)
    {
        int slotsPerWeek = slots.Count;
        int needed = lessons.Count;

        // What a teacher can actually teach: the week minus the cells their own rules
        // keep them away from.
        int CellsFor(int staffId) => slotsPerWeek - rules.TeacherUnavailableSlots(staffId,
            slots.Select(x => (x.DayOfWeekNo, x.PeriodID)));

        var teacherCapacity = lessons.Select(l => l.StaffID).Distinct().ToList();
        var sectionCapacity = lessons.Select(l => l.SectionID).Distinct().ToList();

        int teacherAvail = teacherCapacity.Sum(CellsFor);
        int sectionAvail = sectionCapacity.Sum(sec => slots.Count(x =>
            rules.PeriodLimit(sec, x.DayOfWeekNo) is not { } limit || x.PeriodOrder <= limit));

        // Per-teacher overload — when one teacher is the problem, name them.
        var overloaded = lessons.GroupBy(l => new { l.StaffID, l.StaffName })
            .Where(g => g.Count() > CellsFor(g.Key.StaffID))
            .Select(g => $"{g.Key.StaffName}: {g.Count()} h/wk vs {CellsFor(g.Key.StaffID)} available")
            .ToList();

        // The tighter of teacher and section capacity limits what can be placed; the shortage is
        // what the demand exceeds it by, never below zero.
        int total = Math.Min(teacherAvail, sectionAvail);
        int shortage = Math.Max(0, needed - total);
        // Extra staff is the shortage in whole weeks, rounded up; for example 50 missing hours in
        // a 35-cell week needs 2 more teachers.
        int extraStaff = shortage == 0 || slotsPerWeek == 0 ? 0 : (int)Math.Ceiling((double)shortage / slotsPerWeek);

        string verdict;
        // A named overloaded teacher takes priority over the totals, since the totals can fit even
        // when one teacher cannot.
        if (overloaded.Count > 0)
            verdict = $"Some teachers carry more than the {slotsPerWeek} weekly cells they can teach: " +
                      string.Join(", ", overloaded) + ".";
        else if (shortage == 0)
            verdict = $"The {needed} h/wk workload fits within the allowed weekly capacity ({total}).";
        else if (teacherAvail <= sectionAvail)
            verdict = $"The {needed} h/wk workload exceeds what {teacherCapacity.Count} teachers can cover " +
                      $"({teacherAvail} available; raw capacity {teacherCapacity.Count}×{slotsPerWeek}). " +
                      $"Short by {shortage} h/wk: add about {extraStaff} more qualified staff or reduce teacher assignments/limits.";
        else
            verdict = $"The {needed} h/wk workload exceeds what {sectionCapacity.Count} sections can be seated for " +
                      $"({sectionAvail} available; raw capacity {sectionCapacity.Count}×{slotsPerWeek}). " +
                      "Reduce per-day period limits or add available period cells.";

        // Feasible needs both: no overall shortage and no single overloaded teacher.
        return new CapacityVerdict(shortage == 0 && overloaded.Count == 0,
            needed, teacherAvail, sectionAvail, shortage, extraStaff, verdict);
    }

    // -------------------------------------------------------------- apply

    /// <summary>
    /// Persist a seating as the DRAFT timetable. Atomic: either every row is saved or
    /// none — a refused plan never leaves a half-built timetable.
    /// </summary>
    public async Task<(int Saved, int Deleted)> ApplyAsync(int yearId, IReadOnlyList<PlacedLesson> plan,
        bool replaceExisting, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Every delete, check and insert below runs on this one transaction, and any exception
        // rolls all of it back.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // A period of a closed academic year cannot be seated — checked under the
            // transaction so nothing is deleted or written on a refusal.
            await AcademicYearGuard.EnsureOpenAsync(conn, tx, yearId, "Generate timetable");

            int deleted = 0;
            if (replaceExisting)
            {
                // Only unlocked rows are removed; locked rows stay and are part of the live rows
                // the checks below compare against.
                await using var del = conn.CreateCommand(@"
DELETE FROM tblSchool_timetable
 WHERE academic_year_id=@y AND is_locked=0;", tx);
                del.Parameters.AddWithValue("@y", yearId);
                deleted = await del.ExecuteNonQueryAsync();
            }

            // First hard gate — collision check. Teacher-conflict and section-collision
            // are the two constraints that make a plan physically impossible.
            string? conflict = FindConflict(plan);
            if (conflict != null)
                throw new InvalidOperationException("Refusing to create timetable: " + conflict);

            // Second, authoritative gate: the editing service's own rule validator,
            // run on exactly what is about to be written — on top of the live rows.
            // Only violations the live rows do not already carry count against the plan.
            {
                var book = await TimetableRuleBook.LoadAsync(conn, yearId, tx);
                // The live rows are read after the delete, so validation sees exactly the rows the
                // plan will sit beside.
                var live = await TimetableRulesService.LoadLessonsAsync(conn, tx, yearId);
                var existing = book.Validate(live);
                var combined = live.Concat(plan.Select(p => new TimetableRuleBook.Lesson(
                    p.SectionID, p.SubjectID, p.StaffID, p.DayOfWeekNo, p.PeriodID,
                    p.SectionName, p.SubjectName, p.StaffName))).ToList();
                // A violation that the live rows already carry is matched once and not charged to
                // the plan; a second copy of the same message counts as new.
                var fresh = NewViolations(book.Validate(combined), existing);
                if (fresh.Count > 0)
                    throw new InvalidOperationException(
                        $"Refusing to create timetable: {fresh.Count} rule violation(s) would be left " +
                        $"in the draft. {fresh[0]}");
            }

            // Room conflicts against the rows already stored and within the plan itself.
            var roomsTaken = new HashSet<(int RoomID, int Day, int Period)>();
            await using (var rr = conn.CreateCommand(@"
SELECT room_id, day_of_week_no, period_id
  FROM tblSchool_timetable
 WHERE academic_year_id=@y AND is_deleted=0 AND room_id IS NOT NULL;", tx))
            {
                rr.Parameters.AddWithValue("@y", yearId);
                await using var r = await rr.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    roomsTaken.Add((r.GetInt32(0), Convert.ToInt32(r.GetValue(1)), r.GetInt32(2)));
            }
            foreach (var p in plan)
            {
                if (p.RoomID is not { } rid) continue;
                // Add returns false when the room is already taken in that cell, either by a
                // stored row or by an earlier row of this plan.
                if (!roomsTaken.Add((rid, p.DayOfWeekNo, p.PeriodID)))
                    throw new InvalidOperationException(
                        $"classroom {p.RoomName} would be double-booked on {TimetableRuleBook.DayName(p.DayOfWeekNo)} P{p.PeriodName}.");
            }

            int saved = 0;
            foreach (var p in plan)
            {
                await using var ins = conn.CreateCommand(@"
INSERT INTO tblSchool_timetable
  (academic_year_id, class_id, section_id, subject_id, staff_id, room_id,
   day_of_week_no, period_id, is_locked, repeat_weeks, is_confirmed, is_deleted, entered_by_user_id)
VALUES (@y, @cl, @sec, @subj, @staff, @room, @day, @per, 0, 1, 0, 0, @usr);", tx);
                ins.Parameters.AddWithValue("@y", yearId);
                // A class id of 0 is saved as NULL, and a user id of 0 is saved as NULL below.
                ins.Parameters.AddWithValue("@cl", p.ClassID == 0 ? DBNull.Value : p.ClassID);
                ins.Parameters.AddWithValue("@sec", p.SectionID);
                ins.Parameters.AddWithValue("@subj", p.SubjectID);
                ins.Parameters.AddWithValue("@staff", p.StaffID);
                ins.Parameters.AddWithValue("@room", p.RoomID ?? (object)DBNull.Value);
                ins.Parameters.AddWithValue("@day", p.DayOfWeekNo);
                ins.Parameters.AddWithValue("@per", p.PeriodID);
                ins.Parameters.AddWithValue("@usr", userId == 0 ? DBNull.Value : userId);
                await ins.ExecuteNonQueryAsync();
                saved++;
            }

            // The draft mark is written under the same transaction, so it is only stored together
            // with the rows.
            await TimetableRulesService.MarkDraftAsync(conn, tx, yearId);

            await tx.CommitAsync();
            return (saved, deleted);
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    // -------------------------------------------------------------- occupancy

    /// Seeds the solver from whatever is already seated: only the locked rows when the
    /// drafts are about to be replaced.
    private static async Task<(Occupancy Occ, List<(int SectionID, int SubjectID, int StaffID)> Kept)>
        LoadExistingOccupancyAsync(System.Data.Common.DbConnection conn, int yearId, bool lockedOnly)
    {
        var occ = new Occupancy();
        var kept = new List<(int, int, int)>();

        await using var cmd = conn.CreateCommand(
            "SELECT day_of_week_no, period_id, section_id, subject_id, staff_id, room_id" +
            " FROM tblSchool_timetable" +
            " WHERE academic_year_id=@y AND is_deleted=0" + (lockedOnly ? " AND is_locked=1" : ""));
        cmd.Parameters.AddWithValue("@y", yearId);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            int day = I(r, "day_of_week_no");
            int per = I(r, "period_id");

            int? sec = NI(r, "section_id");
            if (sec is { } s) occ.Section.Add((s, day, per));
            int? stf = NI(r, "staff_id");
            if (stf is { } t) occ.Teacher.Add((t, day, per));
            int? rm = NI(r, "room_id");
            if (rm is { } rr) occ.Room.Add((rr, day, per));

            int? subj = NI(r, "subject_id");
            if (sec is { } sec2 && subj is { } subj2)
                occ.SubjectPerDay[(sec2, subj2, day)] = occ.SubjectPerDay.GetValueOrDefault((sec2, subj2, day)) + 1;
            if (stf is { } t2)
                occ.TeacherDayLoad[(t2, day)] = occ.TeacherDayLoad.GetValueOrDefault((t2, day)) + 1;

            // Every seated row already covers one hour of its (section, subject, teacher)
            // demand, so that hour must not be placed a second time.
            kept.Add((sec ?? 0, subj ?? 0, stf ?? 0));
        }
        return (occ, kept);
    }

    /// Remove the lessons the seated rows already cover, so they stay fixed.
    private static List<LessonDemand> SubtractKept(
        List<LessonDemand> lessons, List<(int SectionID, int SubjectID, int StaffID)> kept)
    {
        if (kept.Count == 0) return lessons;
        // Each kept key counts how many demand hours of that section, subject and teacher are
        // already covered.
        var remaining = kept.GroupBy(k => k).ToDictionary(g => g.Key, g => g.Count());
        var outL = new List<LessonDemand>(lessons.Count);
        foreach (var l in lessons)
        {
            var k = (l.SectionID, l.SubjectID, l.StaffID);
            if (remaining.TryGetValue(k, out int left) && left > 0)
                remaining[k] = left - 1;   // already seated — drop one matching demand unit
            else
                outL.Add(l);
        }
        return outL;
    }

    private static async Task<List<(int Id, string Name)>> LoadRoomsAsync(System.Data.Common.DbConnection conn)
    {
        var list = new List<(int, string)>();
        await using var cmd = conn.CreateCommand(
            "SELECT room_id, room_number FROM tblRooms WHERE is_deleted=0 ORDER BY room_number");
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add((r.GetInt32(0), r.GetString(1)));
        return list;
    }

    /// The violations of the combined (live + generated) set that the live-only
    /// baseline does not already account for: a violation that was there before the
    /// plan is not counted against what it is about to write.
    private static List<string> NewViolations(List<string> combined, List<string> baseline)
    {
        var basis = new Dictionary<string, int>();
        // Counts of each baseline message, so repeats are matched one to one.
        foreach (string v in baseline) basis[v] = basis.GetValueOrDefault(v) + 1;
        var fresh = new List<string>();
        foreach (string v in combined)
        {
            if (basis.TryGetValue(v, out int left) && left > 0) basis[v] = left - 1;
            else fresh.Add(v);
        }
        return fresh;
    }

    private sealed class Occupancy
    {
        public HashSet<(int, int, int)> Section { get; } = new();   // (section, day, period)
        public HashSet<(int, int, int)> Teacher { get; } = new();   // (teacher, day, period)
        public HashSet<(int, int, int)> Room { get; } = new();      // (room, day, period)
        public Dictionary<(int, int, int), int> SubjectPerDay { get; } = new(); // (section, subject, day)
        public Dictionary<(int, int), int> TeacherDayLoad { get; } = new();     // (teacher, day)
    }

    // -------------------------------------------------------------- helpers

    /// <summary>(section, day, period) collisions inside the plan.</summary>
    private static string? FindConflict(IReadOnlyList<PlacedLesson> plan)
    {
        var secSlots = new HashSet<(int, int, int)>();
        var teacherSlots = new HashSet<(int, int, int)>();
        var roomSlots = new HashSet<(int, int, int)>();

        foreach (var p in plan)
        {
            // Section, then teacher, then room are checked for each lesson, and the first clash
            // found is returned.
            if (!secSlots.Add((p.SectionID, p.DayOfWeekNo, p.PeriodID)))
                return $"{p.SectionName} would have two lessons on {DayNames[p.DayOfWeekNo]} P{p.PeriodName}";
            if (!teacherSlots.Add((p.StaffID, p.DayOfWeekNo, p.PeriodID)))
                return $"{p.StaffName} would teach two sections on {DayNames[p.DayOfWeekNo]} P{p.PeriodName}";
            if (p.RoomID is { } room && !roomSlots.Add((room, p.DayOfWeekNo, p.PeriodID)))
                return $"classroom {p.RoomName} would be double-booked on {DayNames[p.DayOfWeekNo]} P{p.PeriodName}";
        }
        return null;
    }

    /// Idle periods inside each entity's own day, counted in period order.
    private static int CountGaps(IReadOnlyList<PlacedLesson> plan, Func<PlacedLesson, int> key,
                                 int[] days, int periodsPerDay, List<SlotRef> slots)
    {
        // period_id numbers are global (not per-day), so order positions come from
        // the slot list.
        var order = slots.GroupBy(s => s.PeriodID).ToDictionary(g => g.Key, g => g.First().PeriodOrder);

        int gaps = 0;
        foreach (var grp in plan.GroupBy(p => (key(p), p.DayOfWeekNo)))
        {
            var orders = grp.Select(p => order.GetValueOrDefault(p.PeriodID)).OrderBy(x => x).ToList();
            if (orders.Count < 2) continue;
            for (int i = 1; i < orders.Count; i++)
                gaps += orders[i] - orders[i - 1] - 1;
        }
        return gaps;
    }

    private static GenerateResult Empty(string msg, List<LessonDemand> ls, List<string> w,
                                        Stopwatch s, int dc, int ppd)
        => new GenerateResult(false, msg, Array.Empty<PlacedLesson>(),
            w.Select(x => new UnplacedLesson("", "", "", 0, x)).ToList(), Stats(s, dc, ppd, ls), null);

    private static GenerateStats Stats(Stopwatch s, int dc, int ppd, List<LessonDemand> ls)
        => new GenerateStats(ls.Count, 0, ls.Count,
            ls.Select(l => l.SectionID).Distinct().Count(), ls.Select(l => l.StaffID).Distinct().Count(),
            dc, ppd, 0, 0, 0, 0, s.ElapsedMilliseconds, 0);

    // -------------------------------------------------------------- the solver

    /// <summary>
    /// Most-constrained-first solver with repair.
    ///
    /// Each lesson hour takes the best slot that is jointly free for its section and
    /// teacher; shape preferences only score the free slots, they never rule one out.
    /// When an hour has no free slot at all, the solver tries to move a single
    /// blocking lesson elsewhere so the hour can take its place. Afterwards each
    /// section day is compacted towards its first period.
    /// </summary>
    private sealed class Solver
    {
        private readonly List<LessonDemand> _lessons;
        private readonly List<SlotRef> _slots;
        private readonly int[] _days;
        private readonly GenerateOptions _opt;
        private readonly Occupancy _occ;
        private readonly List<(int Id, string Name)> _rooms;
        private readonly TimetableRuleBook _rules;

        private readonly List<PlacedLesson> _placed = new();
        private int _repairs;

        private readonly Dictionary<int, int> _sectionLoad;

        public Solver(List<LessonDemand> lessons, List<SlotRef> slots, int[] days, GenerateOptions opt,
                      Occupancy occ, List<(int Id, string Name)> rooms, TimetableRuleBook rules)
        {
            _lessons = lessons; _slots = slots; _days = days; _opt = opt; _occ = occ; _rooms = rooms;
            _rules = rules;
            // Total hours per section for this run; ChooseSlot divides it by the day count to get
            // a daily target, for example 33 hours over 5 days gives a target of 7.
            _sectionLoad = _lessons.GroupBy(l => l.SectionID).ToDictionary(g => g.Key, g => g.Count());
        }

        public (List<PlacedLesson> Placed, List<UnplacedLesson> Failed, int Repairs) Solve(Stopwatch sw, int budgetSeconds)
        {
            var teacherLoad = _lessons.GroupBy(l => l.StaffID).ToDictionary(g => g.Key, g => g.Count());
            var sectionLoad = _lessons.GroupBy(l => l.SectionID).ToDictionary(g => g.Key, g => g.Count());

            // Most constrained lessons first: the busiest teacher and the most crowded
            // section claim the best slots before more flexible lessons fill around them.
            var remaining = _lessons
                .OrderByDescending(l => teacherLoad[l.StaffID])
                .ThenByDescending(l => sectionLoad[l.SectionID])
                .ThenBy(l => l.SectionID)
                .ThenBy(l => l.SubjectID)
                .ToList();

            var failed = new List<LessonDemand>();

            while (remaining.Count > 0)
            {
                // Once the time budget runs out, every hour still waiting is reported as unplaced
                // and no repair or further placement is tried.
                if (sw.Elapsed.TotalSeconds > budgetSeconds)
                {
                    failed.AddRange(remaining);
                    break;
                }

                // The unplaced hour that is boxed into the fewest slots goes first —
                // it is the one most likely to lose its last free slot.
                int idx = -1;
                int best = int.MaxValue;
                List<SlotRef>? choice = null;
                for (int i = 0; i < remaining.Count; i++)
                {
                    var feasible = Feasible(remaining[i]);
                    // A count of zero cannot be beaten, so the scan stops there and that hour goes
                    // straight to repair.
                    if (feasible.Count < best) { best = feasible.Count; idx = i; choice = feasible; if (best == 0) break; }
                }

                // idx is always set: any count, even zero, is below int.MaxValue on the first pass
                // of the scan.
                var lesson = remaining[idx];

                if (best == 0)
                {
                    // No slot is free — try to move a single occupant, and only then
                    // record the hour as genuinely stuck.
                    if (TryRepair(lesson)) { _repairs++; remaining.RemoveAt(idx); continue; }
                    failed.Add(lesson);
                    remaining.RemoveAt(idx);
                    continue;
                }

                Place(lesson, ChooseSlot(lesson, choice!));
                remaining.RemoveAt(idx);
            }

            // Post-pass: pull the later lessons of each section day forward into its
            // empty periods.
            CompactSectionDays();

            // A section day that still has a hole, or starts after the first period,
            // takes one of its own lessons from the end of that day or from a day that
            // is at least as full; then the days are compacted once more.
            FillHolesFromHeavierDays();
            // Filling holes from other days can leave later periods empty, so a second compaction
            // closes those.
            CompactSectionDays();

            return (_placed, Explain(failed), _repairs);
        }

        private List<SlotRef> Feasible(LessonDemand l)
        {
            var list = new List<SlotRef>();
            foreach (var s in _slots)
                if (IsFree(l, s)) list.Add(s);
            return list;
        }

        /// Both the section and the teacher must be free, the rules must allow the slot,
        /// the subject must not exceed the per-day repeat cap, the teacher must not exceed
        /// their own day cap, and a room must be free when rooms are assigned.
        private bool IsFree(LessonDemand l, SlotRef s)
        {
            if (_occ.Section.Contains((l.SectionID, s.DayOfWeekNo, s.PeriodID))) return false;
            if (_occ.Teacher.Contains((l.StaffID, s.DayOfWeekNo, s.PeriodID))) return false;

            // Per-lesson rules (weekly caps, blocks, availability) are offered to the
            // solver as slot choices rather than thrown at save time after a full solve.
            if (!_rules.SlotAllowed(l.SectionID, l.SubjectID, l.StaffID, s.DayOfWeekNo, s.PeriodID)) return false;

            int maxPerDay = _rules.SubjectMaxPerDay(l.SubjectID) ?? _opt.MaxSameSubjectPerDay;
            int cap = _occ.SubjectPerDay.GetValueOrDefault((l.SectionID, l.SubjectID, s.DayOfWeekNo));
            // A count already at the cap rules the slot out, so a cap of 2 allows at most two
            // periods of the subject that section day.
            if (cap >= maxPerDay) return false;

            var teacherMax = _rules.TeacherMaxPerDay(l.StaffID) ?? _opt.MaxPeriodsPerTeacherPerDay;
            // A null teacher cap from both the rules and the settings means no daily limit for
            // that teacher.
            if (teacherMax is { } tmax && _occ.TeacherDayLoad.GetValueOrDefault((l.StaffID, s.DayOfWeekNo)) >= tmax)
                return false;

            // With room assignment on but no rooms loaded, rooms do not restrict the slot and
            // lessons are placed without a room.
            if (_opt.AssignRooms && _rooms.Count > 0 && FreeRoom(s) is null) return false;

            return true;
        }

        private int? FreeRoom(SlotRef s)
        {
            foreach (var r in _rooms)
                if (!_occ.Room.Contains((r.Id, s.DayOfWeekNo, s.PeriodID))) return r.Id;
            return null;
        }

        /// <summary>
        /// Pick the best slot from the feasible set. The shape goals are folded into a
        /// weighted score; they never veto a feasible slot.
        /// </summary>
        private SlotRef ChooseSlot(LessonDemand l, List<SlotRef> feasible)
        {
            var best = feasible[0];
            int bestScore = int.MinValue;

            foreach (var s in feasible)
            {
                int score = 0;

                // 1. No holes — the strongest shape goal, and (crucially) soft.
                score += NoHoleForSection(l.SectionID, s) ? 150 : 0;

                // 2. Spread the subject across different days first.
                if (_occ.SubjectPerDay.GetValueOrDefault((l.SectionID, l.SubjectID, s.DayOfWeekNo)) == 0) score += 60;

                // 3. Default shape preference: fill each day early, then honour the
                //    subject's own early / late preference.
                score += 20 - s.PeriodOrder;

                string? pref = _rules.SubjectPreference(l.SubjectID);
                // Early means within the first three orders from the school's lowest order; late
                // means the fourth order or later.
                if (pref == "early") score += s.PeriodOrder <= _rules.MinOrder + 2 ? 40 : -40;
                else if (pref == "late") score += s.PeriodOrder >= _rules.MinOrder + 3 ? 40 : -40;

                // 4. Never overload a section day; spread its periods across the week.
                int dayCount = _placed.Count(p => p.SectionID == l.SectionID && p.DayOfWeekNo == s.DayOfWeekNo);
                // Math.Max keeps the division valid when no days are configured.
                int dailyTarget = (int)Math.Ceiling(_sectionLoad.GetValueOrDefault(l.SectionID) / (double)Math.Max(1, _days.Length));
                // A day at or above its target loses 90, so a slot on a lighter day wins unless
                // the no-hole bonus of 150 outweighs it.
                if (dayCount >= dailyTarget) score -= 90;
                score -= dayCount * 3;

                // 5. Prefer slots next to a period the teacher already teaches that day —
                //    minimizes teacher waiting time.
                if (_placed.Any(p => p.StaffID == l.StaffID && p.DayOfWeekNo == s.DayOfWeekNo && Math.Abs(OrderOf(p.PeriodID) - s.PeriodOrder) == 1))
                    score += 25;

                // Only a strictly higher score replaces the best, so on a tie the earlier slot in
                // the list wins, that is an earlier day and then an earlier period.
                if (score > bestScore) { bestScore = score; best = s; }
            }
            return best;
        }

        /// True when the slot extends the section's day at either edge of its placed
        /// lessons, or opens an empty day at its first period.
        private bool NoHoleForSection(int sectionId, SlotRef s)
        {
            var existing = _placed.Where(p => p.SectionID == sectionId && p.DayOfWeekNo == s.DayOfWeekNo)
                                  .Select(p => OrderOf(p.PeriodID)).ToList();
            // An empty day scores only at its first period, so the first lesson of a day does not
            // start it partway through.
            if (existing.Count == 0) return s.PeriodOrder == MinOrder();   // a day must start at its first period
            int lo = existing.Min(), hi = existing.Max();
            // Only the slot right before or right after the placed block keeps the day without a
            // hole.
            return s.PeriodOrder == hi + 1 || s.PeriodOrder == lo - 1;
        }

        private int MinOrder() => _slots.Count == 0 ? 0 : _slots.Min(x => x.PeriodOrder);

        /// <summary>
        /// Unknown period ids give order 0.
        /// </summary>
        private int OrderOf(int periodId) => _slots.FirstOrDefault(s => s.PeriodID == periodId)?.PeriodOrder ?? 0;

        // ----- placement bookkeeping

        private void Place(LessonDemand l, SlotRef s)
        {
            int? rid = null; string? rname = null;
            // FreeRoom is asked again here because IsFree only checked that some room was free;
            // the first free room in room-number order is taken.
            if (_opt.AssignRooms && _rooms.Count > 0 && FreeRoom(s) is { } r)
            {
                rid = r;
                rname = _rooms.First(x => x.Id == r).Name;
                _occ.Room.Add((r, s.DayOfWeekNo, s.PeriodID));
            }

            _occ.Section.Add((l.SectionID, s.DayOfWeekNo, s.PeriodID));
            _occ.Teacher.Add((l.StaffID, s.DayOfWeekNo, s.PeriodID));
            _occ.SubjectPerDay[(l.SectionID, l.SubjectID, s.DayOfWeekNo)] =
                _occ.SubjectPerDay.GetValueOrDefault((l.SectionID, l.SubjectID, s.DayOfWeekNo)) + 1;
            _occ.TeacherDayLoad[(l.StaffID, s.DayOfWeekNo)] =
                _occ.TeacherDayLoad.GetValueOrDefault((l.StaffID, s.DayOfWeekNo)) + 1;

            _placed.Add(new PlacedLesson(l.SectionID, l.SectionName, l.ClassID,
                l.SubjectID, l.SubjectName, l.StaffID, l.StaffName,
                rid, rname, s.DayOfWeekNo, s.PeriodID, s.PeriodName));
        }

        private void Unplace(PlacedLesson p)
        {
            _occ.Section.Remove((p.SectionID, p.DayOfWeekNo, p.PeriodID));
            _occ.Teacher.Remove((p.StaffID, p.DayOfWeekNo, p.PeriodID));
            if (p.RoomID is { } rid) _occ.Room.Remove((rid, p.DayOfWeekNo, p.PeriodID));

            var key = (p.SectionID, p.SubjectID, p.DayOfWeekNo);
            // Counts are floored at zero so removing a lesson that was never counted cannot make a
            // cap look looser.
            _occ.SubjectPerDay[key] = Math.Max(0, _occ.SubjectPerDay.GetValueOrDefault(key) - 1);

            var kt = (p.StaffID, p.DayOfWeekNo);
            _occ.TeacherDayLoad[kt] = Math.Max(0, _occ.TeacherDayLoad.GetValueOrDefault(kt) - 1);

            // Removal is by record equality, so it drops the first equal entry in the placed list.
            _placed.Remove(p);
        }

        /// <summary>
        /// Find a slot blocked by exactly one occupant (same section or same teacher):
        /// move that occupant somewhere else that it also fits, freeing its slot for the
        /// blocked lesson.
        /// </summary>
        private bool TryRepair(LessonDemand l)
        {
            foreach (var s in _slots)
            {
                // This check uses the settings cap and ignores a per-subject rule cap; IsFree
                // below still applies the rule cap before anything is seated.
                if (_occ.SubjectPerDay.GetValueOrDefault((l.SectionID, l.SubjectID, s.DayOfWeekNo)) >= _opt.MaxSameSubjectPerDay)
                    continue;

                var blockers = _placed.Where(p => (p.SectionID == l.SectionID || p.StaffID == l.StaffID)
                                                  && p.DayOfWeekNo == s.DayOfWeekNo && p.PeriodID == s.PeriodID).ToList();
                // Only a slot with exactly one blocker is tried: an empty slot was already
                // rejected by other rules, and two blockers would need two moves.
                if (blockers.Count != 1) continue;

                var mover = blockers[0];

                // Move the mover somewhere OTHER than here, and seat `l` in the freed
                // slot — only when both succeed.
                Unplace(mover);

                var moverOpts = Feasible(new LessonDemand(mover.SectionID, mover.SectionName,
                    mover.SubjectID, mover.SubjectName, mover.StaffID, mover.StaffName, mover.ClassID))
                    .Where(x => x.DayOfWeekNo != s.DayOfWeekNo || x.PeriodID != s.PeriodID)
                    .ToList();

                // IsFree is checked with the mover already removed, so the blocked hour only
                // counts as seatable once the occupant is gone.
                if (moverOpts.Count > 0 && IsFree(l, s))
                {
                    var moverDemand = new LessonDemand(mover.SectionID, mover.SectionName,
                                                       mover.SubjectID, mover.SubjectName,
                                                       mover.StaffID, mover.StaffName, mover.ClassID);
                    Place(moverDemand, ChooseSlot(moverDemand, moverOpts));
                    // The mover's new seat can use up a daily cap the blocked hour needs, so the
                    // slot is checked again before the hour is seated.
                    if (IsFree(l, s))
                    {
                        Place(l, s);
                        return true;
                    }
                    Unplace(_placed[^1]);
                }

                // Otherwise put the mover back unchanged: this slot cannot serve `l`.
                Place(new LessonDemand(mover.SectionID, mover.SectionName, mover.SubjectID,
                    mover.SubjectName, mover.StaffID, mover.StaffName, mover.ClassID), s);
            }
            return false;
        }

        /// <summary>
        /// A section day with an inner hole, or one that starts after the first period,
        /// takes one of the section's own lessons into that hole: the day's last lesson
        /// when it lies later, otherwise the last lesson of a day that is at least as
        /// full. A move is kept only if every placement rule still holds; subject counts
        /// never change.
        /// </summary>
        private void FillHolesFromHeavierDays()
        {
            var orders = _slots.GroupBy(x => x.PeriodID).ToDictionary(g => g.Key, g => g.First().PeriodOrder);
            // The pass limit bounds the work, since each pass makes at most one move.
            for (int pass = 0; pass < 12; pass++)
            {
                bool changed = false;
                foreach (int sectionId in _placed.Select(p => p.SectionID).Distinct().ToList())
                {
                    var byDay = _placed.Where(p => p.SectionID == sectionId)
                                       .GroupBy(p => p.DayOfWeekNo)
                                       .ToDictionary(g => g.Key, g => g.ToList());
                    foreach (var (day, items) in byDay)
                    {
                        var occupied = items.Select(p => orders.GetValueOrDefault(p.PeriodID)).OrderBy(x => x).ToList();
                        int? hole = Enumerable.Range(occupied.Min(), occupied.Max() - occupied.Min() + 1)
                                              .Except(occupied)
                                              .Cast<int?>()
                                              .FirstOrDefault();
                        // With no inner hole, a day that starts after the first period treats the
                        // first period as its hole, so the day is pulled to the start.
                        if (hole is null && occupied.Min() > MinOrder()) hole = MinOrder();
                        if (hole is null) continue;

                        var holeSlot = _slots.FirstOrDefault(x => x.DayOfWeekNo == day && x.PeriodOrder == hole);
                        if (holeSlot is null) continue;

                        // The day's own last lesson first, then the last lesson of each
                        // other day of the section that is at least as full, fullest first.
                        var donors = new List<PlacedLesson>();
                        var last = items.OrderByDescending(p => orders.GetValueOrDefault(p.PeriodID)).First();
                        // The day's own last lesson is a donor only when it lies after the hole;
                        // moving an earlier one would open a new hole.
                        if (orders.GetValueOrDefault(last.PeriodID) > hole) donors.Add(last);
                        // Other days donate only when they hold at least as many lessons, so a
                        // lighter day is never emptied to fill a fuller one.
                        donors.AddRange(byDay.Where(d => d.Key != day && d.Value.Count >= items.Count)
                                             .OrderByDescending(d => d.Value.Count)
                                             .Select(d => d.Value.OrderByDescending(p => orders.GetValueOrDefault(p.PeriodID)).First()));

                        foreach (var donor in donors)
                        {
                            var donorDemand = new LessonDemand(donor.SectionID, donor.SectionName, donor.SubjectID,
                                                               donor.SubjectName, donor.StaffID, donor.StaffName, donor.ClassID);
                            Unplace(donor);

                            // Move the donor to the empty hole when valid; if not, put it
                            // back unchanged and try the next donor.
                            if (IsFree(donorDemand, holeSlot))
                            {
                                Place(donorDemand, holeSlot);
                                changed = true;
                                break;
                            }
                            // A donor that cannot use the hole goes back to its own slot, which is
                            // still free because nothing was placed in between.
                            var back = _slots.First(x => x.DayOfWeekNo == donor.DayOfWeekNo && x.PeriodID == donor.PeriodID);
                            Place(donorDemand, back);
                        }
                        // After a move the day lists are stale, so the scan starts again from the
                        // top; at most 12 passes run.
                        if (changed) break;
                    }
                    if (changed) break;
                }
                if (!changed) break;
            }
        }

        /// <summary>
        /// Pull each section day's lessons forward into its empty periods: for every free
        /// period, the first later lesson of the same day moves into it when all
        /// placement rules still hold. Repeat passes make it a small settle loop.
        /// </summary>
        private void CompactSectionDays()
        {
            var orders = _slots.GroupBy(x => x.PeriodID).ToDictionary(g => g.Key, g => g.First().PeriodOrder);
            var periodsByOrder = _slots.GroupBy(x => x.PeriodOrder).ToDictionary(g => g.Key, g => g.First().PeriodID);
            // Distinct period orders across all slots are the candidate holes; every day uses the
            // same period list, so one list serves all days.
            var holeOrders = orders.Values.Distinct().OrderBy(x => x).ToList();
            if (holeOrders.Count == 0) return;

            // At most four passes; each pass moves lessons only earlier, and it stops as soon as a
            // pass moves nothing.
            for (int pass = 0; pass < 4; pass++)
            {
                int moved = 0;
                foreach (var group in _placed.GroupBy(p => new { p.SectionID, p.DayOfWeekNo })
                                             .Select(g => (g.Key, Items: g.ToList())).ToList())
                {
                    var occupied = group.Items.Select(p => orders.GetValueOrDefault(p.PeriodID)).ToHashSet();
                    foreach (int hole in holeOrders)
                    {
                        if (occupied.Contains(hole)) continue;

                        // Only later lessons move into a hole; nothing is pulled later.
                        var candidate = group.Items
                            .Where(p => orders.GetValueOrDefault(p.PeriodID) > hole)
                            .OrderBy(p => orders.GetValueOrDefault(p.PeriodID)).FirstOrDefault();
                        // Holes are visited in rising order, so once no lesson lies after this
                        // hole none lies after any later hole either.
                        if (candidate is null) break;
                        if (!periodsByOrder.TryGetValue(hole, out int holePeriod)) continue;

                        var destination = _slots.FirstOrDefault(x => x.DayOfWeekNo == group.Key.DayOfWeekNo && x.PeriodID == holePeriod);
                        if (destination is null) continue;

                        var candidateDemand = new LessonDemand(candidate.SectionID, candidate.SectionName,
                            candidate.SubjectID, candidate.SubjectName, candidate.StaffID, candidate.StaffName, candidate.ClassID);

                        Unplace(candidate);
                        if (IsFree(candidateDemand, destination))
                        {
                            Place(candidateDemand, destination);
                            occupied.Remove(orders.GetValueOrDefault(candidate.PeriodID));
                            occupied.Add(hole);
                            group.Items.Remove(candidate);
                            // Unplace removed the candidate and Place appended its replacement, so
                            // the last placed entry is the moved row and stands in for it in this
                            // group.
                            group.Items.Add(_placed[^1]);
                            moved++;
                        }
                        else
                        {
                            var original = _slots.First(x => x.DayOfWeekNo == candidate.DayOfWeekNo && x.PeriodID == candidate.PeriodID);
                            Place(candidateDemand, original);
                            group.Items.Remove(candidate);
                            // The restored row is a new record at the end of the placed list, so
                            // it replaces the removed one in the group to keep later holes working
                            // on live rows.
                            group.Items.Add(_placed[^1]);
                        }
                    }
                }
                if (moved == 0) break;
            }
        }

        /// <summary>Turn the unplaced hours into concrete, actionable reasons.</summary>
        private List<UnplacedLesson> Explain(List<LessonDemand> failed)
        {
            var result = new List<UnplacedLesson>();
            foreach (var grp in failed.GroupBy(f => (f.SectionID, f.SubjectID, f.StaffID)))
            {
                var l = grp.First();

                int slotsPerWeek = _slots.Count;
                int myLoad = _placed.Count(p => p.StaffID == l.StaffID);

                int secLeft = _placed.Count(p => p.SectionID == l.SectionID);
                string reason;
                // Reasons are checked in this order: a full section week, then a fully booked
                // teacher, then rules or the subject's daily cap.
                if (secLeft >= slotsPerWeek)
                    reason = $"the section has no empty period left in the {slotsPerWeek}-period week";
                else if (myLoad >= slotsPerWeek)
                    reason = $"{l.StaffName} teaches the entire week already ({myLoad}/{slotsPerWeek} slots)";
                else
                {
                    // The cap given in the message is the same rule-or-settings cap that IsFree
                    // applies.
                    int cap = _rules.SubjectMaxPerDay(l.SubjectID) ?? _opt.MaxSameSubjectPerDay;
                    reason = $"every period where {l.StaffName} and {l.SectionName} are both free is ruled out by the " +
                             $"timetable rules or by the subject's limit of {cap} periods a day — " +
                             "moving a single blocking lesson did not resolve it";
                }

                result.Add(new UnplacedLesson(l.SectionName, l.SubjectName, l.StaffName,
                    grp.Count(), reason));
            }
            return result;
        }
    }
}
