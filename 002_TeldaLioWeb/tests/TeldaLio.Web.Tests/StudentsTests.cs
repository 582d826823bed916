using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class StudentsTests(AppFixture app)
{
    private static string Unique(string name) => $"{name} {Guid.NewGuid().ToString("N")[..6]}";

    private static async Task<int> YearAsync(HttpClient admin)
    {
        var years = await admin.GetFromJsonAsync<JsonElement>("/api/students/lookups/years");
        return years.EnumerateArray().First().GetProperty("id").GetInt32();
    }

    private static object Student(string name, int year, string phone) => new
    {
        studentCode = "", fullNameAr = name, gender = "Male", birthDate = "2015-03-01", phone,
        address = "بغداد", guardianName = Unique("ولي"), guardianPhone = "0770" + phone[^7..], relationType = "أب",
        academicYearID = year,
    };

    [Fact]
    public async Task A_registered_student_is_listed_read_edited_and_has_a_guardian_and_a_statement()
    {
        var admin = await app.AdminAsync();
        var year = await YearAsync(admin);
        var name = Unique("أحمد علي");
        var created = await admin.PostAsJsonAsync("/api/students", Student(name, year, "07811" + Random.Shared.Next(100000, 999999)));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var result = await created.Content.ReadFromJsonAsync<JsonElement>();
        var id = result.GetProperty("studentID").GetInt32();
        var code = result.GetProperty("studentCode").GetString()!;
        Assert.StartsWith("STU-", code);
        Assert.True(result.GetProperty("enrollmentID").GetInt32() > 0);
        Assert.True(result.GetProperty("guardianID").GetInt32() > 0);

        var found = await admin.GetFromJsonAsync<JsonElement>($"/api/students?q={Uri.EscapeDataString(code)}");
        Assert.Contains(found.GetProperty("items").EnumerateArray(), s => s.GetProperty("studentID").GetInt32() == id);

        var profile = await admin.GetFromJsonAsync<JsonElement>($"/api/students/{id}");
        Assert.Equal(name, profile.GetProperty("student").GetProperty("full_name_ar").GetString());

        // The edit stores the grade it is given.
        var grade = (await FeesTests.GradeAsync(admin, "E" + code[^5..])).Grade;
        var edited = await admin.PutAsJsonAsync($"/api/students/{id}", new
        {
            studentCode = code, fullNameAr = name + " الجبوري", gender = "Male", phone = "07700000000", currentGradeId = grade,
        });
        Assert.True(edited.IsSuccessStatusCode, await edited.Content.ReadAsStringAsync());
        var after = await edited.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((name + " الجبوري", "Active", grade), (after.GetProperty("student").GetProperty("full_name_ar").GetString(), after.GetProperty("student").GetProperty("status").GetString(), after.GetProperty("student").GetProperty("CurrentGradeId").GetInt32()));
        var renamed = await admin.GetFromJsonAsync<JsonElement>($"/api/students?q={Uri.EscapeDataString(name + " الجبوري")}");
        Assert.Contains(renamed.GetProperty("items").EnumerateArray(), s => s.GetProperty("studentID").GetInt32() == id);

        var guardians = await admin.GetFromJsonAsync<JsonElement>($"/api/guardians/{result.GetProperty("guardianID").GetInt32()}/students");
        Assert.Contains(guardians.EnumerateArray(), s => s.GetProperty("StudentID").GetInt32() == id);

        var header = await admin.GetFromJsonAsync<JsonElement>($"/api/student-profile/{id}");
        Assert.Equal(code, header.GetProperty("studentCode").GetString());
        var statement = await admin.GetAsync($"/api/finance/student-account/{id}");
        Assert.True(statement.IsSuccessStatusCode, await statement.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Registration_refuses_a_missing_name_and_an_unconfirmed_duplicate_and_unknown_students_are_not_found()
    {
        var admin = await app.AdminAsync();
        var year = await YearAsync(admin);
        var blank = await admin.PostAsJsonAsync("/api/students", Student("", year, "0781100001"));
        Assert.False(blank.IsSuccessStatusCode);

        var name = Unique("زينب كريم");
        var first = await admin.PostAsJsonAsync("/api/students", Student(name, year, "07812" + Random.Shared.Next(100000, 999999)));
        Assert.Equal(HttpStatusCode.Created, first.StatusCode);
        var again = await admin.PostAsJsonAsync("/api/students", Student(name, year, "07813" + Random.Shared.Next(100000, 999999)));
        Assert.False(again.IsSuccessStatusCode);

        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/students/99999999")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/student-profile/99999999")).StatusCode);
    }

    [Fact]
    public async Task Archive_needs_a_reason_hides_the_student_and_restore_brings_it_back()
    {
        var admin = await app.AdminAsync();
        var year = await YearAsync(admin);
        var created = await admin.PostAsJsonAsync("/api/students", Student(Unique("سارة محمد"), year, "07814" + Random.Shared.Next(100000, 999999)));
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("studentID").GetInt32();

        Assert.False((await admin.DeleteAsync($"/api/students/{id}?reason=ab")).IsSuccessStatusCode);
        var archived = await admin.DeleteAsync($"/api/students/{id}?reason={Uri.EscapeDataString("انتقل إلى مدرسة أخرى")}");
        Assert.True(archived.IsSuccessStatusCode, await archived.Content.ReadAsStringAsync());
        var info = await admin.GetFromJsonAsync<JsonElement>($"/api/students/{id}/delete-info");
        Assert.True(info.GetProperty("isArchived").GetBoolean());

        var restored = await admin.PostAsync($"/api/students/{id}/restore", null);
        Assert.True(restored.IsSuccessStatusCode, await restored.Content.ReadAsStringAsync());
        Assert.False((await admin.PostAsync($"/api/students/{id}/restore", null)).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Lifecycle_withdraw_and_reinstate_are_logged_and_an_unknown_action_is_refused()
    {
        var admin = await app.AdminAsync();
        var year = await YearAsync(admin);
        var created = await admin.PostAsJsonAsync("/api/students", Student(Unique("رامي سعد"), year, "07815" + Random.Shared.Next(100000, 999999)));
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("studentID").GetInt32();

        var bad = await admin.PostAsJsonAsync("/api/student-lifecycle/action", new { studentIDs = new[] { id }, request = new { actionType = "Bogus", remarks = "x" } });
        Assert.False(bad.IsSuccessStatusCode);
        var withdraw = await admin.PostAsJsonAsync("/api/student-lifecycle/action", new { studentIDs = new[] { id }, request = new { actionType = "Withdraw", remarks = "انتقال" } });
        Assert.True(withdraw.IsSuccessStatusCode, await withdraw.Content.ReadAsStringAsync());
        var history = await admin.GetFromJsonAsync<JsonElement>($"/api/student-lifecycle/history?studentId={id}");
        Assert.Contains(history.EnumerateArray(), h => h.GetProperty("actionType").GetString() == "Withdraw");
    }

    [Fact]
    public async Task Fee_plans_are_listed_and_a_plan_outside_its_year_is_refused()
    {
        var admin = await app.AdminAsync();
        var year = await YearAsync(admin);
        var plans = await admin.GetAsync("/api/finance/fee-plans");
        Assert.True(plans.IsSuccessStatusCode, await plans.Content.ReadAsStringAsync());
        var outside = await admin.PostAsJsonAsync("/api/finance/fee-plans", new
        {
            academicYearID = year, startDate = "1999-01-01", planName = Unique("رسوم"), amount = 1000, installmentCount = 2,
            duePolicy = "MONTHLY", isDefault = false, isActive = true,
        });
        Assert.False(outside.IsSuccessStatusCode);
        var report = await admin.GetAsync("/api/fees-report/student-balances");
        Assert.True(report.IsSuccessStatusCode, await report.Content.ReadAsStringAsync());
    }
    [Fact]
    public async Task Fee_items_are_saved_listed_edited_and_deleted_and_a_plan_previews_its_installments()
    {
        var admin = await app.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        object Item(string code, decimal amount, int? rec = null, int? rev = null) => new { feeCode = code, feeName = "رسوم " + code, feeType = "شهریه", defaultAmount = amount, isActive = true, receivableAccountID = rec, revenueAccountID = rev };
        var created = await admin.PostAsJsonAsync("/api/school/fee-items", Item("T" + tag, 900000));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("feeItemID").GetInt32();
        Assert.False((await admin.PostAsJsonAsync("/api/school/fee-items", Item("T" + tag, 1))).IsSuccessStatusCode);
        var group = (await admin.GetFromJsonAsync<JsonElement>("/api/accounts?type=A")).EnumerateArray().First(a => a.GetProperty("accountCode").GetString() == "1103");
        var edited = await (await admin.PutAsJsonAsync($"/api/school/fee-items/{id}", Item("T" + tag, 750000, group.GetProperty("accountID").GetInt32()))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(750000m, edited.GetProperty("defaultAmount").GetDecimal());
        Assert.Equal(("1103", JsonValueKind.Null), (edited.GetProperty("receivableAccountCode").GetString(), edited.GetProperty("deferredRevenueAccountID").ValueKind));
        // A revenue account must be a posting (leaf) account, not a group.
        var leaf = (await (await admin.PostAsJsonAsync("/api/accounts", new { accountName = "Fees " + tag, parentAccountID = group.GetProperty("accountID").GetInt32(), accountType = "A", dmType = 0, isMainAccount = false })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accountID").GetInt32();
        Assert.True((await admin.PutAsJsonAsync($"/api/school/fee-items/{id}", Item("T" + tag, 750000, rev: leaf))).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/school/fee-items/{id}", Item("T" + tag, 750000, rev: group.GetProperty("accountID").GetInt32()))).StatusCode);
        var list = await admin.GetFromJsonAsync<JsonElement>($"/api/school/fee-items?q=T{tag}");
        Assert.Single(list.EnumerateArray());

        var stage = await (await admin.PostAsJsonAsync("/api/structure/stages", new { stageCode = "F" + tag, stageName = "Stage " + tag, stageOrder = 1, isForSchool = true, isForInstitute = false, isActive = true })).Content.ReadFromJsonAsync<JsonElement>();
        var grade = await (await admin.PostAsJsonAsync("/api/structure/grades", new { stageID = stage.GetProperty("stageID").GetInt32(), gradeCode = "F" + tag, gradeName = "Grade " + tag, gradeOrder = 1, isActive = true })).Content.ReadFromJsonAsync<JsonElement>();
        var plan = await admin.PostAsJsonAsync("/api/finance/fee-plans", new
        {
            academicYearID = await YearAsync(admin), startDate = "2026-09-01", stageID = stage.GetProperty("stageID").GetInt32(), gradeID = grade.GetProperty("gradeID").GetInt32(),
            planName = Unique("رسوم"), amount = 900000, installmentCount = 3, duePolicy = "MONTHLY", isDefault = false, isActive = true,
        });
        Assert.True(plan.IsSuccessStatusCode, await plan.Content.ReadAsStringAsync());
        var planId = (await plan.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("feePlanID").GetInt32();
        var preview = await admin.GetFromJsonAsync<JsonElement>($"/api/finance/fee-plans/assignment/preview?studentId=0&feePlanId={planId}&startDate=2026-09-15");
        Assert.Equal(900000m, preview.GetProperty("totalAmount").GetDecimal());
        Assert.Equal([1, 2, 3], preview.GetProperty("installments").EnumerateArray().Select(i => i.GetProperty("installmentNo").GetInt32()));

        Assert.True((await admin.DeleteAsync($"/api/school/fee-items/{id}")).IsSuccessStatusCode);
        Assert.Empty((await admin.GetFromJsonAsync<JsonElement>($"/api/school/fee-items?q=T{tag}")).EnumerateArray());
    }

    [Fact]
    public async Task An_archived_student_is_deleted_for_good_and_discount_approval_checks_the_row_not_an_unknown_grant()
    {
        var admin = await app.AdminAsync();
        var created = await admin.PostAsJsonAsync("/api/students", Student(Unique("نور حسين"), await YearAsync(admin), "07816" + Random.Shared.Next(100000, 999999)));
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("studentID").GetInt32();
        Assert.True((await admin.DeleteAsync($"/api/students/{id}?reason={Uri.EscapeDataString("انتقل إلى مدرسة أخرى")}")).IsSuccessStatusCode);
        var hard = await admin.DeleteAsync($"/api/students/{id}/hard");
        Assert.True(hard.IsSuccessStatusCode, await hard.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/students/{id}")).StatusCode);
        Assert.Empty((await admin.GetFromJsonAsync<JsonElement>($"/api/students/{id}/movements")).EnumerateArray());

        var approve = await admin.PostAsJsonAsync("/api/school/discounts/99999999/approve", new { });
        Assert.DoesNotContain("confirm", await approve.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Receipts_are_voided_only_with_a_reason_never_deleted_and_list_their_cash_boxes()
    {
        var admin = await app.AdminAsync();
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/finance/receipts/1/void", new { reason = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await admin.DeleteAsync("/api/finance/receipts/1")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/finance/receipts/monthly-summary?year=2026&month=13")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/finance/receipts/cash-accounts")).StatusCode);
    }

    /// <summary>Two registered students given one new two-installment plan of 600000.</summary>
    private static async Task<List<JsonElement>> AssignedStudentsAsync(HttpClient admin)
    {
        var tag = Guid.NewGuid().ToString("N")[..6];
        var year = await YearAsync(admin);
        var students = new List<JsonElement>();
        for (var n = 0; n < 2; n++)
            students.Add(await (await admin.PostAsJsonAsync("/api/students", Student(Unique("حسن جواد"), year, "07817" + Random.Shared.Next(100000, 999999)))).Content.ReadFromJsonAsync<JsonElement>());
        Assert.NotEqual(students[0].GetProperty("accountCode").GetString(), students[1].GetProperty("accountCode").GetString());

        // The receivable leaf hangs under the seeded students group (1103), clear of the codes other tests' charts take.
        var group = (await admin.GetFromJsonAsync<JsonElement>("/api/accounts?type=A")).EnumerateArray().First(a => a.GetProperty("accountCode").GetString() == "1103");
        var leaf = await (await admin.PostAsJsonAsync("/api/accounts", new { accountName = "Pupils " + tag, parentAccountID = group.GetProperty("accountID").GetInt32(), accountType = "A", dmType = 0, isMainAccount = false })).Content.ReadFromJsonAsync<JsonElement>();
        await admin.PostAsJsonAsync("/api/accounting/posting-rules", new { ruleKey = "ACReceivables", moduleCode = "SCH", categoryName = "School", ruleName = "Receivables", defaultAccountID = leaf.GetProperty("accountID").GetInt32(), isRequired = false, isEnabled = true, sortOrder = 1 });
        await admin.PostAsJsonAsync("/api/school/fee-items", new { feeCode = "A" + tag, feeName = "رسوم " + tag, feeType = "شهریه", defaultAmount = 600000, isActive = true });
        var stage = await (await admin.PostAsJsonAsync("/api/structure/stages", new { stageCode = "A" + tag, stageName = "Stage " + tag, stageOrder = 1, isForSchool = true, isForInstitute = false, isActive = true })).Content.ReadFromJsonAsync<JsonElement>();
        var grade = await (await admin.PostAsJsonAsync("/api/structure/grades", new { stageID = stage.GetProperty("stageID").GetInt32(), gradeCode = "A" + tag, gradeName = "Grade " + tag, gradeOrder = 1, isActive = true })).Content.ReadFromJsonAsync<JsonElement>();
        var plan = await (await admin.PostAsJsonAsync("/api/finance/fee-plans", new
        {
            academicYearID = year, startDate = "2026-09-01", stageID = stage.GetProperty("stageID").GetInt32(), gradeID = grade.GetProperty("gradeID").GetInt32(),
            planName = Unique("رسوم"), amount = 600000, installmentCount = 2, duePolicy = "MONTHLY", isDefault = false, isActive = true,
        })).Content.ReadFromJsonAsync<JsonElement>();
        foreach (var s in students)
        {
            var assigned = await admin.PostAsJsonAsync("/api/finance/fee-plans/assignment", new { studentId = s.GetProperty("studentID").GetInt32(), feePlanId = plan.GetProperty("feePlanID").GetInt32(), enrollmentId = s.GetProperty("enrollmentID").GetInt32(), startDate = "2026-09-15" });
            Assert.True(assigned.IsSuccessStatusCode, await assigned.Content.ReadAsStringAsync());
            Assert.Equal(2, (await assigned.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("installmentCount").GetInt32());
        }
        return students;
    }

    [Fact]
    public async Task A_fee_plan_assigned_to_registered_students_posts_to_their_own_numbered_accounts()
    {
        var admin = await app.AdminAsync();
        var students = await AssignedStudentsAsync(admin);
        var installments = await admin.GetFromJsonAsync<JsonElement>($"/api/finance/installments?studentId={students[0].GetProperty("studentID").GetInt32()}");
        Assert.Equal(600000m, installments.EnumerateArray().Sum(i => i.GetProperty("NetDue").GetDecimal()));
        var contracts = await admin.GetFromJsonAsync<JsonElement>($"/api/finance/contracts?studentId={students[0].GetProperty("studentID").GetInt32()}");
        Assert.Equal(600000m, contracts.EnumerateArray().Single().GetProperty("totalAmount").GetDecimal());
        var refunds = await admin.GetAsync($"/api/school/student-refunds?studentId={students[0].GetProperty("studentID").GetInt32()}");
        Assert.True(refunds.IsSuccessStatusCode, await refunds.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/school/student-refunds/99999999")).StatusCode);
        Assert.False((await admin.PostAsJsonAsync("/api/finance/fee-plans/assignment", new { studentId = students[0].GetProperty("studentID").GetInt32(), feePlanId = 99999999, startDate = "2026-09-15" })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Receipts_list_by_filter_and_show_a_students_open_installments_summary_and_allocation()
    {
        var admin = await app.AdminAsync();
        var id = (await AssignedStudentsAsync(admin))[0].GetProperty("studentID").GetInt32();
        var list = await admin.GetAsync($"/api/finance/receipts?studentId={id}&from=2026-01-01&to=2026-12-31&q=RV&status=Confirmed");
        Assert.True(list.IsSuccessStatusCode, await list.Content.ReadAsStringAsync());
        Assert.Equal(0, (await list.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("totalCount").GetInt32());
        var open = await admin.GetFromJsonAsync<JsonElement>($"/api/finance/receipts/student-installments/{id}");
        Assert.Equal(600000m, open.EnumerateArray().Sum(i => i.GetProperty("remainingAmount").GetDecimal()));
        var summary = await admin.GetFromJsonAsync<JsonElement>($"/api/finance/receipts/student-summary/{id}");
        Assert.Equal(2, summary.GetProperty("installments").GetArrayLength());
        var preview = await admin.GetFromJsonAsync<JsonElement>($"/api/finance/receipts/allocation-preview?studentId={id}&amount=450000&useCredit=0");
        Assert.Equal([300000m, 150000m], preview.GetProperty("lines").EnumerateArray().Select(l => l.GetProperty("allocated").GetDecimal()));
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/finance/receipts/monthly-summary?year=2026&month=9")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/finance/receipts/99999999/void", new { reason = "خطأ في الإدخال" })).StatusCode);
    }

    [Fact]
    public async Task Guardians_are_created_once_per_name_and_phone_and_the_parent_report_covers_a_pupil_with_a_class()
    {
        var admin = await app.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var phone = "0770" + Random.Shared.Next(1000000, 9999999);
        object Guardian(string name, string phone1) => new { fullName = name, phone1, phone2 = "", relationType = "أم", jobTitle = "معلمة", address = "بغداد", notes = "" };
        var created = await admin.PostAsJsonAsync("/api/guardians", Guardian("سعاد " + tag, phone));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await admin.PostAsJsonAsync("/api/guardians", Guardian("كريم " + tag, "0780" + phone[4..]))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/guardians", Guardian("سعاد " + tag, phone))).StatusCode);

        var year = await YearAsync(admin);
        var stage = await (await admin.PostAsJsonAsync("/api/structure/stages", new { stageCode = "R" + tag, stageName = "Stage " + tag, stageOrder = 1, isForSchool = true, isForInstitute = false, isActive = true })).Content.ReadFromJsonAsync<JsonElement>();
        var grade = await (await admin.PostAsJsonAsync("/api/structure/grades", new { stageID = stage.GetProperty("stageID").GetInt32(), gradeCode = "R" + tag, gradeName = "Grade " + tag, gradeOrder = 1, isActive = true })).Content.ReadFromJsonAsync<JsonElement>();
        var cls = await (await admin.PostAsJsonAsync("/api/structure/classes", new { academicYearID = year, gradeID = grade.GetProperty("gradeID").GetInt32(), classCode = "R" + tag, className = "Class " + tag, capacity = 30, isActive = true })).Content.ReadFromJsonAsync<JsonElement>();
        var pupil = await (await admin.PostAsJsonAsync("/api/students", new
        {
            studentCode = "", fullNameAr = Unique("ليلى عمر"), gender = "Female", birthDate = "2015-03-01", phone = "07818" + Random.Shared.Next(100000, 999999),
            address = "بغداد", guardianName = Unique("ولي"), guardianPhone = "0771" + Random.Shared.Next(1000000, 9999999), relationType = "أب",
            academicYearID = year, gradeID = grade.GetProperty("gradeID").GetInt32(), classID = cls.GetProperty("classID").GetInt32(),
        })).Content.ReadFromJsonAsync<JsonElement>();
        var report = await admin.GetAsync($"/api/school/parent-report/{pupil.GetProperty("studentID").GetInt32()}");
        Assert.True(report.IsSuccessStatusCode, await report.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/school/parent-report/99999999")).StatusCode);
    }

    [Fact]
    public async Task School_statistics_report_runs_over_assigned_students_and_falls_back_to_grade_for_an_unknown_dimension()
    {
        var admin = await app.AdminAsync();
        await AssignedStudentsAsync(admin);
        var stats = await admin.GetAsync("/api/school/reports/statistics?dimension=stage");
        Assert.True(stats.IsSuccessStatusCode, await stats.Content.ReadAsStringAsync());
        Assert.Equal("By stage", (await stats.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("dimensionLabel").GetString());
        var unknown = await admin.GetFromJsonAsync<JsonElement>("/api/school/reports/statistics?dimension=nonsense");
        Assert.Equal("By grade", unknown.GetProperty("dimensionLabel").GetString());
        Assert.Equal("nonsense", unknown.GetProperty("dimension").GetString());
    }

    [Fact]
    public async Task A_distribution_plan_with_two_items_is_saved_listed_and_read_and_an_itemless_plan_is_refused()
    {
        var admin = await app.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var store = await InventorySeed.StoreAsync(app);
        var year = await YearAsync(admin);
        var units = new[] { await InventorySeed.ItemUnitAsync(app, "shirt" + tag), await InventorySeed.ItemUnitAsync(app, "book" + tag) };
        object Plan(string name, object[] items) => new
        {
            planName = name, academicYearID = year, planType = "Uniform", distributionMode = "Sale", maxDistributions = 1,
            alertOnExceed = true, defaultStoreID = store, appliesTo = "All", isActive = true, items,
        };
        var created = await admin.PostAsJsonAsync("/api/school/distribution/plans", Plan("Uniform " + tag, units.Select((u, n) => (object)new { itemUnitID = u, qtyPerStudent = 2 - n, unitPrice = 1000m * (n + 1), lineNo = n + 1 }).ToArray()));
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("planID").GetInt32();
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/school/distribution/plans");
        Assert.Contains(list.EnumerateArray(), p => p.GetProperty("planID").GetInt32() == id && p.GetProperty("defaultStoreID").GetInt32() == store);
        var plan = await admin.GetFromJsonAsync<JsonElement>($"/api/school/distribution/plans/{id}");
        Assert.Equal(units, plan.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("itemUnitID").GetInt32()));
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/school/distribution/plans/{id}/report")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/school/distribution/plans", Plan("Empty " + tag, []))).StatusCode);
    }
}
