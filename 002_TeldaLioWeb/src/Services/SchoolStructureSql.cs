using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

// The statements, parameter names and messages that the delete paths of SchoolStructureService
// (.2, .5 and .HierarchyDelete) call by name. They act on the tables that the service's create and
// list paths use (Grades, Classes, Sections, class_subjects).

/// <summary>Writes one audit_logs row on the caller's connection (and transaction, when given).</summary>
internal static class SchoolAuditLogger
{
    public static void Write(DbConnection connection, int userId, string action, string entity, int entityId, string notes, DbTransaction? tx = null)
    {
        using var cmd = connection.CreateCommand("INSERT INTO audit_logs (user_id, action_name, entity_name, entity_id, notes) VALUES (@u, @a, @e, @id, @n);", tx);
        cmd.Parameters.AddWithValue("@u", userId);
        cmd.Parameters.AddWithValue("@a", action);
        cmd.Parameters.AddWithValue("@e", entity);
        cmd.Parameters.AddWithValue("@id", entityId.ToString());
        cmd.Parameters.AddWithValue("@n", notes);
        cmd.ExecuteNonQuery();
    }
}

internal static class SchoolGradeStructureSql
{
    public const string SoftDeleteGrade = "UPDATE Grades SET IsDeleted=1, Status=0, UpdatedAt=NOW(), UpdatedBy=@uid WHERE GradeID=@id;";
}

internal static class SchoolSectionStructureSql
{
    public const string SelectGradeIdForSection = "SELECT GradeID FROM Sections WHERE SectionID=@id;";
    public const string SoftDeleteSection = "UPDATE Sections SET IsDeleted=1, Status=0, UpdatedAt=NOW(), UpdatedBy=@uid WHERE SectionID=@gsid;";
}

internal static class GradeSectionStructureErrorMessages
{
    public const string GradeDeleted = "Grade deleted.";
    public const string SectionDeleted = "Section deleted.";
    public static string GradeHasActiveAllocationsThisYear() => "The grade still has classes, so it was deactivated instead of deleted.";
    public static string SectionHasActiveAllocationsThisYear() => "The section still has enrolments, so it was deactivated instead of deleted.";
}

internal static class SchoolDbParameterNames
{
    public const string Id = "@id";
    public const string ClassId = "@classId";
    public const string UpdatedByUserId = "@updatedBy";
}

internal static class ClassSqlQueries
{
    public static string GetClassYearId() => "SELECT AcademicYearID FROM Classes WHERE ClassID=@id;";
    public static string SoftDeleteClassIfEmpty() => "UPDATE Classes SET IsDeleted=1, Status=0, UpdatedAt=NOW(), UpdatedBy=@updatedBy WHERE ClassID=@classId;";
    public static string DeleteClassById() => "DELETE FROM Classes WHERE ClassID=@classId;";
}

internal static class ClassSubjectSqlQueries
{
    public static string GetClassSubjectClassId() => "SELECT ClassID FROM class_subjects WHERE ClassSubjectID=@id;";
    public static string SoftDeleteClassSubject() => "UPDATE class_subjects SET IsActive=0, UpdatedBy=@updatedBy WHERE ClassSubjectID=@id;";
}

internal static class ClassDataMessages
{
    public const string ClassDeactivatedWithSections = "The class still has sections, so it was deactivated instead of deleted.";
    public const string ClassDeleted = "Class deleted.";
    public const string ClassSubjectNotFound = "Class subject not found.";
    public const string ClassSubjectRemoved = "Class subject removed.";
}

/// <summary>Outcome of removing a subject from a class.</summary>
public sealed record DeleteClassSubjectResult(bool Success, string Message);
