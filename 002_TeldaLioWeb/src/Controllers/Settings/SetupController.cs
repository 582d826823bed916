/*
 * Serves the first-run setup wizard through two anonymous endpoints: one reports how far the
 * database has been configured, the other performs the whole setup inside one MySQL transaction.
 * RunSetup checks the completion flag, requires a loopback caller and validates the request before
 * it opens the transaction. It then writes in a fixed order: admin user, base currency and company
 * info, fiscal and academic years, optional settings, classes or courses, fee items with billing
 * plans, and last the completion flag. The user id resolved in the first step is stamped as
 * creator on later rows, and the academic-year id is read back by name after its insert.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Institutions;
using MySqlConnector;
using BCrypt.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

[ApiController]
[Route("api/settings")]
public sealed class SetupController : ControllerBase
{
    /// <summary>
    /// Creates a new MySQL connection for each request; both endpoints open and dispose their own
    /// connection.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Resolves the signed-in user id and enforces the system-admin check when setup is run by a
    /// logged-in caller.
    /// </summary>
    private readonly PermissionService _permissions;

    public SetupController(MelroliaConnectionFactory db, PermissionService permissions)
    {
        _db = db;
        _permissions = permissions;
    }

    /// <summary>
    /// Returned both in the status payload and in the 403 body from RunSetup, so the frontend shows
    /// the same text in both places.
    /// </summary>
    internal const string ServerOnlyMessage =
        "لم يُهيَّأ النظام بعد. أكمل الإعداد الأول من جهاز الخادم نفسه (افتح «دقيق» من قائمة ابدأ على الخادم)، ثم ادخل من هذا الجهاز.";

    /// <summary>
    /// Decides "server machine" purely from the connection's remote address, so it reflects
    /// whatever address ASP.NET Core reports for the socket.
    /// </summary>
    internal static bool IsServerMachine(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        if (ip == null) return true;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return System.Net.IPAddress.IsLoopback(ip);
    }

    // ── Setup status for the frontend ──────
    [AllowAnonymous]
    [HttpGet("setup-status")]
    public async Task<IActionResult> GetSetupStatus()
    {
        // The outer try only guards opening the connection; if that fails, the catch below reports
        // an unconfigured system instead of an error status.
        try
        {
            await using var connection = _db.CreateConnection();
            await connection.OpenAsync();

            var setupCompleted = false;
            var hasCompanyInfo = false;
            var hasAcademicYears = false;
            var hasFiscalYears = false;

            // Each probe has its own try, so a missing table or failed query only leaves that one
            // flag false and logs it, while the remaining probes still run on the same open
            // connection.
            try
            {
                await using var cmd = new MySqlCommand(SetupSql.CheckSetupCompleted, connection);
                var val = await cmd.ExecuteScalarAsync();
                // The flag counts as set only when the scalar's text is exactly "1"; null, DBNull
                // (text "") or any other value leaves it false.
                setupCompleted = val is not null && val.ToString() == "1";
            }
            catch (Exception ex) { Console.Error.WriteLine($"[setup-status] setup_completed read ({SetupSql.Schema.AppConfig}): {ex.Message}"); }
            try
            {
                await using var cmd = new MySqlCommand(SetupSql.CheckCompanyInfo, connection);
                // Convert.ToInt32 turns the COUNT scalar into an int; a count of 0 means no row
                // exists and the flag stays false.
                hasCompanyInfo = Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
            }
            catch (Exception ex) { Console.Error.WriteLine($"[setup-status] company_info count ({SetupSql.Schema.CompanyInfo}): {ex.Message}"); }
            try
            {
                await using var cmd = new MySqlCommand(SetupSql.CheckAcademicYears, connection);
                hasAcademicYears = Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
            }
            catch (Exception ex) { Console.Error.WriteLine($"[setup-status] academic_year count ({SetupSql.Schema.AcademicYear}): {ex.Message}"); }
            try
            {
                await using var cmd = new MySqlCommand(SetupSql.CheckFiscalYears, connection);
                hasFiscalYears = Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
            }
            catch (Exception ex) { Console.Error.WriteLine($"[setup-status] fiscal_year count ({SetupSql.Schema.FiscalYear}): {ex.Message}"); }

            // Setup is reported complete only when the stored flag and all three data checks
            // agree, so a flag set on a database whose company, academic-year or fiscal-year rows
            // are missing still sends the wizard back.
            return Ok(new
            {
                isSetupCompleted = setupCompleted && hasCompanyInfo && hasAcademicYears && hasFiscalYears,
                hasCompanyInfo,
                hasAcademicYears,
                hasFiscalYears,
                isFromServerMachine = IsServerMachine(HttpContext),
                serverOnlyMessage = ServerOnlyMessage,
            });
        }
        catch
        {
            // This fallback payload omits isFromServerMachine and serverOnlyMessage, so the
            // frontend must tolerate those fields being absent.
            return Ok(new
            {
                isSetupCompleted = false,
                hasCompanyInfo = false,
                hasAcademicYears = false,
                hasFiscalYears = false,
            });
        }
    }

    // ── First-run setup ────────────────────
    [AllowAnonymous]
    [HttpPost("setup")]
    public async Task<IActionResult> RunSetup([FromBody] SetupRequest request)
    {
        // Order matters below: the completion check comes first, so a second call on a finished
        // system gets 409 even from a remote machine, before the 403 check.
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // Check if already setup
        await using (var checkCmd = new MySqlCommand(SetupSql.ReadSetupCompleted, connection))
        {
            // Read outside the transaction opened later; the flag is only written at the end of a
            // successful run.
            var result = await checkCmd.ExecuteScalarAsync();
            if (result?.ToString() == "1")
                return Conflict(new { error = "تم إعداد النظام مسبقاً" });
        }

        // Setup runs from the server machine only; a signed-in caller must also
        // be a system administrator, and an anonymous one must supply admin credentials.
        if (!IsServerMachine(HttpContext))
            return StatusCode(StatusCodes.Status403Forbidden,
                new { error = ServerOnlyMessage, serverOnly = true });
        // A positive id means a signed-in caller, who must pass the system-admin check for
        // "settings.manage"; its result is not inspected here.
        var userId = _permissions.GetUserId(HttpContext);
        if (userId > 0)
            await _permissions.EnsureSystemAdminAsync(userId, "settings.manage");
        else
        {
            // An anonymous caller has no other identity, so admin credentials become mandatory; a
            // signed-in caller may leave them blank and keep their own id.
            if (string.IsNullOrWhiteSpace(request.AdminUserName))
                return BadRequest(new { error = "USERNAME_REQUIRED" });
            if (string.IsNullOrWhiteSpace(request.AdminPassword))
                return BadRequest(new { error = "PASSWORD_REQUIRED" });
        }

        // Password strength is only checked when both fields are filled; the trimmed user name is
        // passed, matching the name that is stored later.
        if (!string.IsNullOrWhiteSpace(request.AdminUserName) &&
            !string.IsNullOrWhiteSpace(request.AdminPassword))
        {
            try { UsersManagementService.ValidatePasswordStrength(request.AdminPassword, request.AdminUserName.Trim()); }
            catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        }

        if (string.IsNullOrWhiteSpace(request.InstitutionName))
            return BadRequest(new { error = "INSTITUTION_NAME_REQUIRED" });

        if (string.IsNullOrWhiteSpace(request.FiscalYearName))
            return BadRequest(new { error = "FISCAL_YEAR_NAME_REQUIRED" });
        if (string.IsNullOrWhiteSpace(request.AcademicYearName))
            return BadRequest(new { error = "ACADEMIC_YEAR_NAME_REQUIRED" });
        // Dates are rejected when the start year is before 2000 or the end is not strictly after
        // the start; for example 2024-09-01 to 2024-09-01 fails because equal dates count as
        // invalid.
        if (request.FiscalYearStartDate.Year < 2000 || request.FiscalYearEndDate <= request.FiscalYearStartDate)
            return BadRequest(new { error = "FISCAL_YEAR_DATES_INVALID" });
        if (request.AcademicYearStartDate.Year < 2000 || request.AcademicYearEndDate <= request.AcademicYearStartDate)
            return BadRequest(new { error = "ACADEMIC_YEAR_DATES_INVALID" });

        string instType;
        // The returned type string, not the raw request value, is used from here on for the
        // school-level branch, the company row and the profile lookup.
        try { instType = InstitutionSettingsService.RequireKnownInstitutionType(request.InstitutionType); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        // Only a school carries a school level.
        string? schoolLevel = null;
        // A blank level is allowed and still goes through Normalize; a non-blank level that
        // SchoolLevels does not know is rejected. For any other institution type schoolLevel stays
        // null and no level is stored.
        if (instType == InstitutionTypes.School)
        {
            if (!string.IsNullOrWhiteSpace(request.SchoolLevel)
                && !SchoolLevels.IsKnown(request.SchoolLevel))
                return BadRequest(new { error = "SCHOOL_LEVEL_INVALID" });
            schoolLevel = SchoolLevels.Normalize(request.SchoolLevel);
        }

        // The root is trimmed once and that trimmed value is both validated here and written in
        // step 5b; a blank root skips both.
        var archiveRoot = request.ArchiveRoot?.Trim();
        if (!string.IsNullOrWhiteSpace(archiveRoot))
        {
            try { StudentArchiveService.ValidateRoot(archiveRoot); }
            catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        }

        // Every write below passes this transaction; the catch at the end rolls it back and
        // rethrows, so a failure at any step leaves none of the earlier setup rows committed.
        await using var tx = await connection.BeginTransactionAsync();
        try
        {
            // ── 1. Admin user (if creds provided) ──
            if (!string.IsNullOrWhiteSpace(request.AdminUserName) &&
                !string.IsNullOrWhiteSpace(request.AdminPassword))
            {
                // A blank full name gets a fixed default display name; the password is hashed with
                // BCrypt before it reaches SQL, so only the hash is stored.
                var newAdminUserName = request.AdminUserName.Trim();
                var newAdminFullName = string.IsNullOrWhiteSpace(request.AdminFullName) ? "مدير النظام" : request.AdminFullName.Trim();
                var passwordHash = BCrypt.Net.BCrypt.HashPassword(request.AdminPassword);

                await using (var checkAdmin = new MySqlCommand(SetupSql.FindAdminUser, connection, tx))
                {
                    var res = await checkAdmin.ExecuteScalarAsync();
                    // When an admin row already exists its user name, full name and password hash
                    // are overwritten instead of adding a second admin, and its id becomes the
                    // creator id for all later rows.
                    if (res is not null && res != DBNull.Value)
                    {
                        // An admin already exists: take over its credentials.
                        userId = Convert.ToInt32(res);
                        await using var updateCmd = new MySqlCommand(SetupSql.UpdateAdminUser, connection, tx);
                        updateCmd.Parameters.AddWithValue("@UserName", newAdminUserName);
                        updateCmd.Parameters.AddWithValue("@FullName", newAdminFullName);
                        updateCmd.Parameters.AddWithValue("@Password", passwordHash);
                        updateCmd.Parameters.AddWithValue("@createdby", userId);
                        await updateCmd.ExecuteNonQueryAsync();
                    }
                    else
                    {
                        // When no admin role row is found, the role id falls back to 1; the new
                        // user's id comes from the scalar returned by the insert statement.
                        await using var roleCmd = new MySqlCommand(SetupSql.FindAdminRole, connection, tx);
                        var roleRaw = await roleCmd.ExecuteScalarAsync();
                        var roleId = roleRaw is not null && roleRaw != DBNull.Value ? Convert.ToInt32(roleRaw) : 1;

                        await using var adminCmd = new MySqlCommand(SetupSql.CreateAdminUser, connection, tx);
                        adminCmd.Parameters.AddWithValue("@UserName", newAdminUserName);
                        adminCmd.Parameters.AddWithValue("@FullName", newAdminFullName);
                        adminCmd.Parameters.AddWithValue("@Password", passwordHash);
                        adminCmd.Parameters.AddWithValue("@roleId", roleId);
                        userId = Convert.ToInt32(await adminCmd.ExecuteScalarAsync());
                    }
                }
            }
            else if (userId <= 0)
            {
                await using var fallbackCmd = new MySqlCommand(SetupSql.FindFallbackUserId, connection, tx);
                var fallbackRaw = await fallbackCmd.ExecuteScalarAsync();
                userId = fallbackRaw is not null && fallbackRaw != DBNull.Value ? Convert.ToInt32(fallbackRaw) : 1;
            }

            // ── 2. Base currency ──────────────────
            var baseCurrencyId = request.BaseCurrencyID;
            // A positive requested currency id is kept and only its name is looked up; if that
            // lookup returns null the default name remains. Otherwise the first row of the
            // default-currency query supplies both id and name, and when that query returns no row
            // the requested id and default name are kept unchanged.
            string? baseCurrencyName = SetupSql.DefaultCurrencyName;
            if (baseCurrencyId > 0)
            {
                await using var currencyNameCmd = new MySqlCommand(SetupSql.SelectCurrencyName, connection, tx);
                currencyNameCmd.Parameters.AddWithValue("@id", baseCurrencyId);
                var nameRaw = await currencyNameCmd.ExecuteScalarAsync();
                if (nameRaw != null)
                    baseCurrencyName = nameRaw.ToString();
            }
            else
            {
                await using var currencyCmd = new MySqlCommand(SetupSql.SelectDefaultCurrency, connection, tx);
                await using var reader = await currencyCmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    baseCurrencyId = reader.GetInt32(0);
                    baseCurrencyName = reader.GetString(1);
                }
                // The reader is closed explicitly because the connection cannot run the next
                // command while a data reader is still open on it.
                await reader.CloseAsync();
            }

            // ── 3. Update company info ────────────
            await using var companyCmd = new MySqlCommand(SetupSql.UpdateCompanyInfo, connection, tx);
            // Optional contact fields that are null are stored as empty strings; the institution
            // type title comes from the same profile registry used again in step 6.
            companyCmd.Parameters.AddWithValue("@name", request.InstitutionName.Trim());
            companyCmd.Parameters.AddWithValue("@Address", request.Address?.Trim() ?? "");
            companyCmd.Parameters.AddWithValue("@Phone", request.Phone?.Trim() ?? "");
            companyCmd.Parameters.AddWithValue("@Email", request.Email?.Trim() ?? "");
            companyCmd.Parameters.AddWithValue("@BaseCurrencyID", baseCurrencyId);
            companyCmd.Parameters.AddWithValue("@BaseCurrencyName", baseCurrencyName);
            companyCmd.Parameters.AddWithValue("@InstitutionType", instType);
            companyCmd.Parameters.AddWithValue("@InstitutionTypeTitle", InstitutionProfileRegistry.Get(instType).TitleAr);
            await companyCmd.ExecuteNonQueryAsync();

            // ── 4. Fiscal year: update by name, else create ──
            await using var fyCmd = new MySqlCommand(SetupSql.UpdateFiscalYear, connection, tx);
            fyCmd.Parameters.AddWithValue("@name", request.FiscalYearName.Trim());
            fyCmd.Parameters.AddWithValue("@start", request.FiscalYearStartDate);
            fyCmd.Parameters.AddWithValue("@end", request.FiscalYearEndDate);
            // The update matches the fiscal year by name; when it affects zero rows no such year
            // exists yet, so the same trimmed name and dates are inserted instead.
            if (await fyCmd.ExecuteNonQueryAsync() == 0)
            {
                await using var insertFyCmd = new MySqlCommand(SetupSql.InsertFiscalYear, connection, tx);
                insertFyCmd.Parameters.AddWithValue("@name", request.FiscalYearName.Trim());
                insertFyCmd.Parameters.AddWithValue("@start", request.FiscalYearStartDate);
                insertFyCmd.Parameters.AddWithValue("@end", request.FiscalYearEndDate);
                await insertFyCmd.ExecuteNonQueryAsync();
            }

            // ── 5. Create academic year ───────────
            await using var ayCmd = new MySqlCommand(SetupSql.InsertAcademicYear, connection, tx);
            // The name is trimmed here and trimmed again in FindAcademicYearIdAsync, so the later
            // id lookups by name match this row.
            ayCmd.Parameters.AddWithValue("@academicyearname", request.AcademicYearName.Trim());
            ayCmd.Parameters.AddWithValue("@start", request.AcademicYearStartDate);
            ayCmd.Parameters.AddWithValue("@end", request.AcademicYearEndDate);
            ayCmd.Parameters.AddWithValue("@createdby", userId);
            await ayCmd.ExecuteNonQueryAsync();

            // Revenue recognition policy: accrual when asked for, otherwise per term.
            await using var policyCmd = new MySqlCommand(SetupSql.UpdateAcademicYearRevenuePolicy, connection, tx);
            // Only an exact match with the accrual constant selects accrual; null, blank or any
            // other text falls back to the term policy.
            policyCmd.Parameters.AddWithValue("@policy",
                request.RevenueRecognitionPolicy == InstitutionProfile.AccrualPolicy
                    ? InstitutionProfile.AccrualPolicy
                    : RevenuePolicies.Term);
            policyCmd.Parameters.AddWithValue("@createdby", userId);
            await policyCmd.ExecuteNonQueryAsync();

            // ── 5b. Archive root ──────────────────
            if (!string.IsNullOrWhiteSpace(archiveRoot))
            {
                await using var archiveCmd = new MySqlCommand(SetupSql.SetArchiveRoot, connection, tx);
                archiveCmd.Parameters.AddWithValue("@root", archiveRoot);
                archiveCmd.Parameters.AddWithValue("@createdby", userId);
                await archiveCmd.ExecuteNonQueryAsync();
            }

            // ── 5c. Supplies module on/off ────────────────────────────
            if (request.SuppliesEnabled is { } s)
            {
                // Written only when the request carries a value; a null SuppliesEnabled leaves the
                // stored setting as it was.
                await using var supCmd = new MySqlCommand(SetupSql.SetSuppliesEnabled, connection, tx);
                // true is stored as the text "1", false as the SetupSql.False value.
                supCmd.Parameters.AddWithValue("@val", s ? "1" : SetupSql.False);
                supCmd.Parameters.AddWithValue("@createdby", userId);
                await supCmd.ExecuteNonQueryAsync();
            }

            // ── 6. Classes or courses ─────────────
            var profile = InstitutionProfileRegistry.Get(instType);
            // These counters feed the response and count only rows created here; reused classes,
            // courses or fees are not counted.
            var createdClasses = 0;
            var createdDivisions = 0;
            var createdCourses = 0;

            // The institution profile decides the branch: flat-class structures turn every entered
            // class into a course, and every other structure builds classes with sections. An
            // empty or null list skips both.
            if (request.Classes is { Count: > 0 } && profile.Wizard.StructureKind == InstitutionStructureKind.FlatClasses)
            {
                // Each entered class is created as a course.
                var ayIdCreate = await FindAcademicYearIdAsync(connection, tx, request.AcademicYearName);
                // The set is case-insensitive, so an existing code "cls01" also blocks "CLS01";
                // codes already in the table are loaded once and then extended as each row is
                // inserted.
                var usedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await using (var codeCmd = new MySqlCommand(SetupSql.SelectCourseCodes, connection, tx))
                {
                    await using var reader = await codeCmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                        usedCodes.Add(reader.GetString(0));
                }

                foreach (var cls in request.Classes)
                {
                    // Blank class names are skipped silently rather than rejected.
                    if (string.IsNullOrWhiteSpace(cls.ClassName)) continue;

                    var courseName = cls.ClassName.Trim();

                    // Skip if already exists
                    await using (var checkCourseInfoCmd = new MySqlCommand(SetupSql.CheckCourseInfoByName, connection, tx))
                    {
                        checkCourseInfoCmd.Parameters.AddWithValue("@name", courseName);
                        var checkResult = Convert.ToInt32(await checkCourseInfoCmd.ExecuteScalarAsync());
                        // A course whose name already exists is neither created nor counted, which
                        // lets the wizard be re-submitted without duplicating courses.
                        if (checkResult > 0) continue;
                    }

                    // Course codes come from CourseCodes.NextFree; the code is added to usedCodes
                    // after the insert so the next entered class cannot receive the same code.
                    var code = CourseCodes.NextFree(usedCodes);

                    await using var courseCmd = new MySqlCommand(SetupSql.InsertCourseInfo, connection, tx);
                    // A missing academic year (id 0) stores NULL on the course instead of failing,
                    // unlike the class branch below, which creates nothing without a year.
                    courseCmd.Parameters.AddWithValue("@ayId", ayIdCreate > 0 ? ayIdCreate : DBNull.Value);
                    courseCmd.Parameters.AddWithValue("@code", code);
                    courseCmd.Parameters.AddWithValue("@name", courseName);
                    courseCmd.Parameters.AddWithValue("@createdby", userId);
                    await courseCmd.ExecuteNonQueryAsync();
                    usedCodes.Add(code);
                    createdCourses++;
                }
            }
            else if (request.Classes is { Count: > 0 })
            {
                // Looks up by name the academic year inserted in step 5; the read goes through the
                // same transaction, so the uncommitted insert is visible.
                var ayIdCreate = await FindAcademicYearIdAsync(connection, tx, request.AcademicYearName);
                if (ayIdCreate > 0)
                {
                    // Class codes are collected only for this academic year, so a code used in
                    // another year does not block reuse here.
                    var usedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    await using (var codeCmd = new MySqlCommand(SetupSql.SelectAcademicYearClassCode, connection, tx))
                    {
                        codeCmd.Parameters.AddWithValue("@ayId", ayIdCreate);
                        await using var reader = await codeCmd.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                            usedCodes.Add(reader.GetString(0));
                    }

                    var sectionNames = SetupSql.SectionNames;

                    foreach (var cls in request.Classes)
                    {
                        if (string.IsNullOrWhiteSpace(cls.ClassName)) continue;

                        var className = cls.ClassName.Trim();

                        // Reuse the class if this year already has one by that name.
                        int classId;
                        // An existing class of the same name in this year is reused: no new class
                        // row is created, but its sections are still inserted below.
                        await using (var findClassCmd = new MySqlCommand(SetupSql.FindClassByName, connection, tx))
                        {
                            findClassCmd.Parameters.AddWithValue("@ayId", ayIdCreate);
                            findClassCmd.Parameters.AddWithValue("@name", className);
                            var found = await findClassCmd.ExecuteScalarAsync();
                            classId = found is null or DBNull ? 0 : Convert.ToInt32(found);
                        }

                        if (classId == 0)
                        {
                            // Grade resolution has a priority order: an explicit GradeID wins,
                            // then a lookup by GradeCode, then a lookup by the class name within
                            // the stage scope; if all fail the class is stored with a NULL grade.
                            int? gradeId = cls.GradeID;
                            if (!gradeId.HasValue && !string.IsNullOrWhiteSpace(cls.GradeCode))
                            {
                                await using var gradeIdCmd = new MySqlCommand(SetupSql.SelectGradeIdByCode, connection, tx);
                                gradeIdCmd.Parameters.AddWithValue("@code", cls.GradeCode.Trim());
                                var idRaw = await gradeIdCmd.ExecuteScalarAsync();
                                if (idRaw != null && idRaw is not DBNull)
                                    gradeId = Convert.ToInt32(idRaw);
                            }

                            // Otherwise look the grade up by the class name within the stage.
                            if (!gradeId.HasValue)
                            {
                                // The query text is built from three parts, the base grade-by-name
                                // select, the stage filter from InstitutionScope for the grade
                                // table, and an ordering, so ExecuteScalar returns the first row
                                // of that ordering.
                                await using var gradeCmd = new MySqlCommand(
                                    SetupSql.SelectGradeIdByName + InstitutionScope.StageSql(SetupSql.Schema.Grade) + SetupSql.GradeScopeOrder,
                                    connection, tx);
                                gradeCmd.Parameters.AddWithValue("@name", className);
                                var idRaw = await gradeCmd.ExecuteScalarAsync();
                                if (idRaw != null && idRaw is not DBNull)
                                    gradeId = Convert.ToInt32(idRaw);
                            }

                            // Codes use two-digit padding; with CLS01 and CLS02 already used this
                            // returns CLS03, and past 99 the number simply grows to CLS100.
                            var code = NextFreeCode("CLS", 2, usedCodes);

                            await using var insertCmd = new MySqlCommand(SetupSql.InsertClass, connection, tx);
                            insertCmd.Parameters.AddWithValue("@ayId", ayIdCreate);
                            insertCmd.Parameters.AddWithValue("@gradeId", gradeId.HasValue ? gradeId.Value : DBNull.Value);
                            insertCmd.Parameters.AddWithValue("@code", code);
                            insertCmd.Parameters.AddWithValue("@name", className);
                            insertCmd.Parameters.AddWithValue("@capacity", cls.Capacity.HasValue ? cls.Capacity.Value : DBNull.Value);
                            insertCmd.Parameters.AddWithValue("@createdby", userId);
                            classId = Convert.ToInt32(await insertCmd.ExecuteScalarAsync());
                            usedCodes.Add(code);
                            createdClasses++;
                        }

                        // Sections of the class: at least one, at most twenty.
                        var sectionCount = Math.Clamp(cls.SectionCount <= 0 ? 1 : cls.SectionCount, 1, 20);
                        // The count is clamped after mapping non-positive values to 1: 0 or -3
                        // gives 1 section, 5 gives 5, 25 gives 20. Each section gets code prefix
                        // plus its 1-based index and the name at position i of
                        // SetupSql.SectionNames.
                        for (var i = 0; i < sectionCount; i++)
                        {
                            await using var divisionCmd = new MySqlCommand(SetupSql.InsertDivision, connection, tx);
                            divisionCmd.Parameters.AddWithValue("@classId", classId);
                            divisionCmd.Parameters.AddWithValue("@code", SetupSql.SectionCodePrefix + (i + 1).ToString(SetupSql.SectionCodeFormat));
                            divisionCmd.Parameters.AddWithValue("@name", sectionNames[i]);
                            divisionCmd.Parameters.AddWithValue("@capacity", cls.Capacity.HasValue ? cls.Capacity.Value : DBNull.Value);
                            divisionCmd.Parameters.AddWithValue("@createdby", userId);
                            // Adds the affected-row count reported by the insert rather than a
                            // fixed 1, so the total reflects what the database reports.
                            createdDivisions += await divisionCmd.ExecuteNonQueryAsync();
                        }
                    }
                }
            }

            // ── 7. Create fee items ───────────────
            var createdFeeItems = 0;
            // createdFeeLines counts the billing-plan lines inserted and is returned as
            // billSetupsCreated.
            var createdFeeLines = 0;
            if (request.FeeItems is { Count: > 0 })
            {
                // The year id may be 0 here; fee items are still created, but the billing-plan
                // part below is then skipped for each item.
                var ayId = await FindAcademicYearIdAsync(connection, tx, request.AcademicYearName);
                var usedFeeCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                await using (var codeCmd = new MySqlCommand(SetupSql.SelectFeeItemCodes, connection, tx))
                {
                    await using var reader = await codeCmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                        usedFeeCodes.Add(reader.GetString(0));
                }

                foreach (var item in request.FeeItems)
                {
                    // Items with a blank name or an amount of zero or less are skipped without an
                    // error.
                    if (string.IsNullOrWhiteSpace(item.FeeName) || item.Amount <= 0) continue;

                    var feeName = item.FeeName.Trim();

                    // A fee of the same name is reused and gets the new amount.
                    int feeItemId;
                    // Fee items are matched by name only, regardless of academic year; a match
                    // reuses the item and updates its amount.
                    await using (var check = new MySqlCommand(SetupSql.FindFeeItemByName, connection, tx))
                    {
                        check.Parameters.AddWithValue("@name", feeName);
                        var existingId = await check.ExecuteScalarAsync();
                        feeItemId = existingId is null or DBNull ? 0 : Convert.ToInt32(existingId);
                    }

                    // New items get a three-digit code such as FD001 and are then handed to
                    // FeeItemService so their default accounts are filled inside the same
                    // transaction; reused items are left with their existing accounts.
                    if (feeItemId == 0)
                    {
                        var code = NextFreeCode("FD", 3, usedFeeCodes);

                        await using var fltCmd = new MySqlCommand(SetupSql.InsertFeeItem, connection, tx);
                        fltCmd.Parameters.AddWithValue("@code", code);
                        fltCmd.Parameters.AddWithValue("@name", feeName);
                        fltCmd.Parameters.AddWithValue("@amount", item.Amount);
                        fltCmd.Parameters.AddWithValue("@createdby", userId);
                        feeItemId = Convert.ToInt32(await fltCmd.ExecuteScalarAsync());
                        usedFeeCodes.Add(code);

                        // A new fee gets its category's default accounts.
                        await TeldaLio.Web.Services.FeeItemService.FillDefaultAccountsAsync(
                            connection, tx, feeItemId);
                        createdFeeItems++;
                    }
                    else
                    {
                        await using var amountCmd = new MySqlCommand(SetupSql.UpdateFeeItemAmount, connection, tx);
                        amountCmd.Parameters.AddWithValue("@amount", item.Amount);
                        amountCmd.Parameters.AddWithValue("@id", feeItemId);
                        await amountCmd.ExecuteNonQueryAsync();
                    }

                    // Without an academic year there is nothing to attach a billing plan to, so
                    // the item is done at this point.
                    if (ayId <= 0) continue;

                    // One billing plan per fee name and academic year.
                    await using (var bsCheck = new MySqlCommand(SetupSql.CheckBillSetupByName, connection, tx))
                    {
                        // An existing plan of the same name in this year skips the whole plan and
                        // its line, so the new amount reaches the fee item but not the existing
                        // plan's lines.
                        bsCheck.Parameters.AddWithValue("@ayId", ayId);
                        bsCheck.Parameters.AddWithValue("@name", feeName);
                        if (Convert.ToInt32(await bsCheck.ExecuteScalarAsync()) > 0) continue;
                    }

                    // The new plan's id is read from the insert's scalar and links the single line
                    // inserted next.
                    await using var bsInsert = new MySqlCommand(SetupSql.InsertBillSetup, connection, tx);
                    bsInsert.Parameters.AddWithValue("@ayId", ayId);
                    bsInsert.Parameters.AddWithValue("@name", feeName);
                    bsInsert.Parameters.AddWithValue("@createdby", userId);
                    var billSetupId = Convert.ToInt32(await bsInsert.ExecuteScalarAsync());

                    await using var bsLine = new MySqlCommand(SetupSql.InsertBillSetupLine, connection, tx);
                    bsLine.Parameters.AddWithValue("@billSetupId", billSetupId);
                    bsLine.Parameters.AddWithValue("@feeItemId", feeItemId);
                    bsLine.Parameters.AddWithValue("@amount", item.Amount);
                    // Installments below 1 become 1, and a blank due policy becomes
                    // FirstDayOfMonth; a given policy is trimmed but not checked against known
                    // values here.
                    bsLine.Parameters.AddWithValue("@installments", item.InstallmentCount <= 0 ? 1 : item.InstallmentCount);
                    bsLine.Parameters.AddWithValue("@policy", string.IsNullOrWhiteSpace(item.DuePolicy) ? "FirstDayOfMonth" : item.DuePolicy.Trim());
                    await bsLine.ExecuteNonQueryAsync();
                    createdFeeLines++;
                }
            }

            // ── 8. Mark setup completed ───────────
            await using var completeCmd = new MySqlCommand(SetupSql.MarkSetupCompleted, connection, tx);
            // The completion flag is written near the end, inside the transaction, so it only
            // becomes visible when every earlier step succeeded and the commit goes through.
            completeCmd.Parameters.AddWithValue("@createdby", userId);
            await completeCmd.ExecuteNonQueryAsync();

            // Only set when the institution is a school; the level is upserted under its
            // app-config key with the same creator id.
            if (schoolLevel != null)
            {
                await using var levelCmd = new MySqlCommand(SetupSql.UpsertAppConfig, connection, tx);
                levelCmd.Parameters.AddWithValue("@key", SetupSql.SchoolLevelKey);
                levelCmd.Parameters.AddWithValue("@value", schoolLevel);
                levelCmd.Parameters.AddWithValue("@createdby", userId);
                await levelCmd.ExecuteNonQueryAsync();
            }

            // The commit is the single point where all setup rows become durable; the counts
            // returned below describe rows created in this transaction.
            await tx.CommitAsync();

            return Ok(new
            {
                success = true,
                message = "تم إعداد النظام بنجاح",
                classesCreated = createdClasses,
                divisionsCreated = createdDivisions,
                coursesCreated = createdCourses,
                feeItemsCreated = createdFeeItems,
                billSetupsCreated = createdFeeLines,
            });
        }
        catch (Exception)
        {
            // Undoes every write of this run, then rethrows so the caller sees the original
            // exception instead of a success payload.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    ///     Id of the academic year with the given name, or 0 when there is none.
    /// </summary>
    private static async Task<int> FindAcademicYearIdAsync(MySqlConnection connection, MySqlTransaction transaction, string yearName)
    {
        // The name is trimmed the same way the insert in RunSetup trims it; the transaction is
        // passed so rows inserted earlier in the same run are found.
        await using var cmd = new MySqlCommand(SetupSql.FindAcademicYearByName, connection, transaction);
        cmd.Parameters.AddWithValue("@name", yearName.Trim());
        var scalar = await cmd.ExecuteScalarAsync();
        // NULL or no row both map to 0, which callers treat as "no year found".
        return scalar is null or DBNull ? 0 : Convert.ToInt32(scalar);
    }

    /// <summary>
    ///     First code of the form <paramref name="prefix"/> followed by a zero-padded
    ///     number of <paramref name="digits"/> digits that isn't in <paramref name="usedCodes"/>.
    /// </summary>
    private static string NextFreeCode(string prefix, int digits, HashSet<string> usedCodes)
    {
        // Numbers are tried from 1 upwards and the first gap wins, so deleted codes are reused
        // before higher numbers are handed out.
        for (int i = 1; i < 10000; i++)
        {
            // The digit count sets the zero-padding format: prefix "FD" with 3 digits and i = 7
            // gives "FD007".
            var candidate = prefix + i.ToString(new string('0', digits));
            if (!usedCodes.Contains(candidate))
                return candidate;
        }
        // Reached only when all numbers 1 to 9999 are taken; the exception propagates to RunSetup,
        // which rolls the transaction back.
        throw new InvalidOperationException("لا يمكن توليد رمز فريد للبند: " + prefix + "---");
    }
}
