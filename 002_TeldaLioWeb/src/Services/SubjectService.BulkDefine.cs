using TeldaLio.Web.Data;
using TeldaLio.Web.Services.School;

namespace TeldaLio.Web.Services;

public sealed partial class SubjectService
{
    /// <summary>
    /// Defines each listed subject for every target grade (an existing subject with the code in
    /// that grade is updated, otherwise one is created under a free code), then, as the request
    /// asks, puts it on the grade's study plan and on every section of the grade in the year,
    /// through the same assignment path as a single assignment.
    /// </summary>
    public async Task<BulkDefineSubjectsResult> BulkDefineAndApplySubjectsAsync(BulkDefineSubjectsRequest req, int userId)
    {
        if (req.TargetGradeIDs is not { Length: > 0 })
            throw new InvalidOperationException("اختر صفاً واحداً على الأقل.");
        if (req.Subjects is not { Count: > 0 })
            throw new InvalidOperationException("أدخل مادة واحدة على الأقل.");
        if ((req.ApplyToStudyPlans || req.ApplyToAllSections) && req.AcademicYearID is not > 0)
            throw new InvalidOperationException("اختر السنة الدراسية لتطبيق المواد على الخطط والشعب.");
        foreach (var line in req.Subjects)
            if (string.IsNullOrWhiteSpace(line.SubjectCode) || string.IsNullOrWhiteSpace(line.SubjectName))
                throw new InvalidOperationException("لكل مادة رمز واسم.");

        int subjects = 0, plans = 0, sections = 0;
        foreach (var gradeId in req.TargetGradeIDs.Distinct())
        {
            var applied = new List<(int SubjectId, BulkSubjectDefinitionLine Line, int Periods)>();
            await using (var conn = _db.CreateConnection())
            {
                await conn.OpenAsync();
                await using var tx = await conn.BeginTransactionAsync();
                IReadOnlyList<IraqiSubjectTemplate> templates = [];
                await using (var g = conn.CreateCommand(
                    "SELECT g.GradeName, g.GradeCode, g.SortOrder, s.StageCode FROM SchoolGrades g JOIN SchoolStages s ON s.StageID=g.StageID WHERE g.GradeID=@id LIMIT 1;", tx))
                {
                    g.AddWithValue("@id", gradeId);
                    await using var r = await g.ExecuteReaderAsync();
                    if (!await r.ReadAsync()) throw new InvalidOperationException($"الصف {gradeId} غير موجود.");
                    templates = IraqiCurriculumCatalog.GetStandardCurriculumForGrade(
                        r.IsDBNull(3) ? "" : r.GetString(3), r.IsDBNull(0) ? "" : r.GetString(0),
                        r.IsDBNull(2) ? 0 : r.GetInt32(2), r.IsDBNull(1) ? null : r.GetString(1));
                }

                foreach (var line in req.Subjects)
                {
                    var code = line.SubjectCode.Trim();
                    var template = templates.FirstOrDefault(t => string.Equals(t.SubjectCode, code, StringComparison.OrdinalIgnoreCase));
                    var periods = line.UseTemplatePeriods && template is not null ? template.WeeklyPeriods : line.WeeklyPeriods;
                    var bounds = new SaveSubjectRequest(code, line.SubjectName.Trim(), null, gradeId,
                        line.CustomMaxGrade ?? template?.MaxGrade ?? 100m, line.CustomMinPassGrade ?? template?.MinPassGrade ?? 50m,
                        true, null, line.SubjectType);
                    if (req.RespectMinistryGradeRules)
                        bounds = await NormalizeSubjectBoundsAndPermittedAsync(conn, bounds, tx);

                    await using var find = conn.CreateCommand(
                        "SELECT SubjectID FROM subjects WHERE GradeID=@g AND TRIM(SubjectCode) IN (@code, @gcode) LIMIT 1;", tx);
                    find.AddWithValue("@g", gradeId);
                    find.AddWithValue("@code", code);
                    find.AddWithValue("@gcode", $"{code}_G{gradeId}");
                    var existing = await find.ExecuteScalarAsync();
                    int subjectId;
                    if (existing is null or DBNull)
                    {
                        var resolved = await ResolveAvailableSubjectCodeAsync(conn, tx, [code, $"{code}_G{gradeId}"]);
                        await using var ins = conn.CreateCommand(
                            "INSERT INTO subjects (SubjectCode, SubjectName, GradeID, MaxGrade, MinPassGrade, IsActive, SubjectType) VALUES (@code, @name, @g, @max, @min, 1, @typ); SELECT LAST_INSERT_ID();", tx);
                        ins.AddWithValue("@code", resolved);
                        ins.AddWithValue("@name", bounds.SubjectName);
                        ins.AddWithValue("@g", gradeId);
                        ins.AddWithValue("@max", bounds.MaxGrade);
                        ins.AddWithValue("@min", bounds.MinPassGrade);
                        ins.AddWithValue("@typ", bounds.SubjectType);
                        subjectId = Convert.ToInt32(await ins.ExecuteScalarAsync());
                    }
                    else
                    {
                        subjectId = Convert.ToInt32(existing);
                        await using var up = conn.CreateCommand(
                            "UPDATE subjects SET SubjectName=@name, MaxGrade=@max, MinPassGrade=@min, SubjectType=@typ, IsActive=1 WHERE SubjectID=@id;", tx);
                        up.AddWithValue("@name", bounds.SubjectName);
                        up.AddWithValue("@max", bounds.MaxGrade);
                        up.AddWithValue("@min", bounds.MinPassGrade);
                        up.AddWithValue("@typ", bounds.SubjectType);
                        up.AddWithValue("@id", subjectId);
                        await up.ExecuteNonQueryAsync();
                    }
                    subjects++;
                    applied.Add((subjectId, line, periods));
                }
                await tx.CommitAsync();
            }

            if (req.AcademicYearID is not int yearId) continue;
            var targets = new List<(int? ClassId, int? SectionId)>();
            if (req.ApplyToStudyPlans) targets.Add((null, null));
            if (req.ApplyToAllSections)
            {
                await using var conn = _db.CreateConnection();
                await conn.OpenAsync();
                await using var cmd = conn.CreateCommand(
                    "SELECT se.ClassID, se.SectionID FROM Sections se JOIN Classes c ON c.ClassID=se.ClassID WHERE c.GradeID=@g AND c.AcademicYearID=@y ORDER BY se.SectionID;");
                cmd.AddWithValue("@g", gradeId);
                cmd.AddWithValue("@y", yearId);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) targets.Add((r.GetInt32(0), r.GetInt32(1)));
            }
            foreach (var (classId, sectionId) in targets)
            {
                foreach (var (subjectId, line, periods) in applied)
                    await AssignAsync(new SaveClassSubjectRequest(yearId, gradeId, classId, sectionId, subjectId,
                        line.DefaultStaffID, periods, line.SubjectType == "Required", null), userId);
                if (sectionId is null) plans++; else sections++;
            }
        }
        return new BulkDefineSubjectsResult(req.TargetGradeIDs.Distinct().Count(), subjects, plans, sections);
    }
}
