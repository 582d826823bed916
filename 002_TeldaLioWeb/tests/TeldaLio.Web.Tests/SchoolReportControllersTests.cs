using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static TeldaLio.Web.Tests.AttendanceTests;

namespace TeldaLio.Web.Tests;

/// <summary>The legacy payroll (components, staff attendance, runs) over staff added by the staff
/// jobs, and the private institute's courses, enrolments, sessions and payments.</summary>
[Collection("app")]
public sealed class SchoolReportControllersTests(AppFixture app)
{
    private const string Payroll = "/api/school/payroll", Institute = "/api/private-institute";

    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    private static async Task<string> Error(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.BadRequest)
    {
        Assert.Equal(status, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!;
    }

    private static async Task<JsonElement> Get(HttpClient client, string url) => await client.GetFromJsonAsync<JsonElement>(url);

    [Fact]
    public async Task Salary_components_are_kept_assigned_to_staff_and_not_deleted_while_assigned()
    {
        var client = await Admin(app);
        Assert.True((await Get(client, $"{Payroll}/permissions")).GetProperty("canEdit").GetBoolean());
        var (housing, tax) = (Unique("H"), Unique("T"));
        await PostJson(client, $"{Payroll}/components", new { componentCode = housing, componentName = "Housing", componentType = "Earning", isActive = true, sortOrder = 1 });
        await PostJson(client, $"{Payroll}/components", new { componentCode = tax, componentName = "Tax", componentType = "Deduction", isActive = true, sortOrder = 2 });
        Assert.Contains("Earning or Deduction", await Error(await client.PostAsJsonAsync($"{Payroll}/components", new { componentCode = "X", componentName = "X", componentType = "earning" })));
        var components = (await Get(client, $"{Payroll}/components")).EnumerateArray().ToList();
        int Id(string code) => components.Single(c => c.GetProperty("componentCode").GetString() == code).GetProperty("componentID").GetInt32();

        var centre = (await PostJson(client, "/api/costcenters", new { centerCode = Unique("CC"), centerName = "Primary wing", isActive = true, centerType = "Sub", notes = "" })).GetProperty("centerID").GetInt32();
        var staffId = (await PostJson(client, "/api/school/staff", new { staffCode = Unique("S-"), fullName = Unique("Salaried "), staffType = "TEACHER", salaryAmount = 750000, status = "ACTIVE", costCenterID = centre })).GetProperty("staffID").GetInt32();
        Assert.Equal("Primary wing", (await Get(client, $"/api/school/staff/{staffId}")).GetProperty("costCenterName").GetString());
        await PostJson(client, $"{Payroll}/staff-salary-components", new { staffID = staffId, componentID = Id(housing), amount = 50000, effectiveFrom = "2026-09-01", notes = "rent" });
        Assert.Contains("negative", await Error(await client.PostAsJsonAsync($"{Payroll}/staff-salary-components", new { staffID = staffId, componentID = Id(tax), amount = -1, effectiveFrom = "2026-09-01", notes = "" })));
        var staff = (await Get(client, $"{Payroll}/staff-salaries?status=ACTIVE")).EnumerateArray().Single(s => s.GetProperty("staffID").GetInt32() == staffId);
        Assert.Equal((750000m, "TEACHER", "Primary wing"), (staff.GetProperty("baseSalary").GetDecimal(), staff.GetProperty("staffType").GetString(), staff.GetProperty("costCenterName").GetString()));
        var assigned = Assert.Single(staff.GetProperty("components").EnumerateArray());
        Assert.Equal((housing, 50000m), (assigned.GetProperty("componentCode").GetString(), assigned.GetProperty("amount").GetDecimal()));

        Assert.Contains("assigned", await Error(await client.DeleteAsync($"{Payroll}/components/{Id(housing)}")));
        Assert.True((await client.DeleteAsync($"{Payroll}/staff-salary-components/{assigned.GetProperty("staffSalCompID").GetInt32()}")).IsSuccessStatusCode);
        Assert.True((await client.DeleteAsync($"{Payroll}/components/{Id(housing)}")).IsSuccessStatusCode);
        Assert.DoesNotContain((await Get(client, $"{Payroll}/components")).EnumerateArray(), c => c.GetProperty("componentCode").GetString() == housing);
    }

    [Fact]
    public async Task Staff_attendance_is_saved_one_by_one_and_in_bulk_and_shown_in_the_month_grid()
    {
        var client = await Admin(app);
        var year = (await Get(client, "/api/students/lookups/years"))[0].GetProperty("id").GetInt32();
        var (a, b) = (await StaffTests.AddStaffAsync(client, Unique("Present ")), await StaffTests.AddStaffAsync(client, Unique("Away ")));
        await PostJson(client, $"{Payroll}/staff-attendance", new { staffID = a, academicYearID = year, attendanceDate = "2026-11-03", status = "Present" });
        await PostJson(client, $"{Payroll}/staff-attendance/bulk", new { academicYearID = year, attendanceDate = "2026-11-04", defaultStatus = "Leave", staffIds = new[] { a, b } });
        await PostJson(client, $"{Payroll}/staff-attendance", new { staffID = b, academicYearID = year, attendanceDate = "2026-11-05", status = "OfficialBusiness" });
        Assert.Contains("present", await Error(await client.PostAsJsonAsync($"{Payroll}/staff-attendance", new { staffID = a, academicYearID = year, attendanceDate = "2026-11-05", status = "present" })));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Payroll}/staff-attendance/bulk", new { academicYearID = year, attendanceDate = "2026-11-05", defaultStatus = "Absent", staffIds = Array.Empty<int>() })).StatusCode);

        var grid = await Get(client, $"{Payroll}/staff-attendance/monthly-grid?yearId={year}&month=11&year=2026");
        Assert.Equal(30, grid.GetProperty("days").GetArrayLength());
        var row = grid.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("staffID").GetInt32() == a);
        Assert.Equal(("Present", "Leave", 1, 1), (row.GetProperty("days").GetProperty("2026-11-03").GetString(), row.GetProperty("days").GetProperty("2026-11-04").GetString(),
            row.GetProperty("attended").GetInt32(), row.GetProperty("leave").GetInt32()));
        var summary = (await Get(client, $"{Payroll}/staff-attendance/month-summary?yearId={year}&month=11&year=2026")).EnumerateArray().Single(r => r.GetProperty("staffID").GetInt32() == b);
        Assert.Equal((2, 1, 0), (summary.GetProperty("totalDays").GetInt32(), summary.GetProperty("leaveDays").GetInt32(), summary.GetProperty("halfDays").GetInt32()));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{Payroll}/staff-attendance/month-summary?yearId={year}&month=13&year=2026")).StatusCode);
    }

    /// <summary>A run as the retired engine left it (no job of this program writes one now: the
    /// national-scale generation stops on hidden text), with one line per staff member.</summary>
    private async Task<int> LegacyRunAsync(string status, int staffId)
    {
        var id = Convert.ToInt32(await InventorySeed.ScalarAsync(app, """
            INSERT INTO PayrollRun (AcademicYearID, PayrollRunTitle, RunYear, RunMonth, Status, TotalEarnings, NetToPay, TotalLines, WorkingDaysPerMonth, CreatedDate)
            VALUES (1, 'Legacy run', 2025, 1, @s, 750000, 750000, 1, 26, NOW()); SELECT LAST_INSERT_ID();
            """, ("@s", status)));
        await InventorySeed.ScalarAsync(app, """
            INSERT INTO PayrollRunLine (PayrollRunID, StaffID, WorkingDays, AttendedDays, NominalSalary, TotalEarnings, NetSalary)
            VALUES (@r, @s, 26, 26, 750000, 750000, 750000)
            """, ("@r", id), ("@s", staffId));
        return id;
    }

    [Fact]
    public async Task Legacy_runs_are_read_adjusted_unposted_and_deleted_while_generation_and_posting_are_retired()
    {
        var client = await Admin(app);
        var staffId = await StaffTests.AddStaffAsync(client, Unique("Paid "));
        var draft = await LegacyRunAsync("ڕەشنووس", staffId);
        Assert.Contains((await Get(client, $"{Payroll}/runs")).EnumerateArray(), r => r.GetProperty("runID").GetInt32() == draft && r.GetProperty("workingDays").GetInt32() == 26);
        var line = Assert.Single((await Get(client, $"{Payroll}/runs/{draft}")).GetProperty("lines").EnumerateArray());
        var lineId = line.GetProperty("lineID").GetInt32();
        Assert.Equal("TEACHER", line.GetProperty("staffType").GetString());

        Assert.True((await client.PatchAsJsonAsync($"{Payroll}/runs/{draft}/lines/{lineId}", new { manualAdjustment = -1000, notes = "late" })).IsSuccessStatusCode);
        line = (await Get(client, $"{Payroll}/runs/{draft}")).GetProperty("lines")[0];
        Assert.Equal((-1000m, 749000m, "late"), (line.GetProperty("manualAdjustment").GetDecimal(), line.GetProperty("netSalary").GetDecimal(), line.GetProperty("notes").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PatchAsJsonAsync($"{Payroll}/runs/{draft}/lines/{lineId}", new { manualAdjustment = -800000 })).StatusCode);

        Assert.Equal(HttpStatusCode.Gone, (await client.PostAsJsonAsync($"{Payroll}/runs/generate", new { academicYearID = 1, payrollMonth = 1, payrollYear = 2025, workingDays = 26, exchangeRate = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.Gone, (await client.PostAsync($"{Payroll}/runs/{draft}/post", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Payroll}/runs/{draft}/unpost", new { reason = "not posted" })).StatusCode);

        var posted = await LegacyRunAsync("میزەتکراو", staffId);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync($"{Payroll}/runs/{posted}")).StatusCode);
        await PostJson(client, $"{Payroll}/runs/{posted}/unpost", new { reason = "wrong month" });
        Assert.Equal("ڕەشنووس", (await Get(client, $"{Payroll}/runs/{posted}")).GetProperty("header").GetProperty("status").GetString());

        foreach (var run in new[] { draft, posted })
            Assert.True((await client.DeleteAsync($"{Payroll}/runs/{run}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{Payroll}/runs/{draft}")).StatusCode);
    }

    private static async Task<int> CourseAsync(HttpClient client, string name, string code, decimal? perSession, decimal? package) =>
        (await PostJson(client, $"{Institute}/courses", new
        {
            courseID = 0, courseName = name, courseCode = code, level = "A1", description = "Evening class", durationHours = 24,
            sessionCount = 12, pricePerSession = perSession, pricePackage = package,
        })).GetProperty("courseId").GetInt32();

    [Fact]
    public async Task Courses_are_saved_with_a_unique_code_found_and_switched_off()
    {
        var client = await Admin(app);
        var (name, code) = (Unique("English "), Unique("eng-"));
        var id = await CourseAsync(client, name, code, 10000, null);
        Assert.Contains(code.ToUpperInvariant(), await Error(await client.PostAsJsonAsync($"{Institute}/courses", new { courseID = 0, courseName = "Other", courseCode = code, level = "", description = "" })));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Institute}/courses", new { courseID = 0, courseName = " ", courseCode = Unique("x"), level = "", description = "" })).StatusCode);

        var course = Assert.Single((await Get(client, $"{Institute}/courses?q={Uri.EscapeDataString(name)}")).EnumerateArray());
        Assert.Equal((code.ToUpperInvariant(), "A1", "Evening class", 120000m), (course.GetProperty("courseCode").GetString(), course.GetProperty("level").GetString(),
            course.GetProperty("description").GetString(), course.GetProperty("pricePackage").GetDecimal()));
        Assert.True((await client.PostAsync($"{Institute}/courses/{id}/toggle", null)).IsSuccessStatusCode);
        Assert.DoesNotContain((await Get(client, $"{Institute}/courses?activeOnly=true")).EnumerateArray(), c => c.GetProperty("courseID").GetInt32() == id);
    }

    [Fact]
    public async Task A_registered_student_is_enrolled_in_a_course_billed_on_the_statement_taught_and_certified()
    {
        var client = await Admin(app);
        var items = await Get(client, "/api/school/fee-items");
        if (!items.EnumerateArray().Any(i => string.Equals(i.GetProperty("feeCode").GetString(), "CourseFee", StringComparison.OrdinalIgnoreCase)))
            await PostJson(client, "/api/school/fee-items", new { feeCode = "CourseFee", feeName = "Course fee", feeType = "شهریه", defaultAmount = 0, isActive = true });
        // Course fees accrue to the school receivables rule (a leaf under the seeded students group, 1103).
        var group = (await Get(client, "/api/accounts?type=A")).EnumerateArray().First(a => a.GetProperty("accountCode").GetString() == "1103");
        var leaf = await PostJson(client, "/api/accounts", new { accountName = Unique("Learners "), parentAccountID = group.GetProperty("accountID").GetInt32(), accountType = "A", dmType = 0, isMainAccount = false });
        await client.PostAsJsonAsync("/api/accounting/posting-rules", new { ruleKey = "ACReceivables", moduleCode = "SCH", categoryName = "School", ruleName = "Receivables", defaultAccountID = leaf.GetProperty("accountID").GetInt32(), isRequired = false, isEnabled = true, sortOrder = 1 });
        var year = (await Get(client, "/api/students/lookups/years"))[0].GetProperty("id").GetInt32();
        var phone = "0781" + Random.Shared.Next(1000000, 9999999);
        var student = (await PostJson(client, "/api/students", new
        {
            studentCode = "", fullNameAr = Unique("Learner "), gender = "Male", birthDate = "2012-03-01", phone, address = "Baghdad",
            guardianName = Unique("Guardian "), guardianPhone = "0770" + phone[^7..], relationType = "Father", academicYearID = year,
        })).GetProperty("studentID").GetInt32();
        var (english, math) = (await CourseAsync(client, Unique("English "), Unique("E-"), 10000, null), await CourseAsync(client, Unique("Math "), Unique("M-"), null, 60000));

        var tutor = Unique("Tutor ");
        var teacher = await StaffTests.AddStaffAsync(client, tutor);
        object Enrol(int course, string pricing, decimal price, int id = 0) => new { enrollID = id, studentID = student, courseID = course, teacherID = teacher, enrollDate = "2026-09-10", pricingType = pricing, totalSessions = 12, agreedPrice = price };
        var enrol = (await PostJson(client, $"{Institute}/enrollments", Enrol(english, "Package", 120000))).GetProperty("enrollId").GetInt32();
        var other = (await PostJson(client, $"{Institute}/enrollments", Enrol(math, "PerSession", 60000))).GetProperty("enrollId").GetInt32();
        Assert.Contains($"#{enrol}", await Error(await client.PostAsJsonAsync($"{Institute}/enrollments", Enrol(english, "Package", 1))));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Institute}/enrollments", Enrol(math, "Monthly", 1))).StatusCode);
        async Task<decimal> Billed() => (await Get(client, $"/api/finance/student-account/{student}")).GetProperty("totalDebit").GetDecimal();
        Assert.Equal(180000m, await Billed());
        await PostJson(client, $"{Institute}/enrollments", Enrol(english, "Package", 130000, enrol));
        Assert.Equal(190000m, await Billed());
        // Lowering it reverses the accrual to the course revenue rule, which names its account by code alone.
        var revenue = await PostJson(client, "/api/accounts", new { accountName = Unique("Course revenue "), parentAccountID = group.GetProperty("accountID").GetInt32(), accountType = "A", dmType = 0, isMainAccount = false });
        await client.PostAsJsonAsync("/api/accounting/posting-rules", new { ruleKey = "RevenueCourse", moduleCode = "SCH", categoryName = "School", ruleName = "Course revenue", defaultAccountCode = revenue.GetProperty("accountCode").GetString(), isRequired = false, isEnabled = true, sortOrder = 2 });
        await PostJson(client, $"{Institute}/enrollments", Enrol(english, "Package", 125000, enrol));
        Assert.Equal(185000m, await Billed());
        Assert.Equal(2, (await Get(client, $"{Institute}/student/{student}/courses")).GetArrayLength());
        var row = Assert.Single((await Get(client, $"{Institute}/enrollments?studentId={student}&courseId={math}&status=Enrolled")).EnumerateArray());
        Assert.Equal((60000m, tutor), (row.GetProperty("balance").GetDecimal(), row.GetProperty("teacherName").GetString()));

        object Session(int no, string attendance, decimal fee) => new { sessionID = 0, enrollID = enrol, courseID = 0, sessionNo = no, sessionDate = "2026-09-1" + no, attendance, sessionFee = fee, topicCovered = "Unit " + no };
        var first = (await PostJson(client, $"{Institute}/sessions", Session(1, "Present", 0))).GetProperty("sessionId").GetInt32();
        await PostJson(client, $"{Institute}/sessions", Session(2, "Late", 10000));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Institute}/sessions", Session(2, "Absent", 0))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Institute}/sessions", Session(3, "here", 0))).StatusCode);
        Assert.Equal(["Present", "Late"], (await Get(client, $"{Institute}/enrollments/{enrol}/sessions")).EnumerateArray().Select(s => s.GetProperty("attendance").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"{Institute}/sessions/{first}/pay", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Institute}/payments", new { enrollID = enrol, studentID = student, paymentDate = "2026-09-20", amount = 0, paymentType = "Cash" })).StatusCode);
        Assert.Empty((await Get(client, $"{Institute}/enrollments/{enrol}/payments")).EnumerateArray());

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Institute}/enrollments/{other + 1000000}/certificate")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PatchAsJsonAsync($"{Institute}/enrollments/{enrol}/status", new { status = "Done", finalGrade = "A" })).StatusCode);
        Assert.True((await client.PatchAsJsonAsync($"{Institute}/enrollments/{enrol}/status", new { status = "Completed", finalGrade = "A" })).IsSuccessStatusCode);
        var cert = await Get(client, $"{Institute}/enrollments/{enrol}/certificate");
        Assert.Equal((student, "A", DateTime.Today.ToString("yyyy-MM-dd")), (cert.GetProperty("studentID").GetInt32(), cert.GetProperty("finalGrade").GetString(), cert.GetProperty("completionDate").GetString()));
    }
}
