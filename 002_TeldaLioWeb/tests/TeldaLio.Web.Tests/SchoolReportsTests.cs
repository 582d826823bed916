using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class SchoolReportsTests(AppFixture app)
{
    private sealed record School(int Year, int Stage, int Grade, int Section1, int Section2, int[] Students);

    private static async Task<JsonElement> PostAsync(HttpClient c, string url, object body)
    {
        var response = await c.PostAsJsonAsync(url, body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A new grade with one class and two sections, a pupil in each, each given one two-installment plan of 600000.</summary>
    private static async Task<School> SchoolAsync(HttpClient admin)
    {
        var tag = Guid.NewGuid().ToString("N")[..6];
        var year = (await admin.GetFromJsonAsync<JsonElement>("/api/students/lookups/years")).EnumerateArray().First().GetProperty("id").GetInt32();
        var stage = (await PostAsync(admin, "/api/structure/stages", new { stageCode = "Q" + tag, stageName = "Stage " + tag, stageOrder = 1, isForSchool = true, isForInstitute = false, isActive = true })).GetProperty("stageID").GetInt32();
        var grade = (await PostAsync(admin, "/api/structure/grades", new { stageID = stage, gradeCode = "Q" + tag, gradeName = "Grade " + tag, gradeOrder = 1, isActive = true })).GetProperty("gradeID").GetInt32();
        var cls = (await PostAsync(admin, "/api/structure/classes", new { academicYearID = year, gradeID = grade, classCode = "Q" + tag, className = "Class " + tag, capacity = 30, isActive = true })).GetProperty("classID").GetInt32();
        var sections = new List<int>();
        foreach (var code in new[] { "A", "B" })
            sections.Add((await PostAsync(admin, "/api/structure/sections", new { classID = cls, sectionCode = code, sectionName = code + tag, capacity = 15, isActive = true })).GetProperty("sectionID").GetInt32());
        await admin.PostAsJsonAsync("/api/school/fee-items", new { feeCode = "Q" + tag, feeName = "رسوم " + tag, feeType = "Tuition", defaultAmount = 600000, isActive = true });
        var plan = (await PostAsync(admin, "/api/finance/fee-plans", new
        {
            academicYearID = year, startDate = "2026-09-01", stageID = stage, gradeID = grade,
            planName = "رسوم " + tag, amount = 600000, installmentCount = 2, duePolicy = "MONTHLY", isDefault = false, isActive = true,
        })).GetProperty("feePlanID").GetInt32();
        var students = new List<int>();
        foreach (var section in sections)
        {
            var s = await PostAsync(admin, "/api/students", new
            {
                studentCode = "", fullNameAr = $"تلميذ {tag} {section}", gender = "Male", birthDate = "2015-03-01", phone = "07819" + Random.Shared.Next(100000, 999999),
                address = "بغداد", guardianName = $"ولي {tag} {section}", guardianPhone = "0772" + Random.Shared.Next(1000000, 9999999), relationType = "أب",
                academicYearID = year, gradeID = grade, classID = cls, sectionID = section,
            });
            students.Add(s.GetProperty("studentID").GetInt32());
            await PostAsync(admin, "/api/finance/fee-plans/assignment", new { studentId = students[^1], feePlanId = plan, enrollmentId = s.GetProperty("enrollmentID").GetInt32(), startDate = "2026-09-15" });
        }
        return new School(year, stage, grade, sections[0], sections[1], [.. students]);
    }

    [Fact]
    public async Task Fees_report_follows_assigned_installments_by_grade_section_month_and_fee()
    {
        var admin = await app.AdminAsync();
        var s = await SchoolAsync(admin);

        var all = await admin.GetFromJsonAsync<JsonElement>($"/api/fees-report/receivables?gradeId={s.Grade}&pageSize=5");
        Assert.Equal(4, all.GetProperty("total").GetInt32());
        Assert.Equal(10, all.GetProperty("pageSize").GetInt32());
        Assert.Equal(1200000m, all.GetProperty("summary").GetProperty("totalDue").GetDecimal());
        var second = await admin.GetFromJsonAsync<JsonElement>($"/api/fees-report/receivables?gradeId={s.Grade}&sectionId={s.Section2}&from=2026-10-01&to=2026-10-31");
        Assert.Equal(s.Students[1], second.GetProperty("items").EnumerateArray().Single().GetProperty("StudentID").GetInt32());

        var byGrade = await admin.GetFromJsonAsync<JsonElement>("/api/fees-report/summary-by-grade");
        var row = byGrade.EnumerateArray().Single(g => g.GetProperty("GradeID").GetInt32() == s.Grade);
        Assert.Equal((2, 1200000m), (row.GetProperty("StudentCount").GetInt32(), row.GetProperty("TotalDue").GetDecimal()));

        var monthly = await admin.GetFromJsonAsync<JsonElement>($"/api/fees-report/monthly-collection?yearId={s.Year}&gradeId={s.Grade}");
        Assert.Equal(1200000m, monthly.GetProperty("totalExpected").GetDecimal());
        Assert.Empty((await admin.GetFromJsonAsync<JsonElement>("/api/fees-report/monthly-collection")).GetProperty("rows").EnumerateArray());

        // A year's revenue per fee is never more than that of all years (each fee line counted once, not once per enrolment).
        decimal Gross(JsonElement rows) => rows.EnumerateArray().Sum(r => r.GetProperty("GrossAmount").GetDecimal());
        var inYear = Gross(await admin.GetFromJsonAsync<JsonElement>($"/api/fees-report/revenue-by-fee?yearId={s.Year}"));
        Assert.InRange(inYear, 1200000m, Gross(await admin.GetFromJsonAsync<JsonElement>("/api/fees-report/revenue-by-fee")));

        var summary = await admin.GetFromJsonAsync<JsonElement>($"/api/fees-report/students-summary?yearId={s.Year}&stageId={s.Stage}&gradeId={s.Grade}&sectionId={s.Section2}&reportType=debtors");
        var pupil = summary.GetProperty("items").EnumerateArray().Single();
        Assert.Equal((s.Students[1], 600000m), (pupil.GetProperty("studentID").GetInt32(), pupil.GetProperty("remainingAmount").GetDecimal()));
        Assert.StartsWith("Stage ", pupil.GetProperty("stageName").GetString());
        Assert.StartsWith("Grade ", pupil.GetProperty("gradeName").GetString());

        var receipts = await admin.GetAsync($"/api/finance/receipts?gradeId={s.Grade}&sectionId={s.Section1}");
        Assert.True(receipts.IsSuccessStatusCode, await receipts.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Profitability_reports_run_over_assigned_students_by_section_and_reconcile_with_the_ledger()
    {
        var admin = await app.AdminAsync();
        var s = await SchoolAsync(admin);
        var dims = await admin.GetFromJsonAsync<JsonElement>("/api/school/reports/dimensions");
        Assert.Equal(["grade", "stage", "class", "section", "feeCategory"], dims.EnumerateArray().Select(d => d.GetProperty("id").GetString()));

        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var revenue = await admin.GetFromJsonAsync<JsonElement>($"/api/school/reports/revenue-by-category?dimension=section&from=2026-01-01&to={today}");
        var section = revenue.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("catID").ToString() == s.Section2.ToString());
        Assert.Equal((1, 600000m, 600000m), (section.GetProperty("students").GetInt32(), section.GetProperty("netDue").GetDecimal(), section.GetProperty("remaining").GetDecimal()));

        var byGrade = await admin.GetFromJsonAsync<JsonElement>($"/api/school/reports/revenue-by-category?from=2026-01-01&to={today}");
        Assert.StartsWith("Grade ", byGrade.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("catID").ToString() == s.Grade.ToString()).GetProperty("catName").GetString());
        var ageing = await admin.GetFromJsonAsync<JsonElement>("/api/school/reports/receivables-ageing?dimension=section&asOf=2026-11-30");
        var aged = ageing.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("catID").ToString() == s.Section2.ToString());
        Assert.Equal((300000m, 300000m, 600000m), (aged.GetProperty("days60").GetDecimal(), aged.GetProperty("days90").GetDecimal(), aged.GetProperty("total").GetDecimal()));
        // The ledger figure counts a posting to the receivable account (1-050) once and leaves a cash posting out.
        async Task<decimal> LedgerAsync() => (await admin.GetFromJsonAsync<JsonElement>("/api/school/reports/receivables-ageing?asOf=2030-06-30")).GetProperty("ledgerReceivable").GetDecimal();
        var ledger = await LedgerAsync();
        await InventorySeed.ScalarAsync(app, """
            INSERT INTO accounts (AccountID, AccountCode, AccountName, AccountType) VALUES (@a, '1-050', 'R', 'asset'), (@a + 1, 'C', 'C', 'asset'), (@a + 2, 'F', 'F', 'liability');
            INSERT INTO RegHead (RegHeadID, RegHeadDate, Status) VALUES (@a, '2030-03-15', 'Posted');
            INSERT INTO RegBody (RegHeadID, AccountID, DebitBC, CreditBC) VALUES (@a, @a, 600000, 0), (@a, @a + 1, 500000, 0), (@a, @a + 2, 0, 1100000);
            """, ("@a", Random.Shared.Next(1_000_000, 2_000_000)));
        Assert.Equal(600000m, await LedgerAsync() - ledger);
        var stats = await admin.GetFromJsonAsync<JsonElement>("/api/school/reports/statistics");
        var gradeRow = stats.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("catID").ToString() == s.Grade.ToString());
        Assert.Equal((2, 30), (gradeRow.GetProperty("students").GetInt32(), gradeRow.GetProperty("capacity").GetInt32()));
        // Retention: three enrolments closed in a prior year, one of whose pupils is active again in the
        // current year (the year table the demo data writes) beside a new pupil.
        await InventorySeed.ScalarAsync(app, """
            INSERT INTO sch_academic_years (AcademicYearID, AcademicYearName, StartDate, EndDate, IsCurrent) VALUES (@y, 'R', '2026-09-01', '2027-06-30', 1);
            INSERT INTO StudentEnrollments (StudentID, AcademicYearID, Status) VALUES (@y, @y, 'Active'), (@y + 1, @y, 'Active'),
              (@y, @y - 1, 'logout'), (@y + 2, @y - 1, 'logout'), (@y + 3, @y - 1, 'waiting')
            """, ("@y", Random.Shared.Next(1_000_000, 2_000_000)));
        var later = await admin.GetFromJsonAsync<JsonElement>("/api/school/reports/statistics");
        int Gain(string p) => later.GetProperty(p).GetInt32() - stats.GetProperty(p).GetInt32();
        Assert.Equal((3, 1), (Gain("previousYearStudents"), Gain("retainedStudents")));

        foreach (var url in new[] { "contribution-margin?from=2026-01-01", "statistics?dimension=section", "statistics?dimension=class", "statistics?dimension=feeCategory" })
        {
            var report = await admin.GetAsync("/api/school/reports/" + url);
            Assert.True(report.IsSuccessStatusCode, url + ": " + await report.Content.ReadAsStringAsync());
        }
        var margin = await admin.GetFromJsonAsync<JsonElement>("/api/school/reports/contribution-margin?from=2026-01-01");
        Assert.True(margin.GetProperty("rows").EnumerateArray().Sum(r => r.GetProperty("accruedFees").GetDecimal()) >= 1200000m);
    }
}
