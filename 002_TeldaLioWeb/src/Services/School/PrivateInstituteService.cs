/*
 * Runs a private institute's course side: the course catalogue, learners' course enrollments,
 * per-session attendance and fees, payments, and completion certificates. Enrollment, session and
 * payment writes each open one connection and one transaction. They pass that pair down to the
 * private helpers and roll back on any exception. A course enrollment is tied to the school-wide
 * fee machinery through a StudentEnrollments row whose registration number is built from the
 * enrollment id, with one fee contract and one installment under it. Every payment, whether from a
 * session or entered directly, goes through CollectAsync, which settles that installment with a
 * receipt voucher. Fee changes and cancellations go through AdjustContractTotalAsync, so the
 * contract, the installment, the journal and the learner's account move together.
 */
using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Institutions;
using MySqlConnector;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// Private institute course management (آموزشگاه آزاد): the course catalogue,
/// student enrollments, session tracking and fee collection.
///
/// Each course enrollment carries a fee contract with one installment. Money is
/// collected in <see cref="CollectAsync"/> through the ordinary receipt voucher
/// service, which books the journal and allocates the voucher to the installment,
/// and the learner's own payment row is recorded beside it.
///
/// A change of fee or a cancellation (<see cref="UpdateEnrollStatusAsync"/>) adjusts
/// the contract total; a reduction posts a reversing accrual journal.
/// </summary>
public sealed class PrivateInstituteService
{
    /// <summary>
    /// Factory for the database connections; every public method opens its own connection from it.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Receipt voucher service used by CollectAsync to create the voucher, its journal and its
    /// allocation to the course installment.
    /// </summary>
    private readonly ReceiptVoucherService _receipts;
    /// <summary>
    /// Posting service used only to book the reversing journal in PostAccrualReversalAsync.
    /// </summary>
    private readonly AccountingPostingService _posting;

    /// <summary>
    /// All three dependencies are stored as given; the class itself keeps no other state between
    /// calls.
    /// </summary>
    public PrivateInstituteService(MelroliaConnectionFactory db, ReceiptVoucherService receipts,
        AccountingPostingService posting)
    {
        _db = db;
        _receipts = receipts;
        _posting = posting;
    }

    // ========================================================================
    // Courses (catalogue)
    // ========================================================================

    public async Task<IReadOnlyList<CourseRow>> GetCoursesAsync(string? q, bool activeOnly = false)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The "1=1" form lets the search clause below always start with AND, whether or not the
        // active filter is on.
        var where = activeOnly ? " WHERE IsActive = 1" : " WHERE 1=1";
        if (!string.IsNullOrWhiteSpace(q))
            where += " AND (CourseName LIKE @q OR CourseCode LIKE @q)";
        await using var cmd = conn.CreateCommand(@"
SELECT CourseID, CourseName, CourseCode, Level, DurationHours, SessionCount,
       PricePerSession, PricePackage, Description, IsActive
FROM CoursesCatalog" + where + " ORDER BY CourseName", null);
        // The @q parameter is bound only when the search clause was added, so the SQL and its
        // parameters stay in step; the term is trimmed and wrapped in % for a contains-match on
        // name or code.
        if (!string.IsNullOrWhiteSpace(q))
            cmd.Parameters.AddWithValue("@q", "%" + q.Trim() + "%");

        var list = new List<CourseRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(ReadCourse(r));
        return list;
    }

    /// <summary>
    /// Maps one CoursesCatalog row to a CourseRow; every optional column is checked for NULL first,
    /// and IsActive is turned into a bool by comparing it with 1.
    /// </summary>
    private static CourseRow ReadCourse(DbDataReader r) => new(
        DbRows.Int(r, "CourseID"), DbRows.Text(r, "CourseName"),
        r.IsDBNull(r.GetOrdinal("CourseCode")) ? null : DbRows.Text(r, "CourseCode"),
        r.IsDBNull(r.GetOrdinal("Description")) ? null : DbRows.Text(r, "Description"),
        r.IsDBNull(r.GetOrdinal("DurationHours")) ? null : DbRows.Decimal(r, "DurationHours"),
        r.IsDBNull(r.GetOrdinal("SessionCount")) ? null : DbRows.Int(r, "SessionCount"),
        r.IsDBNull(r.GetOrdinal("PricePerSession")) ? null : DbRows.Decimal(r, "PricePerSession"),
        r.IsDBNull(r.GetOrdinal("PricePackage")) ? null : DbRows.Decimal(r, "PricePackage"),
        r.IsDBNull(r.GetOrdinal("Level")) ? null : DbRows.Text(r, "Level"),
        DbRows.Int(r, "IsActive") == 1);

    /// <summary>
    /// Inserts a course when CourseID is 0 and updates it otherwise, returning the course id either
    /// way; unlike the enrollment methods, this runs without a transaction.
    /// </summary>
    public async Task<int> SaveCourseAsync(SaveCourseRequest req, int userId)
    {
        // A blank or whitespace-only name is refused before any connection is opened.
        if (string.IsNullOrWhiteSpace(req.CourseName))
            throw new InvalidOperationException("نام دوره را وارد کنید.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // With no code given, the next free code comes from CourseCodes.NextFreeAsync; a given
        // code is trimmed and upper-cased, so "ab-1 " is stored and checked as "AB-1".
        var code = string.IsNullOrWhiteSpace(req.CourseCode)
            ? await Institutions.CourseCodes.NextFreeAsync(conn, null)
            : req.CourseCode.Trim().ToUpperInvariant();

        // Rejects a code already held by another course; excluding the course's own id lets an
        // edit keep its current code.
        await using var clash = conn.CreateCommand(
            "SELECT COUNT(*) FROM CoursesCatalog WHERE CourseCode = @c AND CourseID <> @id", null);
        clash.Parameters.AddWithValue("@c", code);
        clash.Parameters.AddWithValue("@id", req.CourseID);
        if (Convert.ToInt32(await clash.ExecuteScalarAsync()) > 0)
            throw new InvalidOperationException("کد «" + code + "» قبلاً برای دورهٔ دیگری استفاده شده است.");

        // A new course is tagged with the current academic year.
        int? yearId = req.CourseID == 0 ? await AcademicYearResolver.CurrentAsync(conn, null) : null;

        // Only a new row gets IsActive = 1, the academic year and CreatedBy; an update leaves
        // those columns as they were.
        if (req.CourseID == 0)
        {
            await using var cmd = conn.CreateCommand(@"
INSERT INTO CoursesCatalog
 (CourseName, CourseCode, Level, DurationHours, SessionCount, PricePerSession, PricePackage,
  Description, IsActive, AcademicYearID, CreatedBy)
VALUES (@n, @code, @l, @h, @sc, @ps, @pkg, @d, 1, @y, @uid)", null);
            // Bind supplies the shared parameters; @y is added separately because only the INSERT
            // uses it.
            Bind(cmd, req, code, userId);
            cmd.Parameters.AddWithValue("@y", (object?)yearId ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
            // LAST_INSERT_ID is read on the same connection that ran the INSERT, which is what
            // makes it return this course's id.
            await using var idCmd = conn.CreateCommand("SELECT LAST_INSERT_ID()", null);
            return Convert.ToInt32(await idCmd.ExecuteScalarAsync());
        }

        // The update changes only the descriptive and price columns, so toggling activity is left
        // to ToggleCourseActiveAsync.
        await using var u = conn.CreateCommand(@"
UPDATE CoursesCatalog SET CourseName=@n, CourseCode=@code, Level=@l, DurationHours=@h,
       SessionCount=@sc, PricePerSession=@ps, PricePackage=@pkg, Description=@d
WHERE CourseID=@id", null);
        Bind(u, req, code, userId);
        u.Parameters.AddWithValue("@id", req.CourseID);
        await u.ExecuteNonQueryAsync();
        return req.CourseID;
    }

    /// <summary>
    /// Binds the course columns shared by the INSERT and UPDATE statements; SQL parameters that a
    /// statement does not name are simply not referenced by it.
    /// </summary>
    private static void Bind(DbCommand cmd, SaveCourseRequest r, string code, int uid)
    {
        // The package defaults to sessions × per-session price when one isn't given.
        var package = r.PricePackage
            ?? (r.PricePerSession is not null && r.SessionCount is not null
                ? r.PricePerSession.Value * r.SessionCount.Value
                : 0m);
        // The name was already checked non-blank by the caller; it is stored trimmed.
        cmd.Parameters.AddWithValue("@n", r.CourseName.Trim());
        cmd.Parameters.AddWithValue("@code", code);
        cmd.Parameters.AddWithValue("@l", (object?)r.Level ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@h", (object?)r.DurationHours ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sc", (object?)r.SessionCount ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ps", (object?)r.PricePerSession ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pp", (object?)r.PricePackage ?? DBNull.Value);
        // @pkg carries the derived package price, not the raw request value: for example, 12
        // sessions at 500 with no package given store 6000, and if either session figure is
        // missing it stores 0.
        cmd.Parameters.AddWithValue("@pkg", package);
        cmd.Parameters.AddWithValue("@d", (object?)r.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@uid", uid);
    }

    /// <summary>
    /// Flips the active flag in place without reading it first.
    /// </summary>
    public async Task ToggleCourseActiveAsync(int courseId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // 1 - IsActive maps 1 to 0 and 0 to 1, so each call reverses the previous one.
        await using var cmd = conn.CreateCommand(
            "UPDATE CoursesCatalog SET IsActive = 1 - IsActive WHERE CourseID=@id", null);
        cmd.Parameters.AddWithValue("@id", courseId);
        await cmd.ExecuteNonQueryAsync();
    }

    // ========================================================================
    // Enrollments
    // ========================================================================

    public async Task<IReadOnlyList<CourseEnrollRow>> GetEnrollmentsAsync(int? studentId,
        int? courseId, string? status, string? q)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Course enrollments share LearningEnrollments and ActivityRecordTypes with other record
        // kinds; the RecordCategoryKey = 'Course' filter keeps only courses, and the aliases
        // rename columns to the course vocabulary the row type expects.
        var sql = @"
SELECT e.LearningEnrollmentID AS EnrollID, e.StudentID, s.StudentName, s.StudentCode,
       e.RecordTypeID AS CourseID, c.RecordTitle AS CourseName, c.RecordCode AS CourseCode,
       e.EnrollDate, e.PricingType, e.TraineeID AS TrackingID,
       e.SessionCount, e.TotalAmount, e.RemainingAmount, e.PaidAmount,
       e.EnrollmentStatus AS Status, e.HoursCompleted, e.FinalGrade, e.Notes, e.CompletedSessions, e.CompletionPct, t.FullName AS TeacherName
FROM LearningEnrollments e
JOIN Students s ON s.StudentID = e.StudentID
JOIN ActivityRecordTypes c ON c.RecordTypeID = e.RecordTypeID
LEFT JOIN staff t ON t.StaffID = e.TeacherID
WHERE e.RecordCategoryKey = 'Course'";
        // Each filter is optional and adds its own AND clause; the parameters below are bound
        // under exactly the same conditions.
        var where = "";
        if (studentId is not null) where += " AND e.StudentID = @sid";
        if (courseId is not null) where += " AND e.RecordTypeID = @cid";
        if (!string.IsNullOrWhiteSpace(status)) where += " AND e.EnrollmentStatus = @st";
        if (!string.IsNullOrWhiteSpace(q))
            where += " AND (s.StudentName LIKE @q OR c.RecordTitle LIKE @q)";
        // Newest enrollments first, by the row's DateAdded.
        sql += where + " ORDER BY e.DateAdded DESC";

        await using var cmd = conn.CreateCommand(sql, null);
        if (studentId is not null) cmd.Parameters.AddWithValue("@sid", studentId.Value);
        if (courseId is not null) cmd.Parameters.AddWithValue("@cid", courseId.Value);
        if (!string.IsNullOrWhiteSpace(status)) cmd.Parameters.AddWithValue("@st", status);
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", "%" + q.Trim() + "%");

        var list = new List<CourseEnrollRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        // Only SessionCount, FinalGrade and Notes are checked for NULL here; the other columns are
        // read directly.
        while (await r.ReadAsync())
            list.Add(new CourseEnrollRow(
                DbRows.Int(r, "EnrollID"), DbRows.Int(r, "StudentID"),
                DbRows.Text(r, "StudentName"),
                DbRows.Text(r, "StudentCode"),
                DbRows.Int(r, "CourseID"), DbRows.Text(r, "CourseName"),
                DbRows.Text(r, "TeacherName"),
                DateOnly.FromDateTime(DbRows.DateVal(r, "EnrollDate")),
                DbRows.Text(r, "PricingType"),
                r.IsDBNull(r.GetOrdinal("SessionCount")) ? null : DbRows.Int(r, "SessionCount"),
                DbRows.Int(r, "CompletedSessions"), DbRows.Decimal(r, "TotalAmount"),
                DbRows.Decimal(r, "PaidAmount"), DbRows.Decimal(r, "RemainingAmount"),
                DbRows.Text(r, "Status"), DbRows.Decimal(r, "CompletionPct"),
                r.IsDBNull(r.GetOrdinal("FinalGrade")) ? null : DbRows.Text(r, "FinalGrade"),
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes")));
        return list;
    }

    /// <summary>
    /// Creates an enrollment with its fee contract when EnrollID is 0; otherwise it edits the row
    /// and, if the agreed price changed, moves the contract total to match. Everything runs in one
    /// transaction.
    /// </summary>
    public async Task<int> SaveEnrollmentAsync(SaveEnrollRequest req, int userId)
    {
        // Input is validated before any connection is opened: both ids must be positive, the price
        // must not be negative, and the pricing type must be one of PricingTypes.
        if (req.StudentID <= 0 || req.CourseID <= 0)
            throw new InvalidOperationException("هنرجو و دوره الزامی هستند.");
        if (req.AgreedPrice < 0)
            throw new InvalidOperationException("مبلغ توافقی نمی‌تواند منفی باشد.");
        // A null pricing type is turned into "", which is not in the list, so it fails the same
        // way as an unknown value.
        if (!PricingTypes.Contains(req.PricingType ?? ""))
            throw new InvalidOperationException("روش محاسبهٔ شهریه نامعتبر است.");
        // The date string is only parsed here for validation and for the contract; the raw string
        // is what BindEnroll sends to the database.
        if (!DateTime.TryParse(req.EnrollDate, out var enrollDate))
            throw new InvalidOperationException("تاریخ ثبت‌نام نامعتبر است.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The enrollment row, the StudentEnrollments row, the contract, its installment and the
        // accrual journal are all written in this transaction, so a failure in any of them leaves
        // none behind.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The fee must fit the base currency's number of decimal places, so an amount the
            // ledger cannot hold is refused up front.
            var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
            var wantFee = req.AgreedPrice;
            if (!BaseCurrency.FitsDecimals(wantFee, decimals))
                throw new InvalidOperationException("شهریه بیش از تعداد رقم اعشار مجاز است.");
            if (req.EnrollID == 0)
            {
                // Archived learners cannot be newly enrolled; edits to existing enrollments skip
                // this check.
                await StudentArchiveGuard.EnsureNotArchivedAsync(conn, tx, req.StudentID,
                    "این هنرجو در آرشیو است و فعال نیست.");
                // One enrollment per learner per course.
                await using (var dup = conn.CreateCommand(
                    @"SELECT LearningEnrollmentID FROM LearningEnrollments
                       WHERE RecordCategoryKey='Course' AND StudentID=@sid AND RecordTypeID=@cid", tx))
                {
                    dup.Parameters.AddWithValue("@sid", req.StudentID);
                    dup.Parameters.AddWithValue("@cid", req.CourseID);
                    // Any existing row for the same learner and course blocks the insert, whatever
                    // its status, and the message quotes that row's id.
                    var existing = await dup.ExecuteScalarAsync();
                    if (existing is not null and not DBNull)
                        throw new InvalidOperationException("این هنرجو قبلاً در این دوره ثبت‌نام کرده است (#" + existing + ").");
                }

                // Enrollment needs a definite year: the requested one if positive, otherwise the
                // current one, or ResolveYearAsync throws.
                var yearId = await ResolveYearAsync(conn, tx, req.AcademicYearID);
                await using var ins = conn.CreateCommand(@"
INSERT INTO LearningEnrollments
 (StudentID, RecordCategoryKey, RecordTypeID, AcademicYearID, TeacherID, EnrollDate, StartDate, EndDate,
  PricingType, TotalSessions, TotalAmount, RemainingAmount, EnrollmentStatus, Notes, CreatedBy)
VALUES (@sid, 'Course', @cid, @y, @tid, @ed, @s, @e, @pt, @ts, @ta, @ta, 'Enrolled', @n, @uid);
SELECT LAST_INSERT_ID();", tx);
                // The INSERT writes the agreed price into both TotalAmount and RemainingAmount, so
                // a new enrollment starts fully unpaid.
                BindEnroll(ins, req, userId);
                ins.Parameters["@y"].Value = yearId; // ResolveYear may have just selected one
                // The statement carries its own SELECT LAST_INSERT_ID(), so ExecuteScalar returns
                // the new id in one round trip.
                var id = Convert.ToInt32(await ins.ExecuteScalarAsync());
                // Builds the in-memory core from the request instead of re-reading the row;
                // EnsureContractAsync then creates the contract with AgreedPrice as its total.
                var core0 = new EnrollCore(id, req.StudentID, req.CourseID, yearId, req.PricingType,
                    req.AgreedPrice, "Enrolled", enrollDate);
                await EnsureContractAsync(conn, tx, core0, userId);
                await tx.CommitAsync();
                return id;
            }

            // Edits load the stored row first, because the comparison below needs the agreed price
            // as it was before this update.
            var core = await LoadEnrollAsync(conn, tx, req.EnrollID)
                       ?? throw new InvalidOperationException("رکورد ثبت‌نام یافت نشد.");
            // The UPDATE leaves student, course, year and status as they were, even though
            // BindEnroll binds them too.
            await using var upd = conn.CreateCommand(@"
UPDATE LearningEnrollments
SET EnrollDate=@ed, StartDate=@s, EndDate=@e, TeacherID=@tid, PricingType=@pt,
    TotalSessions=@ts, TotalAmount=@ta, Notes=@n
WHERE LearningEnrollmentID=@id AND RecordCategoryKey='Course'", tx);
            BindEnroll(upd, req, userId);
            upd.Parameters.AddWithValue("@id", req.EnrollID);
            await upd.ExecuteNonQueryAsync();

            // The contract is touched only when the stored TotalAmount differs from the new price;
            // the UPDATE above has already written the new TotalAmount.
            if (core.AgreedPrice != req.AgreedPrice)
            {
                // If no contract exists yet, this creates one at the old price, and the adjustment
                // below then moves it to the new price, so the journals show both the original
                // accrual and the change.
                var (contractId, _) = await EnsureContractAsync(conn, tx, core, userId);
                await AdjustContractTotalAsync(conn, tx, contractId, core.StudentID,
                    req.AgreedPrice, userId, "ویرایش ثبت‌نام");
            }
            await tx.CommitAsync();
            return req.EnrollID;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Binds every enrollment parameter used by the INSERT and the UPDATE; the enroll date goes in
    /// as the request string, and optional values become DBNull.
    /// </summary>
    private static void BindEnroll(DbCommand cmd, SaveEnrollRequest r, int uid)
    {
        cmd.Parameters.AddWithValue("@sid", r.StudentID);
        cmd.Parameters.AddWithValue("@cid", r.CourseID);
        cmd.Parameters.AddWithValue("@y", (object?)r.AcademicYearID ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tid", (object?)r.TeacherID ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ed", r.EnrollDate);
        cmd.Parameters.AddWithValue("@s", (object?)r.StartDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@e", (object?)r.EndDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pt", r.PricingType);
        cmd.Parameters.AddWithValue("@ts", (object?)r.TotalSessions ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ta", r.AgreedPrice);
        cmd.Parameters.AddWithValue("@n", (object?)r.Notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@uid", uid);
    }

    /// <summary>
    /// Changes an enrollment's status. Cancelling it brings the fee contract down
    /// to what has already been paid.
    /// </summary>
    public async Task UpdateEnrollStatusAsync(int enrollId, string status, string? finalGrade, int userId)
    {
        // The status must be one of EnrollStatuses; a null status is turned into "" and rejected.
        if (!EnrollStatuses.Contains(status ?? ""))
            throw new InvalidOperationException("وضعیت نامعتبر است.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // A missing id, or one that is not a Course enrollment, fails before anything is
            // written.
            var core = await LoadEnrollAsync(conn, tx, enrollId)
                       ?? throw new InvalidOperationException("رکورد ثبت‌نام یافت نشد.");

            // Progress is worked out from however many sessions were actually attended,
            // against the course's own session count.
            decimal pct = 0;
            // Counts the Present and Late sessions for this enrollment and reads the course's
            // SessionCount in the same query.
            await using (var cntCmd = conn.CreateCommand(@"
SELECT (SELECT COUNT(*) FROM ActivityParticipationSessions s
         WHERE s.EnrollID = e.LearningEnrollmentID AND s.AttendanceStatus IN ('Present','Late')) AS AttendedCount,
       c.SessionCount
FROM LearningEnrollments e
JOIN ActivityRecordTypes c ON c.RecordTypeID = e.RecordTypeID
WHERE e.LearningEnrollmentID = @id", tx))
            {
                cntCmd.Parameters.AddWithValue("@id", enrollId);
                await using var cr = await cntCmd.ExecuteReaderAsync();
                if (await cr.ReadAsync())
                {
                    var attended = DbRows.Int(cr, "AttendedCount");
                    var total = cr.IsDBNull(cr.GetOrdinal("SessionCount")) ? 0 : DbRows.Int(cr, "SessionCount");
                    // For example, 9 sessions attended out of 12 gives 75.00; when the course has
                    // no session count or a count of zero, the percentage stays 0 instead of
                    // dividing by zero.
                    pct = total > 0 ? Math.Round(attended * 100m / total, 2) : 0;
                }
            }

            // The completion percentage and grade are rewritten on every status change;
            // CompletionDate is stamped with today only for Completed, Cancelled or Deferred and
            // is otherwise kept.
            await using (var cmd = conn.CreateCommand(@"
UPDATE LearningEnrollments SET
  EnrollmentStatus = @st,
  FinalGrade = @g,
  CompletionPct = @p,
  CompletionDate = IF(@st IN ('Completed','Cancelled','Deferred'), CURDATE(), CompletionDate)
WHERE LearningEnrollmentID=@id", tx))
            {
                cmd.Parameters.AddWithValue("@st", status);
                cmd.Parameters.AddWithValue("@g", (object?)finalGrade ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@p", pct);
                cmd.Parameters.AddWithValue("@id", enrollId);
                await cmd.ExecuteNonQueryAsync();
            }

            // The school-wide enrollment row behind the fee contract mirrors the status.
            var enrollmentStatus = status switch
            {
                "Completed" => "Completed",
                "Deferred" => "Suspended",
                "Cancelled" => "Withdrawn",
                _ => "Enrolled",
            };
            // Finds the mirrored row by course id and the "U-" registration number from RegNoFor;
            // if no contract was ever created, no row matches and nothing changes.
            await using (var cmd = conn.CreateCommand(@"
UPDATE StudentEnrollments SET EnrollmentStatus=@es, UpdatedBy=@uid
WHERE CourseID=@cid AND RegistrationNo=@code", tx))
            {
                cmd.Parameters.AddWithValue("@es", enrollmentStatus);
                cmd.Parameters.AddWithValue("@uid", userId);
                cmd.Parameters.AddWithValue("@cid", core.CourseID);
                cmd.Parameters.AddWithValue("@code", RegNoFor(core.EnrollID));
                await cmd.ExecuteNonQueryAsync();
            }

            /* A cancelled enrollment stops billing: the contract's recorded total comes
             * down to what has already been paid, never touching what is collected. */
            if (status == "Cancelled")
            {
                // Cancelling with no contract yet has nothing to bring down; with one, the total
                // drops to the amount the database reports as paid.
                var contract = await FindContractAsync(conn, tx, core);
                if (contract is { } c)
                {
                    // Since the new total equals the paid amount, the floor check in
                    // AdjustContractTotalAsync passes. For example, paid 2500 against a total of
                    // 6000 gives a delta of -3500 and a reversal of 3500.
                    var paid = await ContractPaidAsync(conn, tx, c.ContractId);
                    await AdjustContractTotalAsync(conn, tx, c.ContractId, core.StudentID, paid, userId, "لغو ثبت‌نام");
                }
            }

            // The status change, the mirrored status and the contract reduction are committed
            // together.
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    // ========================================================================
    // Course sessions (lesson tracking)
    // ========================================================================

    /// <summary>The only values the policy allows for a learner's sitting in.</summary>
    private static readonly string[] SessionAttendance =
        { "Present", "Late", "Leave", "Absent", "Unexcused" };

    /// <summary>
    /// Returns one enrollment's sessions ordered by session number; the date is narrowed to
    /// DateOnly, and optional text columns become null.
    /// </summary>
    public async Task<IReadOnlyList<CourseSessionRow>> GetSessionsAsync(int enrollId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(@"
SELECT SessionID, EnrollID, SessionNo, SessionDate, StartTime, EndTime,
       TopicCovered, AttendanceStatus, SessionFee, IsPaid, PerformanceNote
FROM ActivityParticipationSessions
WHERE EnrollID = @id ORDER BY SessionNo", null);
        cmd.Parameters.AddWithValue("@id", enrollId);

        var list = new List<CourseSessionRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new CourseSessionRow(
                DbRows.Int(r, "SessionID"), DbRows.Int(r, "EnrollID"), DbRows.Int(r, "SessionNo"),
                DateOnly.FromDateTime(DbRows.DateVal(r, "SessionDate")),
                r.IsDBNull(r.GetOrdinal("StartTime")) ? null : DbRows.Text(r, "StartTime"),
                r.IsDBNull(r.GetOrdinal("EndTime")) ? null : DbRows.Text(r, "EndTime"),
                r.IsDBNull(r.GetOrdinal("TopicCovered")) ? null : DbRows.Text(r, "TopicCovered"),
                DbRows.Text(r, "AttendanceStatus"), DbRows.Decimal(r, "SessionFee"),
                DbRows.Int(r, "IsPaid") == 1,
                r.IsDBNull(r.GetOrdinal("PerformanceNote")) ? null : DbRows.Text(r, "PerformanceNote")));
        return list;
    }

    /// <summary>
    /// Adds a session when SessionID is 0 and edits it otherwise, then recounts attended sessions
    /// on the enrollment, all in one transaction; it returns the session id.
    /// </summary>
    public async Task<int> SaveSessionAsync(SaveSessionRequest req, int userId)
    {
        // Attendance must be one of the five values in SessionAttendance; null is treated as ""
        // and rejected.
        if (!SessionAttendance.Contains(req.Attendance ?? ""))
            throw new InvalidOperationException("وضعیت حضور نامعتبر است.");
        if (req.SessionFee < 0)
            throw new InvalidOperationException("هزینهٔ جلسه نمی‌تواند منفی باشد.");
        // Session numbers start at 1, so zero or a negative number is refused.
        if (req.SessionNo <= 0)
            throw new InvalidOperationException("شمارهٔ جلسه نامعتبر است.");
        if (!DateTime.TryParse(req.SessionDate, out var sessionDate))
            throw new InvalidOperationException("تاریخ جلسه نامعتبر است.");
        // Future sessions are fine (there's a timetable), but you can't be present
        // at a class that hasn't happened yet.
        if (sessionDate.Date > DateTime.Today && req.Attendance is "Present" or "Late" or "Leave")
            throw new InvalidOperationException("برای جلسهٔ آینده نمی‌توان شرایط حضور ثبت کرد.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        // Declared outside the try so it can be returned after a successful commit.
        int sessionId;
        try
        {
            // The session is judged against the class's own academic year.
            // The client still posts a CourseID, but it's never trusted: the class
            // is read from the database and taken as the only one that matters, otherwise a
            // form could record a session against one course and settle it against
            // another. A non-existent class fails here, not in a foreign-key error.
            var saveFee = req.SessionFee;
            // The session fee must fit the base currency's decimal places, like the enrollment fee
            // does.
            var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
            if (!BaseCurrency.FitsDecimals(saveFee, decimals))
                throw new InvalidOperationException("هزینه جلسه بیش از تعداد رقم اعشار مجاز است.");
            var course = await LoadEnrollAsync(conn, tx, req.EnrollID)
                         ?? throw new InvalidOperationException("رکورد ثبت‌نام یافت نشد.");
            // A CourseID of 0 from the client means "not given" and passes; any other value must
            // match the enrollment's course.
            if (req.CourseID != 0 && course.CourseID != req.CourseID)
                throw new InvalidOperationException("جلسه متعلق به دوره‌ای دیگری است.");
            // The request is copied with the stored course id, so BindSession writes the
            // enrollment's real course into the session row.
            req = req with { CourseID = course.CourseID };
            // Cancelled enrollments take no new or edited sessions.
            if (course.Status == "Cancelled")
                throw new InvalidOperationException("این دوره لغو شده و جلسه جدیدی ثبت نمی‌شود.");
            // When the enrollment has a year, that year must still be open; enrollments without a
            // year skip the check.
            if (course.YearID is int yr)
                await AcademicYearGuard.EnsureOpenAsync(conn, tx, yr, "این ثبت");

            // One row per (enrollment, session number) — re-saving edits it.
            await using (var dup = conn.CreateCommand(@"
SELECT SessionID FROM ActivityParticipationSessions
WHERE EnrollID=@eid AND SessionNo=@no AND SessionID <> @sid", tx))
            {
                // Binding the request's SessionID excludes the row being edited; a new session has
                // id 0, so every existing row with the same number counts as a clash.
                dup.Parameters.AddWithValue("@eid", req.EnrollID);
                dup.Parameters.AddWithValue("@no", req.SessionNo);
                dup.Parameters.AddWithValue("@sid", req.SessionID);
                var existing = await dup.ExecuteScalarAsync();
                if (existing is not null and not DBNull)
                    throw new InvalidOperationException(
                        "جلسهٔ شمارهٔ " + req.SessionNo + " قبلاً ثبت شده است — برای اصلاح، همان سطر را ویرایش کنید.");
            }

            if (req.SessionID == 0)
            {
                // New sessions always start unpaid (IsPaid = 0); only MarkSessionPaidAsync sets
                // the flag.
                await using (var ins = conn.CreateCommand(@"
INSERT INTO ActivityParticipationSessions
 (EnrollID, CourseID, SessionNo, SessionDate, StartTime, EndTime, TopicCovered, AttendanceStatus, SessionFee, IsPaid, PerformanceNote, RecordedBy)
VALUES (@eid, @cid, @no, @d, @s, @e, @t, @a, @f, 0, @n, @uid)", tx))
                {
                    BindSession(ins, req, userId);
                    await ins.ExecuteNonQueryAsync();
                }
                // LAST_INSERT_ID runs on the same connection and transaction as the INSERT.
                await using var idCmd = conn.CreateCommand("SELECT LAST_INSERT_ID()", tx);
                sessionId = Convert.ToInt32(await idCmd.ExecuteScalarAsync());
            }
            else
            {
                /*
                 * An already-paid session's fee can't be quietly moved. The payment that
                 * collected it carries this amount. Edit the payment, not the session.
                 */
                await using (var pc = conn.CreateCommand(
                    @"SELECT SessionID, EnrollID, SessionFee, IsPaid FROM ActivityParticipationSessions WHERE SessionID=@sid", tx))
                {
                    // Re-reads the stored session to check that it exists, belongs to this
                    // enrollment, and has not had its paid fee changed.
                    pc.Parameters.AddWithValue("@sid", req.SessionID);
                    await using var pr = await pc.ExecuteReaderAsync();
                    if (!await pr.ReadAsync()) throw new InvalidOperationException("جلسه یافت نشد.");
                    if (DbRows.Int(pr, "EnrollID") != req.EnrollID)
                        throw new InvalidOperationException("این جلسه متعلق به ثبت‌نام دیگری است.");
                    // A paid session can still be edited as long as its fee is unchanged; only a
                    // different fee is refused.
                    if (DbRows.Int(pr, "IsPaid") == 1 && DbRows.Decimal(pr, "SessionFee") != req.SessionFee)
                        throw new InvalidOperationException(
                            "جلسهٔ پرداخت‌شده از طریق فاکتور اصلاح شده است؛ مبلغ آن از تب پرداخت‌ها قابل ویرایش است.");
                }

                // The UPDATE does not touch IsPaid or RecordedBy, so an edit keeps the payment
                // flag and the original recorder.
                await using var upd = conn.CreateCommand(@"
UPDATE ActivityParticipationSessions SET SessionNo=@no, SessionDate=@d, StartTime=@s, EndTime=@e,
       TopicCovered=@t, AttendanceStatus=@a, SessionFee=@f, PerformanceNote=@n
WHERE SessionID=@sid", tx);
                BindSession(upd, req, userId);
                upd.Parameters.AddWithValue("@sid", req.SessionID);
                await upd.ExecuteNonQueryAsync();
                sessionId = req.SessionID;
            }

            // CompletedSessions is recomputed from scratch as the count of Present or Late
            // sessions, so moving a session to Absent lowers it again.
            await using (var prog = conn.CreateCommand(@"
UPDATE LearningEnrollments
SET CompletedSessions = (SELECT COUNT(*) FROM ActivityParticipationSessions
                          WHERE EnrollID=@eid AND AttendanceStatus IN ('Present','Late'))
WHERE LearningEnrollmentID=@eid", tx))
            {
                prog.Parameters.AddWithValue("@eid", req.EnrollID);
                await prog.ExecuteNonQueryAsync();
            }
            // The session write and the recount are committed together; on failure the catch rolls
            // back and rethrows.
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
        return sessionId;
    }

    /// <summary>
    /// Binds every session parameter for both INSERT and UPDATE; the date goes in as the request
    /// string, and optional text becomes DBNull.
    /// </summary>
    private static void BindSession(DbCommand cmd, SaveSessionRequest r, int uid)
    {
        cmd.Parameters.AddWithValue("@eid", r.EnrollID);
        cmd.Parameters.AddWithValue("@cid", r.CourseID);
        cmd.Parameters.AddWithValue("@no", r.SessionNo);
        cmd.Parameters.AddWithValue("@d", r.SessionDate);
        cmd.Parameters.AddWithValue("@s", (object?)r.StartTime ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@e", (object?)r.EndTime ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@t", (object?)r.TopicCovered ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@a", r.Attendance);
        cmd.Parameters.AddWithValue("@f", r.SessionFee);
        cmd.Parameters.AddWithValue("@n", (object?)r.PerformanceNote ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@uid", uid);
    }

    /// <summary>
    /// Collects a session's fee through the ordinary payment path and marks the
    /// session as paid.
    /// </summary>
    public async Task MarkSessionPaidAsync(int sessionId, int userId)
    {
        // Reads the session, collects its fee, and sets IsPaid in one transaction, so a failed
        // collection leaves the session unpaid.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            int enrollId;
            int sessionNo;
            decimal fee;
            bool paid;
            await using (var cmd = conn.CreateCommand(
                @"SELECT EnrollID, SessionNo, SessionFee, IsPaid FROM ActivityParticipationSessions WHERE SessionID=@sid", tx))
            {
                cmd.Parameters.AddWithValue("@sid", sessionId);
                await using var r = await cmd.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("جلسه یافت نشد.");
                enrollId = DbRows.Int(r, "EnrollID");
                sessionNo = DbRows.Int(r, "SessionNo");
                fee = DbRows.Decimal(r, "SessionFee");
                paid = DbRows.Int(r, "IsPaid") == 1;
            }

            // A session already marked paid is refused, so the same fee cannot be collected twice
            // through this path.
            if (paid)
                throw new InvalidOperationException("این جلسه قبلاً از حساب کسر شده است.");
            // A zero fee is refused here; CollectAsync would reject it anyway.
            if (fee <= 0)
                throw new InvalidOperationException("برای این جلسه مبلغی در نظر گرفته نشده است.");

            var core = await LoadEnrollAsync(conn, tx, enrollId)
                       ?? throw new InvalidOperationException("رکورد ثبت‌نام یافت نشد.");

            // The fee is collected as a Cash payment dated today, with no reference, and a note
            // naming the session number; CollectAsync books the voucher and the learner's payment
            // row.
            await CollectAsync(conn, tx, core, fee, DateTime.Today, "Cash",
                null, "پرداخت جلسه " + sessionNo, userId);

            // IsPaid is set only after CollectAsync returns without throwing.
            await using (var cmd = conn.CreateCommand(
                @"UPDATE ActivityParticipationSessions SET IsPaid=1 WHERE SessionID=@sid", tx))
            {
                cmd.Parameters.AddWithValue("@sid", sessionId);
                await cmd.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    // ========================================================================
    // Payments (per-enrollment ledger)
    // ========================================================================

    public async Task<IReadOnlyList<CoursePaymentRow>> GetPaymentsAsync(int enrollId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Newest payments first, with the id breaking ties within one date.
        await using var cmd = conn.CreateCommand(@"
SELECT PaymentID, EnrollID, PaymentDate, Amount, PaymentType, ReceiptCode, Notes
FROM StudentActivityPayments WHERE EnrollID=@id ORDER BY PaymentDate DESC, PaymentID DESC", null);
        cmd.Parameters.AddWithValue("@id", enrollId);
        var list = new List<CoursePaymentRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new CoursePaymentRow(
                DbRows.Int(r, "PaymentID"), DbRows.Int(r, "EnrollID"),
                DateOnly.FromDateTime(DbRows.DateVal(r, "PaymentDate")),
                DbRows.Decimal(r, "Amount"), DbRows.Text(r, "PaymentType"),
                r.IsDBNull(r.GetOrdinal("ReceiptCode")) ? null : DbRows.Text(r, "ReceiptCode"),
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes")));
        return list;
    }

    /// <summary>
    /// Records a course payment against the enrollment's installment, in a single
    /// transaction with its receipt voucher and journal.
    /// </summary>
    public async Task<int> AddPaymentAsync(SavePaymentRequest req, int userId)
    {
        // A manual payment runs in its own transaction around CollectAsync.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            var core = await LoadEnrollAsync(conn, tx, req.EnrollID)
                       ?? throw new InvalidOperationException("رکورد ثبت‌نام یافت نشد.");
            // A StudentID of 0 or less in the request skips this check; a positive one must match
            // the enrollment's learner.
            if (req.StudentID > 0 && req.StudentID != core.StudentID)
                throw new InvalidOperationException("مبلغ متعلق به هنرجوی دیگری است.");
            // An unparseable or missing date falls back to today; a parsed one has its time part
            // dropped.
            var date = DateTime.TryParse(req.PaymentDate, out var d) ? d.Date : DateTime.Today;

            // A null payment type defaults to "Cash"; CollectAsync then checks it against
            // PaymentTypes.
            var payId = await CollectAsync(conn, tx, core, req.Amount, date,
                req.PaymentType ?? "Cash", req.Reference, req.Notes, userId);
            await tx.CommitAsync();
            return payId;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    // ========================================================================
    // Completion certificate
    // ========================================================================

    /// <summary>The data printed on one course enrollment's completion certificate.</summary>
    public async Task<CourseCompletionCert?> GetCompletionCertAsync(int enrollId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Same joins as the enrollment list, limited to one Course enrollment.
        await using var cmd = conn.CreateCommand(@"
SELECT e.LearningEnrollmentID AS EnrollID, s.StudentName, c.RecordTitle AS CourseName, c.RecordCode AS CourseCode,
       e.CompletionDate, e.FinalGrade, e.SessionCount, e.TotalAmount, e.StudentID, e.CompletedSessions, e.CompletionPct
FROM LearningEnrollments e
JOIN Students s ON s.StudentID = e.StudentID
JOIN ActivityRecordTypes c ON c.RecordTypeID = e.RecordTypeID
WHERE e.LearningEnrollmentID=@id AND e.RecordCategoryKey='Course'", null);
        cmd.Parameters.AddWithValue("@id", enrollId);
        await using var r = await cmd.ExecuteReaderAsync();
        // Returns null when the id does not exist or is not a course enrollment.
        if (!await r.ReadAsync()) return null;
        // CompletionDate is read as a date without a NULL check.
        return new CourseCompletionCert(
            DbRows.Int(r, "StudentID"), DbRows.Text(r, "StudentName"), DbRows.Text(r, "CourseName"),
            r.IsDBNull(r.GetOrdinal("CourseCode")) ? null : DbRows.Text(r, "CourseCode"),
            DateOnly.FromDateTime(DbRows.DateVal(r, "CompletionDate")),
            r.IsDBNull(r.GetOrdinal("FinalGrade")) ? null : DbRows.Text(r, "FinalGrade"),
            DbRows.Int(r, "CompletedSessions"), DbRows.Decimal(r, "CompletionPct"));
    }

    /// <summary>Courses one learner has taken — for the learner's own profile tab.</summary>
    public async Task<IReadOnlyList<CourseEnrollRow>> GetStudentCoursesAsync(int studentId) =>
        await GetEnrollmentsAsync(studentId, null, null, null);

    // ========================================================================
    // Internals
    // ========================================================================

    private static readonly string[] EnrollStatuses =
        { "Enrolled", "Completed", "Cancelled", "Deferred" };
    /// <summary>
    /// Allowed values for an enrollment's pricing type; only "Package" lets CollectAsync take more
    /// than the installment's remainder.
    /// </summary>
    private static readonly string[] PricingTypes = { "Package", "PerSession", "Hourly" };
    /// <summary>
    /// Allowed payment types for CollectAsync; Repayment and Installment pick a different cash
    /// account in ResolveCashBoxAsync.
    /// </summary>
    private static readonly string[] PaymentTypes = { "Cash", "Repayment", "Installment", "Void" };

    /// <summary>
    /// The registration number of the school-wide enrollment row that stands behind
    /// a course enrollment's fee contract.
    /// </summary>
    private static string RegNoFor(int enrollId) => "U-" + enrollId;

    /// <summary>
    /// The subset of an enrollment the fee logic needs; AgreedPrice is the stored TotalAmount.
    /// </summary>
    private sealed record EnrollCore(
        int EnrollID, int StudentID, int CourseID, int? YearID, string PricingType,
        decimal AgreedPrice, string Status, DateTime EnrollDate);

    /// <summary>
    /// Reads a course enrollment inside the caller's transaction, or returns null if the id is
    /// missing or not a Course row.
    /// </summary>
    private static async Task<EnrollCore?> LoadEnrollAsync(DbConnection conn, DbTransaction tx, int enrollId)
    {
        await using var cmd = conn.CreateCommand(@"
SELECT LearningEnrollmentID AS EnrollID, StudentID, RecordTypeID AS CourseID, AcademicYearID, PricingType,
       TotalAmount AS AgreedPrice, EnrollmentStatus AS Status, EnrollDate
FROM LearningEnrollments WHERE LearningEnrollmentID=@id AND RecordCategoryKey='Course'", tx);
        cmd.Parameters.AddWithValue("@id", enrollId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new EnrollCore(
            DbRows.Int(r, "EnrollID"), DbRows.Int(r, "StudentID"), DbRows.Int(r, "CourseID"),
            r.IsDBNull(r.GetOrdinal("AcademicYearID")) ? null : DbRows.Int(r, "AcademicYearID"),
            DbRows.Text(r, "PricingType"), DbRows.Decimal(r, "AgreedPrice"),
            DbRows.Text(r, "Status"), DbRows.DateVal(r, "EnrollDate"));
    }

    /// <summary>An explicitly chosen year wins; otherwise whatever the board has set as current.</summary>
    private static async Task<int> ResolveYearAsync(DbConnection conn, DbTransaction tx, int? requested)
    {
        // The pattern is false for null as well as for zero or negative ids, so both fall through
        // to the current year.
        if (requested is > 0) return requested.Value;
        var yearId = await AcademicYearResolver.CurrentAsync(conn, tx);
        // Course enrollment is keyed off a year — there is no sensible fallback.
        if (yearId is null)
            throw new InvalidOperationException(
                "هنوز سال تحصیلی جاری تعیین نشده است. برای دورهٔ آموزشگاهی ابتدا از بخش تنظیمات آغازین، سال تحصیلی را ثبت کنید.");
        return yearId.Value;
    }

    /// <summary>
    /// The tariff entry that recognises course fees. The receipt's settlement selects
    /// installments by their fee item, so a course installment must carry this one;
    /// it is refused rather than guessed when missing.
    /// </summary>
    private static async Task<int> ResolveCourseFeeItemAsync(DbConnection conn, DbTransaction tx)
    {
        // Only the first FeeItems row keyed CourseFee is used.
        await using var cmd = conn.CreateCommand(
            "SELECT FeeItemID FROM FeeItems WHERE FeeItemKey='CourseFee' LIMIT 1", tx);
        var v = await cmd.ExecuteScalarAsync();
        if (v is null or DBNull)
            throw new InvalidOperationException("آیتم شهریهٔ دوره در تعرفه‌ها تعریف نشده است.");
        return Convert.ToInt32(v);
    }

    /// <summary>
    /// Finds the existing fee contract for an enrollment, with its total, through the
    /// school-wide enrollment row carrying the course and its registration number.
    /// </summary>
    private static async Task<(int ContractId, decimal Total)?> FindContractAsync(
        DbConnection conn, DbTransaction tx, EnrollCore ce)
    {
        // Finds the contract through the StudentEnrollments row that carries both the course id
        // and this enrollment's "U-" registration number.
        await using var cmd = conn.CreateCommand(@"
SELECT f.FeeContractID, f.TotalFee
FROM StudentFeeContracts f
JOIN StudentEnrollments se ON se.EnrollmentID = f.EnrollmentID
WHERE se.CourseID=@cid AND se.RegistrationNo=@code", tx);
        cmd.Parameters.AddWithValue("@cid", ce.CourseID);
        cmd.Parameters.AddWithValue("@code", RegNoFor(ce.EnrollID));
        await using var r = await cmd.ExecuteReaderAsync();
        // Only the first matching row is read.
        if (await r.ReadAsync()) return (DbRows.Int(r, "FeeContractID"), DbRows.Decimal(r, "TotalFee"));
        return null;
    }

    /// <summary>
    /// Asks the database function FeeContractPaidAmount for the contract's paid amount.
    /// </summary>
    private static async Task<decimal> ContractPaidAsync(DbConnection conn, DbTransaction tx, int contractId)
    {
        await using var cmd = conn.CreateCommand("SELECT FeeContractPaidAmount(@c)", tx);
        cmd.Parameters.AddWithValue("@c", contractId);
        var v = await cmd.ExecuteScalarAsync();
        // A null scalar is treated as 0; a DBNull result is passed to Convert.ToDecimal unchanged.
        return Convert.ToDecimal(v ?? 0m);
    }

    /// <summary>
    /// Returns the student's fee contract for this enrollment, creating the
    /// contract and its single installment the first time the enrollment has
    /// anything to attribute. Idempotent — a second call just hands back the
    /// existing contract.
    /// </summary>
    private static async Task<(int Id, decimal Total)> EnsureContractAsync(
        DbConnection conn, DbTransaction tx, EnrollCore ce, int userId)
    {
        // An existing contract is returned with its stored total, not with the AgreedPrice of the
        // given core, which is what makes repeat calls safe.
        var existing = await FindContractAsync(conn, tx, ce);
        if (existing is { } have)
            return have;

        // The contract needs a year, so the enrollment's year is used, or the current one, or this
        // throws.
        var yearId = await ResolveYearAsync(conn, tx, ce.YearID);

        // The school-wide enrollment row the fee contract hangs off, tagged with this
        // course enrollment's registration number.
        int enrollmentId;
        // The "U-{id}" registration number written here is the only link FindContractAsync and the
        // status mirror use to find this contract later.
        await using (var ins = conn.CreateCommand(@"
INSERT INTO StudentEnrollments
 (StudentID, AcademicYearID, CourseID, EnrollDate, RegistrationNo, CreatedBy)
VALUES (@sid, @y, @cid, @d, @code, @uid);
SELECT LAST_INSERT_ID();", tx))
        {
            ins.Parameters.AddWithValue("@sid", ce.StudentID);
            ins.Parameters.AddWithValue("@y", yearId);
            ins.Parameters.AddWithValue("@cid", ce.CourseID);
            ins.Parameters.AddWithValue("@d", ce.EnrollDate.Date);
            ins.Parameters.AddWithValue("@code", RegNoFor(ce.EnrollID));
            ins.Parameters.AddWithValue("@uid", userId);
            enrollmentId = Convert.ToInt32(await ins.ExecuteScalarAsync());
        }

        // The revenue policy is read once and used for both the contract row and its first accrual
        // journal.
        var policy = await FeeContractAccrualService.GetRevenuePolicyAsync(conn, tx);
        int contractId;
        // Contracts created here carry the literal TrainingTypeID 'Private' and a total equal to
        // the agreed price.
        await using (var ins = conn.CreateCommand(@"
INSERT INTO StudentFeeContracts
 (StudentID, EnrollmentID, AcademicYearID, TrainingTypeID, TotalFee, AgreedDate, RevenuePolicy, CreatedBy)
VALUES (@sid, @e, @y, 'Private', @t, @d, @rp, @uid);
SELECT LAST_INSERT_ID();", tx))
        {
            ins.Parameters.AddWithValue("@sid", ce.StudentID);
            ins.Parameters.AddWithValue("@e", enrollmentId);
            ins.Parameters.AddWithValue("@y", yearId);
            ins.Parameters.AddWithValue("@t", ce.AgreedPrice);
            ins.Parameters.AddWithValue("@d", ce.EnrollDate.Date);
            ins.Parameters.AddWithValue("@rp", policy);
            ins.Parameters.AddWithValue("@uid", userId);
            contractId = Convert.ToInt32(await ins.ExecuteScalarAsync());
        }

        // The single installment is due on the enrollment date for the full agreed price.
        await InsertCourseInstallmentAsync(conn, tx, ce.StudentID, contractId, ce.EnrollDate.Date, ce.AgreedPrice, userId);
        // Recalculates the learner's installment accounting after the new installment exists.
        await StudentInstallmentAccountingService.RecalculateForStudentAsync(
            conn, tx, ce.StudentID, userId);
        // Posts the accrual for the full agreed price under the policy read above.
        await FeeContractAccrualService.PostAccrualAsync(
            conn, tx, ce.StudentID, contractId, ce.AgreedPrice, policy, userId, "تعهد شهریه دوره");
        // Returns the new contract with the agreed price as its total, the same shape
        // FindContractAsync returns.
        return (contractId, ce.AgreedPrice);
    }

    /// <summary>Adds one tuition installment under a course fee contract.</summary>
    private static async Task InsertCourseInstallmentAsync(DbConnection conn, DbTransaction tx,
        int studentId, int contractId, DateTime due, decimal amount, int userId)
    {
        // The installment carries the course fee item, which the receipt's settlement
        // selects on; ResolveCourseFeeItemAsync refuses rather than guesses when it is missing.
        var tuition = await ResolveCourseFeeItemAsync(conn, tx);

        // Installments created here have IsAccrual = 0.
        await using var insI = conn.CreateCommand(@"
INSERT INTO StudentTuitionInstallments
 (StudentID, ContractID, FeeItemID, DueDate, FeeAmount, IsAccrual, CreatedBy)
VALUES (@sid, @e, @ft, @d, @a, 0, @uid)", tx);
        insI.Parameters.AddWithValue("@sid", studentId);
        insI.Parameters.AddWithValue("@e", contractId);
        insI.Parameters.AddWithValue("@ft", tuition);
        insI.Parameters.AddWithValue("@d", due);
        insI.Parameters.AddWithValue("@a", amount);
        insI.Parameters.AddWithValue("@uid", userId);
        await insI.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Raises or lowers a contract's recorded total and keeps its installment in
    /// step. The total can never go below what has already been paid.
    /// </summary>
    private async Task AdjustContractTotalAsync(DbConnection conn, DbTransaction tx,
        int contractId, int studentId, decimal newTotal, int userId, string reason)
    {
        /*
         * The total, the installment under it, the journal and the learner's account
         * must all carry the same figure once this returns. The previous total is read
         * once, and every write after it uses that one figure.
         */
        decimal oldTotal;
        // Read together with the old total in one query, and used for the floor check below.
        decimal paid;
        string policy;
        // One read gives the old total, the revenue policy and the paid amount; every write below
        // uses these values.
        await using (var cmd = conn.CreateCommand(
            "SELECT TotalFee, RevenuePolicy, FeeContractPaidAmount(FeeContractID) AS PaidAmount FROM StudentFeeContracts WHERE FeeContractID=@c", tx))
        {
            cmd.Parameters.AddWithValue("@c", contractId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException("تعهد شهریه یافت نشد.");
            oldTotal = DbRows.Decimal(r, "TotalFee");
            policy = DbRows.Text(r, "RevenuePolicy");
            paid = DbRows.Decimal(r, "PaidAmount");
        }
        // The new total cannot fall below what has been paid; the error shows both amounts
        // formatted to the base currency's decimal places.
        if (newTotal < paid)
        {
            var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
            throw new InvalidOperationException(
                $"مبلغ تعهد ({BaseCurrency.Format(newTotal, decimals)}) نمی‌تواند از مبلغ پرداخت‌شده ({BaseCurrency.Format(paid, decimals)}) کمتر باشد.");
        }
        // Only the difference is applied to the installment and journaled. For example, a total
        // going from 6000 to 4000 with 3000 paid gives a delta of -2000.
        var delta = newTotal - oldTotal;
        // An unchanged total writes nothing and posts no journal.
        if (delta == 0) return;

        // Shifts every installment under the contract by the delta, but never below its applied
        // discount: a 6000 fee with a 500 discount and a delta of -6000 ends at 500, not 0.
        await using (var cmd = conn.CreateCommand(
            "UPDATE StudentTuitionInstallments SET FeeAmount = GREATEST(FeeAmount + @rd, IFNULL(DiscountApplied, 0)), UpdatedBy=@uid WHERE ContractID=@c", tx))
        {
            cmd.Parameters.AddWithValue("@rd", delta);
            cmd.Parameters.AddWithValue("@uid", userId);
            cmd.Parameters.AddWithValue("@c", contractId);
            // The number of updated rows shows whether the contract had any installment at all.
            var touched = await cmd.ExecuteNonQueryAsync();

            /*
             * No installment under the contract at all, yet the figure moved. Put the
             * new amount somewhere real and due, same as assessment does.
             */
            if (touched == 0)
                await InsertCourseInstallmentAsync(conn, tx, studentId, contractId, DateTime.Today, newTotal, userId);
        }
        // The contract's TotalFee is set to the new figure itself, not shifted by the delta.
        await using (var cmd = conn.CreateCommand(
            "UPDATE StudentFeeContracts SET TotalFee=@t, UpdatedBy=@uid WHERE FeeContractID=@c", tx))
        {
            cmd.Parameters.AddWithValue("@t", newTotal);
            cmd.Parameters.AddWithValue("@uid", userId);
            cmd.Parameters.AddWithValue("@c", contractId);
            await cmd.ExecuteNonQueryAsync();
        }

        // The learner's account has to agree with the installments above.
        await StudentInstallmentAccountingService.RecalculateForStudentAsync(
            conn, tx, studentId, userId);

        // An increase posts a further accrual for the delta; a decrease posts a reversal for its
        // absolute value, labelled with the caller's reason.
        if (delta > 0)
            await FeeContractAccrualService.PostAccrualAsync(
                conn, tx, studentId, contractId, delta, policy, userId, "افزایش مبلغ دوره");
        else
            await PostAccrualReversalAsync(conn, tx, studentId, contractId,
                -delta, policy, userId, reason);
    }

    /// <summary>
    /// Books the journal that reverses part of a course fee already recognised, when
    /// the agreed fee comes down after the original recognition went through.
    /// </summary>
    private async Task PostAccrualReversalAsync(DbConnection conn, DbTransaction tx,
        int studentId, int contractId, decimal amount, string policy, int userId, string reason)
    {
        // Mirrors FeeContractAccrualService.PostAccrualAsync in reverse:
        // Dr. revenue / Cr. student for the amount the fee came down.
        if (!FeeContractAccrualService.RequiresAccrualEntry(policy) || amount <= 0) return;

        // The policy name chooses which posting rule supplies the revenue account: "GLAccrual" in
        // any letter case uses RevenueCourseGl, and other policies use RevenueCourse.
        var gl = policy.Equals("GLAccrual", StringComparison.OrdinalIgnoreCase);
        // This helper takes the MySqlConnector types, so the general connection and transaction
        // are cast to them.
        var revenueAccId = await PostingRuleResolver.ResolveAccountIdAsync(
            (MySqlConnection)conn, (MySqlTransaction)tx,
            gl ? "RevenueCourseGl" : "RevenueCourse");

        // Each lookup fails with its own message if its row is missing, so no journal is written
        // with an unknown account, currency or year.
        var studentAccId = await ScalarIntAsync(conn, tx,
            "SELECT FinancialLedgerAccountID FROM Students WHERE StudentID=@id", studentId)
            ?? throw new InvalidOperationException("حساب مالی هنرجو یافت نشد.");
        var baseCurrId = await ScalarIntAsync(conn, tx,
            "SELECT CurrencyID FROM Currencies WHERE IsBase=1 LIMIT 1", null)
            ?? throw new InvalidOperationException("واحد پول پایهٔ سازمان تعیین نشده است.");
        // Here the @id parameter carries today's date, which selects the academic year whose start
        // and end range contains it.
        var year = await ScalarIntAsync(conn, tx,
            "SELECT AcademicYearID FROM AcademicYears WHERE @id BETWEEN YearStart AND YearEnd LIMIT 1",
            DateTime.Today)
            ?? throw new InvalidOperationException("سال تحصیلی جاری تعیین نشده است.");

        // The narration names the contract and the reason, and is used on both lines and on the
        // entry itself.
        var narration = $"برگشت تعهد شهریه قرارداد #{contractId} — {reason}";
        // Two lines of equal amount, debit revenue and credit the student, so the entry balances.
        var lines = new List<JournalLinePosting>
        {
            new() { AccountID = revenueAccId, DebitBC = amount, CreditBC = 0m, Notes = narration },
            new() { AccountID = studentAccId, DebitBC = 0m, CreditBC = amount, Notes = narration },
        };

        // The entry is linked to the contract through its id and the StudentFeeContracts source,
        // dated today in the base currency with a factor of 1, and created with status "Posted".
        await _posting.CreateJournalEntryAsync(conn, tx,
            contractId,
            "StudentFeeContracts",
            "FeeContract",
            DateTime.Today,
            baseCurrId,
            baseCurrId,
            1m,
            null,
            narration,
            userId,
            year,
            lines,
            "Posted");
    }

    /// <summary>
    /// Runs a one-value query and returns its result as an int, or null when no row or a NULL came
    /// back.
    /// </summary>
    private static async Task<int?> ScalarIntAsync(DbConnection conn, DbTransaction tx, string sql, object? id)
    {
        await using var cmd = conn.CreateCommand(sql, tx);
        // @id is bound only when a value is given, so queries without that parameter can pass
        // null.
        if (id is not null) cmd.Parameters.AddWithValue("@id", id);
        var v = await cmd.ExecuteScalarAsync();
        return v is null or DBNull ? null : Convert.ToInt32(v);
    }

    /// <summary>
    /// Where money has to land to cover <paramref name="paymentType"/>: two of the
    /// payment types go to the posting rule's candidate accounts, the rest to the cash
    /// account of the company's document profile.
    /// </summary>
    private static async Task<int> ResolveCashBoxAsync(DbConnection conn, DbTransaction tx,
        string paymentType, int userId)
    {
        // Repayment and Installment take the first account the posting rule finds among the Cash
        // and CashBoxInPerson candidates; every other type uses the company profile's cash
        // account.
        var lockCashBox = paymentType is "Repayment" or "Installment";
        if (lockCashBox)
        {
            return await PostingRuleResolver.ResolveAccountIdAnyAsync(
                (MySqlConnection)conn, (MySqlTransaction)tx,
                new[] { "Cash", "CashBoxInPerson" });
        }

        var defaults = await AccountingDefaultsService.ResolveAsync(
            conn, tx, userId, AccountingDocKind.General);
        // A profile without a cash account stops the payment instead of posting to an unknown
        // account.
        return defaults.CashAccountID ?? throw new InvalidOperationException(
            "حساب صندوق یا تنخواه در پروفایل شرکت تعریف نشده است — نحوهٔ واریز نقدی را تعیین کنید.");
    }

    // ========================================================================
    // Collecting money — the heart of the module
    // ========================================================================

    /// <summary>
    /// Books <paramref name="amount"/> through the ordinary receipt voucher against the
    /// course installment — the voucher creates and posts the journal and allocates
    /// itself to the installment — then records the learner's own payment row.
    /// </summary>
    private async Task<int> CollectAsync(DbConnection conn, DbTransaction tx,
        EnrollCore ce, decimal amount, DateTime date, string paymentType,
        string? reference, string? notes, int userId)
    {
        // Rejects zero or negative amounts, unknown payment types and cancelled enrollments before
        // anything is read or written.
        if (amount <= 0)
            throw new InvalidOperationException("مبلغ پرداخت باید بیشتر از صفر باشد.");
        if (!PaymentTypes.Contains(paymentType))
            throw new InvalidOperationException("نوع پرداخت نامعتبر است.");
        if (ce.Status == "Cancelled")
            throw new InvalidOperationException("این ثبت‌نام لغو شده و پرداختی روی آن ثبت نمی‌شود.");

        // Payments can arrive for enrollments that never got a contract; this creates one on
        // demand and returns the current total used in the growth figure below.
        var (contractId, total) = await EnsureContractAsync(conn, tx, ce, userId);

        int instId;
        decimal remaining;
        // The remainder is the fee less any discount, credits and paid total, with each missing
        // value counted as 0; cancelled installments are skipped.
        await using (var q = conn.CreateCommand(@"
SELECT InstallmentID, FeeAmount - IFNULL(DiscountApplied, 0) - IFNULL(CreditsApplied, 0) - IFNULL(PaidTotal, 0) AS Remaining
FROM StudentTuitionInstallments WHERE ContractID=@c AND InstallmentStatus <> 'Cancelled'", tx))
        {
            q.Parameters.AddWithValue("@c", contractId);
            await using var r = await q.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                throw new InvalidOperationException("قسط دوره یافت نشد.");
            // Only the first installment row read is used; the voucher below allocates the whole
            // payment to it.
            instId = DbRows.Int(r, "InstallmentID");
            remaining = DbRows.Decimal(r, "Remaining");
        }

        /*
         * Paying more than a package course's remainder isn't over-collection: the
         * tuition was raised above the listed fee, and the contract grows by exactly the
         * shortfall. For the other pricing types money beyond the installment is an error.
         */
        if (remaining < amount)
        {
            // Non-package pricing refuses an amount above the remainder, quoting both figures
            // formatted to the base currency's decimals.
            if (!ce.PricingType.Equals("Package", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "مبلغ پرداخت (" + BaseCurrency.Format(amount, await BaseCurrency.DecimalsAsync(conn, tx)) + ") بیش از مانده است (" + BaseCurrency.Format(remaining, await BaseCurrency.DecimalsAsync(conn, tx)) + ").");

            // For a package, the contract grows by the shortfall: a total of 6000 with 1000
            // remaining and a payment of 1500 becomes 6500.
            var grown = total + (amount - remaining);
            // The adjustment raises the installment by that same 500, so its remainder becomes
            // exactly the amount the voucher will allocate.
            await AdjustContractTotalAsync(conn, tx, contractId, ce.StudentID, grown, userId, "تسویه مانده دوره");
            // The enrollment's TotalAmount is raised to the same figure, so it matches the
            // contract.
            await using var g = conn.CreateCommand(
                "UPDATE LearningEnrollments SET TotalAmount=@a WHERE LearningEnrollmentID=@id", tx);
            g.Parameters.AddWithValue("@a", grown);
            g.Parameters.AddWithValue("@id", ce.EnrollID);
            await g.ExecuteNonQueryAsync();
        }

        // The cash account depends on the payment type; see ResolveCashBoxAsync.
        var cashBoxId = await ResolveCashBoxAsync(conn, tx, paymentType, userId);
        var baseCurrId = await ScalarIntAsync(conn, tx,
            "SELECT CurrencyID FROM Currencies WHERE IsBase=1 LIMIT 1", null)
            ?? throw new InvalidOperationException("واحد پول پایهٔ سازمان تعیین نشده است.");
        // Caller notes, trimmed, become the voucher narration; without notes a default naming the
        // enrollment id is used.
        var narration = !string.IsNullOrWhiteSpace(notes)
            ? notes.Trim()
            : $"پرداخت شهریه ثبت‌نام دوره #{ce.EnrollID}";

        // The voucher is made out to the learner in the base currency with a factor of 1, with a
        // single allocation of the full amount to the course installment.
        var receiptId = await _receipts.CreateCoreAsync(conn, tx,
            new CreateReceiptRequest(date, ce.StudentID, cashBoxId, null, baseCurrId, 1m, narration,
                string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
                [new ReceiptAllocationRequest(instId, amount)],
                null, false, 0m, null),
            userId, null);

        string shCode;
        await using (var cmd = conn.CreateCommand(
            "SELECT VoucherNo FROM ReceiptVouchers WHERE ReceiptVoucherID=@id", tx))
        {
            cmd.Parameters.AddWithValue("@id", receiptId);
            // The learner's payment row keeps the voucher number as its receipt code; if none is
            // returned, the voucher id is used as text.
            shCode = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? receiptId.ToString();
        }

        int payId;
        await using (var cmd = conn.CreateCommand(@"
INSERT INTO StudentActivityPayments
 (EnrollID, StudentID, PaymentDate, Amount, PaymentType, ReceiptCode, Notes, RecordedBy)
VALUES (@eid, @sid, @d, @a, @t, @code, @n, @uid);
SELECT LAST_INSERT_ID();", tx))
        {
            // The reference, prefixed with a label, and the trimmed notes are joined with a space,
            // and empty parts are dropped.
            var refText = string.IsNullOrWhiteSpace(reference) ? "" : "مرجع:" + reference.Trim();
            var details = string.Join(" ", new[] { refText, notes?.Trim() ?? "" }.Where(s => s.Length > 0));
            cmd.Parameters.AddWithValue("@eid", ce.EnrollID);
            cmd.Parameters.AddWithValue("@sid", ce.StudentID);
            cmd.Parameters.AddWithValue("@d", date);
            cmd.Parameters.AddWithValue("@a", amount);
            cmd.Parameters.AddWithValue("@t", paymentType);
            cmd.Parameters.AddWithValue("@code", shCode);
            // When both parts are empty, the Notes column is stored as NULL rather than an empty
            // string.
            cmd.Parameters.AddWithValue("@n", details.Length == 0 ? DBNull.Value : details);
            cmd.Parameters.AddWithValue("@uid", userId);
            payId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        // RemainingAmount is recomputed from the contract's paid amount and never goes below 0: a
        // TotalAmount of 6000 with 6500 paid stores 0.
        await using (var cmd = conn.CreateCommand(@"
UPDATE LearningEnrollments
SET RemainingAmount = GREATEST(TotalAmount - FeeContractPaidAmount(@c), 0)
WHERE LearningEnrollmentID=@eid", tx))
        {
            cmd.Parameters.AddWithValue("@c", contractId);
            cmd.Parameters.AddWithValue("@eid", ce.EnrollID);
            await cmd.ExecuteNonQueryAsync();
        }
        // Returns the id of the learner's payment row, not the receipt voucher id.
        return payId;
    }
}
