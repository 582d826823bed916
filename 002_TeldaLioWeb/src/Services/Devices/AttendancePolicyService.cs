/*
 * Keeps shift templates, staff shift assignments, holidays, closed days, time permissions, absence
 * proposals, day closures and attendance settings in the database. Each public method opens its
 * own connection through OpenAsync and builds commands from SQL text held in Q and GQ. Reads map
 * rows into record types, and writes go through Exec or a command built in place. Methods that
 * check request fields do so before the connection is opened, so bad input throws
 * ArgumentException without a database round trip. SaveShiftAsync is the only method that uses a
 * transaction. ClearAbsencesOnHolidaysAsync and DecideAbsencesAsync both use
 * StaffAttendanceDeriver to skip days that are locked.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Devices;

/// <summary>Shift templates, assignments, holidays, closed days, time permissions, absence review and attendance policy parameters.</summary>
public sealed class AttendancePolicyService
{
    /// <summary>
    /// Connection factory; each call opens a new connection and disposes it, and no connection is
    /// kept between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    public AttendancePolicyService(MelroliaConnectionFactory db) { _db = db; }

    /// <summary>Shift templates.</summary>
    public async Task<List<ShiftRow>> ListShiftsAsync()
    {
        // The connection, command and reader are all disposed when the method returns, so the list
        // is fully built before that.
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand(Q.ShiftList);
        var list = new List<ShiftRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        // The two grace columns may be NULL and map to null rather than 0; the flag columns are
        // stored as integers and become true when non-zero.
        while (await r.ReadAsync())
            list.Add(new(DbRows.Int(r, Q.Id), DbRows.Text(r, Q.Name), Hm(DbRows.Time(r, Q.Start)), Hm(DbRows.Time(r, Q.End)),
                DbRows.Text(r, Q.Days), DbRows.Int(r, Q.Fx) != 0, r.IsDBNull(r.GetOrdinal(GQ.GraceMinutes)) ? null : DbRows.Int(r, GQ.GraceMinutes),
                r.IsDBNull(r.GetOrdinal(GQ.EarlyGraceMinutes)) ? null : DbRows.Int(r, GQ.EarlyGraceMinutes), DbRows.Int(r, Q.Def) != 0, DbRows.Int(r, Q.Act) != 0, DbRows.TextOrNull(r, Q.Notes),
                DbRows.Int(r, GQ.CurrentAssigned)));
        return list;
    }

    /// <summary>Create or update a shift template; when Default, demote any other default so there is exactly one.</summary>
    public async Task<int> SaveShiftAsync(int? id, SaveShiftRequest req, int userId)
    {
        // A null name becomes empty, so the length check below rejects it in the same way as a
        // blank one.
        var name = (req.ShiftName ?? "").Trim();
        if (name.Length is > 100 or 0) throw new ArgumentException("نام شیفت الزامی است (حداکثر ۱۰۰ نویسه).");
        // ParseTime drops seconds, so "08:30:45" is stored as 08:30.
        var start = ParseTime(req.StartTime, "ساعت شروع");
        var end = ParseTime(req.EndTime, "ساعت پایان");
        // Only same-day ranges are accepted: 22:00–06:00 is rejected, and so is a range where
        // start equals end.
        if (end <= start) throw new ArgumentException("پایان شیفت باید بعد از شروع باشد (فقط بازهٔ داخل یک روز پشتیبانی می‌شود).");
        // Day numbers outside 0..6 are dropped without an error, duplicates are removed and the
        // rest are sorted. For example, [5,1,1,9] becomes [1,5] and is stored as "1,5".
        var days = (req.WorkDays ?? Array.Empty<int>()).Where(d => d is >= 0 and <= 6).Distinct().Order().ToList();
        if (days.Count == 0) throw new ArgumentException("حداقل یک روز کاری برای شیفت انتخاب کنید.");
        // Null grace values pass, because the relational patterns do not match null; they are
        // stored as null and do not count as 0.
        if (req.GraceMinutes is < 0 or > 240 || req.EarlyGraceMinutes is < 0 or > 240) throw new ArgumentException("تأخیر مجاز دیررسد باید ۰ تا ۲۴۰ دقیقه باشد.");
        if (!req.IsActive && req.IsDefault) throw new ArgumentException("شیفت غیرفعال را نمی‌توان شیفت پیش‌فرض قرار داد.");

        await using var conn = await OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        // The default flag is cleared before the write and inside the same transaction, so the
        // saved row can become the default without a second one remaining.
        if (req.IsDefault) await Exec(conn, tx, Q.ShiftClearDefault);
        // One parameter set serves both statements; for an insert the Id parameter is 0.
        await using var cmd = conn.CreateCommand(!id.HasValue ? Q.ShiftInsert : Q.ShiftUpdate, tx);
        cmd.Parameters.AddWithValue(Q.P.Name, name);
        cmd.Parameters.AddWithValue(Q.P.Start, start);
        cmd.Parameters.AddWithValue(Q.P.End, end);
        cmd.Parameters.AddWithValue(Q.P.Days, string.Join(",", days));
        cmd.Parameters.AddWithValue(Q.P.Fx, req.IsFlexible ? 1 : 0);
        cmd.Parameters.AddWithValue(GQ.ShiftGrace, req.GraceMinutes);
        cmd.Parameters.AddWithValue(GQ.ShiftEarly, req.EarlyGraceMinutes);
        cmd.Parameters.AddWithValue(Q.P.Def, req.IsDefault ? 1 : 0);
        cmd.Parameters.AddWithValue(Q.P.Act, req.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue(Q.P.Notes, Nz(req.Notes));
        cmd.Parameters.AddWithValue(Q.P.UBy, userId);
        cmd.Parameters.AddWithValue(Q.P.Id, id ?? 0);
        // The scalar the statement returns becomes the result; Convert.ToInt32 turns a null scalar
        // into 0.
        var newId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        // This check runs after the write and in the same transaction, so it sees the uncommitted
        // row. If the count is zero, ShiftPromoteDefault runs.
        await using (var chk = conn.CreateCommand(Q.ShiftHasDefault, tx))
            if (Convert.ToInt32(await chk.ExecuteScalarAsync()) == 0) await Exec(conn, tx, Q.ShiftPromoteDefault);
        // If any step before this throws, the transaction is disposed without a commit and none of
        // the writes stay.
        await tx.CommitAsync();
        return newId;
    }

    /// <summary>Delete a shift that has no assignments; returns a message describing the outcome.</summary>
    public async Task<string> DeleteShiftAsync(int id)
    {
        await using var conn = await OpenAsync();
        // A null scalar is taken to mean the shift does not exist; any non-zero count blocks
        // deletion with an error.
        await using (var chk = conn.CreateCommand(GQ.ShiftAssignmentCount))
        {
            chk.Parameters.AddWithValue(Q.P.Id, id);
            if (Convert.ToInt32(await chk.ExecuteScalarAsync() ?? throw new InvalidOperationException("شیفت یافت نشد.")) != 0)
                throw new InvalidOperationException("این شیفت دارای تخصیص است و قابل حذف نیست. در صورت توقف استفاده، آن را غیرفعال کنید.");
        }
        // The second count does not block the call. When it is positive the shift is deactivated
        // instead of deleted, and a different message is returned.
        await using (var chk = conn.CreateCommand(GQ.SharedShiftAssignmentCount))
        {
            chk.Parameters.AddWithValue(Q.P.Id, id);
            if (Convert.ToInt32(await chk.ExecuteScalarAsync()) > 0)
            {
                await Exec(conn, null, GQ.ShiftDeactivate, (Q.P.Id, id));
                return GQ.ShiftDeactivated;
            }
        }
        // The row is deleted only when both counts are zero.
        await Exec(conn, null, Q.ShiftDelete, (Q.P.Id, id));
        return GQ.ShiftDeleted;
    }

    // ----- assignments -----

    /// <summary>All assignments (or only the current/future ones), with staff info and shift info.</summary>
    public async Task<List<AssignmentRow>> ListAssignmentsAsync(bool currentOnly)
    {
        await using var conn = await OpenAsync();
        // The SQL is built from three fragments, and the current-only filter fragment is inserted
        // only when requested.
        await using var cmd = conn.CreateCommand(GQ.AssignmentListSelect + (currentOnly ? GQ.AssignmentCurrentWhere : "") + GQ.AssignmentListOrder);
        var list = new List<AssignmentRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new(DbRows.Int(r, GQ.Id), DbRows.Int(r, GQ.StaffID), DbRows.Text(r, GQ.StaffCode), DbRows.Text(r, GQ.FullName),
                DbRows.Int(r, Q.Id), DbRows.Text(r, Q.Name), DbRows.DateVal(r, GQ.FromDate), DbRows.Date(r, GQ.ToDate), DbRows.TextOrNull(r, Q.Notes)));
        return list;
    }

    /// <summary>Assign one shift to each of many staff (bulk).</summary>
    public async Task<int> AssignAsync(AssignShiftRequest req, int userId)
    {
        // Non-positive and repeated IDs are dropped, so [3,0,3,-1,7] becomes [3,7]. Distinct
        // matters because the validation query's count must equal ids.Count.
        var ids = (req.StaffIds ?? Array.Empty<int>()).Where(x => x > 0).Distinct().ToList();
        if (ids.Count == 0) throw new ArgumentException("حداقل یک پرسنل برای تخصیص شیفت انتخاب کنید.");
        // An open-ended assignment (no ToDate) skips this check; otherwise only the date parts are
        // compared.
        if (req.ToDate is { } until && until.Date < req.FromDate.Date) throw new ArgumentException("تاریخ پایان شیفت قبل از تاریخ شروع است.");

        await using var conn = await OpenAsync();
        // A null result and a zero result both throw, each with its own message.
        await using (var s = conn.CreateCommand(GQ.ShiftProbe)) { s.Parameters.AddWithValue(Q.P.Id, req.ShiftID); if (Convert.ToInt32(await s.ExecuteScalarAsync() ?? throw new InvalidOperationException(GQ.ShiftNotFoundError)) == 0) throw new InvalidOperationException("شیفت یافت نشد."); }
        // Validate the whole batch first so a bad ID can't leave a partial selection.
        await using (var s = conn.CreateCommand(GQ.AssignStaffValidSelect + string.Join(",", ids) + ")"))
            if (Convert.ToInt32(await s.ExecuteScalarAsync()) != ids.Count) throw new InvalidOperationException("یک یا چند پرسنل انتخاب شده یافت نشدند.");

        // Each staff member gets a separate insert without a transaction; the result is the number
        // of distinct IDs, not rows read back.
        foreach (var staffId in ids)
            await Exec(conn, null, GQ.AssignInsert,
                (Q.P.Who, staffId), ("@shift", req.ShiftID), (Q.P.From, req.FromDate.Date), (Q.P.To, req.ToDate?.Date), (Q.P.Name, Nz(req.Notes)), (Q.P.UBy, userId));
        return ids.Count;
    }

    /// <summary>Delete one assignment row and return its staff and date range.</summary>
    public async Task<(int StaffId, DateTime FromDate, DateTime? ToDate)> DeleteAssignmentAsync(int id)
    {
        // The returned staff and range let a caller recompute whatever the removed assignment
        // covered.
        await using var conn = await OpenAsync();
        await using var q = conn.CreateCommand(GQ.AssignmentRangeSelect);
        q.Parameters.AddWithValue(Q.P.Id, id);
        (int StaffId, DateTime FromDate, DateTime? ToDate) row;
        // The reader is closed at the end of this block, before the delete command runs on the
        // same connection.
        await using (var r = await q.ExecuteReaderAsync())
        {
            if (!await r.ReadAsync()) throw new InvalidOperationException("تخصیص یافت نشد.");
            // Columns are read by position (staff, from, to); the end date column may be NULL,
            // giving an open-ended range.
            row = (r.GetInt32(0), r.GetDateTime(1), r.IsDBNull(2) ? null : r.GetDateTime(2));
        }
        // The row is read before the delete because the delete returns nothing about what it
        // removed.
        await Exec(conn, null, GQ.AssignmentDelete, (Q.P.Id, id));
        return row;
    }

    // ----- holidays -----

    /// <summary>Holidays of a year; null = all years.</summary>
    public async Task<List<HolidayRow>> ListHolidaysAsync(int? year)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand(GQ.HolidayListSelect);
        // The year is passed as given, including null; how null is handled is up to the SQL text
        // in HolidayListSelect.
        cmd.Parameters.AddWithValue(Q.P.PYear, year);
        var list = new List<HolidayRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new(DbRows.Int(r, GQ.HolidayID), DbRows.Text(r, GQ.HolidayName), DbRows.DateVal(r, GQ.FromDate), DbRows.DateVal(r, GQ.ToDate),
                DbRows.Text(r, GQ.HolidayType), DbRows.Int(r, Q.Rep) != 0, DbRows.TextOrNull(r, Q.Notes)));
        return list;
    }

    /// <summary>One holiday by ID.</summary>
    public async Task<HolidayRow?> GetHolidayAsync(int id) =>
        (await ListHolidaysAsync(null)).FirstOrDefault(h => h.HolidayID == id);

    /// <summary>Create or update a holiday.</summary>
    public async Task<int> SaveHolidayAsync(int? id, SaveHolidayRequest req, int userId)
    {
        var name = (req.HolidayName ?? "").Trim();
        if (name.Length is > 150 or 0) throw new ArgumentException("نام تعطیلی الزامی است (حداکثر ۱۵۰ نویسه).");
        // Dates are compared by day only, so a one-day holiday with equal dates is allowed.
        if (req.ToDate.Date < req.FromDate.Date) throw new ArgumentException("تاریخ پایان تعطیلی قبل از تاریخ شروع است.");
        // The length is measured on the full DateTime values, so Jan 1 to May 2 is 121 days and is
        // rejected.
        if ((req.ToDate - req.FromDate).TotalDays > 120) throw new ArgumentException("حداکثر طول یک تعطیلی ۱۲۰ روز است.");
        // Any type other than the two known ones falls back to Official without raising an error.
        var type = req.HolidayType is GQ.HolidayTypes.Official or GQ.HolidayTypes.Company ? req.HolidayType : GQ.HolidayTypes.Official;

        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand(!id.HasValue ? GQ.HolidayInsert : GQ.HolidayUpdate);
        cmd.Parameters.AddWithValue(Q.P.Name, name);
        cmd.Parameters.AddWithValue(Q.P.From, req.FromDate.Date);
        cmd.Parameters.AddWithValue(Q.P.To, req.ToDate.Date);
        cmd.Parameters.AddWithValue(Q.P.Type, type);
        // The recurring flag is bound under the parameter name Q.P.Reason as 1 or 0.
        cmd.Parameters.AddWithValue(Q.P.Reason, req.IsRecurring ? 1 : 0);
        cmd.Parameters.AddWithValue(Q.P.Notes, Nz(req.Notes));
        cmd.Parameters.AddWithValue(Q.P.UBy, userId);
        cmd.Parameters.AddWithValue(Q.P.Id, id ?? 0);
        // The result is the scalar returned by the insert or update statement.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>Delete a holiday.</summary>
    public async Task DeleteHolidayAsync(int id)
    {
        await using var conn = await OpenAsync();
        await Exec(conn, null, GQ.HolidayDelete, (Q.P.Id, id));
    }

    /// <summary>Removes absence rows on past days that fall inside a holiday, skipping days whose year is unresolved or
    ///  already calculated, or whose payroll is posted. Returns the days purged.</summary>
    public async Task<List<DateTime>> ClearAbsencesOnHolidaysAsync(DateTime from, DateTime to)
    {
        await using var conn = await OpenAsync();

        // Only holiday days up to today are considered, in ascending order; future holidays are
        // left alone.
        var holidays = await AttendanceCalendar.HolidaysAsync(conn, from, to);
        var days = new List<DateTime>();
        foreach (var d in holidays.Keys.Where(g => g <= DateTime.Today).Order())
        {
            // A day is skipped when its year cannot be resolved, when the tuple's second item is
            // true, or when payroll is posted for it.
            var year = await StaffAttendanceDeriver.ResolveYearAsync(conn, d);
            if ((year is null or { Item2: true }
                 || await StaffAttendanceDeriver.IsPayrollPostedAsync(conn, d))) continue;
            days.Add(d);
        }
        // Deletions start only after every day has been checked; each day runs two separate
        // statements without a transaction.
        foreach (var d2 in days)
        {
            await Exec(conn, null, GQ.AbsenceLogClearDay, (GQ.Date, d2));
            await Exec(conn, null, GQ.AbsenceReviewClearDay, (GQ.Date, d2));
        }

        // Only days that were purged are returned; skipped days are left out.
        return days;
    }

    /// <summary>Closed days within a range.</summary>
    public async Task<List<DateTime>> ClosedDaysAsync(DateTime from, DateTime to)
    {
        // Only the first column of each row is read, as the closed day itself.
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand(GQ.ClosureRangeSelect);
        cmd.Parameters.AddWithValue(Q.P.From, from.Date);
        cmd.Parameters.AddWithValue(Q.P.To, to.Date);
        var list = new List<DateTime>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(r.GetDateTime(0));
        return list;
    }

    // ----- time permissions -----

    /// <summary>Permissions overlapping a date range (optionally one staff).</summary>
    public async Task<List<TimePermissionRow>> ListPermissionsAsync(DateTime from, DateTime to, int? staffId)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand(GQ.PermissionRangeSelect);
        cmd.Parameters.AddWithValue(Q.P.From, from.Date);
        cmd.Parameters.AddWithValue(Q.P.To, to.Date);
        cmd.Parameters.AddWithValue(Q.P.Who, staffId);
        var list = new List<TimePermissionRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        // CreatedAt is read as text, while UpdatedAt is read as a date value.
        while (await r.ReadAsync())
            list.Add(new(DbRows.Int(r, GQ.PermissionID), DbRows.Int(r, GQ.StaffID), DbRows.Text(r, GQ.StaffCode), DbRows.Text(r, GQ.FullName),
                DbRows.DateVal(r, GQ.PermDate), Hm(DbRows.Time(r, GQ.FromTime)), Hm(DbRows.Time(r, GQ.ToTime)), DbRows.TextOrNull(r, GQ.Reason),
                DbRows.Text(r, GQ.CreatedAt), DbRows.DateVal(r, GQ.UpdatedAt)));
        return list;
    }

    /// <summary>Saves a time permission for a staff member.</summary>
    public async Task<int> AddPermissionAsync(SaveTimePermissionRequest req, int userId)
    {
        // Both times go through ParseTime, which rejects values outside 00:00–23:59 and drops
        // seconds.
        var from = ParseTime(req.FromTime, "شروع بازه");
        var to = ParseTime(req.ToTime, "پایان بازه");
        // A range across midnight, such as 23:00–01:00, is rejected, and so is a zero-length
        // range.
        if (to <= from) throw new ArgumentException("پایان بازه باید بعد از شروع باشد (بازه نباید شامل نیمه‌شب شود).");

        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand(GQ.PermissionInsert);
        cmd.Parameters.AddWithValue(Q.P.Who, req.StaffID);
        cmd.Parameters.AddWithValue(GQ.Date, req.PermDate.Date);
        cmd.Parameters.AddWithValue(Q.P.From, from);
        cmd.Parameters.AddWithValue(Q.P.To, to);
        cmd.Parameters.AddWithValue(Q.P.Reason, Nz(req.Reason));
        cmd.Parameters.AddWithValue(Q.P.UBy, userId);
        // A zero or null scalar from the insert is taken to mean the staff member is missing or
        // inactive.
        if (Convert.ToInt32(await cmd.ExecuteScalarAsync()) == 0) throw new InvalidOperationException("کارمند انتخاب شده وجود ندارد یا غیرفعال است.");
        // The staff ID is returned, not the new permission's ID.
        return req.StaffID;
    }

    /// <summary>Deletes a permission and returns its person + day (used for recomputation).</summary>
    public async Task<(int StaffId, DateTime Day)> DeletePermissionAsync(int id)
    {
        await using var conn = await OpenAsync();
        await using var q = conn.CreateCommand(GQ.PermissionRowSelect);
        q.Parameters.AddWithValue(Q.P.Id, id);
        (int StaffId, DateTime Day) row;
        // The reader block closes before the delete runs on the same connection.
        await using (var r = await q.ExecuteReaderAsync())
        {
            if (!await r.ReadAsync()) throw new InvalidOperationException("ثبت مجوز یافت نشد.");
            row = (r.GetInt32(0), r.GetDateTime(1));
        }
        // The staff and day are read before the delete so the caller can recompute that day
        // afterwards.
        await Exec(conn, null, GQ.PermissionDelete, (Q.P.Id, id));
        return row;
    }

    // ----- review (absence proposals awaiting a decision) -----

    /// <summary>Absence proposals awaiting a decision.</summary>
    public async Task<List<AbsenceReviewRow>> ListPendingAbsencesAsync()
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand(GQ.ReviewListSelect);

        var list = new List<AbsenceReviewRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new(DbRows.Int(r, GQ.ReviewID), DbRows.Int(r, GQ.StaffID), DbRows.Text(r, GQ.StaffCode), DbRows.Text(r, GQ.FullName),
                DbRows.TextOrNull(r, GQ.Comment), DbRows.DateVal(r, GQ.AbsenceDate), DbRows.Text(r, GQ.CreatedAt), DbRows.TextOrNull(r, GQ.DecisionNote)));
        return list;
    }

    /// <summary>Applies an HR decision to a batch of pending proposal rows. Approve records the absence for the day,
    ///  skipping days whose year is unresolved or already calculated, or whose payroll is posted; reject only resolves
    ///  the row. Ids that are no longer found are passed over.</summary>
    public async Task<(int Affected, List<string> Skipped)> DecideAbsencesAsync(IReadOnlyCollection<int> ids, bool approve, string? note, int userId)
    {
        var skipped = new List<string>();
        var affected = 0;

        await using var conn = await OpenAsync();
        // Each ID is handled on its own without a transaction, so rows decided before an exception
        // keep their outcome.
        foreach (var id in ids.Distinct())
        {
            int staffId; DateTime day; string comment;
            await using (var q = conn.CreateCommand(GQ.ReviewRowSelect))
            {
                q.Parameters.AddWithValue(Q.P.Id, id);
                await using var r0 = await q.ExecuteReaderAsync();
                // An ID with no review row is skipped: it is not counted and is not reported in
                // Skipped.
                if (!await r0.ReadAsync()) continue;
                (staffId, day, comment) = (r0.GetInt32(0), r0.GetDateTime(1), r0.GetString(2));
            }
            if (approve)
            {
                // Only approvals check the locks; a rejection resolves the row even on a locked
                // day.
                var year = await StaffAttendanceDeriver.ResolveYearAsync(conn, day);
                if (year is null or { Item2: true } || await StaffAttendanceDeriver.IsPayrollPostedAsync(conn, day))
                {
                    // The skip entry is built from the row's comment, a separator, the day
                    // formatted with GQ.IsoDate and a lock suffix.
                    skipped.Add($"{comment}{GQ.ReviewSep}{day.ToString(GQ.IsoDate)}{GQ.ReviewAbsLocked}");
                    continue;
                }
                await using var cmd = conn.CreateCommand(GQ.RecordUpsert);
                cmd.Parameters.AddWithValue(Q.P.Who, staffId);
                // year is known to be non-null here, because the null case continued above.
                cmd.Parameters.AddWithValue(Q.P.PYear, year.Value.Item1);
                cmd.Parameters.AddWithValue(GQ.Date, day);
                // A blank note is replaced by GQ.AbsenceProposalMark, so the absence record never
                // has an empty note.
                cmd.Parameters.AddWithValue(Q.P.Name, Nz(note) ?? GQ.AbsenceProposalMark);
                cmd.Parameters.AddWithValue(Q.P.UBy, userId);
                // If the upsert affects no rows, it is treated as a conflict: the review row gets
                // ReviewConflictUpdate, it is not counted, and it is not resolved.
                if (await cmd.ExecuteNonQueryAsync() == 0) {
                    skipped.Add($"{comment}{GQ.ReviewSep}{day.ToString(GQ.IsoDate)}{GQ.ReviewAbsConflict}");
                    await Exec(conn, null, GQ.ReviewConflictUpdate, (Q.P.UBy, userId), (Q.P.Id, id));
                    continue;
                }
            }
            // Successful approvals and all rejections reach this point; the status is chosen from
            // approve, and the note is bound as null when blank.
            await Exec(conn, null, GQ.ResolveReview,
                (Q.P.Start, approve ? GQ.StatusApproved : GQ.StatusRejected), (Q.P.UBy, userId), (Q.P.Name, Nz(note)), (Q.P.Id, id));
            ++affected;
        }
        return (affected, skipped);
    }

    /// <summary>Day closures of the last <paramref name="days"/> days (clamped to 1–400).</summary>
    public async Task<List<DayClosureRow>> ListClosuresAsync(int days)
    {
        await using var conn = await OpenAsync();
        await using var cmd = conn.CreateCommand(GQ.ClosureListSelect);
        // The look-back is clamped, so days=0 becomes 1 and days=1000 becomes 400; the cutoff is
        // that many days before today.
        cmd.Parameters.AddWithValue(Q.P.From, DateTime.Today.AddDays(-Math.Clamp(days, 1, 400)));
        var list = new List<DayClosureRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new(DbRows.DateVal(r, GQ.ClosureDay), DbRows.DateVal(r, GQ.ClosedOn), DbRows.TextOrNull(r, GQ.ClosureMode),
                DbRows.Int(r, GQ.ClosureAbsentCount), DbRows.Int(r, GQ.ClosurePendingCount), DbRows.TextOrNull(r, GQ.ClosedByName), DbRows.TextOrNull(r, Q.Notes)));
        return list;
    }

    // ----- settings -----

    /// <summary>Current attendance policy parameters.</summary>
    public async Task<AttendanceSettings> GetSettingsAsync()
    {
        await using var conn = await OpenAsync();
        // Settings are read fresh from the database on each call.
        return await AttendanceSettings.LoadAsync(conn);
    }

    /// <summary>Saves policy parameters from loosely-typed text strings (validated server-side),
    ///  returns the refreshed set. Without <paramref name="canEditMoney"/>, money-affecting keys
    ///  ([AttendanceSettings.MoneyKeys]) may only be sent with their current value; a change is refused.</summary>
    public async Task<AttendanceSettings> SaveSettingsAsync(IReadOnlyDictionary<string, string?> values, int userId, bool canEditMoney = true)
    {
        // Normalized values are collected first and the database is opened only after every entry
        // passes, so one bad entry means nothing is written.
        var clean = new Dictionary<string, string>();
        foreach (var (k0, v0) in values)
        {
            // An optional prefix is removed without regard to case, so a key is accepted with or
            // without it.
            var key = k0.StartsWith(GQ.AttSettingPrefix, StringComparison.OrdinalIgnoreCase) ? k0[GQ.AttSettingPrefix.Length..] : k0;
            // The key is replaced by the exact casing used in Choices; an unknown key throws with
            // the key as it was sent.
            key = AttendanceSettings.Choices.Keys.FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase))
                  ?? throw new ArgumentException(GQ.UnknownSetting + k0);
            var v = (v0 ?? "").Trim();
            // Keys with a list of choices must match one of them, ignoring case, and the canonical
            // spelling from the list is stored.
            if (AttendanceSettings.Choices[key] is { } choices)
                v = choices.FirstOrDefault(a => a.Equals(v, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException(GQ.InvalidAll + key + GQ.FromFieldSep + v);
            else if (key == GQ.TimeKey)
            { if (!TimeSpan.TryParse(v, CultureInfo.InvariantCulture, out var t) || t < TimeSpan.Zero || t >= TimeSpan.FromDays(1)) throw new ArgumentException(GQ.InvalidClock); v = $"{t.Hours:00}:{t.Minutes:00}"; }
            else if (key == GQ.AutoCloseStartDateKey)
            { if (!DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) throw new ArgumentException(GQ.InvalidBoundary); v = d.ToString(GQ.IsoDate, CultureInfo.InvariantCulture); }
            else if (key == GQ.PerMinuteAmountKey)
            { if (!decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var a) || a < 0 || a > 1_000_000) throw new ArgumentException(GQ.InvalidMoney); v = a.ToString(CultureInfo.InvariantCulture); }
            else
            {
                // Keys with no choices list and no special format fall through to this range
                // table; keys not listed allow 0 to int.MaxValue.
                var (lo, hi) = key switch
                {
                    "DeductionDayMinutes" => (0, 1440),
                    "MonthlyLateAllowanceMinutes" => (0, 100_000),
                    "HourlyMinutesPerMonth" => (0, 3600),
                    "VacationFreeDays" => (0, 720),
                    "GraceMinutes" or "EarlyGraceMinutes" => (0, 240),
                    GQ.PercentKey => (0, 100),
                    _ => (0, int.MaxValue),
                };
                // The stored text is the re-formatted integer, so "007" is saved as "7".
                if (!int.TryParse(v, out var n) || n < lo || n > hi) throw new ArgumentException($"{GQ.InvalidNumber}{key}{GQ.ValueBetween}{lo}{GQ.AndSmall}{hi}{GQ.FromClose}");
                v = n.ToString(CultureInfo.InvariantCulture);
            }
            // Keys are stored with the prefix; two entries that resolve to the same key collapse,
            // and the last one wins.
            clean[GQ.AttSettingPrefix + key] = v;
        }

        await using var conn = await OpenAsync();
        // Without money permission, every submitted money key is compared with its current value
        // before any write.
        if (!canEditMoney)
        {
            var cur = await AttendanceSettings.LoadAsync(conn);
            // The list pattern [_, ..] matches when at least one money key differs, and the whole
            // save is then refused.
            if (clean.Keys.Select(k => k[GQ.AttSettingPrefix.Length..]).Where(k => AttendanceSettings.MoneyKeys.Contains(k) &&
                    !Same(k, clean[GQ.AttSettingPrefix + k], CurrentValue(cur, k))).ToList() is [_, ..])
                throw new UnauthorizedAccessException(GQ.NoPermissionSettingsErr);
        }
        // Each key is upserted by a separate statement, with no transaction around the loop.
        foreach (var (key, v) in clean)
            await Exec(conn, null, GQ.SettingUpsert,
                (GQ.K, key), ("@v", v), (Q.P.UBy, userId));
        // Settings are reloaded so the caller sees the stored values, not the submitted text.
        return await AttendanceSettings.LoadAsync(conn);

        // PerMinuteAmount is compared as a number, so "5" and "5.00" count as equal; other keys
        // are compared as text, ignoring case.
        static bool Same(string k, string a, string b) =>
            k == GQ.PerMinuteAmountKey ? decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var x)
                && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var y) && x == y
                : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // Boolean settings are written as "1" or "0" to match how values are stored; keys not
        // listed give an empty string.
        static string CurrentValue(AttendanceSettings cur, string k)
        {
            return k switch
            {
                "LateDeductionMode" => cur.LateDeductionMode,
                "LateDeductionIncludeEarly" => cur.LateDeductionIncludeEarly ? "1" : "0",
                "MonthlyLateAllowanceMinutes" => cur.MonthlyLateAllowanceMinutes.ToString(CultureInfo.InvariantCulture),
                "DeductionDayMinutes" => cur.DeductionDayMinutes.ToString(CultureInfo.InvariantCulture),
                "MinutesToDaysRounding" => cur.MinutesToDaysRounding,
                "PerMinuteAmount" => cur.PerMinuteAmount.ToString(CultureInfo.InvariantCulture),
                "AbsenceMode" => cur.AbsenceMode,
                "AbsenceScope" => cur.AbsenceScope,
                _ => "",
            };
        }
    }

    private async Task<DbConnection> OpenAsync() => await _db.OpenAsync();

    /// <summary>
    /// tx is attached to the command when given, so Exec can take part in SaveShiftAsync's
    /// transaction; other callers pass null.
    /// </summary>
    private static async Task Exec(DbConnection conn, DbTransaction? tx, string sql, params (string, object?)[] args)
    {
        await using var cmd = conn.CreateCommand(sql, tx);
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Null or blank input fails to parse; valid input must fall within one day, and the result
    /// keeps only hours and minutes.
    /// </summary>
    private static TimeSpan ParseTime(string? s, string label) =>
        TimeSpan.TryParse((s ?? "").Trim(), CultureInfo.InvariantCulture, out var t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1)
            ? new TimeSpan(t.Hours, t.Minutes, 0)
            : throw new ArgumentException($"{label} معتبر نیست (ساعت:دقیقه).");

    /// <summary>
    /// Days and seconds are dropped, so 8 h 5 min becomes "08:05".
    /// </summary>
    private static string Hm(TimeSpan t) => $"{t.Hours:00}:{t.Minutes:00}";

    /// <summary>
    /// Blank or whitespace-only text becomes null; any other text is trimmed.
    /// </summary>
    private static string? Nz(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
