/*
 * Defines the authorized GET endpoint api/regression-tests/list-students, which gives a browser
 * test runner one real student row (ID, full name, number, status) to put into its payloads. Query
 * parameters select one of four lookups, tried in order: an explicit id, a fixture student for
 * purpose=create_individual_fee, the best row for a comma-separated status list, or the best
 * active row, optionally narrowed by a name fragment. Each lookup runs one SELECT limited to a
 * single row on one opened connection. A missing row gives a success response with a null student
 * and a reason code. The permission check on the status filter runs before any database work,
 * except for the fixture lookup without an id.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>
/// Server-side regression test endpoints. All endpoints require a signed-in user.
/// </summary>
[ApiController]
[Route("api/regression-tests")]
[Authorize]
public sealed partial class RegressionTestsController : ControllerBase
{
    /// <summary>
    /// Injected dependencies held for the controller's endpoints; the constructor only assigns
    /// them.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    private readonly StudentService _studentService;
    private readonly ReceiptVoucherService _receiptService;
    private readonly StudentRefundService _refundService;
    private readonly JournalEntryService _journalEntryService;
    private readonly JournalEntryValidationService _journalValidationService;
    private readonly LoginAttemptsTracker _loginTracker;
    private readonly IWebHostEnvironment _env;
    private readonly FeePlanAssignmentService _planAssignmentService;
    private readonly DemoDataSeedService _demoSeeder;
    private readonly DataIntegrityService _integrity;
    private readonly StatementsCrossCheckService _crossCheck;
    private readonly InstitutionSettingsService _institutionSettings;
    private readonly PermissionService _permissions;
    private readonly FeeContractActionsService _feeActions;

    public RegressionTestsController(
        MelroliaConnectionFactory db,
        StudentService studentService,
        ReceiptVoucherService receiptService,
        StudentRefundService refundService,
        JournalEntryService journalEntryService,
        JournalEntryValidationService journalValidationService,
        LoginAttemptsTracker loginTracker,
        IWebHostEnvironment env,
        FeePlanAssignmentService planAssignmentService,
        DemoDataSeedService demoSeeder,
        DataIntegrityService integrity,
        StatementsCrossCheckService crossCheck,
        InstitutionSettingsService institutionSettings,
        PermissionService permissions,
        FeeContractActionsService feeActions)
    {
        _db = db;
        _studentService = studentService;
        _receiptService = receiptService;
        _refundService = refundService;
        _journalEntryService = journalEntryService;
        _journalValidationService = journalValidationService;
        _loginTracker = loginTracker;
        _env = env;
        _planAssignmentService = planAssignmentService;
        _demoSeeder = demoSeeder;
        _integrity = integrity;
        _crossCheck = crossCheck;
        _institutionSettings = institutionSettings;
        _permissions = permissions;
        _feeActions = feeActions;
    }

    // Builds a company-info save request from the current settings, replacing
    // only the institution type.
    private static TeldaLio.Web.Models.SaveCompanyInfoRequest BuildCompanyRequest(
        ExtendedCompanyInfo info, string institutionType)
        => new(
            info.CompanyName, info.CompanyNameEn, info.Address, info.Phone,
            info.Email, info.Website, info.TaxNumber, info.DirectorName,
            info.FinancialOfficerName, info.DefaultAcademicYearID, info.DefaultFiscalYearID,
            info.BaseCurrencyID, info.DefaultLanguage, info.PrintHeaderAr, info.PrintHeaderEn,
            info.PrintFooterAr, info.PrintFooterEn, info.LogoUrl,
            institutionType, null, null, null, null, null, null, null);

    /// <summary>
    /// Lightweight listing endpoint for the browser test runner, which needs a
    /// real <c>StudentID</c> to wire into its payloads.
    /// Returns either an explicit ID, a fixture student for individual fee
    /// creation, or the first matching student by status and name.
    /// </summary>
    [HttpGet("list-students")]
    public async Task<IActionResult> ListStudents()
    {
        // Absent query keys yield empty strings, so the checks below use IsNullOrWhiteSpace rather
        // than null tests.
        var idStr = HttpContext.Request.Query["id"].ToString();
        var statusStr = HttpContext.Request.Query["status"].ToString();
        var nameStr = HttpContext.Request.Query["name_like"].ToString();
        var purpose = HttpContext.Request.Query["purpose"].ToString();

        // Only the fixture lookup without an id skips the permission check;
        // purpose=create_individual_fee&id=5 is still checked and then served by the id branch.
        var individualFeeFixtureOnly =
            string.Equals(purpose, "create_individual_fee", StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(idStr);
        // The refusal returns 403 before the connection is opened, so unauthorized callers cause
        // no database work.
        if (!individualFeeFixtureOnly
            && !CanUseCrossCheckStatusFilter(statusStr))
            return StatusCode(403, new
            {
                success = false,
                error_code = "STUDENT_LISTING_PERMISSION_REQUIRED",
                message_ar = "قائمة المتعلمين المتاحة للتقاطع متاحة للمستخدمين المخولين فقط.",
                message_en = "E2E cross-check student listing is administrative-only."
            });

        // One connection serves whichever branch runs and is disposed when the method returns.
        await using var conn = await _db.OpenAsync();

        // An explicit id takes priority over purpose, status and name, which are ignored on this
        // path.
        if (!string.IsNullOrWhiteSpace(idStr))
        {
            // NumberStyles.Any with the invariant culture accepts forms such as "1,234" as 1234;
            // unparseable text gets a success=false body instead of a query.
            if (!decimal.TryParse(idStr, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var targetId))
                return Json(new { success = false, error_code = "INVALID_STUDENT_ID" });

            const string q = @"
                SELECT StudentID, FirstName, LastName, StudentNumber, Status
                FROM students
                WHERE StudentID = @sid";
            var cnt = new MySqlCommand(q, conn)
                .Set("@sid", targetId);
            await using var reader = await cnt.ExecuteReaderAsync();
            // At most one row can match the key, so only the first read is used.
            if (await reader.ReadAsync())
            {
                return Json(new
                {
                    success = true,
                    student = new
                    {
                        id = Convert.ToDecimal(reader.GetValue(0)),
                        name = $"{reader.GetString(1)} {reader.GetString(2)}",
                        number = reader.GetString(3),
                        status = reader.GetString(4),
                    },
                });
            }
            // A well-formed id with no row still reports success, letting callers tell "not found"
            // from invalid input by the reason code.
            return Json(new
            {
                success = true,
                student = (object?)null,
                reason = "STUDENT_NOT_FOUND",
            });
        }

        if (string.Equals(purpose, "create_individual_fee", StringComparison.Ordinal))
        {
            // Called on the same connection before the fixture lookup, whether or not a fixture
            // student is found.
            await WriteIndividualFeeCreationConfigAsync(conn);
            // Picks the lowest StudentID among active TC_ControlStudent_ rows whose status is
            // active or suspended in either capitalisation.
            const string qCreate = @"
                SELECT StudentID, FirstName, LastName, StudentNumber, Status
                FROM students
                WHERE FirstName LIKE 'TC_ControlStudent_%' AND IsActive = 1
                  AND Status IN ('active','Active','suspended','Suspended')
                ORDER BY StudentID ASC
                LIMIT 1";
            var cntCreate = new MySqlCommand(qCreate, conn);
            await using var readerCreate = await cntCreate.ExecuteReaderAsync();
            if (await readerCreate.ReadAsync())
            {
                return Json(new
                {
                    success = true,
                    student = new
                    {
                        id = Convert.ToDecimal(readerCreate.GetValue(0)),
                        name = $"{readerCreate.GetString(1)} {readerCreate.GetString(2)}",
                        number = readerCreate.GetString(3),
                        status = readerCreate.GetString(4),
                    },
                });
            }
            return Json(new
            {
                success = true,
                student = (object?)null,
                reason = "NO_INDIVIDUAL_FEE_CREATION_STUDENT",
            });
        }

        // Convenience endpoint — default to first Active/Suspended row so the
        // test runner can wire a real existing ID without a seed dependency.
        // TC_CONVENIENCE_* rows are preferred over other fixtures.
        var whereSql = "";
        // Rank 0 goes to TC_CONVENIENCE_ rows, rank 1 to control students and other live rows,
        // rank 2 to the rest. Within a rank, non-control rows sort first because the boolean false
        // is 0, then newer StudentIDs. Example: a live ordinary row and a TC_ControlStudent_ row
        // both rank 1, and the ordinary row wins.
        const string preferOrderSql = @"
            ORDER BY CASE
                WHEN FirstName LIKE 'TC_CONVENIENCE_%' THEN 0
                WHEN FirstName LIKE 'TC_ControlStudent_%' THEN 1
                WHEN IsActive = 1 AND Status IN ('active','Active','suspended','Suspended') THEN 1
                ELSE 2
            END ASC,
            (FirstName LIKE 'TC_ControlStudent_%') ASC,
            StudentID DESC";
        // Base projection; every lookup reads the same five columns in this order, which the
        // GetValue/GetString indexes rely on.
        var sql = """
            SELECT StudentID, FirstName, LastName, StudentNumber, Status
            FROM students
            """;

        if (!string.IsNullOrWhiteSpace(statusStr))
        {
            // Entries are trimmed and lowercased to match the LOWER(Status) comparison, so
            // "Active, Suspended" becomes ["active","suspended"].
            var statuses = statusStr.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.ToLowerInvariant())
                .ToList();
            if (statuses.Count > 0)
            {
                // One named parameter per status, e.g. two statuses give "@st0,@st1".
                var placeholders = string.Join(",", statuses.Select((_, i) => $"@st{i}"));
                // The lone keyword "any" swaps in a fixed filter for live rows, so no status
                // parameters are bound for it.
                if (statuses.Count == 1 && statuses[0] == "any")
                {
                    whereSql = "(FirstName LIKE 'TC_ControlStudent_%' AND IsActive = 1) OR (IsActive = 1 AND LOWER(Status) IN ('active','suspended'))";
                }
                else
                {
                    whereSql = $"LOWER(Status) IN ({placeholders}) AND IsActive = 1";
                }
                // The status path builds and runs its own query and returns from inside this
                // block, so a name_like value is not applied when statuses are given.
                sql += $" WHERE {whereSql}";
                sql += preferOrderSql;
                sql += " LIMIT 1";
                var cmd = new MySqlCommand(sql, conn);
                // Parameters are bound only for the placeholder filter; the "any" filter contains
                // no placeholders.
                if (!(statuses.Count == 1 && statuses[0] == "any"))
                {
                    for (int i = 0; i < statuses.Count; i++)
                    {
                        cmd.Parameters.AddWithValue($"@st{i}", statuses[i]);
                    }
                }
                await using var readerStatus = await cmd.ExecuteReaderAsync();
                if (await readerStatus.ReadAsync())
                {
                    return Json(new
                    {
                        success = true,
                        student = new
                        {
                            id = Convert.ToDecimal(readerStatus.GetValue(0)),
                            name = $"{readerStatus.GetString(1)} {readerStatus.GetString(2)}",
                            number = readerStatus.GetString(3),
                            status = readerStatus.GetString(4),
                        },
                    });
                }
                // Same reason code as the default path, so callers see one "nothing live" outcome
                // for both.
                return Json(new
                {
                    success = true,
                    student = (object?)null,
                    reason = "NO_LIVE_STUDENT_AVAILABLE_FOR_TESTS",
                });
            }
        }
        else
        {
            // No status filter — accept the older (status-agnostic) behaviour for
            // callers that just need *some* StudentID for a synthetic test.
            whereSql = "(FirstName LIKE 'TC_ControlStudent_%' AND IsActive = 1) OR IsActive = 1";
        }

        // The name filter is combined with whatever status-agnostic filter was set above.
        if (!string.IsNullOrWhiteSpace(nameStr))
        {
            var placeholder = "@nameLike";
            // The name condition is appended after the existing filter, which is wrapped in
            // parentheses and joined with AND.
            var existing = string.IsNullOrWhiteSpace(whereSql) ? "" : $"({whereSql}) AND ";
            // The existing filter is parenthesised so its OR does not bind with the AND: (A OR B)
            // AND (name match).
            whereSql = $"{existing}(StudentNumber LIKE {placeholder} OR CONCAT_WS(' ', FirstName, LastName) LIKE {placeholder} OR FirstName LIKE {placeholder})";
            // The query text is rebuilt with the combined WHERE clause, keeping the same
            // projection and preferred ordering.
            sql = $@"
                SELECT StudentID, FirstName, LastName, StudentNumber, Status
                FROM students
                WHERE {whereSql}";
            sql += preferOrderSql;
        }
        else
        {
            // Without a name, only the status-agnostic filter and the preferred ordering apply.
            sql += $" WHERE {whereSql}";
            sql += preferOrderSql;
        }
        // Every default lookup returns the single top-ranked row.
        sql += " LIMIT 1";
        var nameCmd = new MySqlCommand(sql, conn);
        if (!string.IsNullOrWhiteSpace(nameStr))
        {
            // Wrapped in wildcards for a contains-match: "ali" becomes "%ali%", matched against
            // StudentNumber, "FirstName LastName" or FirstName.
            nameCmd.Parameters.AddWithValue("@nameLike", $"%{nameStr}%");
        }
        await using var nameReader = await nameCmd.ExecuteReaderAsync();
        if (await nameReader.ReadAsync())
        {
            return Json(new
            {
                success = true,
                student = new
                {
                    id = Convert.ToDecimal(nameReader.GetValue(0)),
                    name = $"{nameReader.GetString(1)} {nameReader.GetString(2)}",
                    number = nameReader.GetString(3),
                    status = nameReader.GetString(4),
                },
            });
        }
        // No row matched the combined filter; a success body with a null student and a reason is
        // returned rather than an error.
        return Json(new
        {
            success = true,
            student = (object?)null,
            reason = "NO_LIVE_STUDENT_AVAILABLE_FOR_TESTS",
        });
    }
}
