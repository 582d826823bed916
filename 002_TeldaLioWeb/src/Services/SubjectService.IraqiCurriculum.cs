/*
 * Seeds the standard curriculum into the classes that match a request, in one database
 * transaction. It reads the matching department and stage rows, then asks IraqiCurriculumCatalog
 * for each class's subject templates and whether the primary 1 to 3 rules apply. For each class it
 * clears the existing assignments, then finds or creates a subject for every template, refreshes
 * it and links it to the class through gradeassignments. Any exception rolls back all of this
 * work, and success returns counts of classes, new subjects and assignment inserts.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.School;
using System.Data;

namespace TeldaLio.Web.Services;

public sealed partial class SubjectService
{
    /// <summary>
    /// Every read and write runs on the connection and transaction opened here, and userId is
    /// stored as CreatedBy on subjects and as AssignedBy on assignments.
    /// </summary>
    public async Task<SeedCurriculumResult> SeedIraqiCurriculumAsync(SeedCurriculumRequest req, int userId)
    {
        int inserted = 0;
        int assigned = 0;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Departments are matched by DeptID against req.GradeID; a null GradeID is sent as
            // DBNull, and since = NULL never matches, no rows come back and the method commits
            // with all counts at 0. GradeName falls back to a label built from the stage number
            // when the stage has no name.
            var cmd = conn.CreateCommand(@"SELECT s.StageID, COALESCE(s.Name, CONCAT('الصف ', s.StageNumber)) AS GradeName,
                                                 d.DeptID, d.Title AS Track, d.StageNumber, s.StageCode
                                         FROM stages s
                                         INNER JOIN departments d ON d.StageID = s.StageID AND d.IsActive = 1
                                         WHERE d.DeptID = @g AND s.IsActive = 1", tx);
            cmd.Parameters.AddWithValue(@"g", (object?)req.GradeID ?? DBNull.Value);
            // Columns are read by position: GradeId and DeptID both take column 2 (d.DeptID),
            // Track and DeptName both take column 3, StageNum is the department's StageNumber and
            // StageType is the stage's StageCode; column 0 is not read.
            var grades = new List<(int GradeId, string GradeName, string Track, int StageNum, int DeptID, string StageType, string DeptName)>();
            await using (var r = await cmd.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                    grades.Add((r.GetInt32(2), r.GetString(1), r.GetString(3), r.GetInt32(4), r.GetInt32(2), r.GetString(5), r.GetString(3)));
            }

            foreach (var g in grades)
            {
                // The catalog chooses the templates from the stage code, track, stage number and
                // grade name, with null passed as the last argument.
                var templates = IraqiCurriculumCatalog.GetStandardCurriculumForGrade(
                    g.StageType, g.Track, g.StageNum, g.GradeName, null);
                var isPrimary1To3 = IraqiCurriculumCatalog.IsPrimary1To3(g.StageType, g.Track, g.StageNum, g.GradeName);

                // All assignments for the class are removed before the loop, so after a rerun the
                // class holds only assignments for this run's templates; subject rows are kept and
                // reused by the lookups below.
                await using (var clear = conn.CreateCommand("DELETE FROM gradeassignments WHERE ClassId = @g", tx))
                {
                    clear.Parameters.AddWithValue(@"g", g.GradeId);
                    await clear.ExecuteNonQueryAsync();
                }

                foreach (var t in templates)
                {
                    var altCode = AlternateSubjectCode(t.SubjectCode);
                    var altName = AlternateSubjectName(t.SubjectName);
                    // For template code MATH with StageNum 2 and GradeId 15, these give MATH_S2,
                    // MATH_C15 and MATH_X, which serve both as lookup keys and as candidate codes
                    // for a new subject.
                    var stageCode = $"{t.SubjectCode}_S{g.StageNum}";
                    var classCode = $"{t.SubjectCode}_C{g.GradeId}";
                    var suffixedCode = t.SubjectCode + "_X";
                    int subjectId = 0;

                    // In primary grades 1 to 3, a subject is reused only when its code is the
                    // template code, or its stage or class code, within this class.
                    if (isPrimary1To3)
                    {
                        // There is no LIMIT, so if several subjects match, ExecuteScalar returns
                        // the SubjectID of the first row the database gives back.
                        await using var getSubj = conn.CreateCommand("SELECT SubjectID FROM subjects WHERE ClassId = @c AND SubjectCode IN (@code, @stageCode, @classCode)", tx);
                        getSubj.Parameters.AddWithValue(@"c", g.GradeId);
                        getSubj.Parameters.AddWithValue("@code", t.SubjectCode);
                        getSubj.Parameters.AddWithValue("@alt", altCode);
                        getSubj.Parameters.AddWithValue("@stageCode", stageCode);
                        getSubj.Parameters.AddWithValue("@classCode", classCode);
                        getSubj.Parameters.AddWithValue(@"ar", t.SubjectName);
                        getSubj.Parameters.AddWithValue(@"alta", altName);
                        var existing = await getSubj.ExecuteScalarAsync();
                        // A missing row leaves subjectId at 0, which sends this template to the
                        // insert branch below.
                        if (existing is not null && existing != DBNull.Value) subjectId = Convert.ToInt32(existing);
                    }
                    else
                    {
                        // Outside primary 1 to 3, a subject in the class is reused if any of the
                        // four codes or either Arabic name matches, so a subject stored under the
                        // alternate code or name is found rather than created again.
                        await using var getSubj = conn.CreateCommand(@"SELECT SubjectID FROM subjects
                                     WHERE ClassId = @c
                                       AND (SubjectCode IN (@code, @alt, @suffixedCode, @classCode)
                                            OR SubjectNameAr IN (@ar, @alta))
                                     LIMIT 1", tx);
                        getSubj.Parameters.AddWithValue(@"c", g.GradeId);
                        getSubj.Parameters.AddWithValue("@code", t.SubjectCode);
                        getSubj.Parameters.AddWithValue("@alt", altCode);
                        getSubj.Parameters.AddWithValue("@suffixedCode", suffixedCode);
                        getSubj.Parameters.AddWithValue("@classCode", classCode);
                        getSubj.Parameters.AddWithValue(@"ar", t.SubjectName);
                        getSubj.Parameters.AddWithValue(@"alta", altName);
                        var existing = await getSubj.ExecuteScalarAsync();
                        if (existing is not null && existing != DBNull.Value) subjectId = Convert.ToInt32(existing);
                    }

                    if (subjectId == 0)
                    {
                        // Candidate codes are passed in the order listed. Primary 1 to 3 classes
                        // never offer the bare template code, so their new subjects always carry a
                        // stage, class or grade-id suffix.
                        var resolvedCode = await ResolveAvailableSubjectCodeAsync(
                            conn,
                            tx,
                            isPrimary1To3
                                ? new[] { stageCode, classCode, $"{t.SubjectCode}_{g.GradeId}" }
                                : new[] { t.SubjectCode, suffixedCode, classCode });

                        // SELECT LAST_INSERT_ID() runs in the same command, so ExecuteScalar
                        // returns the SubjectID generated by this insert on this connection.
                        await using var ins = conn.CreateCommand(@"INSERT INTO subjects (ClassId, DeptID, SubjectCode, AlternateSubjectCode, SubjectNameAr, AlternateSubjectNameAr, MaxGrade, MinPassGrade, Notes, IsActive, CreatedBy, SubjectType, StageNumber, PrimaryStageNumber)
                                 VALUES (@c, @d, @code, @alt, @ar, @alta, @max, @min, @n, 1, @uid, @typ, @st, @prim); SELECT LAST_INSERT_ID();", tx);
                        ins.Parameters.AddWithValue(@"c", g.GradeId);
                        ins.Parameters.AddWithValue(@"code", resolvedCode);
                        ins.Parameters.AddWithValue("@alt", altCode);
                        ins.Parameters.AddWithValue(@"ar", t.SubjectName);
                        ins.Parameters.AddWithValue(@"alta", altName);
                        ins.Parameters.AddWithValue(@"st", g.StageNum);
                        // DeptID and PrimaryStageNumber are filled only for primary 1 to 3 classes
                        // and are NULL otherwise; PrimaryStageNumber receives the class id.
                        ins.Parameters.AddWithValue(@"d", isPrimary1To3 ? g.DeptID : DBNull.Value);
                        ins.Parameters.AddWithValue(@"prim", isPrimary1To3 ? g.GradeId : DBNull.Value);
                        ins.Parameters.AddWithValue("@max", t.MaxGrade);
                        ins.Parameters.AddWithValue("@min", t.MinPassGrade);
                        ins.Parameters.AddWithValue(@"n", (object?)t.Notes ?? DBNull.Value);
                        ins.Parameters.AddWithValue(@"uid", userId);
                        ins.Parameters.AddWithValue(@"typ", t.SubjectType);
                        subjectId = Convert.ToInt32(await ins.ExecuteScalarAsync());
                        inserted++;
                    }
                    else
                    {
                        // COALESCE keeps a department and a code that are already set and fills
                        // them only when NULL. Grade limits, type and notes are overwritten from the
                        // template, and the subject is reactivated.
                        await using var up = conn.CreateCommand(@"UPDATE subjects
                                     SET DeptID = COALESCE(DeptID, @d),
                                         SubjectCode = COALESCE(SubjectCode, @code),
                                         AlternateSubjectCode = @alt,
                                         SubjectNameAr = @arName,
                                         AlternateSubjectNameAr = @alta,
                                         MaxGrade = @max,
                                         MinPassGrade = @min,
                                         Notes = @n,
                                         IsActive = 1,
                                         CreatedBy = @uid,
                                         SubjectType = @typ,
                                         StageNumber = @st,
                                         PrimaryStageNumber = @prim
                                     WHERE SubjectID = @sid", tx);
                        // PrimaryStageNumber is assigned directly rather than through COALESCE, so
                        // reusing a subject outside primary 1 to 3 sets it to NULL, while DeptID
                        // keeps any value it already has. CreatedBy and StageNumber are also
                        // replaced by the current user and stage.
                        up.Parameters.AddWithValue(@"d", isPrimary1To3 ? g.DeptID : DBNull.Value);
                        up.Parameters.AddWithValue("@code", t.SubjectCode);
                        up.Parameters.AddWithValue("@alt", altCode);
                        up.Parameters.AddWithValue("@arName", t.SubjectName);
                        up.Parameters.AddWithValue("@alta", altName);
                        up.Parameters.AddWithValue(@"n", (object?)t.Notes ?? DBNull.Value);
                        up.Parameters.AddWithValue(@"st", g.StageNum);
                        up.Parameters.AddWithValue(@"prim", isPrimary1To3 ? g.GradeId : DBNull.Value);
                        up.Parameters.AddWithValue("@max", t.MaxGrade);
                        up.Parameters.AddWithValue("@min", t.MinPassGrade);
                        up.Parameters.AddWithValue("@typ", t.SubjectType);
                        up.Parameters.AddWithValue("@uid", userId);
                        up.Parameters.AddWithValue("@sid", subjectId);
                        await up.ExecuteNonQueryAsync();
                    }

                    // INSERT IGNORE makes MySQL skip, rather than fail on, a row that would break
                    // a unique key, so the transaction survives. assigned is still incremented in
                    // that case, which makes it a count of attempted inserts, not of rows written.
                    await using var asn = conn.CreateCommand(@"INSERT IGNORE INTO gradeassignments
                                 (ClassId, SubjectID, WeeklyPeriods, ReminderDay, ScheduledDate, AssignedBy, IsActive, CreatedAt)
                                 VALUES (@g, @s, @p, NULL, NULL, @uid, 1, NOW())", tx);
                    asn.Parameters.AddWithValue(@"g", g.GradeId);
                    asn.Parameters.AddWithValue(@"s", subjectId);
                    // A template without WeeklyPeriods stores NULL instead.
                    asn.Parameters.AddWithValue(@"p", (object?)t.WeeklyPeriods ?? DBNull.Value);
                    asn.Parameters.AddWithValue(@"uid", userId);
                    await asn.ExecuteNonQueryAsync();
                    assigned++;
                }
            }

            // The commit comes only after every class is processed, so a failure in a later class
            // also discards the deletes and inserts already made for earlier ones.
            await tx.CommitAsync();
            // grades.Count counts department rows read, including any for which the catalog
            // returned no templates.
            return new SeedCurriculumResult(grades.Count, inserted, assigned);
        }
        catch (Exception)
        {
            // The rollback undoes every delete, insert and update from all classes, and the bare
            // throw then passes the original exception to the caller unchanged.
            await tx.RollbackAsync();
            throw;
        }
    }
}
