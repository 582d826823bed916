/*
 * Manages academic years and the stage, grade, class and section rows under them, using raw SQL in
 * the MySQL dialect (NOW, DATE_FORMAT, LAST_INSERT_ID) on connections from _db. Each public method
 * opens its own connection. Creating or copying a year runs inside a transaction, and when the
 * year is flagged active, every other non-deleted year has is_active cleared in that same
 * transaction. Reads are built either with DbRows helpers into list items or, for the full tree,
 * with SchoolDashboardService.QueryObjectsAsync. Each Validate* check must run before its
 * Fill*Parameters partner, because the fill methods trim strings without null checks.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Institutions;
using System.Data.Common;

namespace TeldaLio.Web.Services;

public sealed partial class SchoolStructureService
{
    /// <summary>
    /// Counts the stage's linked grades, then soft-deletes the stage by setting its flags and
    /// deleted_at. The UPDATE is the same whatever the count; the count only chooses the audit text
    /// and the returned status. For example, with 3 linked grades the row still gets is_deleted=1,
    /// and the result is ("Deactivated", "...3 linked grades...").
    /// </summary>
    public async Task<DeleteStageResult> DeleteStageAsync(int id, int userId)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // Counted before the UPDATE, on the same connection, so the number reflects grades as they
        // stood before the change.
        var linked = await CountStageLinkedAsync(connection, id);
        await using var command = connection.CreateCommand("""
UPDATE sch_stage
SET is_deleted=1, is_visible=0, is_active=0, deleted_at=NOW()
WHERE id=@id;
""");
        command.Parameters.AddWithValue("id", id);
        var affected = await command.ExecuteNonQueryAsync();
        // Zero affected rows means no stage has this id. The throw comes before the audit write,
        // so a missing id leaves no audit entry.
        if (affected <= 0)
            throw new InvalidOperationException("Stage was not found.");
        // The audit is written with no transaction, after the UPDATE has already taken effect.
        SchoolAuditLogger.Write(connection, userId, "DELETE_STAGE", "Stage", id, linked == 0 ? "Stage deleted." : $"Stage deactivated because it has {linked} linked grades.");
        return linked == 0 ? new("Deleted", "Stage deleted.") : new("Deactivated", $"Stage has {linked} linked grades, so it was deactivated instead of deleted.");
    }

    /// <summary>
    /// Lists every non-deleted year with its child counts. Those counts filter only on is_deleted,
    /// so hidden and inactive children are included. GetAcademicYearByIdAsync counts only visible,
    /// active children.
    /// </summary>
    public async Task<IReadOnlyList<AcademicYearListItem>> GetAcademicYearsAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // The active year sorts first, then the latest start date. The id breaks ties: two years
        // with the same start date list the higher id first.
        await using var command = connection.CreateCommand("""
SELECT ay.id, ay.year_name, ay.start_date, ay.end_date, ay.is_active, ay.is_closed,
       (SELECT COUNT(*) FROM sch_stage s WHERE s.academic_year_id=ay.id AND s.is_deleted=0) AS stage_count,
       (SELECT COUNT(*) FROM sch_grade g WHERE g.academic_year_id=ay.id AND g.is_deleted=0) AS grade_count,
       (SELECT COUNT(*) FROM sch_class c WHERE c.academic_year_id=ay.id AND c.is_deleted=0) AS class_count
FROM sch_academic_year ay
WHERE ay.is_deleted=0
ORDER BY ay.is_active DESC, ay.start_date DESC, ay.id DESC;
""");
        await using var reader = await command.ExecuteReaderAsync();
        var years = new List<AcademicYearListItem>();
        while (await reader.ReadAsync())
            years.Add(new(
                DbRows.Int(reader, "id"), DbRows.Text(reader, "year_name"), DbRows.Date(reader, "start_date"), DbRows.Date(reader, "end_date"),
                DbRows.Int(reader, "is_active") == 1, DbRows.Int(reader, "is_closed") == 1, DbRows.Int(reader, "stage_count"), DbRows.Int(reader, "grade_count"), DbRows.Int(reader, "class_count")));
        return years;
    }

    /// <summary>
    /// Validates the request, inserts the year, optionally deactivates the other years, commits,
    /// and then reads the saved row back with its counts.
    /// </summary>
    public async Task<AcademicYearListItem> CreateAcademicYearAsync(SaveAcademicYearRequest request, int userId)
    {
        // Validation runs before any connection opens, so a bad request costs no database round
        // trip and FillYearParameters never sees a null name.
        ValidateYear(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var tx = await connection.BeginTransactionAsync();
        int id;
        try
        {
            // This batch holds an INSERT followed by SELECT LAST_INSERT_ID(). ExecuteScalarAsync
            // returns the first column of the first result set, which is the SELECT's, because the
            // INSERT yields no rows. LAST_INSERT_ID is per connection, so it returns this insert's
            // id.
            await using var command = connection.CreateCommand("""
INSERT INTO sch_academic_year (year_name,start_date,end_date,is_active,is_closed,notes,created_by) VALUES (@name,@start,@end,@active,@closed,@notes,@user);
SELECT LAST_INSERT_ID();
""", tx);
            FillYearParameters(command, request);
            command.Parameters.AddWithValue("user", userId);
            // Convert.ToInt32 accepts whatever integer type the provider returns for
            // LAST_INSERT_ID.
            id = Convert.ToInt32(await command.ExecuteScalarAsync());
            // Runs in the same transaction, so the new active year and the clearing of the others
            // commit or roll back together.
            if (request.IsActive) await DeactivateOtherYearsAsync(connection, tx, id, userId);
            await tx.CommitAsync();
        }
        catch
        {
            // Rolls back, then rethrows with throw; so the caller still gets the original
            // exception and stack.
            await tx.RollbackAsync();
            throw;
        }
        // The read-back runs after the commit and outside the try. If it fails, the year stays
        // saved and the caller still gets an exception.
        return await GetAcademicYearByIdAsync(connection, id);
    }

    /// <summary>
    /// Overwrites every editable year column on a live year. There is no transaction here: the
    /// update and the deactivation of other years are separate autocommitted statements.
    /// </summary>
    public async Task<AcademicYearListItem> UpdateAcademicYearAsync(int id, SaveAcademicYearRequest request, int userId)
    {
        ValidateYear(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand("""
UPDATE sch_academic_year SET year_name=@name,start_date=@start,end_date=@end,is_active=@active,is_closed=@closed,notes=@notes WHERE id=@id AND is_deleted=0;
""");
        FillYearParameters(command, request);
        command.Parameters.AddWithValue("id", id);
        // Zero rows means no live year with this id. Nothing after this line runs in that case.
        if (await command.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("سال تحصیلی پیدا نشد.");
        // Passing null as the transaction runs the deactivation on its own, after the update is
        // already applied.
        if (request.IsActive) await DeactivateOtherYearsAsync(connection, null, id, userId);
        return await GetAcademicYearByIdAsync(connection, id);
    }

    /// <summary>
    /// Sets is_active=0 on every non-deleted year except activeId and leaves activeId's own flag as
    /// the caller wrote it. For example, with years 1, 2 and 3 active and activeId=3, years 1 and 2
    /// become inactive. The optional transaction lets callers put this inside their insert's
    /// transaction.
    /// </summary>
    private static async Task DeactivateOtherYearsAsync(DbConnection conn, DbTransaction? tx, int activeId, int userId)
    {
        await using var cmd = conn.CreateCommand("UPDATE sch_academic_year SET is_active=0 WHERE id<>@id AND is_deleted=0;", tx);
        cmd.Parameters.AddWithValue("id", activeId);
        cmd.Parameters.AddWithValue("user", userId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Counts the year's non-deleted stages, then runs one batch that flags the year and all its
    /// stages, grades, classes and sections as deleted, without a transaction. As in stage
    /// deletion, the count only chooses the audit text and the returned status.
    /// </summary>
    public async Task<DeleteAcademicYearResult> DeleteAcademicYearAsync(int id, int userId)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        var linked = await CountLinkedAsync(connection, id);
        // Statement order matters. Sections are found through sch_class by academic_year_id with
        // no is_deleted filter, so they are still matched after the preceding statement has
        // flagged those classes. Unlike stage deletion, deleted_at is not set here.
        await using var command = connection.CreateCommand("""
UPDATE sch_academic_year SET is_deleted=1 WHERE id=@id;
UPDATE sch_stage SET is_deleted=1, is_visible=0, is_active=0 WHERE academic_year_id=@id;
UPDATE sch_grade SET is_deleted=1, is_visible=0, is_active=0 WHERE academic_year_id=@id;
UPDATE sch_class SET is_deleted=1, is_visible=0, is_active=0 WHERE academic_year_id=@id;
UPDATE sch_section SET is_deleted=1, is_visible=0, is_active=0 WHERE class_id IN (SELECT id FROM sch_class WHERE academic_year_id=@id);
""");
        command.Parameters.AddWithValue("id", id);
        // affected is the figure ExecuteNonQueryAsync reports for the whole five-statement batch.
        // Zero or less means nothing matched.
        var affected = await command.ExecuteNonQueryAsync();
        if (affected <= 0)
            throw new InvalidOperationException("Academic year was not found.");
        SchoolAuditLogger.Write(connection, userId, "DELETE_ACADEMIC_YEAR", "AcademicYear", id, linked == 0 ? "Academic year deleted." : $"Academic year deactivated because it has {linked} linked stages.");
        return linked == 0 ? new("Deleted", "Academic year deleted.") : new("Deactivated", $"Academic year has {linked} linked stages, so it was deactivated instead of deleted.");
    }


    /// <summary>
    /// Runs five independent queries on one connection and packs their object rows into
    /// SchoolStructure. Every query keeps only non-deleted, visible rows. Stages, grades and
    /// classes must also be active, while sections include inactive ones, shown through their
    /// badge.
    /// </summary>
    public async Task<SchoolStructure> GetStructureAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // The subtitle renders the date range as start - end in yyyy/mm/dd form, and the badge
        // comes from is_active. The child counts include only visible, active rows, and stages
        // must also have is_for_school=1. Sections are counted by joining them to the year's
        // classes.
        var years = await SchoolDashboardService.QueryObjectsAsync(connection, """
SELECT ay.id, ay.year_name AS title, CONCAT(DATE_FORMAT(ay.start_date,'%Y/%m/%d'),' - ',DATE_FORMAT(ay.end_date,'%Y/%m/%d')) AS subtitle,
       IF(ay.is_active=1,'فعال','غیرفعال') AS badge,
       (SELECT COUNT(*) FROM sch_stage s WHERE s.academic_year_id=ay.id AND s.is_deleted=0 AND s.is_visible=1 AND s.is_active=1 AND s.is_for_school=1) AS stageCount,
       (SELECT COUNT(*) FROM sch_grade g WHERE g.academic_year_id=ay.id AND g.is_deleted=0 AND g.is_visible=1 AND g.is_active=1) AS gradeCount,
       (SELECT COUNT(*) FROM sch_class c WHERE c.academic_year_id=ay.id AND c.is_deleted=0 AND c.is_visible=1 AND c.is_active=1) AS classCount,
       (SELECT COUNT(*) FROM sch_section sec INNER JOIN sch_class c2 ON c2.id=sec.class_id WHERE c2.academic_year_id=ay.id AND sec.is_deleted=0 AND sec.is_visible=1 AND sec.is_active=1) AS sectionCount
FROM sch_academic_year ay
WHERE ay.is_deleted=0 AND ay.is_visible=1
ORDER BY ay.is_active DESC, ay.start_date DESC, ay.id DESC;
""");
        // The LEFT JOIN keeps a stage even when its year row is missing; year_name is then NULL.
        // The text from InstitutionScope.StageSql for alias s is spliced between the WHERE filters
        // and ORDER BY, which is why the ORDER BY literal starts with a space.
        var stages = await SchoolDashboardService.QueryObjectsAsync(connection, """
SELECT s.id, s.stage_name AS title, CONCAT(s.stage_code,' | ترتیب ',s.stage_order) AS subtitle, ay.year_name,
       (SELECT COUNT(*) FROM sch_grade g WHERE g.stage_id=s.id AND g.is_deleted=0 AND g.is_visible=1 AND g.is_active=1) AS gradeCount
FROM sch_stage s LEFT JOIN sch_academic_year ay ON ay.id=s.academic_year_id
WHERE s.is_deleted=0 AND s.is_visible=1 AND s.is_active=1
""" + InstitutionScope.StageSql("s") + """
 ORDER BY ay.start_date DESC, s.stage_order, s.stage_name;
""");
        // The subtitle gains a terminal marker only when is_terminal=1. The same scope fragment is
        // applied through the stage alias s, and sorting follows year, stage order, then grade
        // order.
        var grades = await SchoolDashboardService.QueryObjectsAsync(connection, """
SELECT g.id, g.grade_name AS title, CONCAT(g.grade_code,' | ترتیب ',g.grade_order,IF(g.is_terminal=1,' | واحد پایانی','')) AS subtitle,
       s.stage_name, ay.year_name,
       (SELECT COUNT(*) FROM sch_class c WHERE c.grade_id=g.id AND c.is_deleted=0 AND c.is_visible=1 AND c.is_active=1) AS classCount
FROM sch_grade g LEFT JOIN sch_stage s ON s.id=g.stage_id LEFT JOIN sch_academic_year ay ON ay.id=g.academic_year_id
WHERE g.is_deleted=0 AND g.is_visible=1 AND g.is_active=1
""" + InstitutionScope.StageSql("s") + """
 ORDER BY ay.start_date DESC, s.stage_order, g.grade_order, g.grade_name;
""");
        // The INNER JOIN on year drops classes whose year row is missing. The subtitle shows
        // capacity, or a placeholder when it is NULL, plus a count of Active, visible, non-deleted
        // enrollments. Sections are LEFT JOINed with GROUP BY c.id, so a class with no sections
        // gets sectionCount 0, and COUNT(DISTINCT) keeps the join from inflating it.
        var classes = await SchoolDashboardService.QueryObjectsAsync(connection, """
SELECT c.id, CONCAT(c.class_name,' | ', ay.year_name) AS title, CONCAT(c.class_code, IF(c.capacity IS NULL,' | ظرفیت: --',CONCAT(' | ظرفیت: ',c.capacity)), ' | نمایش: ', (SELECT COUNT(*) FROM sch_enrollment e WHERE e.class_id=c.id AND e.is_deleted=0 AND e.is_visible=1 AND e.status='Active')) AS subtitle,
       IF(c.is_active=1,'فعال','غیرفعال') AS badge, s.stage_name, ay.year_name, c.grade_id,
       g.grade_name,
       COUNT(DISTINCT sec.id) AS sectionCount
FROM sch_class c
INNER JOIN sch_academic_year ay ON ay.id=c.academic_year_id
LEFT JOIN sch_grade g ON g.id=c.grade_id
LEFT JOIN sch_stage s ON s.id=g.stage_id
LEFT JOIN sch_section sec ON sec.class_id=c.id AND sec.is_deleted=0 AND sec.is_visible=1 AND sec.is_active=1
WHERE c.is_deleted=0 AND c.is_visible=1 AND c.is_active=1
GROUP BY c.id
ORDER BY ay.start_date DESC, s.stage_order, g.grade_order, c.class_name;
""");
        // This query filters only is_deleted and is_visible on sections. It also returns year,
        // stage and grade ids under camelCase aliases alongside the names.
        var sections = await SchoolDashboardService.QueryObjectsAsync(connection, """
SELECT sec.id, CONCAT(sec.section_name,' - ', c.class_name) AS title, CONCAT(sec.section_code, IF(sec.capacity IS NULL,' | ظرفیت: --',CONCAT(' | ظرفیت: ',sec.capacity))) AS subtitle,
       IF(sec.is_active=1,'فعال','غیرفعال') AS badge, ay.year_name AS yearName, s.stage_name AS stageName, g.grade_name AS gradeName, c.class_name AS className,
       c.academic_year_id AS academicYearId, g.stage_id AS stageId, c.grade_id AS gradeId
FROM sch_section sec
INNER JOIN sch_class c ON c.id=sec.class_id
LEFT JOIN sch_grade g ON g.id=c.grade_id
LEFT JOIN sch_stage s ON s.id=g.stage_id
LEFT JOIN sch_academic_year ay ON ay.id=c.academic_year_id
WHERE sec.is_deleted=0 AND sec.is_visible=1
ORDER BY ay.start_date DESC, s.stage_order, g.grade_order, c.class_name, sec.section_name;
""");
        return new(years, stages, grades, classes, sections);
    }

    /// <summary>
    /// Copies one year's live structure into a newly created year inside a single transaction.
    /// Steps run in the order year, stages, grades, classes, sections, assignments, because each
    /// step rewrites foreign keys using the old-to-new id maps built by the steps before it. Any
    /// failure rolls back everything, including the new year row.
    /// </summary>
    public async Task<CopyYearResult> CopyYearStructureAsync(int fromYearId, SaveAcademicYearRequest newYear, bool copySubjectAssignments, int userId)
    {
        ValidateYear(newYear);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var tx = await connection.BeginTransactionAsync();
        try
        {
            int newYearId;
            // @active is already 0 or 1 from FillYearParameters, so the IF only normalises it
            // again.
            await using(var yearCommand = connection.CreateCommand("""
INSERT INTO sch_academic_year (year_name,start_date,end_date,is_active,is_closed,notes,created_by)
VALUES (@name,@start,@end,IF(@active=1,1,0),@closed,@notes,@user);
SELECT LAST_INSERT_ID();
""", tx))
            {
                FillYearParameters(yearCommand, newYear); yearCommand.Parameters.AddWithValue("user", userId);
                newYearId = Convert.ToInt32(await yearCommand.ExecuteScalarAsync());
            }
            // Clears the other years' active flag inside the transaction, before any copying
            // starts.
            if (newYear.IsActive) await DeactivateOtherYearsAsync(connection, tx, newYearId, userId);

            // Maps each source stage id to the id of its copy. Its Count is the number of stages
            // copied, which feeds the summary.
            var stageMap = new Dictionary<int, int>();
            // Only non-deleted, visible, active stages of the source year are copied.
            await using (var stages = connection.CreateCommand("SELECT * FROM sch_stage WHERE academic_year_id=@fromYear AND is_deleted=0 AND is_visible=1 AND is_active=1;", tx))
            {
                stages.Parameters.AddWithValue("fromYear", fromYearId);
                await using var reader = await stages.ExecuteReaderAsync();
                // Rows are buffered into a list because inserts cannot run while this reader is
                // open on the connection.
                var rows = new List<(int Id,string Code,string Name,int Order,bool School,bool Institute)>();
                while (await reader.ReadAsync()) rows.Add((reader.GetInt32(reader.GetOrdinal("id")), reader.GetString(reader.GetOrdinal("stage_code")), reader.GetString(reader.GetOrdinal("stage_name")), reader.GetInt32(reader.GetOrdinal("stage_order")), reader.GetInt32(reader.GetOrdinal("is_for_school"))==1, reader.GetInt32(reader.GetOrdinal("is_for_institute"))==1));
                // Closes the reader before the insert loop, since one connection cannot execute
                // another command while a data reader is open. The await using disposes it again
                // at block end, which does nothing further.
                await reader.DisposeAsync();
                foreach (var row in rows)
                {
                    // Only these columns are supplied, so every other stage column takes the
                    // table's default in the new row.
                    await using var insert = connection.CreateCommand("INSERT INTO sch_stage (academic_year_id,stage_code,stage_name,stage_order,is_for_school,is_for_institute) VALUES (@year,@code,@name,@order,@school,@institute); SELECT LAST_INSERT_ID();", tx);
                    insert.Parameters.AddWithValue("year", newYearId); insert.Parameters.AddWithValue("code", row.Code); insert.Parameters.AddWithValue("name", row.Name); insert.Parameters.AddWithValue("order", row.Order); insert.Parameters.AddWithValue("school", row.School?1:0); insert.Parameters.AddWithValue("institute", row.Institute?1:0);
                    // Records old to new, for example source stage 7 copied as 42 gives
                    // stageMap[7]=42 for the grade step.
                    stageMap[row.Id] = Convert.ToInt32(await insert.ExecuteScalarAsync());
                }
            }

            // Maps each source grade id to its copy's id, for use by classes and assignments.
            var gradeMap = new Dictionary<int,int>();
            await using (var grades = connection.CreateCommand("SELECT * FROM sch_grade WHERE academic_year_id=@fromYear AND is_deleted=0 AND is_visible=1 AND is_active=1;", tx))
            {
                grades.Parameters.AddWithValue("fromYear", fromYearId);
                await using var reader = await grades.ExecuteReaderAsync();
                var rows = new List<(int Id,int? StageId,string Code,string Name,int Order,bool Terminal)>();
                while (await reader.ReadAsync()) rows.Add((reader.GetInt32(reader.GetOrdinal("id")), reader.IsDBNull(reader.GetOrdinal("stage_id"))?null:reader.GetInt32(reader.GetOrdinal("stage_id")), reader.GetString(reader.GetOrdinal("grade_code")), reader.GetString(reader.GetOrdinal("grade_name")), reader.GetInt32(reader.GetOrdinal("grade_order")), reader.GetInt32(reader.GetOrdinal("is_terminal"))==1));
                await reader.DisposeAsync();
                foreach (var row in rows)
                {
                    await using var insert = connection.CreateCommand("INSERT INTO sch_grade (academic_year_id,stage_id,grade_code,grade_name,grade_order,is_terminal) VALUES (@year,@stage,@code,@name,@order,@terminal); SELECT LAST_INSERT_ID();", tx);
                    // A grade's stage becomes its copy when that stage was copied. A NULL stage,
                    // or one not copied (say stage 9, which was inactive), becomes NULL. For
                    // example, stage 7 becomes 42 and stage 9 becomes NULL.
                    insert.Parameters.AddWithValue("year", newYearId); insert.Parameters.AddWithValue("stage", row.StageId.HasValue&&stageMap.TryGetValue(row.StageId.Value,out var newStage)?newStage:DBNull.Value); insert.Parameters.AddWithValue("code", row.Code); insert.Parameters.AddWithValue("name", row.Name); insert.Parameters.AddWithValue("order", row.Order); insert.Parameters.AddWithValue("terminal", row.Terminal?1:0);
                    gradeMap[row.Id] = Convert.ToInt32(await insert.ExecuteScalarAsync());
                }
            }

            // Maps each source class id to its copy's id. Sections and assignments use it, and its
            // Count is reported as the class total.
            var classMap = new Dictionary<int,int>();
            await using (var classes = connection.CreateCommand("SELECT * FROM sch_class WHERE academic_year_id=@fromYear AND is_deleted=0 AND is_visible=1 AND is_active=1;", tx))
            {
                classes.Parameters.AddWithValue("fromYear", fromYearId);
                await using var reader = await classes.ExecuteReaderAsync();
                var rows = new List<(int Id,int? GradeId,string Code,string Name,int? Capacity)>();
                while (await reader.ReadAsync()) rows.Add((reader.GetInt32(reader.GetOrdinal("id")), reader.IsDBNull(reader.GetOrdinal("grade_id"))?null:reader.GetInt32(reader.GetOrdinal("grade_id")), reader.GetString(reader.GetOrdinal("class_code")), reader.GetString(reader.GetOrdinal("class_name")), reader.IsDBNull(reader.GetOrdinal("capacity"))?null:reader.GetInt32(reader.GetOrdinal("capacity"))));
                await reader.DisposeAsync();
                foreach (var row in rows)
                {
                    await using var insert = connection.CreateCommand("INSERT INTO sch_class (academic_year_id,grade_id,class_code,class_name,capacity) VALUES (@year,@grade,@code,@name,@capacity); SELECT LAST_INSERT_ID();", tx);
                    // A class whose grade was not copied (grades serve every year) keeps its grade.
                    insert.Parameters.AddWithValue("year", newYearId); insert.Parameters.AddWithValue("grade", row.GradeId.HasValue&&gradeMap.TryGetValue(row.GradeId.Value,out var newGrade)?newGrade:(object?)row.GradeId??DBNull.Value); insert.Parameters.AddWithValue("code", row.Code); insert.Parameters.AddWithValue("name", row.Name); insert.Parameters.AddWithValue("capacity", (object?)row.Capacity ?? DBNull.Value);
                    classMap[row.Id] = Convert.ToInt32(await insert.ExecuteScalarAsync());
                }
            }

            // Sections are not referenced by later steps, so a plain counter is enough.
            var sectionCount = 0;
            // Applies the same class filter as the class copy, plus the section's own flags, so
            // the rows are sections of classes that were just copied.
            await using (var sections = connection.CreateCommand("SELECT * FROM sch_section WHERE class_id IN (SELECT id FROM sch_class WHERE academic_year_id=@fromYear AND is_deleted=0 AND is_visible=1 AND is_active=1) AND is_deleted=0 AND is_visible=1 AND is_active=1;", tx))
            {
                sections.Parameters.AddWithValue("fromYear", fromYearId);
                await using var reader = await sections.ExecuteReaderAsync();
                var rows = new List<(int OldClassId,string Code,string Name,int? Capacity)>();
                while (await reader.ReadAsync()) rows.Add((reader.GetInt32(reader.GetOrdinal("class_id")), reader.GetString(reader.GetOrdinal("section_code")), reader.GetString(reader.GetOrdinal("section_name")), reader.IsDBNull(reader.GetOrdinal("capacity"))?null:reader.GetInt32(reader.GetOrdinal("capacity"))));
                await reader.DisposeAsync();
                foreach (var row in rows)
                {
                    // Skips any section whose class has no copy, so no section can point at a
                    // source-year class.
                    if (!classMap.TryGetValue(row.OldClassId,out var newClassId)) continue;
                    await using var insert = connection.CreateCommand("INSERT INTO sch_section (class_id,section_code,section_name,capacity) VALUES (@class,@code,@name,@capacity);", tx);
                    insert.Parameters.AddWithValue("class", newClassId); insert.Parameters.AddWithValue("code", row.Code); insert.Parameters.AddWithValue("name", row.Name); insert.Parameters.AddWithValue("capacity", (object?)row.Capacity ?? DBNull.Value);
                    await insert.ExecuteNonQueryAsync(); sectionCount++;
                }
            }

            // Counts rows actually inserted. A skipped duplicate adds 0, because its
            // INSERT...SELECT affects no rows.
            var assignmentCount = 0;
            if (copySubjectAssignments)
            {
                // Only live assignments of the source year are considered, and only when
                // copySubjectAssignments is true.
                await using var assignments = connection.CreateCommand("SELECT * FROM sch_subject_assignment WHERE academic_year_id=@fromYear AND is_deleted=0 AND is_visible=1 AND is_active=1;", tx);
                assignments.Parameters.AddWithValue("fromYear", fromYearId);
                await using var reader = await assignments.ExecuteReaderAsync();
                var rows = new List<(int? StageId,int? GradeId,int? ClassId,int SubjectId,int Weekly,int Quarterly,int Semester,int Annual,bool Required,int Order)>();
                while (await reader.ReadAsync()) rows.Add((reader.IsDBNull(reader.GetOrdinal("stage_id"))?null:reader.GetInt32(reader.GetOrdinal("stage_id")), reader.IsDBNull(reader.GetOrdinal("grade_id"))?null:reader.GetInt32(reader.GetOrdinal("grade_id")), reader.IsDBNull(reader.GetOrdinal("class_id"))?null:reader.GetInt32(reader.GetOrdinal("class_id")), reader.GetInt32(reader.GetOrdinal("subject_id")), reader.GetInt32(reader.GetOrdinal("weekly_periods")), reader.GetInt32(reader.GetOrdinal("quarterly_periods")), reader.GetInt32(reader.GetOrdinal("semester_periods")), reader.GetInt32(reader.GetOrdinal("annual_periods")), reader.GetInt32(reader.GetOrdinal("is_required"))==1, reader.GetInt32(reader.GetOrdinal("display_order"))));
                await reader.DisposeAsync();
                foreach (var row in rows)
                {
                    // An INSERT...SELECT with NOT EXISTS adds the row only when the new year has
                    // no non-deleted, visible assignment for the same stage, grade, class and
                    // subject. COALESCE to 0 makes NULL scopes compare equal to each other. For
                    // example, an existing row (stage 42, grade NULL, class NULL, subject 5)
                    // blocks another copy with those values.
                    await using var insert = connection.CreateCommand("""
INSERT INTO sch_subject_assignment (academic_year_id,stage_id,grade_id,class_id,subject_id,weekly_periods,quarterly_periods,semester_periods,annual_periods,is_required,display_order,notes)
SELECT @year,@stage,@grade,@class,@subject,@w,@q,@s,@a,@r,@order,'انتقال‌یافته از کپی ساختار'
WHERE NOT EXISTS (
  SELECT 1 FROM sch_subject_assignment existing
  WHERE existing.academic_year_id=@year AND existing.is_deleted=0 AND existing.is_visible=1
    AND COALESCE(existing.stage_id,0)=COALESCE(@stage,0) AND COALESCE(existing.grade_id,0)=COALESCE(@grade,0)
    AND COALESCE(existing.class_id,0)=COALESCE(@class,0) AND existing.subject_id=@subject
);
""", tx);
                    // Each scope id is swapped for its copy in the new year. A stage or grade that
                    // was not copied keeps its id; a class that was not copied, or NULL, gives NULL.
                    insert.Parameters.AddWithValue("year", newYearId); insert.Parameters.AddWithValue("stage", row.StageId.HasValue&&stageMap.TryGetValue(row.StageId.Value,out var newStage)?newStage:(object?)row.StageId??DBNull.Value); insert.Parameters.AddWithValue("grade", row.GradeId.HasValue&&gradeMap.TryGetValue(row.GradeId.Value,out var newGrade)?newGrade:(object?)row.GradeId??DBNull.Value); insert.Parameters.AddWithValue("class", row.ClassId.HasValue&&classMap.TryGetValue(row.ClassId.Value,out var newClass)?newClass:DBNull.Value); insert.Parameters.AddWithValue("subject", row.SubjectId); insert.Parameters.AddWithValue("w", row.Weekly); insert.Parameters.AddWithValue("q", row.Quarterly); insert.Parameters.AddWithValue("s", row.Semester); insert.Parameters.AddWithValue("a", row.Annual); insert.Parameters.AddWithValue("r", row.Required?1:0); insert.Parameters.AddWithValue("order", row.Order);
                    // ExecuteNonQueryAsync gives 1 for an insert and 0 for a skip, so this sums
                    // inserted rows.
                    assignmentCount += await insert.ExecuteNonQueryAsync();
                }
            }

            // The summary's counts are rows created in the new year. The same text goes to the
            // audit log and the result.
            var summary = $"Copied structure from {fromYearId}: stages={stageMap.Count}, grades={gradeMap.Count}, classes={classMap.Count}, sections={sectionCount}, assignments={assignmentCount}.";
            // Written with the transaction, so the audit entry rolls back along with the copy if
            // the commit fails.
            SchoolAuditLogger.Write(connection, userId, "COPY_ACADEMIC_YEAR_STRUCTURE", "AcademicYear", newYearId, summary, tx);
            await tx.CommitAsync();
            // Returns the new year's id with the class, section and assignment totals and the
            // summary text.
            return new(newYearId, classMap.Count, sectionCount, assignmentCount, summary);
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Checks run in order and throw on the first failure. The trimmed name must be at most 100
    /// characters, and both dates are required. An end date equal to the start date passes; only an
    /// earlier one is rejected.
    /// </summary>
    private static void ValidateYear(SaveAcademicYearRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.YearName)) throw new InvalidOperationException("نام سال تحصیلی را وارد کنید.");
        if (request.YearName.Trim().Length > 100) throw new InvalidOperationException("نام سال تحصیلی بیشتر از ۱۰۰ کاراکتر شده است.");
        if (!request.StartDate.HasValue) throw new InvalidOperationException("تاریخ شروع را وارد کنید.");
        if (!request.EndDate.HasValue) throw new InvalidOperationException("تاریخ پایان را وارد کنید.");
        if (request.StartDate.HasValue && request.EndDate.HasValue && request.EndDate.Value < request.StartDate.Value) throw new InvalidOperationException("تاریخ پایان باید بعد از تاریخ شروع باشد.");
    }

    /// <summary>
    /// Binds the name and parameter set used by the year INSERT and UPDATE text. Dates lose their
    /// time part. The flags store 0 only for false and 1 otherwise. Blank notes become NULL; other
    /// notes are stored trimmed.
    /// </summary>
    private static void FillYearParameters(System.Data.Common.DbCommand command, SaveAcademicYearRequest request)
    {
        command.Parameters.AddWithValue("name", request.YearName.Trim());
        command.Parameters.AddWithValue("start", request.StartDate.HasValue ? request.StartDate.Value.Date : DBNull.Value);
        command.Parameters.AddWithValue("end", request.EndDate.HasValue ? request.EndDate.Value.Date : DBNull.Value);
        command.Parameters.AddWithValue("active", request.IsActive == false ? 0 : 1);
        command.Parameters.AddWithValue("closed", request.IsClosed == false ? 0 : 1);
        command.Parameters.AddWithValue("notes", string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim());
    }

    /// <summary>
    /// Counts non-deleted stages in the year, whatever their visibility. A null scalar becomes 0.
    /// DeleteAcademicYearAsync uses this count.
    /// </summary>
    private static async Task<int> CountLinkedAsync(DbConnection connection, int id)
    {
        await using var command = connection.CreateCommand("SELECT COUNT(*) FROM sch_stage WHERE academic_year_id=@id AND is_deleted=0;");
        command.Parameters.AddWithValue("id", id); var count = await command.ExecuteScalarAsync(); return Convert.ToInt32(count ?? 0);
    }

    /// <summary>
    /// Reads a year by id without an is_deleted filter. Its counts include only visible, active
    /// children, and stages must also be for school. It throws when no row comes back, which the
    /// save methods treat as saved but unreadable.
    /// </summary>
    private static async Task<AcademicYearListItem> GetAcademicYearByIdAsync(DbConnection connection, int id)
    {
        await using var command = connection.CreateCommand("""
SELECT ay.id, ay.year_name, ay.start_date, ay.end_date, ay.is_active, ay.is_closed, (SELECT COUNT(*) FROM sch_stage s WHERE s.academic_year_id=ay.id AND s.is_deleted=0 AND s.is_visible=1 AND s.is_active=1 AND s.is_for_school=1) AS stage_count, (SELECT COUNT(*) FROM sch_grade g WHERE g.academic_year_id=ay.id AND g.is_deleted=0 AND g.is_visible=1 AND g.is_active=1) AS grade_count, (SELECT COUNT(*) FROM sch_class c WHERE c.academic_year_id=ay.id AND c.is_deleted=0 AND c.is_visible=1 AND c.is_active=1) AS class_count
FROM sch_academic_year ay WHERE ay.id=@id;
""");
        command.Parameters.AddWithValue("id", id);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new InvalidOperationException("سال تحصیلی ذخیره شد ولی خوانده نشد.");
        return new(DbRows.Int(reader, "id"), DbRows.Text(reader, "year_name"), DbRows.Date(reader, "start_date"), DbRows.Date(reader, "end_date"), DbRows.Int(reader, "is_active") == 1, DbRows.Int(reader, "is_closed") == 1, DbRows.Int(reader, "stage_count"), DbRows.Int(reader, "grade_count"), DbRows.Int(reader, "class_count"));
    }

    /// <summary>
    /// Requires a code of at most 30 trimmed characters, a name of at most 120, and an order of
    /// zero or more. At least one of IsForSchool or IsForInstitute must be set.
    /// </summary>
    private static void ValidateStage(TeldaLio.Web.Models.SaveStageRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.StageCode)) throw new InvalidOperationException("کد مقطع را وارد کنید.");
        if (request.StageCode.Trim().Length > 30) throw new InvalidOperationException("کد مقطع بیشتر از ۳۰ کاراکتر شده است.");
        if (string.IsNullOrWhiteSpace(request.StageName)) throw new InvalidOperationException("نام مقطع را وارد کنید.");
        if (request.StageName.Trim().Length > 120) throw new InvalidOperationException("نام مقطع بیشتر از ۱۲۰ کاراکتر شده است.");
        if (request.StageOrder < 0) throw new InvalidOperationException("ترتیب مقطع نمی‌تواند منفی باشد.");
        if (!request.IsForSchool && !request.IsForInstitute) throw new InvalidOperationException("حداقل برای مدرسه یا آموزشگاه یکی را فعال کنید.");
    }

    private static void FillStageParameters(System.Data.Common.DbCommand command, TeldaLio.Web.Models.SaveStageRequest request)
    {
        command.Parameters.AddWithValue("@StageCode", request.StageCode.Trim());
        command.Parameters.AddWithValue("@Name", request.StageName.Trim());
        command.Parameters.AddWithValue("@SortOrder", request.StageOrder);
        command.Parameters.AddWithValue("@IsForSchool", request.IsForSchool == false ? 0 : 1);
        command.Parameters.AddWithValue("@IsForInstitute", request.IsForInstitute == false ? 0 : 1);
        command.Parameters.AddWithValue("@Status", request.IsActive == false ? 0 : 1);
    }

    /// <summary>
    /// Counts non-deleted grades under the stage, whatever their visibility. DeleteStageAsync uses
    /// it before soft-deleting.
    /// </summary>
    private static async Task<int> CountStageLinkedAsync(DbConnection connection, int id)
    {
        await using var command = connection.CreateCommand("SELECT COUNT(*) FROM sch_grade WHERE stage_id=@id AND is_deleted=0;");
        command.Parameters.AddWithValue("id", id); var count = await command.ExecuteScalarAsync(); return Convert.ToInt32(count ?? 0);
    }

    /// <summary>
    /// Reads a stage back with a count of its visible, active grades, and throws when the id
    /// matches no row.
    /// </summary>
    private static async Task<TeldaLio.Web.Models.StageListItem> GetStageByIdAsync(DbConnection connection, int id)
    {
        await using var command = connection.CreateCommand("SELECT s.id,s.academic_year_id,s.stage_code,s.stage_name,s.stage_order,s.is_for_school,s.is_for_institute,s.is_active,(SELECT COUNT(*) FROM sch_grade g WHERE g.stage_id=s.id AND g.is_deleted=0 AND g.is_visible=1 AND g.is_active=1) AS grade_count FROM sch_stage s WHERE s.id=@id;");
        command.Parameters.AddWithValue("id", id);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new InvalidOperationException("مقطع ذخیره شد ولی خوانده نشد.");
        return new(DbRows.Int(reader, "id"), DbRows.Text(reader, "stage_code"), DbRows.Text(reader, "stage_name"), DbRows.Int(reader, "stage_order"), DbRows.Int(reader, "is_for_school") == 1, DbRows.Int(reader, "is_for_institute") == 1, DbRows.Int(reader, "is_active") == 1, DbRows.Int(reader, "grade_count"));
    }

    /// <summary>
    /// Requires a positive StageID, a code of at most 30 trimmed characters, a name of at most 120,
    /// and an order of zero or more.
    /// </summary>
    private static void ValidateGrade(TeldaLio.Web.Models.SaveGradeRequest request)
    {
        if (request.StageID <= 0) throw new InvalidOperationException("برای مرحله، یک مقطع را انتخاب کنید.");
        if (string.IsNullOrWhiteSpace(request.GradeCode)) throw new InvalidOperationException("کد مرحله را وارد کنید.");
        if (request.GradeCode.Trim().Length > 30) throw new InvalidOperationException("کد مرحله بیشتر از ۳۰ کاراکتر شده است.");
        if (string.IsNullOrWhiteSpace(request.GradeName)) throw new InvalidOperationException("نام مرحله را وارد کنید.");
        if (request.GradeName.Trim().Length > 120) throw new InvalidOperationException("نام مرحله بیشتر از ۱۲۰ کاراکتر شده است.");
        if (request.GradeOrder < 0) throw new InvalidOperationException("ترتیب مرحله نمی‌تواند منفی باشد.");
    }

    private static void FillGradeParameters(System.Data.Common.DbCommand command, TeldaLio.Web.Models.SaveGradeRequest request)
    {
        command.Parameters.AddWithValue("@StageID", request.StageID);
        command.Parameters.AddWithValue("@GradeTypeKey", request.GradeCode.Trim());
        command.Parameters.AddWithValue("@Name", request.GradeName.Trim());
        command.Parameters.AddWithValue("@SortOrder", request.GradeOrder);
        command.Parameters.AddWithValue("@Status", request.IsActive == false ? 0 : 1);
        command.Parameters.AddWithValue("@IsGraduationGrade", request.IsTerminal == false ? 0 : 1);
    }

    /// <summary>
    /// Counts non-deleted classes that reference the grade.
    /// </summary>
    private static async Task<int> CountGradeLinkedAsync(DbConnection connection, int id)
    {
        await using var command = connection.CreateCommand("SELECT COUNT(*) FROM sch_class WHERE grade_id=@id AND is_deleted=0;");
        command.Parameters.AddWithValue("id", id); var count = await command.ExecuteScalarAsync(); return Convert.ToInt32(count ?? 0);
    }

    /// <summary>
    /// class_count includes only visible, active classes. enrollment_count counts every enrollment
    /// row in any class of the grade, with no flag filters. The stage is LEFT JOINed, so stage_name
    /// can be NULL.
    /// </summary>
    private static async Task<TeldaLio.Web.Models.GradeListItem> GetGradeByIdAsync(DbConnection connection, int id)
    {
        await using var command = connection.CreateCommand("SELECT g.id,g.stage_id,g.academic_year_id,g.grade_code,g.grade_name,s.stage_name,g.grade_order,g.is_active,(SELECT COUNT(*) FROM sch_class c WHERE c.grade_id=g.id AND c.is_deleted=0 AND c.is_visible=1 AND c.is_active=1) AS class_count,(SELECT COUNT(*) FROM sch_enrollment e INNER JOIN sch_class c ON c.id=e.class_id WHERE c.grade_id=g.id) AS enrollment_count,g.is_terminal FROM sch_grade g LEFT JOIN sch_stage s ON s.id=g.stage_id WHERE g.id=@id;");
        command.Parameters.AddWithValue("id", id);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new InvalidOperationException("مرحله ذخیره شد ولی خوانده نشد.");
        return new(DbRows.Int(reader, "id"), DbRows.Int(reader, "stage_id"), DbRows.Text(reader, "stage_name"), DbRows.Text(reader, "grade_code"), DbRows.Text(reader, "grade_name"), DbRows.Int(reader, "grade_order"), DbRows.Int(reader, "is_active") == 1, DbRows.Int(reader, "class_count"), DbRows.Int(reader, "enrollment_count"), DbRows.Int(reader, "is_terminal") == 1);
    }

    /// <summary>
    /// Requires a positive ClassID, a code of at most 30 trimmed characters and a name of at most
    /// 120. Capacity may be null or zero and above.
    /// </summary>
    private static void ValidateSection(TeldaLio.Web.Models.SaveSectionRequest request)
    {
        if (request.ClassID <= 0) throw new InvalidOperationException("برای گروه، یک پایه را انتخاب کنید.");
        if (string.IsNullOrWhiteSpace(request.SectionCode)) throw new InvalidOperationException("کد گروه را وارد کنید.");
        if (request.SectionCode.Trim().Length > 30) throw new InvalidOperationException("کد گروه بیشتر از ۳۰ کاراکتر شده است.");
        if (string.IsNullOrWhiteSpace(request.SectionName)) throw new InvalidOperationException("نام گروه را وارد کنید.");
        if (request.SectionName.Trim().Length > 120) throw new InvalidOperationException("نام گروه بیشتر از ۱۲۰ کاراکتر شده است.");
        if (request.Capacity.HasValue && request.Capacity.Value < 0) throw new InvalidOperationException("ظرفیت گروه نمی‌تواند منفی باشد.");
    }

    /// <summary>
    /// A null capacity is bound as DBNull, so the column stores NULL rather than 0.
    /// </summary>
    private static void FillSectionParameters(System.Data.Common.DbCommand command, TeldaLio.Web.Models.SaveSectionRequest request)
    {
        command.Parameters.AddWithValue("@ClassID", request.ClassID);
        command.Parameters.AddWithValue("@SectionCode", request.SectionCode.Trim());
        command.Parameters.AddWithValue("@Name", request.SectionName.Trim());
        command.Parameters.AddWithValue("@Capacity", request.Capacity.HasValue ? request.Capacity : DBNull.Value);
        command.Parameters.AddWithValue("@Status", request.IsActive == false ? 0 : 1);
    }

    /// <summary>
    /// Counts non-deleted enrollments placed in the section.
    /// </summary>
    private static async Task<int> CountSectionLinkedAsync(DbConnection connection, int id)
    {
        await using var command = connection.CreateCommand("SELECT COUNT(*) FROM sch_enrollment WHERE section_id=@id AND is_deleted=0;");
        command.Parameters.AddWithValue("id", id); var count = await command.ExecuteScalarAsync(); return Convert.ToInt32(count ?? 0);
    }

    /// <summary>
    /// Reads a section back with its class, grade, stage and year names. enrollment_count includes
    /// only Active, visible, non-deleted enrollments, while attendance_count counts every
    /// attendance session for the section. The final constructor argument is passed as 0.
    /// </summary>
    private static async Task<TeldaLio.Web.Models.SectionListItem> GetSectionByIdAsync(DbConnection connection, int id)
    {
        await using var command = connection.CreateCommand("SELECT sec.id,c.id AS class_id,c.academic_year_id,g.stage_id,sec.section_code,sec.section_name,sec.capacity,sec.is_active,s.stage_name,g.grade_name,c.class_name,(SELECT COUNT(*) FROM sch_enrollment e WHERE e.section_id=sec.id AND e.is_deleted=0 AND e.is_visible=1 AND e.status='Active') AS enrollment_count,ay.year_name,(SELECT COUNT(*) FROM attendance_sessions a WHERE a.section_id=sec.id) AS attendance_count FROM sch_section sec INNER JOIN sch_class c ON c.id=sec.class_id LEFT JOIN sch_grade g ON g.id=c.grade_id LEFT JOIN sch_stage s ON s.id=g.stage_id LEFT JOIN sch_academic_year ay ON ay.id=c.academic_year_id WHERE sec.id=@id;");
        command.Parameters.AddWithValue("id", id);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new InvalidOperationException("گروه ذخیره شد ولی خوانده نشد.");
        return new(DbRows.Int(reader, "id"), DbRows.Int(reader, "class_id"), DbRows.Text(reader, "class_name"), DbRows.Text(reader, "year_name"), DbRows.Text(reader, "grade_name"), DbRows.Text(reader, "section_code"), DbRows.Text(reader, "section_name"), reader.IsDBNull(reader.GetOrdinal("capacity"))?null:DbRows.Int(reader, "capacity"), DbRows.Int(reader, "is_active") == 1, DbRows.Int(reader, "enrollment_count"), DbRows.Int(reader, "attendance_count"), 0);
    }

    /// <summary>
    /// Requires a positive AcademicYearID, a code of at most 30 trimmed characters, a name of at
    /// most 120, and a capacity that is null or zero and above. A grade is not required.
    /// </summary>
    private static void ValidateClass(TeldaLio.Web.Models.SaveClassRequest request)
    {
        if (request.AcademicYearID <= 0) throw new InvalidOperationException("سال تحصیلی پایه معتبر نیست.");
        if (string.IsNullOrWhiteSpace(request.ClassCode)) throw new InvalidOperationException("کد مرحله را وارد کنید.");
        if (request.ClassCode.Trim().Length > 30) throw new InvalidOperationException("کد مرحله بیشتر از ۳۰ کاراکتر شده است.");
        if (string.IsNullOrWhiteSpace(request.ClassName)) throw new InvalidOperationException("نام مرحله را وارد کنید.");
        if (request.ClassName.Trim().Length > 120) throw new InvalidOperationException("نام مرحله بیشتر از ۱۲۰ کاراکتر شده است.");
        if (request.Capacity.HasValue && request.Capacity.Value < 0) throw new InvalidOperationException("ظرفیت گروه نمی‌تواند منفی باشد.");
    }

    /// <summary>
    /// A GradeID that is null or not positive is stored as NULL, so 0 from a form means the class
    /// has no grade.
    /// </summary>
    private static void FillClassParameters(System.Data.Common.DbCommand command, TeldaLio.Web.Models.SaveClassRequest request)
    {
        command.Parameters.AddWithValue("@AcademicYearID", request.AcademicYearID);
        command.Parameters.AddWithValue("@GradeID", request.GradeID.HasValue && request.GradeID.Value > 0 ? request.GradeID : DBNull.Value);
        command.Parameters.AddWithValue("@ClassCode", request.ClassCode.Trim());
        command.Parameters.AddWithValue("@Name", request.ClassName.Trim());
        command.Parameters.AddWithValue("@Capacity", request.Capacity.HasValue ? request.Capacity : DBNull.Value);
        command.Parameters.AddWithValue("@Status", request.IsActive == false ? 0 : 1);
    }

    /// <summary>
    /// Counts non-deleted sections under the class.
    /// </summary>
    private static async Task<int> CountClassLinkedAsync(DbConnection connection, int id)
    {
        await using var command = connection.CreateCommand("SELECT COUNT(*) FROM sch_section WHERE class_id=@id AND is_deleted=0;");
        command.Parameters.AddWithValue("id", id); var count = await command.ExecuteScalarAsync(); return Convert.ToInt32(count ?? 0);
    }
}
