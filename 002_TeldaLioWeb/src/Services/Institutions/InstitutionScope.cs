namespace TeldaLio.Web.Services.Institutions;

/// <summary>
/// The tenant scope: one company row, and one institution type behind it.
/// The type lives in CompanyInfo.InstitutionType.
/// </summary>
public static class InstitutionScope
{
    /// <summary>
    /// The current type, read from the company row. When none is recorded it
    /// collapses to "School".
    /// </summary>
    public const string CurrentTypeSql =
        "COALESCE(NULLIF((SELECT ci.InstitutionType FROM companyinfo ci ORDER BY ci.CompanyID LIMIT 1), ''), 'School')";

    /// <summary>The fee item alias that the fee item list is scoped by.</summary>
    public const string FeeItem = "fi";

    /// <summary>The company row and its type, as a new row records the institution it belongs to.</summary>
    public const string LinkedId = "(SELECT ci.CompanyID FROM companyinfo ci ORDER BY ci.CompanyID LIMIT 1)";
    public const string LinkedCode = CurrentTypeSql;

    /// <summary>
    /// A predicate pinning a row to the current institution type. A row
    /// without a type of its own counts for every type.
    /// </summary>
    public static string Sql(string alias) =>
        $"({alias}.InstitutionType = {CurrentTypeSql} OR {alias}.InstitutionType IS NULL)";

    /// <summary>The alias that the subject-catalogue search scopes: its subject row.</summary>
    public static string Current() => "s";

    /// <summary>
    /// Scopes a row to the current institution type and to the stages its
    /// school level runs.
    /// </summary>
    public static string StageSql(string alias) =>
        $" AND (COALESCE({Sql(alias)} AND {SchoolLevels.StageWithinLevelSql(alias)}, 1) = 1)";
}
