/*
 * Manages subjects and their links to classes in a relational database, opening a new connection
 * from the injected factory for each call. Subject writes follow a fixed order: check the request
 * in memory, open a transaction, normalize the request, reject a duplicate trimmed code, write,
 * commit, then read the row back through GetByIdAsync on a second connection. AssignAsync follows
 * the same pattern for class-subject links and uses GetClassSubjectsAsync to return the stored
 * row. The only shared state is a static flag that makes later calls to the grade normalization
 * routine return at once.
 */
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed partial class SubjectService
{
    private MelroliaConnectionFactory _db;
    /// <summary>
    /// Process-wide flag. It is set before the normalization statements run, so a run that fails is
    /// not retried and every later call returns immediately.
    /// </summary>
    private static volatile bool _primaryEarlyNormalized;

    /// <summary>
    /// Rewrites grade rows tied to templates whose level is 'primary' in two statements on the
    /// caller's already-open connection. The first statement must run before the second.
    /// </summary>
    private static async Task EnsurePrimaryEarlyGradesNormalizedAsync(System.Data.Common.DbConnection conn)
    {
        if (_primaryEarlyNormalized)
            return;
        _primaryEarlyNormalized = true;
        // Any exception from either statement is swallowed. If the first statement throws, the
        // second is skipped and the caller sees no error.
        try
        {
            // Deactivates grades in an active stage whose trimmed name equals the first listed
            // literal. The template level is trimmed and lowercased before the comparison, so '
            // Primary ' also matches.
            await using var cmd1 = conn.CreateCommand(@"
UPDATE grades g
INNER JOIN stages s ON s.StageID = g.StageID AND s.StageActive = 1
INNER JOIN grade_templates gt ON gt.GradeTemplateID = g.GradeTemplateID
SET g.IsActive = 0
WHERE TRIM(g.GradeName) = 'صف اول'
  AND TRIM(LOWER(gt.GradeLevel)) = 'primary';");
            await cmd1.ExecuteNonQueryAsync();
            // Moves primary-template grades that match either listed name, or that have order 1 or
            // 2, to level 'early'. Only rows matched by name get the new name and notes. Order 1
            // becomes 0, order 2 stays 2, and other orders are unchanged. This statement does not
            // filter on IsActive, so rows the first statement just deactivated are still moved if
            // their order is 1 or 2.
            await using var cmd2 = conn.CreateCommand(@"
UPDATE grades g
INNER JOIN stages s ON s.StageID = g.StageID AND s.StageActive = 1
INNER JOIN grade_templates gt ON gt.GradeTemplateID = g.GradeTemplateID
SET g.GradeLevel = 'early',
    g.GradeName = CASE WHEN TRIM(g.GradeName) IN ('صف تمهيدي تحضيري', 'صف تمهيدي') THEN 'صف تحضيري' ELSE g.GradeName END,
    g.GradeOrder = CASE WHEN g.GradeOrder = 1 THEN 0 WHEN g.GradeOrder = 2 THEN 2 ELSE g.GradeOrder END,
    g.Notes = CASE WHEN TRIM(g.GradeName) IN ('صف تمهيدي تحضيري', 'صف تمهيدي') THEN 'درجة تمهيدي للمدارس الخاصة' ELSE g.Notes END
WHERE TRIM(LOWER(gt.GradeLevel)) = 'primary'
  AND (
    TRIM(g.GradeName) IN ('صف تمهيدي تحضيري', 'صف تمهيدي')
    OR g.GradeOrder IN (1, 2)
  );");
            await cmd2.ExecuteNonQueryAsync();
        }
        catch
        {
        }
    }

    public SubjectService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// Returns null when no subject has this id. Otherwise it returns one row with the stage and
    /// grade names joined in.
    /// </summary>
    public async Task<SubjectListItem?> GetByIdAsync(int id)
    {
        // The result is discarded. The call is only awaited before this method opens its own
        // connection.
        await SearchAsync(null, null, null, null, page: 1, pageSize: 1);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // ScopeLabel gives the general literal when both StageID and GradeID are null. Otherwise
        // it takes the grade name, then the stage name, then a dash. For example, StageID 3 with
        // GradeID null yields that stage's name. AssignmentCount counts the subject's
        // class_subjects links.
        await using var cmd = conn.CreateCommand(@"
SELECT s.SubjectID, s.SubjectCode, s.SubjectName, s.StageID, st.StageName, s.GradeID, g.GradeName,
       s.MaxGrade, s.MinPassGrade, s.IsActive, s.Notes, s.SubjectType,
       (SELECT COUNT(*) FROM class_subjects cs WHERE cs.SubjectID = s.SubjectID) AS AssignmentCount,
       CASE WHEN s.StageID IS NULL AND s.GradeID IS NULL THEN 'عام'
            ELSE COALESCE(g.GradeName, st.StageName, '—')
       END AS ScopeLabel
FROM subjects s
LEFT JOIN stages st ON st.StageID = s.StageID
LEFT JOIN grades g ON g.GradeID = s.GradeID
WHERE s.SubjectID = @id");
        cmd.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // Nullable IDs and Notes are read through IsDBNull. IsActive is true only for 1.
        // AssignmentCount becomes a flag meaning at least one class link exists.
        return new SubjectListItem(
            DbRows.Int(r, "SubjectID"),
            DbRows.Text(r, "SubjectCode"),
            DbRows.Text(r, "SubjectName"),
            r.IsDBNull(r.GetOrdinal("StageID")) ? null : DbRows.Int(r, "StageID"),
            DbRows.Text(r, "StageName"),
            r.IsDBNull(r.GetOrdinal("GradeID")) ? null : DbRows.Int(r, "GradeID"),
            DbRows.Text(r, "GradeName"),
            DbRows.Decimal(r, "MaxGrade"),
            DbRows.Decimal(r, "MinPassGrade"),
            DbRows.Int(r, "IsActive") == 1,
            r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
            DbRows.Int(r, "AssignmentCount") > 0,
            DbRows.Text(r, "ScopeLabel"));
    }

    public async Task<SubjectListItem> CreateAsync(SaveSubjectRequest req, int userId)
    {
        // Validation runs before any connection opens, so a bad request costs no database work.
        Validate(req);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The normalized request replaces req for every later step, including the duplicate
            // check and the parameters.
            req = await NormalizeSubjectBoundsAndPermittedAsync(conn, req, tx);
            // Compares trimmed stored codes with the trimmed input inside the transaction, so 'M1
            // ' collides with ' M1'.
            var chk = conn.CreateCommand(
                "SELECT COUNT(*) FROM subjects WHERE TRIM(SubjectCode) = @code",
                tx);
            chk.AddWithValue("@code", req.SubjectCode.Trim());
            if (Convert.ToInt32(await chk.ExecuteScalarAsync()) > 0)
                throw new InvalidOperationException("كود المادة مستخدم بالفعل.");

            // LAST_INSERT_ID runs in the same batch on the same connection, so it returns the id
            // this insert generated.
            var cmd = conn.CreateCommand(@"
INSERT INTO subjects (SubjectCode, SubjectName, StageID, GradeID, MaxGrade, MinPassGrade, IsActive, Notes, SubjectType,
  StageVisible, PrimaryVisible, MiddleVisible, SecondaryVisible)
VALUES (@code, @name, @stage, @grade, @max, @min, @act, @notes, @typ,
  @svis, @pvis, @mvis, @sec2vis);
SELECT LAST_INSERT_ID();",
                tx);
            SetParams(cmd, req, userId);
            var newId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            // The commit must come before GetByIdAsync, which uses a separate connection that
            // cannot see uncommitted rows.
            await tx.CommitAsync();
            return await GetByIdAsync(newId)!;
        }
        catch
        {
            // After a completed commit the transaction's Connection is null. A failure in the
            // read-back therefore skips the rollback and is only rethrown.
            if (tx.Connection is not null) await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns null when no subject has this id: the UPDATE changes nothing and the read-back finds
    /// no row, so no exception is thrown for a missing id.
    /// </summary>
    public async Task<SubjectListItem?> UpdateAsync(int id, SaveSubjectRequest req, int userId)
    {
        Validate(req);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            req = await NormalizeSubjectBoundsAndPermittedAsync(conn, req, tx);
            // Excludes the subject's own row, so saving it with its current code passes the check.
            var chk = conn.CreateCommand(
                "SELECT COUNT(*) FROM subjects WHERE TRIM(SubjectCode) = @code AND SubjectID <> @id",
                tx);
            chk.AddWithValue("@code", req.SubjectCode.Trim());
            chk.AddWithValue("@id", id);
            if (Convert.ToInt32(await chk.ExecuteScalarAsync()) > 0)
                throw new InvalidOperationException("كود المادة مستخدم بالفعل.");

            var cmd = conn.CreateCommand(@"
UPDATE subjects SET
  SubjectCode=@code, SubjectName=@name, StageID=@stage, GradeID=@grade,
  MaxGrade=@max, MinPassGrade=@min, IsActive=@act, Notes=@notes, SubjectType=@typ,
  StageVisible=@svis, PrimaryVisible=@pvis, MiddleVisible=@mvis, SecondaryVisible=@sec2vis
WHERE SubjectID=@id",
                tx);
            SetParams(cmd, req, userId);
            cmd.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
            await tx.CommitAsync();
            return await GetByIdAsync(id);
        }
        catch
        {
            if (tx.Connection is not null) await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Throws instead of deleting while any class link exists. Returns false when no subject has
    /// the id.
    /// </summary>
    public async Task<bool> DeleteAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The link count and the delete run without a transaction, as two separate statements.
        var cnt = conn.CreateCommand("SELECT COUNT(*) FROM class_subjects WHERE SubjectID=@id");
        cnt.AddWithValue("@id", id);
        if (Convert.ToInt32(await cnt.ExecuteScalarAsync()) > 0)
            throw new InvalidOperationException("لا يمكن حذف مادة معيّنة على صف. أزل الربط أولاً أو عطّل المادة.");

        var del = conn.CreateCommand("DELETE FROM subjects WHERE SubjectID=@id");
        del.AddWithValue("@id", id);
        var n = await del.ExecuteNonQueryAsync();
        return n > 0;
    }

    /// <summary>
    /// Checks run in order and the first failure throws. For example, MaxGrade 100 with
    /// MinPassGrade 100 passes, MinPassGrade 100.5 fails, and MaxGrade 0 fails before the pass mark
    /// is checked. A null SubjectType is allowed.
    /// </summary>
    private static void Validate(SaveSubjectRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.SubjectCode))
            throw new InvalidOperationException("كود المادة مطلوب.");
        if (string.IsNullOrWhiteSpace(req.SubjectName))
            throw new InvalidOperationException("اسم المادة مطلوب.");
        if (req.MaxGrade <= 0)
            throw new InvalidOperationException("الدرجة القصوى يجب أن تكون أكبر من صفر.");
        if (req.MinPassGrade < 0 || req.MinPassGrade > req.MaxGrade)
            throw new InvalidOperationException("درجة النجاح لا تتجاوز الدرجة القصوى.");
        if (req.SubjectType is not null && !SubjectTypes.Contains(req.SubjectType))
            throw new InvalidOperationException("نوع المادة غير صالح.");
    }

    /// <summary>
    /// Shared by the insert and the update, so both SQL texts must use these parameter names. Code
    /// and name are stored trimmed.
    /// </summary>
    private static void SetParams(System.Data.Common.DbCommand cmd, SaveSubjectRequest req, int userId)
    {
        cmd.AddWithValue("@code", req.SubjectCode.Trim());
        cmd.AddWithValue("@name", req.SubjectName.Trim());
        cmd.AddWithValue("@stage", req.StageID ?? (object)DBNull.Value);
        cmd.AddWithValue("@grade", req.GradeID ?? (object)DBNull.Value);
        cmd.AddWithValue("@max", req.MaxGrade);
        cmd.AddWithValue("@min", req.MinPassGrade);
        // Parses as (IsActive ?? true) ? 1 : 0, so a missing flag stores the subject as active.
        cmd.AddWithValue("@act", req.IsActive ?? true ? 1 : 0);
        cmd.AddWithValue("@notes", req.Notes ?? (object)DBNull.Value);
        cmd.AddWithValue("@uid", userId);
        cmd.AddWithValue("@typ", req.SubjectType ?? (object)DBNull.Value);
    }

    /// <summary>
    /// The year is required. A null grade, class or section means no filter on that column. Rows
    /// are ordered by ClassSubjectID.
    /// </summary>
    public async Task<IReadOnlyList<ClassSubjectRow>> GetClassSubjectsAsync(int yearId, int? gradeId, int? classId, int? sectionId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var where = "WHERE cs.AcademicYearID = @yid";
        // Each optional filter appends a fixed AND fragment after the WHERE, joined by newlines.
        // Values go only through parameters, so each fragment must be paired with its AddWithValue
        // below.
        var conditions = new List<string> { where };
        if (gradeId.HasValue) conditions.Add("AND cs.GradeID = @gid");
        if (classId.HasValue) conditions.Add("AND cs.ClassID = @cid");
        if (sectionId.HasValue) conditions.Add("AND cs.SectionID = @sid");

        await using var cmd = conn.CreateCommand($@"
SELECT cs.ClassSubjectID, cs.AcademicYearID, cs.ClassID, c.ClassName,
       cs.SectionID, sec.SectionName, cs.GradeID, g.GradeName,
       cs.SubjectID, sub.SubjectCode, sub.SubjectName, cs.StaffID, stf.FullName AS StaffName,
       cs.WeeklyHours, cs.IsRequired, cs.Notes, sub.MaxGrade,
       (SELECT COUNT(*) FROM parent_academic_scope pas
        INNER JOIN students_class_link scl ON scl.ScopeID = pas.ScopeID
        WHERE pas.ClassSubjectID = cs.ClassSubjectID AND pas.IsActive = 1
          AND scl.AcademicYearID = cs.AcademicYearID AND scl.Status = 'active') AS StudentCount
FROM class_subjects cs
LEFT JOIN classes c ON c.ClassID = cs.ClassID
LEFT JOIN sections sec ON sec.SectionID = cs.SectionID
LEFT JOIN grades g ON g.GradeID = cs.GradeID
LEFT JOIN subjects sub ON sub.SubjectID = cs.SubjectID
LEFT JOIN staff stf ON stf.StaffID = cs.StaffID
{string.Join("\n", conditions)}
ORDER BY cs.ClassSubjectID");
        cmd.AddWithValue("@yid", yearId);
        if (gradeId.HasValue) cmd.AddWithValue("@gid", gradeId.Value);
        if (classId.HasValue) cmd.AddWithValue("@cid", classId.Value);
        if (sectionId.HasValue) cmd.AddWithValue("@sid", sectionId.Value);

        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<ClassSubjectRow>();
        while (await r.ReadAsync())
        {
            // Nullable IDs and Notes are read through IsDBNull. WeeklyHours is read with GetByte,
            // so that column must be non-null and returned by the provider as a byte.
            list.Add(new ClassSubjectRow(
                DbRows.Int(r, "ClassSubjectID"),
                DbRows.Int(r, "AcademicYearID"),
                r.IsDBNull(r.GetOrdinal("GradeID")) ? null : DbRows.Int(r, "GradeID"),
                DbRows.Text(r, "GradeName"),
                r.IsDBNull(r.GetOrdinal("ClassID")) ? null : DbRows.Int(r, "ClassID"),
                DbRows.Text(r, "ClassName"),
                r.IsDBNull(r.GetOrdinal("SectionID")) ? null : DbRows.Int(r, "SectionID"),
                DbRows.Text(r, "SectionName"),
                DbRows.Int(r, "SubjectID"),
                DbRows.Text(r, "SubjectCode"),
                DbRows.Text(r, "SubjectName"),
                r.IsDBNull(r.GetOrdinal("StaffID")) ? null : DbRows.Int(r, "StaffID"),
                DbRows.Text(r, "StaffName"),
                r.GetByte(r.GetOrdinal("WeeklyHours")),
                DbRows.Int(r, "IsRequired") == 1,
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes")));
        }
        return list;
    }

    /// <summary>
    /// Returns true only when a link row was deleted.
    /// </summary>
    public async Task<bool> RemoveClassSubjectAsync(int classSubjectId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("DELETE FROM class_subjects WHERE ClassSubjectID = @id");
        cmd.AddWithValue("@id", classSubjectId);
        var n = await cmd.ExecuteNonQueryAsync();
        return n > 0;
    }

    /// <summary>
    /// Upserts a link keyed by year, subject, class and section. The grade is not part of the key,
    /// so an update can change a link's GradeID.
    /// </summary>
    public async Task<ClassSubjectRow> AssignAsync(SaveClassSubjectRequest req, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            int? existingId;
            // Null-safe matching on class and section. With ClassID 5 and SectionID null, only
            // rows with ClassID 5 and a null SectionID match. A null parameter makes the equality
            // branch unknown, so only the IS NULL branch can match.
            await using (var find = conn.CreateCommand(@"
SELECT ClassSubjectID FROM class_subjects
WHERE AcademicYearID=@yid AND SubjectID=@sid
  AND ((@cid IS NULL AND ClassID IS NULL) OR (ClassID=@cid))
  AND ((@sec IS NULL AND SectionID IS NULL) OR (SectionID=@sec))", tx))
            {
                find.AddWithValue("@yid", req.AcademicYearID);
                find.AddWithValue("@sid", req.SubjectID);
                find.AddWithValue("@cid", (object?)req.ClassID ?? DBNull.Value);
                find.AddWithValue("@sec", (object?)req.SectionID ?? DBNull.Value);
                // ExecuteScalar yields the first matching id, or null when nothing matches.
                var existing = await find.ExecuteScalarAsync();
                existingId = existing is null or DBNull ? null : Convert.ToInt32(existing);
            }

            // Only the insert writes CreatedByUserID, so an update keeps the original creator.
            var cmd = existingId is null
                ? conn.CreateCommand(@"
INSERT INTO class_subjects (AcademicYearID, GradeID, ClassID, SectionID, SubjectID, StaffID, WeeklyHours, IsRequired, Notes, CreatedByUserID)
VALUES (@yid, @gid, @cid, @sec, @sid, @staff, @hrs, @req, @notes, @uid)", tx)
                : conn.CreateCommand(@"
UPDATE class_subjects
SET AcademicYearID=@yid, GradeID=@gid, ClassID=@cid, SectionID=@sec, SubjectID=@sid, StaffID=@staff,
    WeeklyHours=@hrs, IsRequired=@req, Notes=@notes
WHERE ClassSubjectID=@csId", tx);

            if (existingId is { } ex)
                cmd.AddWithValue("@csId", ex);

            cmd.AddWithValue("@yid", req.AcademicYearID);
            cmd.AddWithValue("@gid", (object?)req.GradeID ?? DBNull.Value);
            cmd.AddWithValue("@cid", (object?)req.ClassID ?? DBNull.Value);
            cmd.AddWithValue("@sec", (object?)req.SectionID ?? DBNull.Value);
            cmd.AddWithValue("@sid", req.SubjectID);
            cmd.AddWithValue("@staff", (object?)req.StaffID ?? DBNull.Value);
            cmd.AddWithValue("@hrs", req.WeeklyHours);
            cmd.AddWithValue("@req", req.IsRequired ?? true ? 1 : 0);
            cmd.AddWithValue("@notes", req.Notes ?? (object)DBNull.Value);
            cmd.AddWithValue("@uid", userId);

            await cmd.ExecuteNonQueryAsync();

            // The insert returns no id, so the id is re-read inside the transaction as the highest
            // matching ClassSubjectID. For an update, this finds the row just changed.
            var find2 = conn.CreateCommand(@"
SELECT ClassSubjectID FROM class_subjects
WHERE AcademicYearID=@yid AND SubjectID=@sid
  AND ((@cid IS NULL AND ClassID IS NULL) OR (ClassID=@cid))
  AND ((@sec IS NULL AND SectionID IS NULL) OR (SectionID=@sec))
ORDER BY ClassSubjectID DESC
LIMIT 1", tx);
            find2.AddWithValue("@yid", req.AcademicYearID);
            find2.AddWithValue("@sid", req.SubjectID);
            find2.AddWithValue("@cid", (object?)req.ClassID ?? DBNull.Value);
            find2.AddWithValue("@sec", (object?)req.SectionID ?? DBNull.Value);
            var newId = Convert.ToInt32(await find2.ExecuteScalarAsync());

            await tx.CommitAsync();

            // The list is reloaded after the commit using the request's own filters. First throws
            // InvalidOperationException if the written row is not in it.
            var list = await GetClassSubjectsAsync(req.AcademicYearID, req.GradeID, req.ClassID, req.SectionID);
            return list.First(x => x.ClassSubjectID == newId);
        }
        catch
        {
            if (tx.Connection is not null) await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Runs the same delete as RemoveClassSubjectAsync and returns true only when a row was
    /// removed.
    /// </summary>
    public async Task<bool> RemoveAssignmentAsync(int classSubjectId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var cmd = conn.CreateCommand("DELETE FROM class_subjects WHERE ClassSubjectID = @id");
        cmd.AddWithValue("@id", classSubjectId);
        var n = await cmd.ExecuteNonQueryAsync();
        return n > 0;
    }
}
