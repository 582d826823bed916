/*
 * Serves HTTP endpoints that read and write school rooms, periods and timetable entries with
 * hand-written SQL. Every endpoint except the permissions lookup first has PermissionService
 * enforce a view, add, edit or delete right on one shared form key, then opens its own connection.
 * Room and period saves are upserts where a present id means update, and their deletes are refused
 * while any schedule row still points at them. Timetable saves run in one transaction that checks
 * the year is open, the entry is unlocked, the configured rules, the per-day caps and teacher,
 * room and section clashes, then writes and marks the year's timetable as draft. List endpoints go
 * through ReadObjectsAsync, which turns each result row into a column-name-to-value dictionary.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.School;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// School timetable / schedule: school_rooms, school_periods and school_schedule.
/// The Academics feature flag gates everything.
///
/// Permission-gated by (schedule, view/add/edit/delete).
/// </summary>
[ApiController]
[Route("api/school/schedule")]
[RequireFeature("Academics")]
public sealed class ScheduleController : ControllerBase
{
    /// <summary>
    /// Creates a fresh connection for each action; every action opens it and disposes it with await
    /// using, so no connection outlives a request.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Form key passed to every permission lookup and check in this controller, so rooms, periods
    /// and timetable entries share one set of view/add/edit/delete rights.
    /// </summary>
    private const string Form = "School.Schedule";

    public ScheduleController(MelroliaConnectionFactory db, PermissionService permissions)
    {
        _db = db;
        _permissions = permissions;
    }

    /// <summary>
    /// Resolves the caller's user id from the current HttpContext; it feeds every permission check
    /// and is stored as CreatedByUserID on new timetable entries.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);

    /// <summary>
    /// GET /api/school/schedule/permissions
    /// </summary>
    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Returns the caller's rights on the form without enforcing any, so a client can decide
        // which actions to offer; this is the only endpoint that does not call EnsureAsync.
        var perms = await _permissions.GetPermissionsAsync(Uid(), Form);
        return Ok(perms);
    }

    // ============== Rooms (CRUD) ==============

    [HttpGet("rooms")]
    public async Task<IActionResult> GetRooms()
    {
        // Inactive rooms are listed too; IsActive is returned so the caller can tell them apart.
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(@"
            SELECT Id, RoomCode, RoomName, Capacity, IsActive
            FROM school_rooms
            ORDER BY RoomName;");
        // Rows come back as dictionaries keyed by the selected column names, so renaming a column
        // in this SELECT changes the JSON field names.
        var rows = await ReadObjectsAsync(cmd);
        return Ok(rows);
    }

    [HttpPost("rooms")]
    public async Task<IActionResult> SaveRoom([FromBody] SaveRoomRequest req)
    {
        // A present RoomID selects the update path and needs Edit; without it the request inserts
        // and needs Add. Permission is checked before the input is validated, so an unauthorised
        // caller is refused even when the body is invalid.
        var p = req.RoomID.HasValue ? PermissionService.Edit : PermissionService.Add;
        await _permissions.EnsureAsync(Uid(), Form, p);
        // A code or name that is empty or only whitespace gets 400; accepted values are trimmed
        // before they are stored.
        if (string.IsNullOrWhiteSpace(req.RoomCode)) return BadRequest(new { error = "کد اتاق الزامی است." });
        if (string.IsNullOrWhiteSpace(req.RoomName)) return BadRequest(new { error = "نام اتاق الزامی است." });

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        if (req.RoomID.HasValue)
        {
            await using var cmd = conn.CreateCommand(@"
                UPDATE school_rooms
                SET RoomCode = @code, RoomName = @name, Capacity = @cap, IsActive = @act
                WHERE Id = @id;");
            // If no room has this id the UPDATE changes nothing, yet the response still echoes the
            // requested id.
            cmd.Parameters.AddWithValue("@id", req.RoomID.Value);
            cmd.Parameters.AddWithValue("@code", req.RoomCode.Trim());
            cmd.Parameters.AddWithValue("@name", req.RoomName.Trim());
            // A missing capacity is stored as database NULL, not as 0.
            cmd.Parameters.AddWithValue("@cap", req.Capacity.HasValue ? req.Capacity.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@act", req.IsActive ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
            return Ok(new { id = req.RoomID.Value });
        }
        else
        {
            // The INSERT and SELECT LAST_INSERT_ID() are sent as one command, so
            // ExecuteScalarAsync returns the first value of the SELECT result: the id of the row
            // just inserted.
            await using var cmd = conn.CreateCommand(@"
                INSERT INTO school_rooms (RoomCode, RoomName, Capacity, IsActive)
                VALUES (@code, @name, @cap, @act);
                SELECT LAST_INSERT_ID();");
            cmd.Parameters.AddWithValue("@code", req.RoomCode.Trim());
            cmd.Parameters.AddWithValue("@name", req.RoomName.Trim());
            cmd.Parameters.AddWithValue("@cap", req.Capacity.HasValue ? req.Capacity.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@act", req.IsActive ? 1 : 0);
            var result = await cmd.ExecuteScalarAsync();
            return Ok(new { id = Convert.ToInt32(result) });
        }
    }

    [HttpDelete("rooms/{id:int}")]
    public async Task<IActionResult> DeleteRoom(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Delete);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Counts references across every academic year; one schedule row using the room is enough
        // to block the delete. The block is thrown as InvalidOperationException rather than
        // returned as BadRequest.
        await using var chk = conn.CreateCommand(@"SELECT COUNT(*) FROM school_schedule WHERE RoomID = @id;");
        chk.Parameters.AddWithValue("@id", id);
        var count = Convert.ToInt32(await chk.ExecuteScalarAsync());
        if (count > 0) throw new InvalidOperationException("این اتاق در جدول زمانی استفاده شده و حذف آن امکان‌پذیر نیست.");

        await using var cmd = conn.CreateCommand(@"DELETE FROM school_rooms WHERE Id = @id;");
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
        return Ok(new { message = "اتاق با موفقیت حذف شد." });
    }

    // ============== Periods (CRUD) ==============

    [HttpGet("periods")]
    public async Task<IActionResult> GetPeriods()
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(@"
            SELECT Id, PeriodCode, PeriodName, StartTime, EndTime, PeriodOrder, IsActive
            FROM school_periods
            ORDER BY PeriodOrder, StartTime;");
        // Periods sharing a PeriodOrder are listed by start time.
        var rows = await ReadObjectsAsync(cmd);
        return Ok(rows);
    }

    [HttpPost("periods")]
    public async Task<IActionResult> SavePeriod([FromBody] SavePeriodRequest req)
    {
        // Same id-based choice between Edit and Add as for rooms.
        var p = req.PeriodID.HasValue ? PermissionService.Edit : PermissionService.Add;
        await _permissions.EnsureAsync(Uid(), Form, p);
        if (string.IsNullOrWhiteSpace(req.PeriodCode)) return BadRequest(new { error = "کد زنگ الزامی است." });
        if (string.IsNullOrWhiteSpace(req.PeriodName)) return BadRequest(new { error = "نام زنگ الزامی است." });

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        if (req.PeriodID.HasValue)
        {
            await using var cmd = conn.CreateCommand(@"
                UPDATE school_periods
                SET PeriodCode = @code, PeriodName = @name, StartTime = @st, EndTime = @et, PeriodOrder = @ord, IsActive = @act
                WHERE Id = @id;");
            cmd.Parameters.AddWithValue("@id", req.PeriodID.Value);
            cmd.Parameters.AddWithValue("@code", req.PeriodCode.Trim());
            cmd.Parameters.AddWithValue("@name", req.PeriodName.Trim());
            cmd.Parameters.AddWithValue("@st", req.StartTime);
            cmd.Parameters.AddWithValue("@et", req.EndTime);
            // PeriodOrder drives the sort in GetPeriods and GetSchedule, so its value decides
            // where the period appears in the weekly grid.
            cmd.Parameters.AddWithValue("@ord", req.PeriodOrder);
            cmd.Parameters.AddWithValue("@act", req.IsActive ? 1 : 0);
            await cmd.ExecuteNonQueryAsync();
            return Ok(new { id = req.PeriodID.Value });
        }
        else
        {
            // As with rooms, the trailing SELECT makes ExecuteScalarAsync return the new period's
            // id.
            await using var cmd = conn.CreateCommand(@"
                INSERT INTO school_periods (PeriodCode, PeriodName, StartTime, EndTime, PeriodOrder, IsActive)
                VALUES (@code, @name, @st, @et, @ord, @act);
                SELECT LAST_INSERT_ID();");
            cmd.Parameters.AddWithValue("@code", req.PeriodCode.Trim());
            cmd.Parameters.AddWithValue("@name", req.PeriodName.Trim());
            cmd.Parameters.AddWithValue("@st", req.StartTime);
            cmd.Parameters.AddWithValue("@et", req.EndTime);
            cmd.Parameters.AddWithValue("@ord", req.PeriodOrder);
            cmd.Parameters.AddWithValue("@act", req.IsActive ? 1 : 0);
            var result = await cmd.ExecuteScalarAsync();
            return Ok(new { id = Convert.ToInt32(result) });
        }
    }

    [HttpDelete("periods/{id:int}")]
    public async Task<IActionResult> DeletePeriod(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Delete);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // A period still used by any schedule row, in any year, cannot be deleted.
        await using var chk = conn.CreateCommand(@"SELECT COUNT(*) FROM school_schedule WHERE PeriodID = @id;");
        chk.Parameters.AddWithValue("@id", id);
        var count = Convert.ToInt32(await chk.ExecuteScalarAsync());
        if (count > 0) throw new InvalidOperationException("این زنگ در جدول زمانی استفاده شده و حذف آن امکان‌پذیر نیست.");

        await using var cmd = conn.CreateCommand(@"DELETE FROM school_periods WHERE Id = @id;");
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
        return Ok(new { message = "زنگ با موفقیت حذف شد." });
    }

    // ============== Schedule (entries + conflict detection) ==============

    /// <summary>
    /// GET /api/school/schedule?yearId=&sectionId=&staffId=
    /// Returns the weekly grid for a year (optionally filtered to one section or one teacher).
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetSchedule(
        [FromQuery] int yearId, [FromQuery] int? sectionId, [FromQuery] int? staffId)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The WHERE clause is built only from fixed fragments; request values reach SQL solely as
        // parameters. Example: yearId=3, sectionId=5, no staffId gives "s.AcademicYearID = @yid
        // AND s.SectionID = @sid" with only @yid and @sid bound.
        var where = new List<string> { "s.AcademicYearID = @yid" };
        if (sectionId.HasValue) where.Add("s.SectionID = @sid");
        if (staffId.HasValue) where.Add("s.StaffID = @stid");

        // LEFT JOINs keep entries whose section, subject, staff, room or period is unset or
        // missing, with the joined names returned as null. The class name comes through the year's
        // ClassID and the school through the section's SchoolID. Rows are ordered by day, then by
        // period order.
        await using var cmd = conn.CreateCommand(@"
            SELECT s.Id, s.AcademicYearID, s.SectionID, s.SubjectID, s.StaffID, s.RoomID,
                   s.DayOfWeekNo, s.PeriodID, s.IsLocked,
                   sec.SectionName, sub.SubjectName AS SubjectTitle, sub.SubjectCode,
                   st.StaffName, r.RoomName, p.PeriodName, p.PeriodOrder,
                   p.StartTime, p.EndTime,
                   f.ClassName, sch.SchoolName
            FROM school_schedule s
            LEFT JOIN school_sections sec ON sec.ID = s.SectionID
            LEFT JOIN school_subjects sub ON sub.ID = s.SubjectID
            LEFT JOIN school_staff st ON st.ID_Staff = s.StaffID
            LEFT JOIN school_rooms r ON r.Id = s.RoomID
            LEFT JOIN school_periods p ON p.Id = s.PeriodID
            LEFT JOIN school_years fy ON fy.Id = s.AcademicYearID
            LEFT JOIN school_classes f ON f.Id = fy.ClassID
            LEFT JOIN org_schools sch ON sch.Id = sec.SchoolID
            WHERE " + string.Join(" AND ", where) + @"
            ORDER BY s.DayOfWeekNo, p.PeriodOrder;");
        cmd.Parameters.AddWithValue("@yid", yearId);
        // Each parameter is added only when its fragment was added above, keeping placeholders and
        // bindings in step.
        if (sectionId.HasValue) cmd.Parameters.AddWithValue("@sid", sectionId.Value);
        if (staffId.HasValue) cmd.Parameters.AddWithValue("@stid", staffId.Value);

        var rows = await ReadObjectsAsync(cmd);
        return Ok(rows);
    }

    /// <summary>
    /// POST /api/school/schedule — create or update entry (upsert).
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> SaveEntry([FromBody] SaveScheduleEntryRequest req)
    {
        // Updating an existing entry needs Edit; creating one needs Add.
        await _permissions.EnsureAsync(Uid(), Form, req.ScheduleID.HasValue ? PermissionService.Edit : PermissionService.Add);
        // The subject is the only mandatory reference; section, staff and room may each be null. A
        // subject id of 0 or below is rejected.
        if (!req.SubjectID.HasValue || req.SubjectID <= 0)
            return BadRequest(new { message = "درس الزامی است." });
        // Days run 0 to 6; for example a DayOfWeekNo of 7 gets 400 before any database work.
        if (req.DayOfWeekNo < 0 || req.DayOfWeekNo > 6)
            return BadRequest(new { message = "روز هفته باید بین ۰ تا ۶ باشد." });

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Every check below and the final write share this transaction, so the counts read the
        // same state the write changes, and any thrown rule undoes everything.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The year must be open according to AcademicYearGuard; this runs first, before the
            // school, lock and rule checks.
            await AcademicYearGuard.EnsureOpenAsync(conn, tx, req.AcademicYearID);

            // The year's school must be the one the module is enabled for
            await using (var pc = conn.CreateCommand(@"
                SELECT s2.SchoolID FROM school_years y2
                JOIN school_sections s2 ON s2.ID = y2.SectionID
                WHERE y2.Id = @yid;", tx))
            {
                // The year resolves to a school through its section. A missing year or section
                // yields null and is reported as not found, and any school id other than 1 is
                // refused.
                pc.Parameters.AddWithValue("@yid", req.AcademicYearID);
                var schoolId = await pc.ExecuteScalarAsync();
                if (schoolId == null || schoolId is DBNull)
                    throw new InvalidOperationException("سال تحصیلی پیدا نشد.");
                if (Convert.ToInt32(schoolId) != 1)
                    throw new InvalidOperationException("ماژول آموزش فعلاً فقط برای مدرسه دخترانه فعال است.");
            }

            // Lock-in: a locked placement cannot be moved or altered — unlock it first.
            if (req.ScheduleID.HasValue)
            {
                await using var lc = conn.CreateCommand(
                    "SELECT COALESCE(IsLocked,0) FROM school_schedule WHERE Id=@id;", tx);
                // COALESCE treats a NULL lock flag as unlocked; when no row has this id the scalar
                // is null, which also counts as 0, so the save goes on and the later UPDATE
                // changes nothing.
                lc.Parameters.AddWithValue("@id", req.ScheduleID.Value);
                if (Convert.ToInt32(await lc.ExecuteScalarAsync() ?? 0) == 1)
                    throw new InvalidOperationException("این کلاس قفل شده است و قابل تغییر نیست. ابتدا آن را از حالت قفل خارج کنید.");
            }

            // Enforce configurable timetable hard rules.
            var rules = await TimetableRuleBook.LoadAsync(conn, req.AcademicYearID, tx);
            // The rule book is loaded for this year inside the transaction. CheckSlot returns a
            // message when the slot breaks a rule, and that message becomes the exception text;
            // null means the slot passes.
            if (req.SubjectID.HasValue)
            {
                var detect = rules.CheckSlot(req.SectionID, req.SubjectID.Value, req.StaffID,
                    req.DayOfWeekNo, req.PeriodID);
                if (detect != null) throw new InvalidOperationException(detect);
            }

            // A subject with a per-day limit may not be scheduled past that count in one day for a section.
            if (req.SubjectID.HasValue && req.SectionID.HasValue)
            {
                // Per-day subject cap for one section. Example: a cap of 2 with two entries of
                // that subject already on day 3 gives a count of 2 ≥ 2 and is refused; moving one
                // of those two to another period on the same day excludes its own row, counts 1
                // and passes.
                var subjectCap = rules.SubjectMaxPerDay(req.SubjectID.Value);
                if (subjectCap.HasValue)
                {
                    await using var dayC = conn.CreateCommand(@"
                        SELECT COUNT(*)
                        FROM school_schedule
                        WHERE AcademicYearID = @yid
                          AND SectionID = @sid
                          AND SubjectID = @sub
                          AND DayOfWeekNo = @day
                          AND (@selfId IS NULL OR Id <> @selfId);", tx);
                    dayC.Parameters.AddWithValue("@yid", req.AcademicYearID);
                    dayC.Parameters.AddWithValue("@sid", req.SectionID.Value);
                    dayC.Parameters.AddWithValue("@sub", req.SubjectID.Value);
                    dayC.Parameters.AddWithValue("@day", req.DayOfWeekNo);
                    // Sends the entry's own id when updating, so its current row is not counted
                    // against itself; a new entry sends 0 because GetValueOrDefault never yields
                    // null.
                    dayC.Parameters.AddWithValue("@selfId", req.ScheduleID.GetValueOrDefault());
                    var subjCap = subjectCap.Value;
                    if (Convert.ToInt32(await dayC.ExecuteScalarAsync()) >= subjCap)
                        throw new InvalidOperationException(
                            $"تغییر دادن کلاس با محدودیت «حداکثر {subjCap} بار در هر روز» این درس ممکن نیست " +
                            $"(روز {TimetableRuleBook.DayName(req.DayOfWeekNo)}).");
                }
            }

            // A teacher with a per-day lesson limit may not be scheduled past that count in one day.
            if (req.StaffID.HasValue)
            {
                // The teacher cap counts the teacher's entries that day in every section of the
                // year. Example: with a cap of 4 and four lessons already on day 1, a fifth is
                // refused.
                var staffCap = rules.TeacherMaxPerDay(req.StaffID.Value);
                if (staffCap.HasValue)
                {
                    await using var dayC = conn.CreateCommand(@"
                        SELECT COUNT(*)
                        FROM school_schedule
                        WHERE AcademicYearID = @yid
                          AND StaffID = @tid
                          AND DayOfWeekNo = @day
                          AND (@selfId IS NULL OR Id <> @selfId);", tx);
                    dayC.Parameters.AddWithValue("@yid", req.AcademicYearID);
                    dayC.Parameters.AddWithValue("@tid", req.StaffID.Value);
                    dayC.Parameters.AddWithValue("@day", req.DayOfWeekNo);
                    dayC.Parameters.AddWithValue("@selfId", req.ScheduleID.GetValueOrDefault());
                    var cap = staffCap.Value;
                    if (Convert.ToInt32(await dayC.ExecuteScalarAsync()) >= cap)
                        throw new InvalidOperationException(
                            $"تغییر دادن کلاس با محدودیت «حداکثر {cap} درس در روز» این معلم ممکن نیست " +
                            $"(روز {TimetableRuleBook.DayName(req.DayOfWeekNo)}).");
                }
            }

            // Staff conflict check (same teacher, same day, same period)
            if (req.StaffID.HasValue)
            {
                // A teacher clash is another entry in the same year with the same staff, day and
                // period; any match, even one, rejects the save.
                await using var cmd = conn.CreateCommand(@"
                    SELECT COUNT(*) FROM school_schedule
                    WHERE AcademicYearID = @yid
                      AND StaffID = @sid
                      AND DayOfWeekNo = @day
                      AND PeriodID = @per
                      AND (@selfId IS NULL OR Id <> @selfId);", tx);
                cmd.Parameters.AddWithValue("@yid", req.AcademicYearID);
                cmd.Parameters.AddWithValue("@sid", req.StaffID.Value);
                cmd.Parameters.AddWithValue("@day", req.DayOfWeekNo);
                cmd.Parameters.AddWithValue("@per", req.PeriodID);
                cmd.Parameters.AddWithValue("@selfId", req.ScheduleID.GetValueOrDefault());
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
                    throw new InvalidOperationException("این معلم در همین روز و زنگ کلاس دیگری دارد.");
            }

            // Room conflict check
            if (req.RoomID.HasValue)
            {
                // Same clash rule for rooms; an entry without a room skips this check and can
                // share any slot.
                await using var cmd = conn.CreateCommand(@"
                    SELECT COUNT(*) FROM school_schedule
                    WHERE AcademicYearID = @yid
                      AND RoomID = @rid
                      AND DayOfWeekNo = @day
                      AND PeriodID = @per
                      AND (@selfId IS NULL OR Id <> @selfId);", tx);
                cmd.Parameters.AddWithValue("@yid", req.AcademicYearID);
                cmd.Parameters.AddWithValue("@rid", req.RoomID.Value);
                cmd.Parameters.AddWithValue("@day", req.DayOfWeekNo);
                cmd.Parameters.AddWithValue("@per", req.PeriodID);
                cmd.Parameters.AddWithValue("@selfId", req.ScheduleID.GetValueOrDefault());
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
                    throw new InvalidOperationException("این اتاق در همین روز و زنگ رزرو است.");
            }

            // Section conflict check (same section, same day, same period - can't attend two subjects simultaneously)
            if (req.SectionID.HasValue)
            {
                // Same clash rule for the section, so one section cannot have two subjects in one
                // slot; an entry without a section skips it.
                await using var cmd = conn.CreateCommand(@"
                    SELECT COUNT(*) FROM school_schedule
                    WHERE AcademicYearID = @yid
                      AND SectionID = @sec
                      AND DayOfWeekNo = @day
                      AND PeriodID = @per
                      AND (@selfId IS NULL OR Id <> @selfId);", tx);
                cmd.Parameters.AddWithValue("@yid", req.AcademicYearID);
                cmd.Parameters.AddWithValue("@sec", req.SectionID.Value);
                cmd.Parameters.AddWithValue("@day", req.DayOfWeekNo);
                cmd.Parameters.AddWithValue("@per", req.PeriodID);
                cmd.Parameters.AddWithValue("@selfId", req.ScheduleID.GetValueOrDefault());
                if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0)
                    throw new InvalidOperationException("این شفانسی در همین روز و زنگ کلاس دیگری دارد.");
            }

            int resultId;
            // The update rewrites every placement field but leaves IsLocked and CreatedByUserID as
            // they were; null references are written as NULL.
            if (req.ScheduleID.HasValue)
            {
                await using var cmd = conn.CreateCommand(@"
                    UPDATE school_schedule
                    SET AcademicYearID = @yid, SectionID = @sec, SubjectID = @sub, StaffID = @st,
                        RoomID = @rid, DayOfWeekNo = @day, PeriodID = @per
                    WHERE Id = @id;", tx);
                cmd.Parameters.AddWithValue("@id", req.ScheduleID.Value);
                cmd.Parameters.AddWithValue("@yid", req.AcademicYearID);
                cmd.Parameters.AddWithValue("@sec", req.SectionID.HasValue ? req.SectionID.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@sub", req.SubjectID.HasValue ? req.SubjectID.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@st", req.StaffID.HasValue ? req.StaffID.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@rid", req.RoomID.HasValue ? req.RoomID.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@day", req.DayOfWeekNo);
                cmd.Parameters.AddWithValue("@per", req.PeriodID);
                await cmd.ExecuteNonQueryAsync();
                resultId = req.ScheduleID.Value;
            }
            else
            {
                // New entries record the creating user; IsLocked is not set here.
                await using var cmd = conn.CreateCommand(@"
                    INSERT INTO school_schedule (AcademicYearID, SectionID, SubjectID, StaffID, RoomID, DayOfWeekNo, PeriodID, CreatedByUserID)
                    VALUES (@yid, @sec, @sub, @st, @rid, @day, @per, @by);
                    SELECT LAST_INSERT_ID();", tx);
                cmd.Parameters.AddWithValue("@yid", req.AcademicYearID);
                cmd.Parameters.AddWithValue("@sec", req.SectionID.HasValue ? req.SectionID.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@sub", req.SubjectID.HasValue ? req.SubjectID.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@st", req.StaffID.HasValue ? req.StaffID.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@rid", req.RoomID.HasValue ? req.RoomID.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@day", req.DayOfWeekNo);
                cmd.Parameters.AddWithValue("@per", req.PeriodID);
                cmd.Parameters.AddWithValue("@by", Uid());
                var result = await cmd.ExecuteScalarAsync();
                resultId = Convert.ToInt32(result);
            }

            // Each successful write marks the year's timetable as draft inside the same
            // transaction, so the mark and the change commit together.
            await TimetableRulesService.MarkDraftAsync(conn, tx, req.AcademicYearID);
            await tx.CommitAsync();
            return Ok(new { id = resultId, message = "جدول با موفقیت ذخیره شد." });
        }
        catch
        {
            // Any exception, including the rule messages thrown above, rolls the transaction back
            // and is rethrown unchanged.
            await tx.RollbackAsync();
            throw;
        }
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteEntry(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Delete);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Stays null when no entry has this id; the year check and draft marking are then skipped,
        // the DELETE removes nothing, and the response still reports success.
        int? yearId = null;
        // A locked placement cannot be deleted — unlock it first.
        await using (var lck = conn.CreateCommand(
            "SELECT AcademicYearID, COALESCE(IsLocked,0) FROM school_schedule WHERE Id=@id;"))
        {
            lck.Parameters.AddWithValue("@id", id);
            await using var r = await lck.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                // A locked entry is refused before the year is examined.
                if (Convert.ToInt32(r.GetValue(1)) == 1)
                    throw new InvalidOperationException("این کلاس قفل شده است و قابل تغییر نیست. ابتدا آن را از حالت قفل خارج کنید.");
                yearId = r.GetInt32(0);
            }
        }
        // Runs without a transaction, so the year check, the delete and the draft marking are
        // separate statements, unlike SaveEntry.
        if (yearId.HasValue) await AcademicYearGuard.EnsureOpenAsync(conn, null, yearId.Value);

        await using var cmd = conn.CreateCommand(@"DELETE FROM school_schedule WHERE Id = @id;");
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
        // Marks the year draft only when a row was found, using the year read before the delete.
        if (yearId.HasValue) await TimetableRulesService.MarkDraftAsync(conn, null, yearId.Value);
        return Ok(new { message = "جدول حذف شد." });
    }

    /// <summary>
    /// POST /api/school/schedule/{id}/lock  (body: {"locked":true|false})
    /// Locks/unlocks a schedule entry. A locked entry cannot be moved or deleted
    /// (Save/Delete reject it) until explicitly unlocked with locked=false,
    /// which requires only the Edit permission.
    /// </summary>
    [HttpPost("{id:int}/lock")]
    public async Task<IActionResult> SetLock(int id, [FromBody] SetScheduleLockRequest req)
    {
        // Locking and unlocking both need only Edit, not Delete.
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        object? yv;
        await using (var c = conn.CreateCommand("SELECT AcademicYearID FROM school_schedule WHERE Id=@id;"))
        {
            c.Parameters.AddWithValue("@id", id);
            yv = await c.ExecuteScalarAsync();
            // A missing entry skips the year check; the UPDATE then affects no rows and NotFound
            // is returned. An existing entry in a closed year is refused by the guard.
            if (yv != null && yv is not DBNull)
                await AcademicYearGuard.EnsureOpenAsync(conn, null, Convert.ToInt32(yv));
        }

        await using var cmd = conn.CreateCommand("UPDATE school_schedule SET IsLocked=@l WHERE Id=@id;");
        cmd.Parameters.AddWithValue("@l", req.Locked ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", id);
        // Zero affected rows is the only path to NotFound here.
        var n = await cmd.ExecuteNonQueryAsync();
        if (n == 0) return NotFound(new { message = "این کلاس در جدول زمانی یافت نشد." });
        return Ok(new { message = req.Locked ? "قفل شد." : "قفل باز شد." });
    }

    /// <summary>Reads object rows generic.</summary>
    private static async Task<List<Dictionary<string, object?>>> ReadObjectsAsync(DbCommand cmd)
    {
        // Reads every row into memory before returning. Each row becomes a new dictionary keyed by
        // the column's result name, including aliases such as SubjectTitle, and DBNull becomes
        // null so it serialises as JSON null.
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<Dictionary<string, object?>>();
        while (await r.ReadAsync())
        {
            var d = new Dictionary<string, object?>();
            for (var i = 0; i < r.FieldCount; i++)
                d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            list.Add(d);
        }
        return list;
    }
}
