/*
 * Creates and edits grades, classes and class subjects in the school hierarchy, using SQL text
 * from the GradeQueries, ClassSqlQueries and ClassSubjectSqlQueries helpers. Each public method
 * opens its own connection from _connectionFactory. It then passes the year of the row it touches
 * to EnsureYearNotClosedAsync and runs count queries, ending with a failure result as soon as one
 * count is positive. The final insert or update runs only after every check passes. Create methods
 * return a tuple with a message and the new id read from the insert's scalar, and update methods
 * return whether any row changed.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed partial class SchoolStructureService
{
    // ---------- پایه ----------


    public async Task<(bool ok, string message, int gradeId)> CreateGradeAsync(string name, int academicYearId, int orderIndex, int userId)
    {
        // The grade's year comes in as a parameter, so the closed-year guard runs before the name
        // is even looked at, including when the name is blank.
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        await EnsureYearNotClosedAsync(connection, academicYearId);

        // Trim runs before the blank test, so a name such as "   " becomes empty and returns SKTF3
        // with id 0; a null name throws here instead.
        var normalized = name.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return (false, GradeDataMessages.SKTF3, 0);

        await using (var check = connection.CreateCommand(GradeQueries.CheckGradeExists()))
        {
            check.Parameters.AddWithValue(SchoolDbParameterNames.GradeName, normalized);
            check.Parameters.AddWithValue(SchoolDbParameterNames.AcademicYearId, academicYearId);
            // A null scalar counts as 0; any positive count means the query found a clash for this
            // trimmed name in this year, and the method returns SKTF4 with id 0.
            var exists = Convert.ToInt32(await check.ExecuteScalarAsync() ?? 0);
            if (exists > 0)
                return (false, GradeDataMessages.SKTF4, 0);
        }

        // The duplicate-order query is bound with the year and the requested index; a positive
        // count returns SKTF8 before anything is written.
        await using (var ord = connection.CreateCommand(GradeQueries.CheckGradeOrderDup()))
        {
            ord.Parameters.AddWithValue(SchoolDbParameterNames.AcademicYearId, academicYearId);
            ord.Parameters.AddWithValue(SchoolDbParameterNames.OrderIndex, orderIndex);
            var exists = Convert.ToInt32(await ord.ExecuteScalarAsync() ?? 0);
            if (exists > 0)
                return (false, GradeDataMessages.SKTF8, 0);
        }

        // ModifyOrder runs only after both checks pass and before the insert, receiving the year
        // and the requested index as FromOrderIndex; its affected-row count is not read.
        await using var modCmd = connection.CreateCommand(GradeQueries.ModifyOrder());
        modCmd.Parameters.AddWithValue(SchoolDbParameterNames.AcademicYearId, academicYearId);
        modCmd.Parameters.AddWithValue(SchoolDbParameterNames.FromOrderIndex, orderIndex);
        await modCmd.ExecuteNonQueryAsync();

        await using (var insert = connection.CreateCommand(GradeQueries.InsertNewGrade()))
        {
            insert.Parameters.AddWithValue(SchoolDbParameterNames.AcademicYearId, academicYearId);
            insert.Parameters.AddWithValue(SchoolDbParameterNames.GradeName, normalized);
            insert.Parameters.AddWithValue(SchoolDbParameterNames.OrderIndex, orderIndex);
            insert.Parameters.AddWithValue(SchoolDbParameterNames.CreatedByUserId, userId);
            // The insert's scalar is converted to the new grade id and returned with SKTF15.
            var created = await insert.ExecuteScalarAsync();
            var gid = Convert.ToInt32(created);
            return (true, GradeDataMessages.SKTF15, gid);
        }
    }

    /// <summary>
    /// Unlike CreateGradeAsync, this path has no blank-name check.
    /// </summary>
    public async Task<bool> UpdateGradeAsync(int id, string name, int orderIndex, int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        // The year is looked up from the grade id; if the grade is missing or has no year, the
        // scalar is null or DBNull, the closed-year guard is skipped, and the later checks and the
        // edit decide the result.
        await using (var yc = connection.CreateCommand(ClassSubjectSqlQueries.GetGradeYearId()))
        {
            yc.Parameters.AddWithValue(SchoolDbParameterNames.GradeId, id);
            var o = await yc.ExecuteScalarAsync();
            if (o is not null and not DBNull)
                await EnsureYearNotClosedAsync(connection, Convert.ToInt32(o));
        }

        await using (var chk = connection.CreateCommand(GradeQueries.ChkEditGradeOk()))
        {
            chk.Parameters.AddWithValue(SchoolDbParameterNames.GradeName, name.Trim());
            chk.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
            var cnt = Convert.ToInt32(await chk.ExecuteScalarAsync() ?? 0);
            // Any other grade already using this name makes the update fail.
            if (cnt > 0)
                return false;
        }

        // The order check binds the grade's own id together with the new index. Any positive count
        // returns false, and callers only get a bool, without learning which check refused the
        // edit.
        await using (var ord = connection.CreateCommand(GradeQueries.CheckGradeOrderDupForUpdate()))
        {
            ord.Parameters.AddWithValue(SchoolDbParameterNames.OrderIndex, orderIndex);
            ord.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
            var cnt = Convert.ToInt32(await ord.ExecuteScalarAsync() ?? 0);
            if (cnt > 0)
                return false;
        }

        await using var cmd = connection.CreateCommand(GradeQueries.EditGrade());
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.GradeName, name.Trim());
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.OrderIndex, orderIndex);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.UpdatedByUserId, userId);
        // A false result here means the edit matched no rows, for example an id that does not
        // exist.
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    /// <summary>
    /// Uses the same year lookup, name check and order check as UpdateGradeAsync, plus a counselor
    /// check that runs only when setNewCounselor is exactly 1.
    /// </summary>
    public async Task<bool> UpdateClassAsync(int id, string name, int orderIndex, int setNewCounselor, int counselorUserId, int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        await using (var yc = connection.CreateCommand(ClassSqlQueries.GetClassYearId()))
        {
            yc.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
            var o = await yc.ExecuteScalarAsync();
            if (o is not null and not DBNull)
                await EnsureYearNotClosedAsync(connection, Convert.ToInt32(o));
        }

        // The same duplicate-name rule as for grades applies to class names.
        await using var chk = connection.CreateCommand(ClassSqlQueries.ChkEditClassOk());
        chk.Parameters.AddWithValue(SchoolDbParameterNames.ClassName, name.Trim());
        chk.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        var cnt = Convert.ToInt32(await chk.ExecuteScalarAsync() ?? 0);
        if (cnt > 0)
            return false;

        // Any other value, such as 0, skips the counselor check; with setNewCounselor 0 and
        // counselorUserId 42, both values are still bound to EditClass below.
        if (setNewCounselor == 1)
        {
            await using (var chkC = connection.CreateCommand(ClassSqlQueries.ChkEditClassCounselorOk()))
            {
                chkC.Parameters.AddWithValue(SchoolDbParameterNames.CounselorUserId, counselorUserId);
                chkC.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
                var cnt2 = Convert.ToInt32(await chkC.ExecuteScalarAsync() ?? 0);
                if (cnt2 > 0)
                    return false;
            }
        }

        await using (var ord = connection.CreateCommand(ClassSqlQueries.CheckClassOrderDupForUpdate()))
        {
            ord.Parameters.AddWithValue(SchoolDbParameterNames.OrderIndex, orderIndex);
            ord.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
            var orderCount = Convert.ToInt32(await ord.ExecuteScalarAsync() ?? 0);
            if (orderCount > 0)
                return false;
        }

        await using var cmd = connection.CreateCommand(ClassSqlQueries.EditClass());
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.ClassName, name.Trim());
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.OrderIndex, orderIndex);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.SetNewCounselor, setNewCounselor);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.CounselorUserId, counselorUserId);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.UpdatedByUserId, userId);
        var rows = await cmd.ExecuteNonQueryAsync();
        return rows > 0;
    }

    public async Task<bool> UpdateClassSubjectAsync(
        int id,
        int subjectId,
        int teacherUserId,
        int? teacherUserId2,
        int? teacherUserId3,
        int weeklyLessonsCount,
        int setNewSubject,
        int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        await using (var yc = connection.CreateCommand(ClassSubjectSqlQueries.GetClassSubjectClassId()))
        {
            yc.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
            // Unlike the grade and class updates, a missing class subject (a null scalar becomes
            // 0) or a non-positive class id ends the method with false before any guard or check
            // runs.
            var cid = Convert.ToInt32(await yc.ExecuteScalarAsync() ?? 0);
            if (cid <= 0)
                return false;
            // ResolveAcademicYearIdFromClassIdAsync turns the class id into a year id, which is
            // then passed to the closed-year guard.
            await EnsureYearNotClosedAsync(connection, await ResolveAcademicYearIdFromClassIdAsync(connection, cid));
        }

        await using var chk = connection.CreateCommand(ClassSubjectSqlQueries.ChkEditClassSubjectOk());
        chk.Parameters.AddWithValue(SchoolDbParameterNames.SubjectId, subjectId);
        chk.Parameters.AddWithValue(SchoolDbParameterNames.TeacherUserId, teacherUserId);
        // Null second and third teachers are bound as -1, so teacherUserId2 = null binds -1 and
        // these parameters never carry null. The same normalisation is repeated in the update
        // below and in CreateClassSubjectAsync.
        chk.Parameters.AddWithValue(SchoolDbParameterNames.NormalizedTeacherUserId2, teacherUserId2 ?? -1);
        chk.Parameters.AddWithValue(SchoolDbParameterNames.NormalizedTeacherUserId3, teacherUserId3 ?? -1);
        chk.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        // Any positive count from ChkEditClassSubjectOk refuses the edit; the row's own id is
        // bound along with the subject and teachers.
        if (Convert.ToInt32(await chk.ExecuteScalarAsync() ?? 0) > 0)
            return false;

        await using var cmd = connection.CreateCommand(ClassSubjectSqlQueries.EditClassSubject());
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.Id, id);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.SubjectId, subjectId);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.TeacherUserId, teacherUserId);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.NormalizedTeacherUserId2, teacherUserId2 ?? -1);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.NormalizedTeacherUserId3, teacherUserId3 ?? -1);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.WeeklyLessonsCount, weeklyLessonsCount);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.SetNewSubject, setNewSubject);
        cmd.Parameters.AddWithValue(SchoolDbParameterNames.UpdatedByUserId, userId);
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// Creates a class under a grade. The year comes from the grade id, so an unknown grade or a
    /// grade with a null year skips the closed-year guard.
    /// </summary>
    public async Task<(bool ok, string message, int classId)> CreateClassAsync(int gradeId, string className, int counselorUserId, int orderIndex, int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        await using (var yc = connection.CreateCommand(ClassSubjectSqlQueries.GetGradeYearId()))
        {
            yc.Parameters.AddWithValue(SchoolDbParameterNames.GradeId, gradeId);
            var o = await yc.ExecuteScalarAsync();
            if (o is not null and not DBNull)
                await EnsureYearNotClosedAsync(connection, Convert.ToInt32(o));
        }

        var normalized = className.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return (false, ClassDataMessages.SKTF3, 0);

        // The name clash query binds the trimmed name together with gradeId.
        await using (var check = connection.CreateCommand(ClassSqlQueries.CheckClassExists()))
        {
            check.Parameters.AddWithValue(SchoolDbParameterNames.ClassName, normalized);
            check.Parameters.AddWithValue(SchoolDbParameterNames.GradeId, gradeId);
            var exists = Convert.ToInt32(await check.ExecuteScalarAsync() ?? 0);
            if (exists > 0)
                return (false, ClassDataMessages.SKTF4, 0);
        }

        // The counselor check binds only counselorUserId, with no grade or class, and runs even
        // when the id is 0; a positive count returns SKTF5.
        await using (var chkO = connection.CreateCommand(ClassSqlQueries.ChkClassCounselorOk()))
        {
            chkO.Parameters.AddWithValue(SchoolDbParameterNames.CounselorUserId, counselorUserId);
            var od = Convert.ToInt32(await chkO.ExecuteScalarAsync() ?? 0);
            if (od > 0)
                return (false, ClassDataMessages.SKTF5, 0);
        }

        // The order clash query binds gradeId and orderIndex; a positive count refuses the class
        // before the insert.
        await using (var ord = connection.CreateCommand(ClassSqlQueries.CheckClassOrderDup()))
        {
            ord.Parameters.AddWithValue(SchoolDbParameterNames.GradeId, gradeId);
            ord.Parameters.AddWithValue(SchoolDbParameterNames.OrderIndex, orderIndex);
            var exists = Convert.ToInt32(await ord.ExecuteScalarAsync() ?? 0);
            if (exists > 0)
                return (false, ClassDataMessages.SKTF15, 0);
        }

        await using var insert = connection.CreateCommand(ClassSqlQueries.InsertNewClass());
        insert.Parameters.AddWithValue(SchoolDbParameterNames.GradeId, gradeId);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.ClassName, normalized);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.CounselorUserId, counselorUserId);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.OrderIndex, orderIndex);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.CreatedByUserId, userId);
        // The insert's scalar becomes the new class id, which the EntanglementAsync call below
        // receives.
        var created = await insert.ExecuteScalarAsync();
        var classId = Convert.ToInt32(created);

        // Only a positive counselorUserId triggers the call. EntanglementAsync receives
        // ScopeKind.Class, the new class id, a ngswc built from a Persian and an English text, 0,
        // the counselor, the acting user and the same open connection.
        if (counselorUserId > 0)
        {
            await EntanglementAsync(
                ScopeKind.Class,
                classId,
                new ngswc("بابت تعیین به مشاور کلاس", "for being appointed Class Advisor"),
                0,
                counselorUserId,
                userId,
                connection);
        }

        return (true, ClassDataMessages.SKTF15, classId);
    }

    /// <summary>
    /// Adds a subject to a class after three steps: the year guard, a clash check on class and
    /// subject, and the teacher clash check shared with UpdateClassSubjectAsync.
    /// </summary>
    public async Task<(bool ok, string message, int classSubjectId)> CreateClassSubjectAsync(
        int classId,
        int subjectId,
        int teacherUserId,
        int? teacherUserId2,
        int? teacherUserId3,
        int weeklyLessonsCount,
        int userId)
    {
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();
        await using (var yc = connection.CreateCommand(ClassSubjectSqlQueries.GetClassYearId()))
        {
            yc.Parameters.AddWithValue(SchoolDbParameterNames.ClassId, classId);
            var o = await yc.ExecuteScalarAsync();
            if (o is not null and not DBNull)
                await EnsureYearNotClosedAsync(connection, Convert.ToInt32(o));
        }

        // The clash query binds classId and subjectId; a positive count returns SKTF16 before the
        // teacher check runs.
        await using (var check = connection.CreateCommand(ClassSubjectSqlQueries.CheckClassSubjectExists()))
        {
            check.Parameters.AddWithValue(SchoolDbParameterNames.ClassId, classId);
            check.Parameters.AddWithValue(SchoolDbParameterNames.SubjectId, subjectId);
            var exists = Convert.ToInt32(await check.ExecuteScalarAsync() ?? 0);
            if (exists > 0)
                return (false, ClassDataMessages.SKTF16, 0);
        }

        await using var chk = connection.CreateCommand(ClassSubjectSqlQueries.ChkEditClassSubjectOk());
        chk.Parameters.AddWithValue(SchoolDbParameterNames.SubjectId, subjectId);
        chk.Parameters.AddWithValue(SchoolDbParameterNames.TeacherUserId, teacherUserId);
        chk.Parameters.AddWithValue(SchoolDbParameterNames.NormalizedTeacherUserId2, teacherUserId2 ?? -1);
        chk.Parameters.AddWithValue(SchoolDbParameterNames.NormalizedTeacherUserId3, teacherUserId3 ?? -1);
        // Id is bound as 0 because no class-subject row exists yet whose own id could be passed.
        chk.Parameters.AddWithValue(SchoolDbParameterNames.Id, 0);
        var dup = Convert.ToInt32(await chk.ExecuteScalarAsync() ?? 0);
        if (dup > 0)
            return (false, ClassDataMessages.SKTF17, 0);

        await using var insert = connection.CreateCommand(ClassSubjectSqlQueries.InsertNewClassSubject());
        insert.Parameters.AddWithValue(SchoolDbParameterNames.ClassId, classId);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.SubjectId, subjectId);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.TeacherUserId, teacherUserId);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.NormalizedTeacherUserId2, teacherUserId2 ?? -1);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.NormalizedTeacherUserId3, teacherUserId3 ?? -1);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.WeeklyLessonsCount, weeklyLessonsCount);
        insert.Parameters.AddWithValue(SchoolDbParameterNames.CreatedByUserId, userId);
        // The insert's scalar is returned as the new class-subject id.
        var created = await insert.ExecuteScalarAsync();
        var id = Convert.ToInt32(created);
        return (true, ClassDataMessages.SKTF15, id);
    }
}
