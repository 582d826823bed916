namespace TeldaLio.Web.Services.School;

// Fragments of the subject-catalogue search (SubjectService.SearchAsync): its WHERE head and its
// ORDER BY columns, over subject_catalog s, academic_stages stg and academic_stage_grade_units cgu.

internal static class SchoolExportScope
{
    /// <summary>Opens the WHERE clause with the subject's stage; the caller appends the next
    /// condition directly.</summary>
    public static string SubjectInStageWhere(string stageColumn) => $"WHERE {stageColumn} IS NOT NULL AND ";
}

internal static class SubjectOrdering
{
    /// <summary>Stage, then grade unit order.</summary>
    public static string ColOrderSql(string stage, string gradeUnit, string subject) =>
        $"{stage}.stage_id, COALESCE({gradeUnit}.order_index, 0)";

    /// <summary>Within a grade unit, the subject's own display order.</summary>
    public static string DisplaySql(string gradeUnit, string subject) => $"{subject}.display_order";

    /// <summary>Early primary grades list subjects by display order, then code.</summary>
    public static string ColOrderSqlPrimary(string subject) => $"{subject}.display_order";
    public static string DisplaySqlPrimary(string subject) => $"{subject}.subject_code";
}
