using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static TeldaLio.Web.Tests.AccountingTests;

namespace TeldaLio.Web.Tests;

/// <summary>Fee contracts, discounts, refunds, guardians, receipt helpers and distribution plans.</summary>
[Collection("app")]
public sealed class FeesTests(AppFixture app)
{
    private static readonly string Tag = Guid.NewGuid().ToString("N")[..6];

    private static async Task<int> YearAsync(HttpClient admin) =>
        (await admin.GetFromJsonAsync<JsonElement>("/api/students/lookups/years")).EnumerateArray().First().GetProperty("id").GetInt32();

    internal static async Task<(int Stage, int Grade)> GradeAsync(HttpClient admin, string code)
    {
        var stage = await JsonAsync(await admin.PostAsJsonAsync("/api/structure/stages", new { stageCode = code, stageName = "Stage " + code, stageOrder = 1, isForSchool = true, isForInstitute = false, isActive = true }));
        var grade = await JsonAsync(await admin.PostAsJsonAsync("/api/structure/grades", new { stageID = stage.GetProperty("stageID").GetInt32(), gradeCode = code, gradeName = "Grade " + code, gradeOrder = 1, isActive = true }));
        return (stage.GetProperty("stageID").GetInt32(), grade.GetProperty("gradeID").GetInt32());
    }

    private static async Task<JsonElement> StudentAsync(HttpClient admin, int year, int? gradeId = null, int? classId = null, string? guardian = null) =>
        await JsonAsync(await admin.PostAsJsonAsync("/api/students", new
        {
            studentCode = "", fullNameAr = $"طالب {Guid.NewGuid().ToString("N")[..6]}", gender = "Male", birthDate = "2015-03-01",
            phone = "07819" + Random.Shared.Next(100000, 999999), address = "بغداد", guardianName = guardian ?? "ولي " + Guid.NewGuid().ToString("N")[..6],
            guardianPhone = "0772" + Random.Shared.Next(1000000, 9999999), relationType = "أب", academicYearID = year, gradeID = gradeId, classID = classId,
        }));

    /// <summary>A posting rule to a new leaf under the seeded students group (1103); an existing rule of that key stays.</summary>
    private static async Task RuleAsync(HttpClient admin, string key)
    {
        var group = (await admin.GetFromJsonAsync<JsonElement>("/api/accounts?type=A")).EnumerateArray().First(a => a.GetProperty("accountCode").GetString() == "1103");
        var leaf = await JsonAsync(await admin.PostAsJsonAsync("/api/accounts", new { accountName = key + " " + Tag, parentAccountID = group.GetProperty("accountID").GetInt32(), accountType = "A", dmType = 0, isMainAccount = false }));
        await admin.PostAsJsonAsync("/api/accounting/posting-rules", new { ruleKey = key, moduleCode = "SCH", categoryName = "School", ruleName = key, defaultAccountID = leaf.GetProperty("accountID").GetInt32(), isRequired = false, isEnabled = true, sortOrder = 1 });
    }

    /// <summary>A new cash box under the cash and banks group (code 11), which cash accounts must sit in.</summary>
    private static async Task<int> CashBoxAsync(HttpClient admin)
    {
        var assets = (await admin.GetFromJsonAsync<JsonElement>("/api/accounts?type=A")).EnumerateArray().ToList();
        int? Find(string code) => assets.Where(a => a.GetProperty("accountCode").GetString() == code).Select(a => (int?)a.GetProperty("accountID").GetInt32()).FirstOrDefault();
        async Task<int> Add(string name, int? parent, bool main) => (await JsonAsync(await admin.PostAsJsonAsync("/api/accounts", new { accountName = name + " " + Tag, parentAccountID = parent, accountType = "A", dmType = 0, isMainAccount = main }))).GetProperty("accountID").GetInt32();
        return await Add("صندوق", Find("11") ?? await Add("Cash and banks", Find("1") ?? await Add("Assets", null, true), true), false);
    }

    private static async Task<int> CenterAsync(HttpClient admin) =>
        (await JsonAsync(await admin.PostAsJsonAsync("/api/costcenters", new { centerCode = "C" + Guid.NewGuid().ToString("N")[..6], centerName = "Centre " + Tag, parentID = (int?)null, isActive = true, centerType = "Head", notes = "" }))).GetProperty("centerID").GetInt32();

    /// <summary>Registered students each assigned one new two-installment plan of 600000; returns (studentID, contractId, planId).</summary>
    private static async Task<List<(int Student, int Contract, int Plan)>> OnAPlanAsync(HttpClient admin, params JsonElement[] students)
    {
        var code = "P" + Guid.NewGuid().ToString("N")[..6];
        await RuleAsync(admin, "ACReceivables");
        await admin.PostAsJsonAsync("/api/school/fee-items", new { feeCode = code, feeName = "رسوم " + code, feeType = "شهریه", defaultAmount = 600000, isActive = true });
        var (stage, grade) = await GradeAsync(admin, code);
        var plan = await JsonAsync(await admin.PostAsJsonAsync("/api/finance/fee-plans", new
        {
            academicYearID = await YearAsync(admin), startDate = "2026-09-01", stageID = stage, gradeID = grade,
            planName = "رسوم " + code, amount = 600000, installmentCount = 2, duePolicy = "MONTHLY", isDefault = false, isActive = true,
        }));
        var result = new List<(int, int, int)>();
        foreach (var s in students)
        {
            var assigned = await JsonAsync(await admin.PostAsJsonAsync("/api/finance/fee-plans/assignment", new { studentId = s.GetProperty("studentID").GetInt32(), feePlanId = plan.GetProperty("feePlanID").GetInt32(), enrollmentId = s.GetProperty("enrollmentID").GetInt32(), startDate = "2026-09-15" }));
            result.Add((s.GetProperty("studentID").GetInt32(), assigned.GetProperty("contractId").GetInt32(), plan.GetProperty("feePlanID").GetInt32()));
        }
        return result;
    }

    private static async Task<List<JsonElement>> InstallmentsAsync(HttpClient admin, int student) =>
        (await admin.GetFromJsonAsync<JsonElement>($"/api/finance/installments?studentId={student}")).EnumerateArray().OrderBy(i => i.GetProperty("InstallmentOrder").GetInt32()).ToList();

    [Fact]
    public async Task Installment_reminders_list_a_pupil_with_past_due_installments_signed_with_the_school_name()
    {
        var admin = await app.AdminAsync();
        var student = (await OnAPlanAsync(admin, await StudentAsync(admin, await YearAsync(admin))))[0].Student;
        var target = (await admin.GetFromJsonAsync<JsonElement>("/api/notifications/reminders/installments")).GetProperty("targets").EnumerateArray()
            .Single(t => t.GetProperty("studentID").GetInt32() == student);
        Assert.Equal((2, 600000m), (target.GetProperty("dueCount").GetInt32(), target.GetProperty("dueAmount").GetDecimal()));
        Assert.EndsWith("🏫 Al-Noor School", target.GetProperty("message").GetString());
    }

    [Fact]
    public async Task A_contracts_remainder_is_rescheduled_only_in_full_an_unpaid_contract_is_cancelled_and_installments_and_plans_with_contracts_are_not_edited_directly()
    {
        var admin = await app.AdminAsync();
        var year = await YearAsync(admin);
        var assigned = await OnAPlanAsync(admin, await StudentAsync(admin, year), await StudentAsync(admin, year));
        var (student, contract, planId) = assigned[0];
        Assert.True((await JsonAsync(await admin.GetAsync("/api/finance/permissions"))).GetProperty("canEdit").GetBoolean());

        object Schedule(params decimal[] amounts) => new { newInstallments = amounts.Select((a, n) => new { amount = a, dueDate = $"2027-0{n + 1}-15", notes = "" }), reason = "طلب ولي الأمر" };
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/finance/contracts/{contract}/reschedule", Schedule(200000, 200000))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/finance/contracts/{contract}/reschedule", Schedule())).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("/api/finance/contracts/99999999/reschedule", Schedule(1))).StatusCode);
        var done = await JsonAsync(await admin.PostAsJsonAsync($"/api/finance/contracts/{contract}/reschedule", Schedule(200000, 200000, 200000)));
        Assert.Equal(3, done.GetProperty("result").GetProperty("newInstallmentsCount").GetInt32());
        var installments = await InstallmentsAsync(admin, student);
        Assert.Equal([200000m, 200000m, 200000m], installments.Select(i => i.GetProperty("BaseAmount").GetDecimal()));
        Assert.Equal("2027-03-15T00:00:00", installments[2].GetProperty("DueDate").GetString());

        Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsJsonAsync($"/api/finance/installments/{installments[0].GetProperty("InstallmentID").GetInt32()}", new { originalAmount = 1, dueDate = "2027-01-01", notes = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/finance/contracts/{contract}/cancel", new { reason = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("/api/finance/contracts/99999999/cancel", new { reason = "انسحاب" })).StatusCode);
        var row = (await admin.GetFromJsonAsync<JsonElement>($"/api/finance/contracts?studentId={assigned[1].Student}")).EnumerateArray().Single();
        Assert.Equal((2, true), (row.GetProperty("installments").GetInt32(), row.GetProperty("canCancel").GetBoolean()));
        var cancelled = await JsonAsync(await admin.PostAsJsonAsync($"/api/finance/contracts/{assigned[1].Contract}/cancel", new { reason = "انسحاب" }));
        Assert.Equal(2, cancelled.GetProperty("result").GetProperty("reversedEntries").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/finance/contracts/{assigned[1].Contract}/cancel", new { reason = "انسحاب" })).StatusCode);
        var left = await admin.GetFromJsonAsync<JsonElement>($"/api/finance/receipts/student-summary/{assigned[1].Student}");
        Assert.Equal((0, 0m), (left.GetProperty("installments").GetArrayLength(), left.GetProperty("dueNow").GetDecimal()));
        var due = (await admin.GetFromJsonAsync<JsonElement>("/api/fees-report/receivables")).GetProperty("summary").GetProperty("totalDue").GetDecimal();
        Assert.Equal(due, (await admin.GetFromJsonAsync<JsonElement>("/api/fees-report/revenue-by-fee")).EnumerateArray().Sum(r => r.GetProperty("GrossAmount").GetDecimal()));

        var plan = (await admin.GetFromJsonAsync<JsonElement>("/api/finance/fee-plans")).EnumerateArray().Single(p => p.GetProperty("feePlanID").GetInt32() == planId);
        Assert.Equal(2, plan.GetProperty("studentCount").GetInt32());
        var edit = await admin.PutAsJsonAsync($"/api/finance/fee-plans/{planId}", new { academicYearID = year, startDate = "2026-09-01", stageID = plan.GetProperty("stageID").GetInt32(), gradeID = plan.GetProperty("gradeID").GetInt32(), planName = "x", amount = 1, installmentCount = 1, duePolicy = "MONTHLY", isActive = true });
        Assert.Equal(HttpStatusCode.BadRequest, edit.StatusCode);
        Assert.Contains("قبوض", await edit.Content.ReadAsStringAsync());

        // Expelling with the future installments waived keeps a partly paid one, as partial.
        var paid = installments[2].GetProperty("InstallmentID").GetInt32();
        await InventorySeed.ScalarAsync(app, "INSERT INTO StudentFeeInstallmentReceipt (StudentFeeInstallmentID, Amount) VALUES (@i, 50000); "
            + "INSERT INTO tuitiontransactions (StudentInstallmentId, Amount) VALUES (@i, 50000)", ("@i", paid));
        await RuleAsync(admin, "StudentFeeAccrual");
        await JsonAsync(await admin.PostAsJsonAsync("/api/student-lifecycle/action", new { studentIDs = new[] { student }, waiveFutureInstallments = true, request = new { actionType = "Withdraw", remarks = "طرد" } }));
        Assert.Equal("Partial", await InventorySeed.ScalarAsync(app, "SELECT Status FROM FeeInstallments WHERE InstallmentID = @i", ("@i", paid)));
    }

    [Fact]
    public async Task A_fee_plan_is_edited_and_deleting_it_only_disables_it()
    {
        var admin = await app.AdminAsync();
        var year = await YearAsync(admin);
        var (stage, grade) = await GradeAsync(admin, "E" + Tag);
        object Plan(string name, decimal amount, int count) => new { academicYearID = year, startDate = "2026-09-01", stageID = stage, gradeID = grade, planName = name, amount, installmentCount = count, duePolicy = "MONTHLY", isDefault = false, isActive = true };
        var id = (await JsonAsync(await admin.PostAsJsonAsync("/api/finance/fee-plans", Plan("Plan " + Tag, 900000, 3)))).GetProperty("feePlanID").GetInt32();
        var edited = await JsonAsync(await admin.PutAsJsonAsync($"/api/finance/fee-plans/{id}", Plan("Plan2 " + Tag, 1200000, 4)));
        Assert.Equal(1200000m, edited.GetProperty("totalAmount").GetDecimal());
        Assert.Equal(4, edited.GetProperty("maxInstallmentCount").GetInt32());
        Assert.False((await admin.PutAsJsonAsync("/api/finance/fee-plans/99999999", new { academicYearID = year, startDate = "2026-09-01", planName = "x", amount = 1, installmentCount = 1, duePolicy = "MONTHLY", isActive = true })).IsSuccessStatusCode);

        Assert.Equal("disabled", (await JsonAsync(await admin.DeleteAsync($"/api/finance/fee-plans/{id}"))).GetProperty("action").GetString());
        var plans = await admin.GetFromJsonAsync<JsonElement>("/api/finance/fee-plans");
        Assert.False(plans.EnumerateArray().Single(p => p.GetProperty("feePlanID").GetInt32() == id).GetProperty("isActive").GetBoolean());
    }

    [Fact]
    public async Task A_discount_is_staged_then_approved_onto_the_first_installment_and_cancelled_back_or_rejected_once()
    {
        var admin = await app.AdminAsync();
        await RuleAsync(admin, "300-تخفیفات-کاهنده-فروش");
        var (student, _, _) = (await OnAPlanAsync(admin, await StudentAsync(admin, await YearAsync(admin), guardian: "ولي " + Tag)))[0];
        Assert.True((await JsonAsync(await admin.GetAsync("/api/school/discounts/permissions"))).GetProperty("canApprove").GetBoolean());
        Assert.Contains((await admin.GetFromJsonAsync<JsonElement>("/api/school/discounts/reasons")).EnumerateArray(), r => r.GetProperty("key").GetString() == "Sibling");

        async Task<HttpResponseMessage> Create(string kind, decimal? percent, decimal? amount) =>
            await admin.PostAsJsonAsync("/api/school/discounts", new { studentID = student, discountKind = kind, percent, amount, reason = "Merit", notes = "متفوق" });
        Assert.Equal(HttpStatusCode.BadRequest, (await Create("Bogus", 10, null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Create("Amount", null, 600001)).StatusCode);
        var percent = (await JsonAsync(await Create("Percent", 10, null))).GetProperty("discountId").GetInt32();
        var amount = (await JsonAsync(await Create("Amount", null, 50000))).GetProperty("discountId").GetInt32();
        var listed = await admin.GetFromJsonAsync<JsonElement>($"/api/school/discounts?studentId={student}&status=PENDING");
        Assert.Equal(2, listed.GetProperty("totalCount").GetInt32());

        var journal = (await JsonAsync(await admin.PostAsJsonAsync($"/api/school/discounts/{percent}/approve", new { }))).GetProperty("journalId").GetInt32();
        Assert.True(journal > 0);
        var approved = (await admin.GetFromJsonAsync<JsonElement>($"/api/school/discounts?studentId={student}&status=APPROVED")).GetProperty("items")[0];
        Assert.Equal((journal, "2026-2027"), (approved.GetProperty("journalID").GetInt32(), approved.GetProperty("yearName").GetString()));
        Assert.Equal([240000m, 300000m], (await InstallmentsAsync(admin, student)).Select(i => i.GetProperty("NetDue").GetDecimal()));
        var summary = (await admin.GetFromJsonAsync<JsonElement>("/api/fees-report/students-summary?reportType=overdue")).GetProperty("items").EnumerateArray().Single(i => i.GetProperty("studentID").GetInt32() == student);
        Assert.Equal((600000m, 60000m, 540000m, 540000m), (summary.GetProperty("originalFees").GetDecimal(), summary.GetProperty("discountAmount").GetDecimal(),
            summary.GetProperty("netFees").GetDecimal(), summary.GetProperty("overdueAmount").GetDecimal()));
        Assert.Equal(("ولي " + Tag, "2026-09-15T00:00:00"), (summary.GetProperty("guardianName").GetString(), summary.GetProperty("earliestDueDate").GetString()));
        Assert.Matches("^0772[0-9]{7}$", summary.GetProperty("guardianPhone").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/school/discounts/{percent}/approve", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/school/discounts/{percent}/cancel", new { reason = "" })).StatusCode);
        Assert.True((await admin.PostAsJsonAsync($"/api/school/discounts/{percent}/cancel", new { reason = "خطأ" })).IsSuccessStatusCode);
        Assert.Equal([300000m, 300000m], (await InstallmentsAsync(admin, student)).Select(i => i.GetProperty("NetDue").GetDecimal()));

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/school/discounts/{amount}/cancel", new { reason = "خطأ" })).StatusCode);
        Assert.True((await admin.PostAsJsonAsync($"/api/school/discounts/{amount}/reject", new { reason = "غير مستحق" })).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/school/discounts/{amount}/reject", new { reason = "غير مستحق" })).StatusCode);
    }

    [Fact]
    public async Task Guardians_are_read_edited_linked_and_deleted_only_once_no_pupil_is_linked()
    {
        var admin = await app.AdminAsync();
        var pupil = await StudentAsync(admin, await YearAsync(admin));
        var id = pupil.GetProperty("studentID").GetInt32();
        var first = pupil.GetProperty("guardianID").GetInt32();
        Assert.Equal(1, (await admin.GetFromJsonAsync<JsonElement>($"/api/guardians/{first}")).GetProperty("linkedStudentsCount").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/guardians/99999999")).StatusCode);

        var phone = "0773" + Random.Shared.Next(1000000, 9999999);
        object Guardian(string name) => new { fullName = name, phone1 = phone, phone2 = "", relationType = "أم", jobTitle = "معلمة", address = "بغداد", notes = "بعد الرابعة" };
        var second = (await JsonAsync(await admin.PostAsJsonAsync("/api/guardians", Guardian("سعاد " + Tag)))).GetProperty("guardianID").GetInt32();
        Assert.Equal("سعاد كريم", (await JsonAsync(await admin.PutAsJsonAsync($"/api/guardians/{second}", Guardian("سعاد كريم")))).GetProperty("fullName").GetString());
        var read = await admin.GetFromJsonAsync<JsonElement>($"/api/guardians/{second}");
        Assert.Equal("بعد الرابعة", read.GetProperty("notes").GetString());
        Assert.Matches("^(|سرپرست: .*)$", read.GetProperty("accountName").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/guardians/{second}", Guardian(""))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/guardians/99999999", Guardian("x"))).StatusCode);

        Assert.True((await admin.PostAsJsonAsync($"/api/guardians/{second}/link", new { studentID = id, relationType = "أم", isPrimary = true, canReceiveMessages = true, canReceiveFinancialAlerts = false })).IsSuccessStatusCode);
        Assert.Contains((await admin.GetFromJsonAsync<JsonElement>($"/api/guardians/{second}/students")).EnumerateArray(), s => s.GetProperty("StudentID").GetInt32() == id && s.GetProperty("IsPrimary").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/guardians/{second}")).StatusCode);
        Assert.True((await admin.PostAsync($"/api/guardians/{second}/unlink/{id}", null)).IsSuccessStatusCode);
        Assert.True((await admin.DeleteAsync($"/api/guardians/{second}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/guardians/{second}")).StatusCode);
    }

    [Fact]
    public async Task Siblings_of_one_guardian_are_suggested_a_discount_staged_once()
    {
        var admin = await app.AdminAsync();
        var year = await YearAsync(admin);
        var elder = await StudentAsync(admin, year);
        var younger = await StudentAsync(admin, year);
        var guardian = elder.GetProperty("guardianID").GetInt32();
        var sid = younger.GetProperty("studentID").GetInt32();
        await JsonAsync(await admin.PostAsJsonAsync($"/api/guardians/{guardian}/link", new { studentID = sid, relationType = "أب", isPrimary = false, canReceiveMessages = true, canReceiveFinancialAlerts = true }));
        await OnAPlanAsync(admin, elder, younger);

        async Task<JsonElement> Suggested() => (await admin.GetFromJsonAsync<JsonElement>($"/api/school/discounts/siblings/suggest?yearId={year}")).EnumerateArray()
            .Single(c => c.GetProperty("guardianID").GetInt32() == guardian && c.GetProperty("studentID").GetInt32() == sid);
        var hint = await Suggested();
        Assert.Equal(10m, hint.GetProperty("percent").GetDecimal());
        Assert.Equal(60000m, hint.GetProperty("suggestedAmount").GetDecimal());
        Assert.False(hint.GetProperty("alreadyHasDiscount").GetBoolean());

        var ids = new[] { elder.GetProperty("studentID").GetInt32(), sid };
        Assert.Equal(1, (await JsonAsync(await admin.PostAsJsonAsync("/api/school/discounts/siblings/apply", new { studentIDs = ids }))).GetProperty("staged").GetInt32());
        Assert.True((await Suggested()).GetProperty("alreadyHasDiscount").GetBoolean());
        Assert.Equal(0, (await JsonAsync(await admin.PostAsJsonAsync("/api/school/discounts/siblings/apply", new { studentIDs = ids }))).GetProperty("staged").GetInt32());
    }

    [Fact]
    public async Task A_refund_is_checked_against_what_was_paid_on_the_students_own_installment_and_is_cancelled_back()
    {
        var admin = await app.AdminAsync();
        var year = await YearAsync(admin);
        var payer = await StudentAsync(admin, year);
        var plans = await OnAPlanAsync(admin, payer, await StudentAsync(admin, year));
        await RuleAsync(admin, "300-تخفیفات-کاهنده-فروش");
        await RuleAsync(admin, "STUDENT_REFUND_REVENUE");
        var installment = (await InstallmentsAsync(admin, plans[0].Student))[0].GetProperty("InstallmentID").GetInt32();
        var cash = await CashBoxAsync(admin);
        var center = await CenterAsync(admin);
        Assert.True((await JsonAsync(await admin.GetAsync("/api/school/student-refunds/permissions"))).GetProperty("canView").GetBoolean());

        async Task<string> Refund(int student, string treatment, decimal amount = 10000, int? receipt = null, int currency = 1) => await (await admin.PostAsJsonAsync("/api/school/student-refunds", new
        {
            studentID = student, refundDate = "2026-12-01", cashBoxAccountID = cash, costCenterID = center, currencyID = currency, exchangeRate = currency == 1 ? 1 : 2, refundReasonCode = "OVER_PAYMENT",
            lines = new[] { new { installmentID = installment, originalReceiptID = receipt, refundAmount = amount, accountingTreatment = treatment } },
        })).Content.ReadAsStringAsync();
        Assert.Contains("(0)", await Refund(plans[0].Student, "CreditStudentBalance"));
        Assert.Contains("ردیف 1", await Refund(plans[1].Student, "CreditStudentBalance"));
        Assert.Contains("ردیف 1", await Refund(plans[0].Student, "Bogus"));
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/school/student-refunds/99999999/cancel", new { reason = "خطأ" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/school/student-refunds/99999999/cancel", new { reason = "" })).StatusCode);

        // Paid by a receipt (its allocation) with the cash in the box, the installment is refunded in full; the refund is
        // cancelled despite that allocation, and then counts no more.
        var receipt = Convert.ToInt32(await InventorySeed.ScalarAsync(app, "INSERT INTO StudentReceipts (StudentID, ReceiptDate, ReceiptAmount) VALUES (@s, '2026-11-01', 300000); SELECT LAST_INSERT_ID();", ("@s", plans[0].Student)));
        await InventorySeed.ScalarAsync(app, "INSERT INTO StudentFeeInstallmentReceipt (StudentFeeInstallmentID, ReceiptID, Amount) VALUES (@i, @r, 300000); "
            + "INSERT INTO tuitiontransactions (StudentInstallmentId, Amount) VALUES (@i, 300000); UPDATE FeeInstallments SET PaidAmount = 300000 WHERE InstallmentID = @i", ("@i", installment), ("@r", receipt));
        await JsonAsync(await admin.PostAsJsonAsync("/api/accounting/journal-entries", new
        {
            entryDate = "2026-11-01", entryType = 2, status = "Final", notes = "receipt " + Tag, currencyID = 1, baseCurrencyID = 1, exchangeRate = 1,
            lines = new[] { (cash, 300000, 0), (payer.GetProperty("accountID").GetInt32(), 0, 300000) }.Select(l => new { accountID = l.Item1, debitBC = l.Item2, creditBC = l.Item3, debitFC = 0, creditFC = 0, notes = "", noPaper = "" }),
        }));
        var refund = JsonDocument.Parse(await Refund(plans[0].Student, "CreditStudentBalance", 300000, receipt)).RootElement.GetProperty("header").GetProperty("shID").GetInt32();
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"/api/school/student-refunds/{refund}/cancel", new { reason = "خطأ" })).StatusCode);
        var again = JsonDocument.Parse(await Refund(plans[0].Student, "CreditStudentBalance", 300000, receipt)).RootElement.GetProperty("header").GetProperty("shID").GetInt32();
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"/api/school/student-refunds/{again}/cancel", new { reason = "خطأ" })).StatusCode);
        // With its first installment paid, only the pupil's second one is overdue.
        Assert.Equal(1, (await admin.GetFromJsonAsync<JsonElement>("/api/fees-report/students-summary")).GetProperty("items").EnumerateArray().Single(i => i.GetProperty("studentID").GetInt32() == plans[0].Student).GetProperty("overdueCount").GetInt32());
        // A refund in a currency at rate 2 reads back its own total, half of it in base, its cash box, currency, centre and
        // user; a cancelled one its own notes, not the cancel reason.
        var dollar = Convert.ToInt32(await InventorySeed.ScalarAsync(app, "INSERT INTO currency (CurrencyCode, CurrencyName, RateToBase) VALUES (@c, 'Test', 2); SELECT LAST_INSERT_ID();", ("@c", "R" + Tag)));
        var foreign = JsonDocument.Parse(await Refund(plans[0].Student, "CreditStudentBalance", 1000, receipt, dollar)).RootElement.GetProperty("header");
        object Read(JsonElement h) => (h.GetProperty("totalAmountFC").GetDecimal(), h.GetProperty("totalAmountBC").GetDecimal(), h.GetProperty("cashBoxAccountID").GetInt32(),
            h.GetProperty("cashBoxName").GetString(), h.GetProperty("currencyCode").GetString(), h.GetProperty("centerName").GetString(), h.GetProperty("userName").GetString());
        Assert.Equal((1000m, 500m, cash, "صندوق " + Tag, "R" + Tag, "Centre " + Tag, AppFixture.AdminUser), Read(foreign));
        var listed = (await admin.GetFromJsonAsync<JsonElement>($"/api/school/student-refunds?studentId={plans[0].Student}")).GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(Read(foreign), Read(listed[0]));
        var cancelled = listed.Single(i => i.GetProperty("shID").GetInt32() == refund);
        Assert.Equal(("", "Y"), (cancelled.GetProperty("notes").GetString(), cancelled.GetProperty("shStatus").GetString()));
        Assert.Equal(await InventorySeed.ScalarAsync(app, "SELECT f.FeeName FROM FeeInstallments i JOIN fin_fee_item f ON f.FeeItemID = i.FeeItemID WHERE i.InstallmentID = @i", ("@i", installment)),
            (await admin.GetFromJsonAsync<JsonElement>($"/api/school/student-refunds/{refund}")).GetProperty("allocations")[0].GetProperty("feeName").GetString());
    }

    [Fact]
    public async Task Receipts_take_a_dated_rate_else_the_currencys_default_and_refuse_an_empty_batch_or_an_edit_without_reason_or_stamp()
    {
        var admin = await app.AdminAsync();
        var currency = Convert.ToInt32(await InventorySeed.ScalarAsync(app, "INSERT INTO currency (CurrencyCode, CurrencyName, RateToBase) VALUES (@c, 'Test', 1400); SELECT LAST_INSERT_ID();", ("@c", "T" + Tag)));
        await InventorySeed.ScalarAsync(app, "INSERT INTO acc_exchangerates (FromCurrencyID, ToCurrencyID, Rate, RateDate, RateSource) VALUES (@c, 1, 1310, '2026-11-01', 'CBI'), (@c, 1, 1320, '2026-12-05', 'CBI')", ("@c", currency));
        async Task<JsonElement> Rate(int from, string date) => await JsonAsync(await admin.GetAsync($"/api/finance/receipts/exchange-rate?fromCurrencyId={from}&baseCurrencyId=1&date={date}"));
        Assert.Equal(1m, (await Rate(1, "2026-12-01")).GetProperty("rate").GetDecimal());
        Assert.Equal(1310m, (await Rate(currency, "2026-12-01")).GetProperty("rate").GetDecimal());
        Assert.Equal(1320m, (await Rate(currency, "2026-12-10")).GetProperty("rate").GetDecimal());
        Assert.Equal("DEFAULT", (await Rate(currency, "2026-10-01")).GetProperty("source").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/finance/receipts/exchange-rate?fromCurrencyId=99999999&baseCurrencyId=1&date=2026-12-01")).StatusCode);

        var student = (await StudentAsync(admin, await YearAsync(admin))).GetProperty("studentID").GetInt32();
        Assert.Empty((await JsonAsync(await admin.GetAsync($"/api/finance/receipts/student-invoices/{student}"))).EnumerateArray());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/finance/receipts/batch", Array.Empty<object>())).StatusCode);
        var (cash, center) = (await CashBoxAsync(admin), await CenterAsync(admin));
        object Edit(string reason, string? concurrencyStamp) => new { receiptDate = "2026-12-01", studentID = student, cashBoxAccountID = cash, centerID = center, currencyID = 1, exchangeRate = 1, allocations = new[] { new { installmentID = 1, amount = 1000 } }, reason, concurrencyStamp };
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/finance/receipts/99999999", Edit(" ", "1"))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsJsonAsync("/api/finance/receipts/99999999", Edit("تصحيح", null))).StatusCode);
        Assert.Contains("پیدا نشد", await (await admin.PutAsJsonAsync("/api/finance/receipts/99999999", Edit("تصحيح", "1"))).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_distribution_plan_is_edited_offered_to_active_pupils_refused_to_pupils_without_a_class_and_deleted()
    {
        var admin = await app.AdminAsync();
        var year = await YearAsync(admin);
        Assert.Equal(["Uniform", "Books", "Supplies", "Other"], (await admin.GetFromJsonAsync<JsonElement>("/api/school/distribution/plan-types")).EnumerateArray().Select(t => t.GetProperty("code").GetString()));
        Assert.Equal(["Sale", "Free"], (await admin.GetFromJsonAsync<JsonElement>("/api/school/distribution/distribution-modes")).EnumerateArray().Select(t => t.GetProperty("code").GetString()));
        var store = await InventorySeed.StoreAsync(app);
        var units = new[] { await InventorySeed.ItemUnitAsync(app, "cap" + Tag), await InventorySeed.ItemUnitAsync(app, "pen" + Tag) };
        object Plan(string name, string mode, params int[] items) => new
        {
            planName = name, academicYearID = year, planType = "Supplies", distributionMode = mode, maxDistributions = 2, alertOnExceed = true,
            defaultStoreID = store, appliesTo = "All", isActive = true, items = items.Select((u, n) => new { itemUnitID = u, qtyPerStudent = n + 1, unitPrice = 0m, lineNo = n + 1 }),
        };
        var id = (await JsonAsync(await admin.PostAsJsonAsync("/api/school/distribution/plans", Plan("Kit " + Tag, "Free", units[0])))).GetProperty("planID").GetInt32();
        await JsonAsync(await admin.PutAsJsonAsync($"/api/school/distribution/plans/{id}", Plan("Kit2 " + Tag, "Free", units)));
        var plan = await admin.GetFromJsonAsync<JsonElement>($"/api/school/distribution/plans/{id}");
        Assert.Equal("Kit2 " + Tag, plan.GetProperty("planName").GetString());
        Assert.Equal(units.Order(), plan.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("itemUnitID").GetInt32()).Order());
        Assert.Equal([1, 2], plan.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("lineNo").GetInt32()));
        var listed = (await admin.GetFromJsonAsync<JsonElement>("/api/school/distribution/plans")).EnumerateArray().Single(p => p.GetProperty("planID").GetInt32() == id);
        Assert.Equal((2, 0), (listed.GetProperty("itemCount").GetInt32(), listed.GetProperty("totalDistributed").GetInt32()));
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/school/distribution/plans/{id}", Plan("Kit3", "Lend", units))).StatusCode);

        var registered = await StudentAsync(admin, year);
        var pupil = registered.GetProperty("studentID").GetInt32();
        Assert.Contains((await admin.GetFromJsonAsync<JsonElement>($"/api/school/distribution/plans/{id}/eligible-students")).EnumerateArray(),
            s => s.GetProperty("studentID").GetInt32() == pupil && s.GetProperty("accountID").GetInt32() == registered.GetProperty("accountID").GetInt32());
        Assert.Empty((await admin.GetFromJsonAsync<JsonElement>("/api/school/distribution/plans/99999999/eligible-students")).EnumerateArray());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/school/distribution/plans/{id}/execute", new { planID = id + 1, studentIDs = new[] { pupil }, distributionDate = "2026-12-01", ignoreAlerts = false })).StatusCode);
        var run = await JsonAsync(await admin.PostAsJsonAsync($"/api/school/distribution/plans/{id}/execute", new { planID = id, studentIDs = new[] { pupil }, distributionDate = "2026-12-01", ignoreAlerts = false }));
        Assert.Equal(pupil, run.GetProperty("failures").EnumerateArray().Single().GetProperty("studentID").GetInt32());
        Assert.Empty((await admin.GetFromJsonAsync<JsonElement>($"/api/school/distribution/students/{pupil}/history?yearId={year}")).EnumerateArray());

        Assert.True((await admin.DeleteAsync($"/api/school/distribution/plans/{id}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/school/distribution/plans/{id}")).StatusCode);
    }
}
