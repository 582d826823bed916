/*
 * Runs an ordered set of regression checks against the live database and services, and returns
 * every outcome as one JSON list. It works only in the Development environment and only for a
 * system admin. Each check sits in its own try/catch and adds a named TestResultItem, so one
 * failure does not stop the checks after it. The student, contract, installment, receipt and
 * refund steps share testStudentId, contractId, installmentIds and the receipt and refund ids.
 * Later steps use what earlier steps stored there: the partial payment feeds the batch, the batch
 * feeds the delete, and the refund feeds its cancellation. The last steps are static scans,
 * profile catalog checks and cross-checks, which do not depend on the test student.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using TeldaLio.Web.Controllers.School;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Institutions;
using TeldaLio.Web.Services.School;
using TeldaLio.Web.Services.School.Students;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using MySqlConnector;

namespace TeldaLio.Web.Controllers.Settings
{
    public sealed partial class RegressionTestsController : ControllerBase
    {
        /// <summary>
        /// Once the environment and admin checks pass, check failures go into the JSON body as
        /// entries with Passed false. They are not returned as error status codes.
        /// </summary>
        [HttpGet("run")]
        public async Task<IActionResult> RunTests()
        {
            // Outside Development the endpoint answers 404, not 403, so on other hosts it looks as
            // if it does not exist.
            if (!_env.IsDevelopment())
            {
                return NotFound(new { error = "این تست‌ها فقط در محیط توسعه قابل اجرا هستند" });
            }

            // This runs before seeding or any other database work. Whatever the permission service
            // does for a non-admin caller therefore happens before test data is touched.
            await _permissions.EnsureSystemAdminAsync(_permissions.GetUserId(HttpContext), "دسترسی لازم برای اجرای تست‌های خودکار ندارید.");

            // Entries are added in run order, and each check reports under its own fixed name. The
            // "defensive-cleanup" entry appears only when that cleanup fails.
            var results = new List<TestResultItem>();

            try
            {
                // Seeding is the only hard prerequisite. If it throws, the response holds just
                // this one failed entry and allPassed is false, and no other check runs.
                await EnsureSeededDataAsync();
                results.Add(new TestResultItem("seed-data-ensured", true, null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("seed-data-ensured", false, "پیش‌نیاز آماده‌سازی داده تست ناموفق: " + ex.Message));
                return Ok(new { allPassed = false, results });
            }

            try
            {
                // Removes unarchived students left by an earlier run. A student counts as left
                // over if its Person row has the main test student's name or the '__TEST__' note.
                // Success adds no entry.
                await using var conn0 = _db.CreateConnection();
                await conn0.OpenAsync();
                var leftovers = new List<int>();
                // All ids are read into a list, and the reader is disposed before the cleanup loop
                // starts. The cleanup calls therefore never run while a reader is still open on
                // conn0.
                await using (var cmd0 = new MySqlCommand("SELECT StudentID FROM studentlist WHERE IsArchived = 0 AND StudentID IN (SELECT StudentID FROM Person WHERE FullName = 'TEST-STUDENT-XYZ-99999' OR Notes = '__TEST__')", conn0))
                await using (var r0 = await cmd0.ExecuteReaderAsync())
                {
                    while (await r0.ReadAsync()) leftovers.Add(r0.GetInt32(0));
                }
                foreach (var sid in leftovers)
                {
                    await CleanupTestStudentAsync(sid);
                }
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("defensive-cleanup", false, ex.Message));
            }

            // Zero means "not created". Later steps still pass these values to services and
            // helpers, so those steps fail in their own catch blocks rather than being skipped.
            int testStudentId = 0;
            int testEnrollmentId = 0;
            try
            {
                // Every student-creating block looks up the active academic year, grade, class and
                // section again. It does not reuse ids from another block that may have failed.
                var academicYearId = await GetActiveAcademicYearIdAsync();
                var gradeId = await GetActiveGradeIdAsync();
                var classId = await GetActiveClassIdAsync();
                var sectionId = await GetActiveSectionIdAsync();

                // Positional request. The plan-related slots are null here, while the plan student
                // below fills them with a fee plan id and a start date. With those slots null,
                // this student is created without a plan.
                var studentRequest = new CreateStudentRequest(
                    "TEST-STUDENT-XYZ-99999", "TEST-LASTNAME", "TEST-FATHER", new DateTime(2015, 1, 1),
                    "09123456789", "TEST-BIRTHPLACE", "TEST-NATIONALID", "TEST-EDUCODE", "Male",
                    academicYearId, gradeId, classId, sectionId,
                    null, null, null, false,
                    null, null, null, null, null,
                    null, null, null, null, null, null, null, null,
                    null, null, null, null);

                var createResult = await _studentService.CreateStudentAsync(studentRequest, 1);
                testStudentId = createResult.StudentID;
                // A null EnrollmentID becomes 0. That 0 can later reach EnsureTestContractAsync if
                // no contract is found.
                testEnrollmentId = createResult.EnrollmentID ?? 0;

                // Passes when the service returns a positive StudentID, with no further database
                // check.
                results.Add(new TestResultItem("student-created", testStudentId > 0, null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("student-created", false, ex.Message));
            }

            // Creates a second student with a real fee plan and checks that installments are
            // generated to match the plan. The finally block removes this student whether or not
            // the assertions pass.
            int testStudentIdWithPlan = 0;
            try
            {
                var academicYearId = await GetActiveAcademicYearIdAsync();
                var gradeId = await GetActiveGradeIdAsync();
                var classId = await GetActiveClassIdAsync();
                var sectionId = await GetActiveSectionIdAsync();

                // Makes sure a fee plan exists for this academic year and grade, and returns its
                // id. The duplicate-assignment check below reuses the same plan.
                var feePlanId = await EnsureTestFeePlanExistsAsync(academicYearId, gradeId);

                var studentRequest = new CreateStudentRequest(
                    "TEST-PLAN-STUDENT-99999", "TEST-LASTNAME-PLAN", "TEST-FATHER", new DateTime(2015, 1, 1),
                    "09120000002", "TEST-BIRTHPLACE", "TEST-NATIONALID-PLAN", "TEST-EDUCODE-PLAN", "Male",
                    academicYearId, gradeId, classId, sectionId,
                    null, feePlanId, DateTime.Today, false,
                    null, null, null, null, null,
                    null, null, null, null, null, null, null, null,
                    null, null, null, null);

                var createResult = await _studentService.CreateStudentAsync(studentRequest, 1);
                testStudentIdWithPlan = createResult.StudentID;

                // Reads the contract and installments that student creation produced for the plan
                // student.
                var contractIdWithPlan = await GetStudentContractIdAsync(testStudentIdWithPlan);

                var planInstallmentIds = await GetInstallmentIdsAsync(testStudentIdWithPlan);

                var planInstCount = 0;
                await using var conn1 = _db.CreateConnection();
                await conn1.OpenAsync();
                // Counts the installment definitions on the plan itself, to compare with what the
                // student received. Convert.ToInt32 turns the MySQL COUNT result into an int, and
                // the ?? 0 covers a null scalar.
                await using var cmd1 = new MySqlCommand("SELECT COUNT(*) FROM FeePlanInstallment WHERE FeePlanID = @fid", conn1);
                cmd1.Parameters.AddWithValue("@fid", feePlanId);
                var planCountObj = await cmd1.ExecuteScalarAsync();
                planInstCount = Convert.ToInt32(planCountObj ?? 0);

                // Passes only when the student, a contract and the same number of installments as
                // the plan all exist. For example, a plan with 4 installments needs exactly 4 on
                // the student; 3 or 5 both fail and are shown as "3 / expected 4".
                var testPassed = testStudentIdWithPlan > 0 && contractIdWithPlan > 0 && planInstallmentIds.Count == planInstCount;
                results.Add(new TestResultItem("auto-generate-formula-student-plan called", testPassed, testPassed ? null : $"(Student={testStudentIdWithPlan}, Contract={contractIdWithPlan}, Installments={planInstallmentIds.Count} / expected {planInstCount})"));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("auto-generate-formula-student-plan called", false, ex.Message));
            }
            finally
            {
                // If CreateStudentAsync threw, testStudentIdWithPlan is still 0 and no cleanup
                // runs here.
                if (testStudentIdWithPlan > 0)
                {
                    await CleanupTestStudentAsync(testStudentIdWithPlan);
                }
            }

            // Checks that a nonexistent fee plan id (999999) makes student creation throw, and
            // that nothing was stored for the name used.
            try
            {
                var academicYearId = await GetActiveAcademicYearIdAsync();
                var gradeId = await GetActiveGradeIdAsync();
                var classId = await GetActiveClassIdAsync();
                var sectionId = await GetActiveSectionIdAsync();

                var studentRequest = new CreateStudentRequest(
                    "TEST-NO-PLAN-99999", "TEST-LASTNAME-NOPLAN", "TEST-FATHER", new DateTime(2015, 1, 1),
                    "09120000003", "TEST-BIRTHPLACE", "TEST-NATIONALID-NOPLAN", "TEST-EDUCODE-NOPLAN", "Male",
                    academicYearId, gradeId, classId, sectionId,
                    null, 999999, DateTime.Today, false,
                    null, null, null, null, null,
                    null, null, null, null, null, null, null, null,
                    null, null, null, null);

                // feePlanId here only records whether creation threw. It stays 0 on success and
                // becomes 1 on any exception, whatever the exception type.
                var feePlanId = 0;
                try
                {
                    await _studentService.CreateStudentAsync(studentRequest, 1);
                    // Creation that succeeds fails the test directly. feePlanId then stays 0, so
                    // the database verification below is skipped and this entry is the only one
                    // for the check.
                    results.Add(new TestResultItem("student-without-plan-generates-no-installments", false, "CreateStudentAsync did not throw when FeePlanId invalid; this indicates an invalid plan id is accepted."));
                }
                catch (Exception)
                {
                    feePlanId = 1;
                }

                var installmentCountRaw = feePlanId;
                // The database verification runs only after a rejected creation.
                if (installmentCountRaw == 1)
                {
                    await using var conn2 = _db.CreateConnection();
                    // activeSection adds up the installment counts of every student linked to this
                    // test's name.
                    int activeSection = 0;
                    await conn2.OpenAsync();
                    // Counts installments only for students carrying this test's name, and also
                    // requires that no student row with that name was left by the rejected creation.
                    await using (var cmd1 = new MySqlCommand("SELECT StudentID FROM Person WHERE FullName = 'TEST-NO-PLAN-99999' AND StudentID IS NOT NULL", conn2))
                    {
                        // Ids are collected and their reader closed before GetInstallmentIdsAsync
                        // runs for each one.
                        var noPlanIds = new List<int>();
                        await using (var r1 = await cmd1.ExecuteReaderAsync())
                        {
                            while (await r1.ReadAsync()) noPlanIds.Add(r1.GetInt32(0));
                        }
                        foreach (var sid in noPlanIds) activeSection += (await GetInstallmentIdsAsync(sid)).Count;

                        // Counts studentlist rows of any archive state that link to a Person with
                        // this name. A rejected creation that still left a student row makes this
                        // count non-zero.
                        await using var cmdAccCheck = new MySqlCommand("SELECT COUNT(*) FROM studentlist WHERE StudentID IN (SELECT StudentID FROM Person WHERE FullName = 'TEST-NO-PLAN-99999')", conn2);
                        var accCountObj = await cmdAccCheck.ExecuteScalarAsync();
                        var accCount = Convert.ToInt32(accCountObj ?? 0);
                        // Both counts must be zero. For example, a leftover student with no
                        // installments gives activeSection 0 but accCount 1, and the failure
                        // message reads "Expected 0, got 0 (Students: 1)".
                        var noInstallments = activeSection == 0 && accCount == 0;
                        results.Add(new TestResultItem("student-without-plan-generates-no-installments", noInstallments, noInstallments ? null : $"Expected 0, got {activeSection} (Students: {accCount})"));
                    }
                }
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("student-without-plan-generates-no-installments", false, ex.Message));
            }

            // Creates a student on the test plan, then assigns the same plan again, and expects
            // the second assignment to be refused.
            int testStudentIdDup = 0;
            try
            {
                var academicYearId = await GetActiveAcademicYearIdAsync();
                var gradeId = await GetActiveGradeIdAsync();
                var classId = await GetActiveClassIdAsync();
                var sectionId = await GetActiveSectionIdAsync();
                var feePlanId = await EnsureTestFeePlanExistsAsync(academicYearId, gradeId);

                var studentRequest = new CreateStudentRequest(
                    "TEST-DUP-STUDENT-99999", "TEST-LASTNAME-DUP", "TEST-FATHER", new DateTime(2015, 1, 1),
                    "09120000004", "TEST-BIRTHPLACE", "TEST-NATIONALID-DUP", "TEST-EDUCODE-DUP", "Male",
                    academicYearId, gradeId, classId, sectionId,
                    null, feePlanId, DateTime.Today, false,
                    null, null, null, null, null,
                    null, null, null, null, null, null, null, null,
                    null, null, null, null);

                // Creating the student with feePlanId already assigns the plan. The AssignAsync
                // call below is therefore the second assignment.
                var createResult = await _studentService.CreateStudentAsync(studentRequest, 1);
                testStudentIdDup = createResult.StudentID;

                try
                {
                    await _planAssignmentService.AssignAsync(testStudentIdDup, feePlanId, createResult.EnrollmentID, DateTime.Today, 1);
                    results.Add(new TestResultItem("plan-double-assign-blocked", false, "AssignAsync did not throw when student already has a plan"));
                }
                catch (Exception ex) when (ex.Message.Contains("قبلا پلن شهریه"))
                {
                    results.Add(new TestResultItem("plan-double-assign-blocked", true, null));
                }
                catch (Exception ex)
                {
                    results.Add(new TestResultItem("plan-double-assign-blocked", false, $"Unexpected exception: {ex.Message}"));
                }
            }
            catch (Exception ex)
            {
                // Reached when the setup before AssignAsync throws, for example during student
                // creation or fee plan lookup.
                results.Add(new TestResultItem("plan-double-assign-blocked", false, ex.Message));
            }
            finally
            {
                // The duplicate-test student is removed even if the assignment checks failed, as
                // long as creation returned an id.
                if (testStudentIdDup > 0)
                {
                    await CleanupTestStudentAsync(testStudentIdDup);
                }
            }

            try
            {
                // PermissionService is resolved from the request's service provider. If it is not
                // registered, GetService returns null and the call below throws
                // NullReferenceException, which is recorded as a failure.
                var permissionService = (PermissionService)HttpContext.RequestServices.GetService(typeof(PermissionService));
                // This runs before the block below recreates user 999999. The result depends on
                // whatever rows for that id exist at this moment.
                var hasDeletePermission = await permissionService.HasPermissionAsync(999999, "school.students", "delete");
                // Passes when the permission lookup answers false for module "school.students" and
                // action "delete".
                results.Add(new TestResultItem("random-user-cannot-delete-student", !hasDeletePermission, hasDeletePermission ? "Random user (ID 999999) reported having school.students.delete!" : null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("random-user-cannot-delete-student", false, ex.Message));
            }

            // Builds a bare user 999999 with no permissions, roles or scopes, calls
            // StudentsController.CreateStudent as that user, and expects a 403 result.
            try
            {
                var noPermissionUserId = 999999;

                // Any earlier grants for the id are deleted first, so the user starts this check
                // with none.
                await using (var connSetup = _db.CreateConnection())
                {
                    await connSetup.OpenAsync();
                    await using (var cmdPerms = new MySqlCommand("DELETE FROM UserPermissions WHERE UserID = 999999", connSetup))
                    {
                        await cmdPerms.ExecuteNonQueryAsync();
                    }
                    await using (var cmdRoles = new MySqlCommand("DELETE FROM UserRoles WHERE UserID = 999999", connSetup))
                    {
                        await cmdRoles.ExecuteNonQueryAsync();
                    }
                    await using (var cmdScopes = new MySqlCommand("DELETE FROM UserScopes WHERE UserID = 999999", connSetup))
                    {
                        await cmdScopes.ExecuteNonQueryAsync();
                    }
                }

                await using (var connUser = _db.CreateConnection())
                {
                    await connUser.OpenAsync();
                    // The Users row is deleted and inserted again, so it always has the same known
                    // UserName and IsActive = 1. The insert sets only those columns and UserID.
                    await using (var cmdDeleteUser = new MySqlCommand("DELETE FROM Users WHERE UserID = 999999", connUser))
                    {
                        await cmdDeleteUser.ExecuteNonQueryAsync();
                    }
                    await using (var cmdInsertUser = new MySqlCommand("INSERT INTO Users (UserID, UserName, IsActive) VALUES (@uid, 'TEST_NOPERM_USER', 1)", connUser))
                    {
                        cmdInsertUser.Parameters.AddWithValue("@uid", noPermissionUserId);
                        await cmdInsertUser.ExecuteNonQueryAsync();
                    }
                }

                await using (var connSettings = _db.CreateConnection())
                {
                    await connSettings.OpenAsync();
                    await using (var cmdDeleteSettings = new MySqlCommand("DELETE FROM UserSettings WHERE UserID = 999999", connSettings))
                    {
                        await cmdDeleteSettings.ExecuteNonQueryAsync();
                    }
                    // A fresh UserSettings row is created for the user, after any old one is
                    // deleted.
                    await using (var cmdInsertSettings = new MySqlCommand("INSERT INTO UserSettings (UserID) VALUES (999999)", connSettings))
                    {
                        await cmdInsertSettings.ExecuteNonQueryAsync();
                    }
                }

                var permissionService = (PermissionService)HttpContext.RequestServices.GetService(typeof(PermissionService));
                var userScopeService = (UserScopeService)HttpContext.RequestServices.GetService(typeof(UserScopeService));
                // The controller is built by hand and its action is called directly. MVC filters
                // and [Authorize] attributes do not run, so only checks inside CreateStudent and
                // the services it calls can produce the 403.
                var controller = new StudentsController(_studentService, permissionService, userScopeService, (StudentFileStore)HttpContext.RequestServices.GetService(typeof(StudentFileStore)));
                // The ClaimsIdentity has an authentication type, so the principal counts as
                // authenticated. Its NameIdentifier is 999999, the same id as the user rows set up
                // above.
                var noPermissionContext = new DefaultHttpContext
                {
                    User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "999999") }, "RegressionTest"))
                };
                controller.ControllerContext = new ControllerContext { HttpContext = noPermissionContext };

                var birthDate = new DateTime(2015, 1, 1);
                var academicYearId = await GetActiveAcademicYearIdAsync();
                var gradeId = await GetActiveGradeIdAsync();
                var classId = await GetActiveClassIdAsync();
                var sectionId = await GetActiveSectionIdAsync();

                // The request also carries fee plan id 999999. If the permission check let it
                // through, creation would still meet a plan id that the no-plan check above
                // expects to be rejected.
                var studentRequest = new CreateStudentRequest(
                    "TEST-PERM-STUDENT-99999", "TEST-LASTNAME-PERM", "TEST-FATHER", birthDate,
                    "09120000005", "TEST-BIRTHPLACE", "TEST-NATIONALID-PERM", "TEST-EDUCODE-PERM", "Male",
                    academicYearId, gradeId, classId, sectionId,
                    null, 999999, DateTime.Today, false,
                    null, null, null, null, null,
                    null, null, null, null, null, null, null, null,
                    null, null, null, null);

                var actionResult = await controller.CreateStudent(studentRequest);
                var objectResult = actionResult as ObjectResult;
                // Only an ObjectResult whose StatusCode is 403 counts. A ForbidResult or a bare
                // StatusCodeResult is not an ObjectResult and is reported as a failure, with its
                // type name in the message.
                var forbidden = objectResult != null && objectResult.StatusCode.GetValueOrDefault() == 403;
                results.Add(new TestResultItem("students-create-forbidden-without-permission", forbidden, !forbidden ? "Expected 403, got " + actionResult?.GetType().Name : null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("students-create-forbidden-without-permission", false, ex.Message));
            }
            finally
            {
                // This finally has no catch around it. A database error while deleting the user
                // rows leaves RunTests with an exception instead of a results response.
                await using var connCleanup = _db.CreateConnection();
                await connCleanup.OpenAsync();
                await using (var cmdDeleteSettings = new MySqlCommand("DELETE FROM UserSettings WHERE UserID = 999999", connCleanup))
                {
                    await cmdDeleteSettings.ExecuteNonQueryAsync();
                }
                await using (var cmdDeleteUser = new MySqlCommand("DELETE FROM Users WHERE UserID = 999999", connCleanup))
                {
                    await cmdDeleteUser.ExecuteNonQueryAsync();
                }
                await using (var cmdPerms = new MySqlCommand("DELETE FROM UserPermissions WHERE UserID = 999999", connCleanup))
                {
                    await cmdPerms.ExecuteNonQueryAsync();
                }
                await using (var cmdRoles = new MySqlCommand("DELETE FROM UserRoles WHERE UserID = 999999", connCleanup))
                {
                    await cmdRoles.ExecuteNonQueryAsync();
                }
            }

            int contractId = 0;
            try
            {
                // Looks up the contract of the main test student from the first creation step. If
                // none is found, EnsureTestContractAsync creates one using testEnrollmentId, which
                // may be 0.
                contractId = await GetStudentContractIdAsync(testStudentId);
                if (contractId > 0)
                {
                    results.Add(new TestResultItem("contract-found-for-student", true, null));
                }
                else
                {
                    contractId = await EnsureTestContractAsync(testStudentId, testEnrollmentId, 1);
                    // The same check name is used on both paths, so the report does not show
                    // whether the contract was found or created.
                    results.Add(new TestResultItem("contract-found-for-student", contractId > 0, contractId <= 0 ? "Test contract not found or could not be created" : null));
                }
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("contract-found-for-student", false, ex.Message));
            }

            var installmentIds = new List<int>();
            try
            {
                // At least three installments are needed. The steps below pay index 0 in full, pay
                // index 1 partly, settle indexes 1 and 2 in a batch, and then delete the batch
                // receipt for index 2.
                installmentIds = await GetInstallmentIdsAsync(testStudentId);
                if (installmentIds.Count == 0 && contractId > 0)
                {
                    // Creates test installments only when none exist and a contract was found or
                    // created. The list is then read again so it holds the new ids.
                    await CreateTestInstallmentsAsync(testStudentId, contractId);
                    installmentIds = await GetInstallmentIdsAsync(testStudentId);
                }
                else if (installmentIds.Count > 0)
                {
                    // Only the first installment's amount is checked. If it is zero, every listed
                    // id is passed to FixZeroInstallmentAmountsAsync.
                    var firstInstAmt = await GetInstallmentAmountAsync(installmentIds[0]);
                    if (firstInstAmt == 0)
                    {
                        await FixZeroInstallmentAmountsAsync(installmentIds);
                    }
                }
                results.Add(new TestResultItem("installments-loaded", installmentIds.Count >= 3, installmentIds.Count >= 3 ? null : $"Found {installmentIds.Count} installments (need at least 3)"));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("installments-loaded", false, ex.Message));
            }

            int fullReceiptId = 0;
            try
            {
                // An explicit guard gives a readable message instead of the index exception an
                // empty list would cause.
                if (installmentIds.Count < 1) throw new InvalidOperationException("Not enough installments");
                var cashBoxAccountId = await GetCashBoxAccountIdAsync();
                var baseCurrencyId = await GetBaseCurrencyIdAsync();

                var amount1 = await GetInstallmentAmountAsync(installmentIds[0]);
                // A zero or negative amount stops the step, because a receipt for it would not
                // show that anything was applied.
                if (amount1 <= 0) throw new InvalidOperationException($"Installment {installmentIds[0]} has amount 0 - cannot create test receipt");

                // A base-currency receipt at exchange rate 1.0 that allocates the whole amount of
                // installment 0. Allocated and remaining amounts are therefore in the same units.
                var fullReceiptRequest = new CreateReceiptRequest(
                    DateTime.Today, testStudentId, cashBoxAccountId, null, baseCurrencyId, 1.0m,
                    "TEST-RCPT-FULL", "Test full payment",
                    new List<ReceiptAllocationRequest>
                    {
                        new ReceiptAllocationRequest(installmentIds[0], amount1)
                    },
                    null, false, 0m, null);

                var fullReceiptResult = await _receiptService.CreateAsync(fullReceiptRequest, 1);
                fullReceiptId = fullReceiptResult.Header.ShID;

                var remaining1 = await GetInstallmentRemainingAmountAsync(installmentIds[0]);

                // Passes when the receipt has a header id and installment 0 has nothing left to
                // pay. For example, an amount of 100000 paid in full leaves remaining 0.
                results.Add(new TestResultItem("full-receipt-applied", (fullReceiptId > 0 && remaining1 == 0), null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("full-receipt-applied", false, ex.Message));
            }

            int partialReceiptId = 0;
            try
            {
                // This step depends only on the installment list, so it runs even if the
                // full-receipt step failed.
                if (installmentIds.Count < 2) throw new InvalidOperationException("Not enough installments");
                var cashBoxAccountId = await GetCashBoxAccountIdAsync();
                var baseCurrencyId = await GetBaseCurrencyIdAsync();

                var amount2 = await GetInstallmentAmountAsync(installmentIds[1]);
                // Pays 40% of installment 1, rounded to two decimals. For example, 120000 gives
                // 48000, so the check expects remaining 72000.
                var partialAmount = System.Math.Round(amount2 * 0.4m, 2);

                var partialReceiptRequest = new CreateReceiptRequest(
                    DateTime.Today, testStudentId, cashBoxAccountId, null, baseCurrencyId, 1.0m,
                    "TEST-RCPT-PARTIAL", "Test partial payment",
                    new List<ReceiptAllocationRequest>
                    {
                        new ReceiptAllocationRequest(installmentIds[1], partialAmount)
                    },
                    null, false, 0m, null);

                var partialReceiptResult = await _receiptService.CreateAsync(partialReceiptRequest, 1);
                partialReceiptId = partialReceiptResult.Header.ShID;

                var remaining2 = await GetInstallmentRemainingAmountAsync(installmentIds[1]);

                // The comparison is exact decimal equality between the stored remaining amount and
                // amount2 minus partialAmount.
                results.Add(new TestResultItem("partial-receipt-applied", (partialReceiptId > 0 && remaining2 == (amount2 - partialAmount)), null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("partial-receipt-applied", false, ex.Message));
            }

            int batchReceipt3Id = 0;
            try
            {
                if (installmentIds.Count < 3) throw new InvalidOperationException("Not enough installments");
                var cashBoxAccountId = await GetCashBoxAccountIdAsync();
                var baseCurrencyId = await GetBaseCurrencyIdAsync();

                // The remaining amount of installment 1 is read now, so the batch settles whatever
                // the partial step left. If the partial step failed, that is the whole amount.
                var remainingInst2 = await GetInstallmentRemainingAmountAsync(installmentIds[1]);
                var amount3 = await GetInstallmentAmountAsync(installmentIds[2]);

                var batchReceiptRequest1 = new CreateReceiptRequest(
                    DateTime.Today, testStudentId, cashBoxAccountId, null, baseCurrencyId, 1.0m,
                    "TEST-RCPT-BATCH-1", "Batch payment 1",
                    new List<ReceiptAllocationRequest>
                    {
                        new ReceiptAllocationRequest(installmentIds[1], remainingInst2)
                    },
                    null, false, 0m, null);

                var batchReceiptRequest2 = new CreateReceiptRequest(
                    DateTime.Today, testStudentId, cashBoxAccountId, null, baseCurrencyId, 1.0m,
                    "TEST-RCPT-BATCH-2", "Batch payment 2",
                    new List<ReceiptAllocationRequest>
                    {
                        new ReceiptAllocationRequest(installmentIds[2], amount3)
                    },
                    null, false, 0m, null);

                // Both receipts go to CreateBatchAsync in one call. The first settles installment
                // 1 and the second pays installment 2 in full.
                var batchResult = await _receiptService.CreateBatchAsync(new List<CreateReceiptRequest> { batchReceiptRequest1, batchReceiptRequest2 }, 1);

                // Only the second receipt's id is kept. It is the receipt that the delete step
                // removes.
                if (batchResult.Count >= 1) _ = batchResult[0].Header.ShID;
                if (batchResult.Count >= 2) batchReceipt3Id = batchResult[1].Header.ShID;

                var remainingInst2AfterBatch = await GetInstallmentRemainingAmountAsync(installmentIds[1]);
                var remainingInst3AfterBatch = await GetInstallmentRemainingAmountAsync(installmentIds[2]);

                // Passes only when exactly two receipts come back and both installments show zero
                // remaining.
                results.Add(new TestResultItem("batch-payment-applied", (batchResult.Count == 2 && remainingInst2AfterBatch == 0 && remainingInst3AfterBatch == 0), null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("batch-payment-applied", false, ex.Message));
            }

            try
            {
                // If the batch failed or returned fewer than two receipts, batchReceipt3Id is 0
                // and this guard fails the delete step at once.
                if (batchReceipt3Id <= 0) throw new InvalidOperationException("No batch receipt to delete");

                var installmentAmount3 = await GetInstallmentAmountAsync(installmentIds[2]);
                var headerBalanceBefore = await GetStudentHeaderBalanceAsync(testStudentId);

                // Deleting the receipt for installment 2 should undo only that allocation.
                // Installment 1 stays settled by the first batch receipt.
                var deleteResult = await _receiptService.DeleteAsync(batchReceipt3Id, 1);

                var remainingInst3AfterDelete = await GetInstallmentRemainingAmountAsync(installmentIds[2]);

                var headerBalanceAfterDelete = await GetStudentHeaderBalanceAsync(testStudentId);

                // Passes when the action is "Deleted", installment 2 is fully open again, and the
                // student header balance has grown by that amount. For example, with 50000 and a
                // balance before of B, the check expects B + 50000 after.
                var receiptDeletePassed = deleteResult.Action == "Deleted" && remainingInst3AfterDelete == installmentAmount3 && headerBalanceAfterDelete == headerBalanceBefore + installmentAmount3;
                results.Add(new TestResultItem("receipt-delete-restores-balance", receiptDeletePassed, receiptDeletePassed ? null : $"(RemainingInst3After={remainingInst3AfterDelete} / expected {installmentAmount3}, BalBefore={headerBalanceBefore}, BalAfter={headerBalanceAfterDelete}, Expected={headerBalanceBefore + installmentAmount3})"));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("receipt-delete-restores-balance", false, ex.Message));
            }

            int refundId = 0;
            try
            {
                var cashBoxAccountId = await GetCashBoxAccountIdAsync();
                var baseCurrencyId = await GetBaseCurrencyIdAsync();

                var inst1Amt = await GetInstallmentAmountAsync(installmentIds[0]);
                // The refund is 5000, or the installment amount if that is smaller.
                var refundAmount = Math.Min(5000m, inst1Amt);

                // One refund line against installment 0, booked with the "Immediate" accounting
                // treatment.
                var refundRequest = new SaveStudentRefundRequest
                {
                    StudentID = testStudentId,
                    RefundDate = DateTime.Today,
                    CashBoxAccountID = cashBoxAccountId,
                    CurrencyID = baseCurrencyId,
                    ExchangeRate = 1.0m,
                    RefundReasonCode = "Error",
                    RefundReasonText = "Test refund after full payment",
                    Notes = "Test",
                    Lines = new List<StudentRefundAllocationRequest>
                    {
                        new StudentRefundAllocationRequest
                        {
                            // There is no count guard here. If the list is empty, indexing throws,
                            // and the catch records the exception message as a failure.
                            InstallmentID = installmentIds[0],
                            RefundAmount = refundAmount,
                            AccountingTreatment = "Immediate"
                        }
                    }
                };

                var refundResult = await _refundService.CreateAsync(refundRequest, 1);
                refundId = refundResult.Header.ShID;

                // Passes on a positive refund header id alone; balances are not checked here.
                results.Add(new TestResultItem("refund-decreases-applied", (refundId > 0), null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("refund-decreases-applied", false, ex.Message));
            }

            try
            {
                // Cancellation is tested only if the refund step produced an id.
                if (refundId <= 0) throw new InvalidOperationException("No refund was created");
                // The remaining, paid and header values are read before cancelling, to compare
                // with the values afterwards.
                var inst1RemainingBeforeCancel = await GetInstallmentRemainingAmountAsync(installmentIds[0]);
                var inst1PaidBeforeCancel = await GetInstallmentPaidAmountAsync(installmentIds[0]);
                var studentHeaderBeforeRefundCancel = await GetStudentHeaderBalanceAsync(testStudentId);

                await _refundService.CancelAsync(refundId, 1, "Test cancellation");

                var inst1RemainingAfterCancel = await GetInstallmentRemainingAmountAsync(installmentIds[0]);
                var inst1PaidAfterCancel = await GetInstallmentPaidAmountAsync(installmentIds[0]);
                var studentHeaderAfterRefundCancel = await GetStudentHeaderBalanceAsync(testStudentId);

                // Passing needs fixed numbers: installment 0 must total exactly 100000, and the
                // header balance must fall by exactly 5000. This holds only when installment 0 is
                // 100000 and the refund was the full 5000 cap.
                var refundCancelPassed = inst1RemainingAfterCancel == 0m && inst1PaidAfterCancel == 100000m && studentHeaderAfterRefundCancel == (studentHeaderBeforeRefundCancel - 5000m);
                results.Add(new TestResultItem("refund-cancel-restores-balance", refundCancelPassed, refundCancelPassed ? null : $"(RemAfter={inst1RemainingAfterCancel}(expect 0), PaidAfter={inst1PaidAfterCancel}(expect 100000), HdrBefore={studentHeaderBeforeRefundCancel}, BalAfter={studentHeaderAfterRefundCancel}, Expected={studentHeaderBeforeRefundCancel - 5000m})"));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("refund-cancel-restores-balance", false, ex.Message));
            }

            try
            {
                // Sets up a closed fiscal year, then attempts a receipt dated at a fixed past date
                // and expects it to be refused. The finally block removes the closed year whatever
                // happens.
                await SetupClosedFiscalYearAsync();
                var cashBoxAccountId = await GetCashBoxAccountIdAsync();
                var baseCurrencyId = await GetBaseCurrencyIdAsync();

                // A 1000 allocation against installment 0, built so that the fiscal period is the
                // rejection that the message filter below looks for.
                var lockedReceiptRequest = new CreateReceiptRequest(
                    new DateTime(2020, 6, 1), testStudentId, cashBoxAccountId, null, baseCurrencyId, 1.0m,
                    "TEST-RCPT-LOCKED", "Test locked-year payment",
                    new List<ReceiptAllocationRequest>
                    {
                        new ReceiptAllocationRequest(installmentIds[0], 1000m)
                    },
                    null, false, 0m, null);

                await _receiptService.CreateAsync(lockedReceiptRequest, 1);
                results.Add(new TestResultItem("receipt-blocked-in-closed-year", false, "CreateAsync did not throw when fiscal year is closed"));
            }
            catch (Exception ex) when (ex.Message.Contains("مالی") || ex.Message.Contains("closed") || ex.Message.Contains("لغو", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("دوره", StringComparison.OrdinalIgnoreCase))
            {
                results.Add(new TestResultItem("receipt-blocked-in-closed-year", true, null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("receipt-blocked-in-closed-year", false, $"Unexpected exception: {ex.Message}"));
            }
            finally
            {
                // This has no catch. If cleaning up the closed year throws, the exception leaves
                // RunTests.
                await CleanupClosedFiscalYearAsync();
            }

            // The closed year is set up again for this check and removed in finally, and the
            // entry is balanced so only the closed-year rule can reject it.
            try
            {
                await SetupClosedFiscalYearAsync();
                var baseCurrencyId = await GetBaseCurrencyIdAsync();
                var accountId = await GetActiveAccountIdAsync();

                // Both lines post to the same account, one as debit and one as credit. Only the
                // entry date places it in the closed year.
                var lockedJournalRequest = new SaveJournalEntryRequest(
                    new DateTime(2020, 6, 1), 2, "TEST", "Test journal in closed year",
                    baseCurrencyId, baseCurrencyId, 1.0m, DateTime.Today,
                    "TEST-REF", "TEST-JOURNAL", null, null,
                    new List<SaveJournalLineRequest>
                    {
                        new SaveJournalLineRequest(accountId, 1000m, 0m, 1000m, 0m, "Debit", null, null),
                        new SaveJournalLineRequest(accountId, 0m, 1000m, 0m, 1000m, "Credit", null, null)
                    });

                await _journalEntryService.CreateAsync(lockedJournalRequest, 1, false);
                results.Add(new TestResultItem("journal-blocked-in-closed-year", false, "CreateAsync did not throw when fiscal year is closed"));
            }
            catch (Exception ex) when (ex.Message.Contains("بسته") || ex.Message.Contains("locked") || ex.Message.Contains("لغو", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("دوره", StringComparison.OrdinalIgnoreCase))
            {
                results.Add(new TestResultItem("journal-blocked-in-closed-year", true, null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("journal-blocked-in-closed-year", false, $"Unexpected exception: {ex.Message}"));
            }
            finally
            {
                // The closed year is removed after this check too, so later journal checks post
                // into an open period.
                await CleanupClosedFiscalYearAsync();
            }

            try
            {
                var baseCurrencyId = await GetBaseCurrencyIdAsync();
                // The debit line uses the account from GetMainAccountIdAsync. The credit line uses
                // the id from GetActiveAccountIdAsync, stored as accountingYearId.
                var mainAccountId = await GetMainAccountIdAsync();
                var accountingYearId = await GetActiveAccountIdAsync();

                var nonLeafJournalRequest = new SaveJournalEntryRequest(
                    DateTime.Today, 2, "TEST", "Test journal with non-leaf account",
                    baseCurrencyId, baseCurrencyId, 1.0m, DateTime.Today,
                    "TEST-REF", "TEST-JOURNAL", null, null,
                    new List<SaveJournalLineRequest>
                    {
                        new SaveJournalLineRequest(mainAccountId, 1000m, 0m, 1000m, 0m, "Debit non-leaf", null, null),
                        new SaveJournalLineRequest(accountingYearId, 0m, 1000m, 0m, 1000m, "Credit leaf", null, null)
                    });

                await _journalEntryService.CreateAsync(nonLeafJournalRequest, 1, false);
                results.Add(new TestResultItem("journal-rejects-non-leaf-account", false, "CreateAsync did not throw when account is non-leaf"));
            }
            catch (Exception ex) when (ex.Message.Contains("leaf") || ex.Message.Contains("غیرسرشاخه") || ex.Message.Contains("شاخه پایانی", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("فرزند", StringComparison.OrdinalIgnoreCase))
            {
                results.Add(new TestResultItem("journal-rejects-non-leaf-account", true, null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("journal-rejects-non-leaf-account", false, $"Unexpected exception: {ex.Message}"));
            }

            int inactiveAccId = 0;
            try
            {
                // Takes an active account, deactivates it, and then posts a debit to it. The
                // credit line's account is looked up after the deactivation.
                inactiveAccId = await GetActiveAccountIdAsync();
                await SetAccountActiveStateAsync(inactiveAccId, false);

                var baseCurrencyId = await GetBaseCurrencyIdAsync();
                var activeAccountId = await GetActiveAccountIdAsync();

                var lockedJournalRequest = new SaveJournalEntryRequest(
                    DateTime.Today, 2, "TEST", "Test journal with inactive account",
                    baseCurrencyId, baseCurrencyId, 1.0m, DateTime.Today,
                    "TEST-REF", "TEST-JOURNAL", null, null,
                    new List<SaveJournalLineRequest>
                    {
                        new SaveJournalLineRequest(inactiveAccId, 1000m, 0m, 1000m, 0m, "Debit inactive", null, null),
                        new SaveJournalLineRequest(activeAccountId, 0m, 1000m, 0m, 1000m, "Credit active", null, null)
                    });

                await _journalEntryService.CreateAsync(lockedJournalRequest, 1, false);
                results.Add(new TestResultItem("journal-rejects-inactive-account", false, "CreateAsync did not throw when account is inactive"));
            }
            catch (Exception ex) when (ex.Message.Contains("실") || ex.Message.Contains("فعال", StringComparison.OrdinalIgnoreCase))
            {
                results.Add(new TestResultItem("journal-rejects-inactive-account", true, null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("journal-rejects-inactive-account", false, $"Unexpected exception: {ex.Message}"));
            }
            finally
            {
                // Reactivates the account whenever an id was captured, even if the deactivation
                // call itself threw. If the first lookup threw, the id is still 0 and nothing is
                // touched.
                if (inactiveAccId > 0)
                {
                    await SetAccountActiveStateAsync(inactiveAccId, true);
                }
            }

            try
            {
                // The service's delete info decides which path runs. Archiving is run and checked
                // in both branches whenever the student has receipts or installments, or cannot be
                // hard-deleted.
                var deletableInfo = await _studentService.GetStudentDeleteInfoAsync(testStudentId);
                if (deletableInfo.CanHardDelete)
                {
                    var receiptsBefore = await GetStudentReceiptsCountAsync(testStudentId);
                    var installmentsBefore = await GetStudentInstallmentsCountAsync(testStudentId);

                    if (receiptsBefore == 0 && installmentsBefore == 0)
                    {
                        // A student with no receipts or installments that could be hard-deleted is
                        // recorded as a failure. No archive happens, so the student stays in place
                        // for the later steps.
                        results.Add(new TestResultItem("student-soft-archive-vs-hard-delete-selection", false, $"Receipts={receiptsBefore}, Installments={installmentsBefore} - " + "Cleared for hard delete but skipping destructive block to preserve test dataset"));
                    }
                    else
                    {
                        var archiveResult = await _studentService.ArchiveStudentAsync(testStudentId, 1, "Test archive");
                        var isArchived = await GetStudentArchivedStateAsync(testStudentId);
                        // Passes only when the service reports "Archived" and the stored archive
                        // flag reads true.
                        results.Add(new TestResultItem("student-soft-archive-vs-hard-delete-selection", (archiveResult.Action == "Archived" && isArchived), null));
                    }
                }
                else
                {
                    var archiveResult = await _studentService.ArchiveStudentAsync(testStudentId, 1, "Test archive");
                    var isArchived = await GetStudentArchivedStateAsync(testStudentId);
                    results.Add(new TestResultItem("student-soft-archive-vs-hard-delete-selection", (archiveResult.Action == "Archived" && isArchived), null));
                }
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("student-soft-archive-vs-hard-delete-selection", false, ex.Message));
            }

            try
            {
                // Depends on the archive step. The student must be archived now for the "Restored"
                // action and the false flag that this check expects.
                var restoreResult = await _studentService.RestoreStudentAsync(testStudentId);
                var isArchivedAfterRestore = await GetStudentArchivedStateAsync(testStudentId);
                results.Add(new TestResultItem("student-restore-after-soft-archive", (restoreResult.Action == "Restored" && !isArchivedAfterRestore), null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("student-restore-after-soft-archive", false, ex.Message));
            }

            // A fixed user name and the loopback address give lockout counters that no real login
            // shares.
            var lockoutUser = "TEST_LOCKOUT_USER_XYZ";
            var lockoutIp = "127.0.0.1";
            try
            {
                // The counters are reset first, so the five recorded failures start from zero.
                _loginTracker.ResetAttempts(lockoutUser, lockoutIp);
                for (int i = 0; i < 5; i++)
                {
                    _loginTracker.RecordFailure(lockoutUser, lockoutIp);
                }
                var (isLockedOut, remaining) = _loginTracker.CheckLockout(lockoutUser, lockoutIp);
                // Passes when the tracker reports a lockout with a positive remaining value after
                // exactly five failures.
                results.Add(new TestResultItem("lockout-after-5-failures", isLockedOut && remaining > 0, null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("lockout-after-5-failures", false, ex.Message));
            }

            try
            {
                // A count of at least 5 passes, so extra matching rows for this user and IP do not
                // make the check fail.
                var attemptsInAudit = await GetLoginAttemptsCountAsync(lockoutUser, lockoutIp);
                results.Add(new TestResultItem("login-attempts-tracked", attemptsInAudit >= 5, null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("login-attempts-tracked", false, ex.Message));
            }
            finally
            {
                // The counters are reset in finally, so the test user does not stay locked out
                // after the run.
                _loginTracker.ResetAttempts(lockoutUser, lockoutIp);
            }

            try
            {
                // The value is true when StudentsController has no class-level [AllowAnonymous].
                // Only the class is inspected; an attribute on a single action would not change
                // the result.
                var hasAllowAnonAttr = typeof(StudentsController).GetCustomAttribute<AllowAnonymousAttribute>() == null;
                results.Add(new TestResultItem("students-controller-authorize-check", hasAllowAnonAttr, null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("students-controller-authorize-check", false, ex.Message));
            }

            try
            {
                // Same class-level check for ReceiptsController.
                var hasAllowAnonAttrReceipts = typeof(ReceiptsController).GetCustomAttribute<AllowAnonymousAttribute>() == null;
                results.Add(new TestResultItem("receipts-controller-authorize-check", hasAllowAnonAttrReceipts, null));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("receipts-controller-authorize-check", false, ex.Message));
            }

            // The main test student is removed only after every step that uses it, including
            // archive and restore. This call has no try, so an exception here ends the request
            // without a results response.
            if (testStudentId > 0)
            {
                await CleanupTestStudentAsync(testStudentId);
            }

            try
            {
                // Only checks that were evaluated, failed and have error severity count as
                // failures; other severities never fail this entry. Skipped checks are only
                // counted. For example, 20 checks with 2 skipped and no error failures give "No
                // errors: 18/20 checks passed, 2 skipped".
                var integrityReport = await _integrity.RunAsync(true);
                var failedChecks = integrityReport.Checks
                    .Where(c => c.Evaluated && !c.Passed && c.Severity == IntegrityCheck.SevError)
                    .ToList();
                var skipped = integrityReport.Checks.Count(c => !c.Evaluated);
                results.Add(new TestResultItem(
                    "data-integrity-check",
                    failedChecks.Count == 0,
                    failedChecks.Count == 0
                        ? (skipped > 0 ? $"No errors: {integrityReport.Checks.Count - skipped}/{integrityReport.Checks.Count} checks passed, {skipped} skipped" : null)
                        : string.Join(" | ", failedChecks.Select(b => $"{b.Code}: {b.Title}: {b.Count}" + (b.Sample is null ? "" : " (نمونه: " + b.Sample + ")")))));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("data-integrity-check", false, "خطا در اجرای بررسی یکپارچگی داده‌ها: " + ex.Message));
            }

            try
            {
                // The message lists at most six of the missing references.
                var missingJsImports = ScanMissingJsImports();
                results.Add(new TestResultItem(
                    "shared-js-imports-resolved",
                    missingJsImports.Count == 0,
                    missingJsImports.Count == 0 ? null
                        : "کنترلرهایی که به js/shared/*.js ارجاع دارند ولی فایل مربوط وجود ندارد (صفحه تا زمان اجرا خاموش می‌ماند): "
                          + string.Join(" | ", missingJsImports.Take(6))));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("shared-js-imports-resolved", false, "خطا در بررسی ارجاع‌های اسکریپت: " + ex.Message));
            }

            try
            {
                // Reports up to six mismatches found by the modal close-class scan.
                var modalMismatches = ScanModalClassMismatches();
                results.Add(new TestResultItem(
                    "modal-hide-class-consistent",
                    modalMismatches.Count == 0,
                    modalMismatches.Count == 0 ? null
                        : "شمارنده‌های مودال که همه‌ی فایل‌های Razor مقدار CloseClass یکسانی ندارند - بستن مودال خطای silent دارد: "
                          + string.Join(" | ", modalMismatches.Take(6))));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem(
                    "modal-hide-class-consistent",
                    false,
                    "خطا در بررسی هماهنگی کلاس‌های بستن مودال: " + ex.Message));
            }

            try
            {
                // The cross-check covers the current calendar year, from 1 January to 31 December
                // of today's year. At most four failing items are listed.
                var fiscalYear = DateTime.Today.Year;
                var crossCheck = await _crossCheck.RunAsync(new DateTime(fiscalYear, 1, 1), new DateTime(fiscalYear, 12, 31));
                var failedItems = crossCheck.Items.Where(i => !i.Passed).Select(i => i.Code + ": " + i.Message).ToList();
                results.Add(new TestResultItem(
                    "gl-ar-flow-cross-check",
                    failedItems.Count == 0,
                    failedItems.Count == 0 ? null : string.Join(" | ", failedItems.Take(4))));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("gl-ar-flow-cross-check", false, "خطا در بررسی یکپارچگی کل/معین: " + ex.Message));
            }

            try
            {
                // Reports up to six client feature names that the scan found missing from the
                // feature catalog.
                var unknownFeatures = ScanUnknownFeatureNames();
                results.Add(new TestResultItem(
                    "feature-names-known",
                    unknownFeatures.Count == 0,
                    unknownFeatures.Count == 0 ? null
                        : "نام ویژگی‌های به‌کاررفته در کلاینت که در کاتالوگ ثبت‌نام ندارند (این نام‌ها خاموش ارزیابی می‌شوند - نه ون ماسکه و نه ون به دروازه): "
                          + string.Join(" | ", unknownFeatures.Take(6))));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("feature-names-known", false, "خطا در بررسی نام ویژگی‌های کلاینت: " + ex.Message));
            }

            try
            {
                // Reports up to six settings panels that the scan found without the shared shell.
                var unmanagedPanels = ScanSettingsPanelsWithoutShell();
                results.Add(new TestResultItem(
                    "settings-panel-shell-enforced",
                    unmanagedPanels.Count == 0,
                    unmanagedPanels.Count == 0 ? null
                        : "پنل‌های ویترین که در کنترلر مودال دیگر به کار می‌روند ولی با پایه مشترک همگام‌سازی دیده‌شدن نشده‌اند (باز/بسته دستی کافی نیست و برای سازگاری آینده کافی نخواهد بود): "
                          + string.Join(" | ", unmanagedPanels.Take(6))));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("settings-panel-shell-enforced", false, "خطا در بررسی قرارداد بستن تنظیمات ویترین: " + ex.Message));
            }

            try
            {
                var phoneMismatches = new List<string>();
                // Each pair is a raw input and the expected normalized result, where null means
                // the input must be rejected. The table covers spaces, a +98 prefix, a 0098
                // prefix, and Persian and Arabic-Indic digits for the same number. It also covers
                // inputs that must fail.
                foreach (var (raw, expected) in new[]
                {
                    ("09123456789", "09123456789"),
                    ("0 912 345 6789", "09123456789"),
                    ("+989123456789", "09123456789"),
                    ("0098 912 345 6789", "09123456789"),
                    ("۰۹۱۲۳۴۵۶۷۸۹", "09123456789"),
                    ("٠٩١٢٣٤٥٦٧٨٩", "09123456789"),
                    ("١٢٣٤٥٦٧٨٩", null),
                    ("09001234567", null),
                    ("", null),
                    ("12345678901", null),
                })
                {
                    // NormalizePhone is called statically with no service instance, so this check
                    // needs no database.
                    var got = NotificationDispatchService.NormalizePhone(raw);
                    // A null on either side is shown with the Persian word for invalid. At most
                    // four mismatches are reported.
                    if (got != expected)
                        phoneMismatches.Add($"'{raw}' → {got ?? "نامعتبر"}، انتظار {expected ?? "نامعتبر"}");
                }
                results.Add(new TestResultItem(
                    "phone-normalize-single",
                    phoneMismatches.Count == 0,
                    phoneMismatches.Count == 0 ? null : string.Join(" | ", phoneMismatches.Take(4))));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("phone-normalize-single", false, "خطا در بررسی یکسانی قاعده نرمال‌سازی شماره تماس: " + ex.Message));
            }

            // پرودهای پروفایل نهاد
            try
            {
                var profileDefects = new List<string>();
                // Everything in this block reads the static profile registry and a directly built
                // FeatureGateService. No database or request state is involved.
                var profiles = InstitutionProfileRegistry.All;

                // SequenceEqual checks order as well as membership. All six keys must be
                // registered in exactly this order.
                if (!profiles.Select(p => p.Key).SequenceEqual(new[]
                {
                    InstitutionProfileRegistry.GeneralSchool, InstitutionProfileRegistry.General,
                    InstitutionProfileRegistry.Preschool, InstitutionProfileRegistry.Kindergarten,
                    InstitutionProfileRegistry.Tuition, InstitutionProfileRegistry.Publishing,
                }))
                {
                    profileDefects.Add("ثبت پروفایل‌ها یا ترتیب آن‌ها با کاتالوگ انتظار هماهنگ نیست");
                }

                // هر پروفایل فهرست مستقل خود را داشته باشد (قرارداد افزودن نهاد جدید).
                foreach (var profile in profiles)
                {
                    // Per profile: at least 15 features and exactly 11 terminology entries. A
                    // wizard with a structure must list classes, and the structure kind must be
                    // one of the two known constants. A ModuleFeature, when set, must also appear
                    // in Features.
                    if (profile.Features.Count < 15) profileDefects.Add(profile.Key + ": فهرست ویژگی‌ها با وراثت پایه تنظیم نشده");
                    if (profile.Terminology.Count != 11) profileDefects.Add($"{profile.Key}: واژگان محدود/ناقص ({profile.Terminology.Count})");
                    if (profile.Wizard.HasStructure && profile.Wizard.Classes.Count == 0)
                        profileDefects.Add(profile.Key + ": کاویز ساختار بدون دسترس به کلاس‌ها");
                    if (profile.Wizard.StructureKind != InstitutionProfile.StructureGradesClasses
                        && profile.Wizard.StructureKind != InstitutionProfile.StructureDepartments)
                        profileDefects.Add(profile.Key + ": نوع ساختار ناشناخته");
                    if (profile.ModuleFeature != null && !profile.Features.Contains(profile.ModuleFeature))
                        profileDefects.Add(profile.Key + ": ماژول " + profile.ModuleFeature + " در فهرست کلی پایه نیست");
                }

                // The General profile must have no terminology forms, while every other profile
                // must have at least one.
                if (InstitutionProfileRegistry.Get(InstitutionProfileRegistry.General).TerminologyForms.Count != 0)
                    profileDefects.Add("پروفایل عمومی هنوز جدول صورت‌های واژگان دارد (باید واژگان پایه را بدون صورت‌ها نگه دارد)");

                foreach (var profile in profiles.Where(p => p.Key != InstitutionProfileRegistry.General))
                {
                    if (profile.TerminologyForms.Count == 0)
                        profileDefects.Add(profile.Key + ": واژگان ویژه شکل جدول صورت ندارد");
                }

                // موتور ورود ماژول‌ها به پروفایل‌های مشترک
                var gate = new FeatureGateService();
                // Fixed expectations per profile. General keeps Finance but has neither Students
                // nor SchoolCatalog. GeneralSchool has SchoolCatalog but not ProjectWorkLog.
                // Publishing has ProjectWorkLog but not Attendance.
                if (!gate.IsFeatureEnabled(FeatureKeys.Finance, InstitutionProfileRegistry.General))
                    profileDefects.Add("پروفایل عمومی ماژول مالی را از دست داده");
                if (gate.IsFeatureEnabled(FeatureKeys.Students, InstitutionProfileRegistry.General))
                    profileDefects.Add("پروفایل عمومی ماژول دانش‌آموزان را گرفته");
                if (gate.IsFeatureEnabled(FeatureKeys.SchoolCatalog, InstitutionProfileRegistry.General))
                    profileDefects.Add("پروفایل عمومی ماژول مدارس را گرفته");
                if (!gate.IsFeatureEnabled(FeatureKeys.SchoolCatalog, InstitutionProfileRegistry.GeneralSchool))
                    profileDefects.Add("مدرسه عمومی ماژول مدارس را ندارد");
                if (gate.IsFeatureEnabled(FeatureKeys.ProjectWorkLog, InstitutionProfileRegistry.GeneralSchool))
                    profileDefects.Add("ماژول مدیریت پروژه در پروفایل مدرسه عمومی روشن است");
                if (!gate.IsFeatureEnabled(FeatureKeys.ProjectWorkLog, InstitutionProfileRegistry.Publishing))
                    profileDefects.Add("پروفایل نشر ماژول مدیریت پروژه را ندارد");
                if (gate.IsFeatureEnabled(FeatureKeys.Attendance, InstitutionProfileRegistry.Publishing))
                    profileDefects.Add("پروفایل نشر ماژول حضور و غیاب را گرفته");
                // An unregistered institution type must give the same enabled features, in the
                // same order, as General.
                if (!gate.GetEnabledFeatures("__unknown_institution_type__").SequenceEqual(gate.GetEnabledFeatures(InstitutionProfileRegistry.General)))
                    profileDefects.Add("ثبت محصول بدون نهاد با همان فهرست نهاد پیش‌فرض هماهنگ نیست");

                // At most five defects are listed, even if more were found.
                results.Add(new TestResultItem(
                    "institution-profiles-valid",
                    profileDefects.Count == 0,
                    profileDefects.Count == 0 ? null : string.Join(" | ", profileDefects.Take(5))));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("institution-profiles-valid", false, ex.Message));
            }

            try
            {
                // Works on the real stored company settings and writes the original institution
                // type back at the end. With no stored info, the check is recorded as passed and
                // nothing is written.
                var info = await _institutionSettings.GetExtendedCompanyInfoAsync();
                // originalInfo keeps the first read. Every save below is built from this snapshot,
                // so fields other than the institution type are written back with their original
                // values.
                var originalInfo = info;
                if (originalInfo is null)
                {
                    results.Add(new TestResultItem("institution-type-assignment", true, null));
                }
                else
                {
                    var originalType = originalInfo.InstitutionType;
                    // The probe is chosen to differ from the current value. For example, if the
                    // original is Preschool, the probe is General; if the original is General, the
                    // probe is GeneralSchool.
                    var probeType = originalType.Equals(InstitutionProfileRegistry.General, StringComparison.OrdinalIgnoreCase)
                        ? InstitutionProfileRegistry.GeneralSchool
                        : InstitutionProfileRegistry.General;

                    await _institutionSettings.SaveExtendedCompanyInfoAsync(BuildCompanyRequest(originalInfo, probeType), 1);
                    // Saves with a null type right after the probe. The check expects the stored
                    // type to still be the probe, so a null does not overwrite it.
                    await _institutionSettings.SaveExtendedCompanyInfoAsync(BuildCompanyRequest(originalInfo, null), 1);
                    info = await _institutionSettings.GetExtendedCompanyInfoAsync();
                    var afterBlank = info?.InstitutionType;

                    var unknownRejected = false;
                    // Only InvalidOperationException counts as a rejection of the unknown type.
                    // Any other exception goes to the outer catch and fails the whole entry.
                    try
                    {
                        await _institutionSettings.SaveExtendedCompanyInfoAsync(BuildCompanyRequest(originalInfo, "__unknown_institution_type__"), 1);
                    }
                    catch (InvalidOperationException)
                    {
                        unknownRejected = true;
                    }

                    info = await _institutionSettings.GetExtendedCompanyInfoAsync();
                    var afterUnknown = info?.InstitutionType;

                    // Writes the original type back before the assertions are evaluated.
                    await _institutionSettings.SaveExtendedCompanyInfoAsync(BuildCompanyRequest(originalInfo, originalType), 1);
                    info = await _institutionSettings.GetExtendedCompanyInfoAsync();
                    var restored = info?.InstitutionType;

                    var defects = new List<string>();
                    // Tracing the Preschool example: after the null save the type must still be
                    // General, the unknown value must throw and leave General, and the final read
                    // must be Preschool again.
                    if (!string.Equals(afterBlank, probeType, StringComparison.OrdinalIgnoreCase))
                        defects.Add($"مقدار تهی به {probeType} ناسازگار است؛ مقدار موجود {afterBlank}");
                    if (!unknownRejected) defects.Add("مقدار ناشناخته بدون اخطار وارد تنظیمات شده است");
                    if (!string.Equals(afterUnknown, probeType, StringComparison.OrdinalIgnoreCase))
                        defects.Add("مقدار ناشناخته مقدار موجود را بازنویسی کرده است: " + afterUnknown);
                    if (!string.Equals(restored, originalType, StringComparison.OrdinalIgnoreCase))
                        defects.Add("بازگردانی به " + originalType + " جواب نداد");

                    results.Add(new TestResultItem(
                        "institution-type-assignment",
                        defects.Count == 0,
                        defects.Count == 0 ? null : string.Join(" | ", defects)));
                }
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("institution-type-assignment", false, ex.Message));
            }

            try
            {
                // Unlike the other scans, the message starts with the number of remaining native
                // browser dialog call sites and then lists up to eight.
                var nativeDialogSites = ScanNativeBrowserDialogs();
                results.Add(new TestResultItem(
                    "modal-service-unified",
                    nativeDialogSites.Count == 0,
                    nativeDialogSites.Count == 0 ? null
                        : nativeDialogSites.Count + " مورد مودال/نوتیفیکیشن بومی مرورگر در مسیرهای فعال باقی مانده: "
                          + string.Join(" | ", nativeDialogSites.Take(8))));
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("modal-service-unified", false, "اسکن انتشار گفتگوهای بومی: " + ex.Message));
            }

            try
            {
                // The financial scenarios report their own entries, which are appended as they
                // are. A throw from the runner itself adds one "financial-scenario-runner"
                // failure.
                var financialResults = await RunFinancialScenariosInternalAsync();
                results.AddRange(financialResults);
            }
            catch (Exception ex)
            {
                results.Add(new TestResultItem("financial-scenario-runner", false, ex.Message));
            }

            // Any failed entry, including "defensive-cleanup" when it is present, makes allPassed
            // false. The response is 200 either way.
            var allPassed = results.All(r => r.Passed);
            return Ok(new { allPassed, results });
        }
    }
}
