using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>The registry of regression tests and their findings (table regression_tests).</summary>
internal static class RegressionTestDefinitions
{
    internal static class Sql
    {
        public const string ParamFinding = "@finding";

        public const string ListTests = "SELECT TestID, Name, Status, Passed FROM regression_tests ORDER BY TestID";

        /// <summary>A registered test named after a table that exists in this database.</summary>
        public const string TableExists = """
            SELECT r.TestID FROM regression_tests r
            JOIN information_schema.TABLES t ON t.TABLE_SCHEMA = DATABASE() AND t.TABLE_NAME = r.Name
            ORDER BY r.TestID LIMIT 1
            """;

        /// <summary>A registered test named after a column that exists in this database.</summary>
        public const string ColumnExists = """
            SELECT r.TestID FROM regression_tests r
            JOIN information_schema.COLUMNS c ON c.TABLE_SCHEMA = DATABASE() AND c.COLUMN_NAME = r.Name
            ORDER BY r.TestID LIMIT 1
            """;

        public const string FindingExists =
            "SELECT TestID FROM regression_tests WHERE Name = 'system_licenses' AND Status = 'finding' ORDER BY TestID LIMIT 1";

        public const string NextFinding = "SELECT COALESCE(MAX(TestID), 0) + 1 FROM regression_tests";

        public const string InsertFinding =
            "INSERT INTO regression_tests (TestID, Name, Status) VALUES (" + ParamFinding + ", 'system_licenses', 'finding')";
    }
}

public sealed partial class RegressionTestsController : ControllerBase
{
    /// <summary>The test intakes (cohorts) of an academic year and grade (table regression_test_cohorts).</summary>
    private static class Sql
    {
        public const string LoadAcademicYearCode = """
            SELECT CohortID FROM regression_test_cohorts
            WHERE AcademicYearID = @academic_year_id AND GradeID = @grade_id AND CohortID IS NOT NULL
            ORDER BY CandidateID LIMIT 1
            """;

        public const string LoadMaxCohortId =
            "SELECT CohortID + 1 FROM regression_test_cohorts WHERE CohortID IS NOT NULL ORDER BY CohortID DESC LIMIT 1";

        public const string LoadFallbackCohortId = "SELECT COUNT(*) + 1 FROM regression_test_cohorts";

        public const string InsertSuccessCandidate = """
            INSERT INTO regression_test_cohorts (AcademicYearID, GradeID) VALUES (@academic_year_id, @grade_id);
            SELECT COUNT(*) FROM regression_test_cohorts WHERE AcademicYearID = @academic_year_id AND GradeID = @grade_id
            """;

        public const string UpsertCohortIntake = """
            UPDATE regression_test_cohorts SET CohortID = @cohort_id, CandidateCount = @existing_count
            WHERE CandidateID = LAST_INSERT_ID()
            """;
    }

    private JsonResult Json(object? data) => new(data);

    /// <summary>
    /// The cross-check lists only the statuses that the live tests run on (active, suspended, or
    /// the lone "any"); no filter at all is the status-agnostic listing.
    /// </summary>
    private static bool CanUseCrossCheckStatusFilter(string status) =>
        status.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .All(s => s.ToLowerInvariant() is "active" or "suspended" or "any");

    /// <summary>Records in system_settings that the runner's individual fee creation is switched on.</summary>
    private static async Task WriteIndividualFeeCreationConfigAsync(MySqlConnection conn)
    {
        await using var cmd = new MySqlCommand(
            "INSERT INTO system_settings (SettingKey, SettingValue) VALUES (@key, @value) " +
            "ON DUPLICATE KEY UPDATE SettingValue = @value", conn)
            .Set("@key", "RegressionTests.IndividualFeeCreation")
            .Set("@value", "1");
        await cmd.ExecuteNonQueryAsync();
    }
}
