using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class StudentRecordsTests(AppFixture app)
{
    private sealed record School(int Year, int Stage, int Grade1, int Grade2, int Class1, int Class2, int Section1, int Section2);

    private static async Task<JsonElement> Ok(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static int Id(JsonElement e, string name) => e.GetProperty(name).GetInt32();

    /// <summary>Two grades of one stage in the setup's year, a class and a section for each.</summary>
    private static async Task<School> SchoolAsync(HttpClient c, string tag)
    {
        var year = Id((await c.GetFromJsonAsync<JsonElement>("/api/students/lookups/years")).EnumerateArray().First(), "id");
        var stage = Id(await Ok(await c.PostAsJsonAsync("/api/structure/stages", new { stageCode = "K" + tag, stageName = "Stage " + tag, stageOrder = 1, isForSchool = true, isForInstitute = false, isActive = true })), "stageID");
        var ids = new List<int>();
        for (var n = 1; n <= 2; n++)
        {
            var grade = Id(await Ok(await c.PostAsJsonAsync("/api/structure/grades", new { stageID = stage, gradeCode = $"K{n}{tag}", gradeName = $"Grade {n} {tag}", gradeOrder = n, isActive = true })), "gradeID");
            var cls = Id(await Ok(await c.PostAsJsonAsync("/api/structure/classes", new { academicYearID = year, gradeID = grade, classCode = $"K{n}{tag}", className = $"{n}A {tag}", capacity = 30, isActive = true })), "classID");
            var sec = Id(await Ok(await c.PostAsJsonAsync("/api/structure/sections", new { classID = cls, sectionCode = "S1", sectionName = $"{n}A-S1 {tag}", capacity = 30, isActive = true })), "sectionID");
            ids.AddRange([grade, cls, sec]);
        }
        return new(year, stage, ids[0], ids[3], ids[1], ids[4], ids[2], ids[5]);
    }

    private static async Task<JsonElement> PupilAsync(HttpClient c, School s, string name, string gender = "Male")
    {
        var phone = "0782" + Random.Shared.Next(1000000, 9999999);
        return await Ok(await c.PostAsJsonAsync("/api/students", new
        {
            studentCode = "", fullNameAr = name, gender, birthDate = "2015-03-01", phone, address = "بغداد",
            guardianName = "ولي " + phone, guardianPhone = "0771" + phone[^7..], relationType = "أب",
            academicYearID = s.Year, gradeID = s.Grade1, classID = s.Class1, sectionID = s.Section1,
        }));
    }

    [Fact]
    public async Task Lookups_rights_card_and_numbering_answer_and_the_status_report_lists_a_years_pupils()
    {
        var c = await app.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var s = await SchoolAsync(c, tag);
        await PupilAsync(c, s, $"مريم {tag}", "Female");
        var ali = Id(await PupilAsync(c, s, $"علي {tag}"), "studentID");

        var classes = await c.GetFromJsonAsync<JsonElement>("/api/students/lookups/classes");
        var cls = classes.EnumerateArray().Single(x => Id(x, "id") == s.Class2);
        Assert.Equal((s.Year, s.Grade2, s.Stage), (Id(cls, "academicYearID"), Id(cls, "gradeID"), Id(cls, "stageID")));
        Assert.Contains((await c.GetFromJsonAsync<JsonElement>("/api/students/lookups/grades")).EnumerateArray(), g => Id(g, "id") == s.Grade2);
        var sections = await c.GetFromJsonAsync<JsonElement>($"/api/students/lookups/sections?classId={s.Class1}");
        Assert.Equal([s.Section1], sections.EnumerateArray().Select(x => Id(x, "id")));

        Assert.True((await c.GetFromJsonAsync<JsonElement>("/api/students/permissions")).GetProperty("canAdd").GetBoolean());
        Assert.True((await c.GetFromJsonAsync<JsonElement>("/api/students/card-permissions")).GetProperty("canView").GetBoolean());
        var card = await c.GetFromJsonAsync<JsonElement>("/api/students/card-identity");
        Assert.Equal((JsonValueKind.String, "Al-Noor School"), (card.GetProperty("paper").ValueKind, card.GetProperty("schoolName").GetString()));
        Assert.StartsWith("STU-", (await c.GetFromJsonAsync<JsonElement>("/api/students/numbering-policy")).GetProperty("preview").GetString());
        // The company and branch tokens, in either spelling, give the codes the template check previews.
        await InventorySeed.ScalarAsync(app, "INSERT INTO SchoolSettings (SettingKey, SettingValue) VALUES ('student_number_template', '{COMPANY}-{BRANCH}/{المؤسسة}{الفرع}-{SEQ:2}')");
        var branded = await c.GetAsync("/api/students/numbering-policy");
        await InventorySeed.ScalarAsync(app, "DELETE FROM SchoolSettings WHERE SettingKey = 'student_number_template'");
        Assert.Matches("^MELROLIA-BR/MELROLIABR-[0-9]{2,}$", (await Ok(branded)).GetProperty("preview").GetString());

        var created = await Ok(await c.GetAsync($"/api/students/status-report?kind=created&yearId={s.Year}&classId={s.Class1}&q={tag}"));
        Assert.Equal(2, created.GetProperty("rows").GetArrayLength());
        Assert.Contains(created.GetProperty("rows").EnumerateArray(), r => r.GetProperty("birth_date").GetString() == "2015-03-01");
        var summary = await Ok(await c.GetAsync($"/api/students/status-report?yearId={s.Year}&sectionId={s.Section1}&q=x"));
        var counts = summary.GetProperty("rows").EnumerateArray().Single();
        Assert.Equal((1, 1, 2), (counts.GetProperty("males").GetInt32(), counts.GetProperty("females").GetInt32(), counts.GetProperty("total").GetInt32()));
        await Ok(await c.PostAsJsonAsync("/api/student-lifecycle/action", new { studentIDs = new[] { ali }, request = new { actionType = "Withdraw", remarks = "ترك" } }));
        Assert.Equal("System Admin", (await c.GetFromJsonAsync<JsonElement>($"/api/student-lifecycle/history?studentId={ali}"))[0].GetProperty("createdByName").GetString());
        var dropped = await Ok(await c.GetAsync($"/api/students/status-report?kind=dropped&yearId={s.Year}&q={tag}"));
        Assert.Equal($"علي {tag}", dropped.GetProperty("rows").EnumerateArray().Single().GetProperty("full_name").GetString());
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync($"/api/students/status-report?kind=transferred&yearId={s.Year}&q={tag}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync($"/api/students/status-report?kind=nonsense&yearId={s.Year}&q=x")).StatusCode);
    }

    [Fact]
    public async Task A_pupil_moves_to_another_class_its_movements_and_delete_info_read_back_and_unknowns_are_refused()
    {
        var c = await app.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var s = await SchoolAsync(c, tag);
        var id = Id(await PupilAsync(c, s, $"حسين {tag}"), "studentID");

        await Ok(await c.PutAsJsonAsync($"/api/students/{id}/transfer", new { classID = s.Class2, sectionID = s.Section2 }));
        var student = await c.GetFromJsonAsync<JsonElement>($"/api/students/{id}");
        Assert.Equal((s.Class2, s.Section2), (Id(student.GetProperty("student"), "enrolled_class_id"), Id(student.GetProperty("student"), "enrolled_section_id")));
        var inClass2 = await c.GetFromJsonAsync<JsonElement>($"/api/students?classId={s.Class2}");
        Assert.Equal([id], inClass2.GetProperty("items").EnumerateArray().Select(x => Id(x, "studentID")));
        Assert.Equal(HttpStatusCode.NotFound, (await c.PutAsJsonAsync($"/api/students/{id}/transfer", new { classID = 99999999, sectionID = (int?)null })).StatusCode);

        var moves = await c.GetFromJsonAsync<JsonElement>($"/api/students/{id}/movements");
        Assert.Equal("Enrolled", moves.EnumerateArray().Single().GetProperty("movementType").GetString());
        Assert.Equal(s.Grade1.ToString(), moves.EnumerateArray().Single().GetProperty("toGrade").GetString());
        var info = await c.GetFromJsonAsync<JsonElement>($"/api/students/{id}/delete-info");
        Assert.Equal("HardDelete", info.GetProperty("recommendation").GetString());
        Assert.False(info.GetProperty("canHardDelete").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync("/api/students/99999999/delete-info")).StatusCode);
    }

    [Fact]
    public async Task Promotion_moves_a_pupil_into_another_year_once_and_a_second_run_skips_it_quietly()
    {
        var c = await app.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var s = await SchoolAsync(c, tag);
        var id = Id(await PupilAsync(c, s, $"نور {tag}", "Female"), "studentID");
        var target = Id(await Ok(await c.PostAsJsonAsync("/api/structure/academic-years", new { yearName = $"P-{tag}", startDate = "2031-09-01", endDate = "2032-06-30", isActive = false, isClosed = false, notes = "" })), "academicYearID");
        var request = new { sourceYearID = s.Year, targetYearID = target, targetGradeID = s.Grade1, studentIDs = new[] { id } };
        Assert.Equal(1, (await Ok(await c.PostAsJsonAsync("/api/school/promotion/execute", request))).GetProperty("promoted").GetInt32());
        // The pupil has no current enrolment in the source year any more.
        var again = await Ok(await c.PostAsJsonAsync("/api/school/promotion/execute", request));
        Assert.Equal((0, 1, 0), (again.GetProperty("promoted").GetInt32(), again.GetProperty("skipped").GetInt32(), again.GetProperty("errors").GetArrayLength()));
    }

    [Fact]
    public async Task Transfer_preview_offers_the_target_grades_plan_profile_tabs_page_and_graduation_is_logged()
    {
        var c = await app.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var s = await SchoolAsync(c, tag);
        var planned = await PupilAsync(c, s, $"كريم {tag}");
        var plain = Id(await PupilAsync(c, s, $"سلمى {tag}", "Female"), "studentID");
        var id = Id(planned, "studentID");
        await Ok(await c.PostAsJsonAsync("/api/school/fee-items", new { feeCode = "R" + tag, feeName = "رسوم " + tag, feeType = "شهریه", defaultAmount = 900000, isActive = true }));
        async Task<int> Plan(int grade, decimal amount) => Id(await Ok(await c.PostAsJsonAsync("/api/finance/fee-plans", new
        {
            academicYearID = s.Year, startDate = "2026-09-01", stageID = s.Stage, gradeID = grade, planName = $"Plan {grade} {tag}",
            amount, installmentCount = 3, duePolicy = "MONTHLY", isDefault = false, isActive = true,
        })), "feePlanID");
        var plan1 = await Plan(s.Grade1, 900000);
        var plan2 = await Plan(s.Grade2, 1200000);
        await Ok(await c.PostAsJsonAsync("/api/finance/fee-plans/assignment", new { studentId = id, feePlanId = plan1, enrollmentId = Id(planned, "enrollmentID"), startDate = "2026-09-15" }));

        var impact = await Ok(await c.GetAsync($"/api/student-lifecycle/transfer/fee-impact?studentIds={id},{plain},x&classId={s.Class2}"));
        var mine = impact.EnumerateArray().Single(r => Id(r, "studentID") == id);
        Assert.Equal(900000m, mine.GetProperty("oldTotal").GetDecimal());
        Assert.True(mine.GetProperty("mismatch").GetBoolean());
        var offered = mine.GetProperty("plans").EnumerateArray().Single();
        Assert.Equal((plan2, 1200000m), (Id(offered, "feePlanID"), offered.GetProperty("amount").GetDecimal()));
        Assert.False(impact.EnumerateArray().Single(r => Id(r, "studentID") == plain).GetProperty("mismatch").GetBoolean());

        var tab = await Ok(await c.GetAsync($"/api/student-profile/{id}/details?tab=Installments&pageSize=2"));
        Assert.Equal((3, 2, "2026-11-15T00:00:00"), (tab.GetProperty("totalCount").GetInt32(), tab.GetProperty("items").GetArrayLength(), tab.GetProperty("items")[0].GetProperty("dueDate").GetString()));
        // A receipt, an open credit and an annulled receipt: each counts once, the annulled one not at all.
        await InventorySeed.ScalarAsync(app, "INSERT INTO StudentReceipts (StudentID, ReceiptDate, ReceiptAmount, OpenCredit, Annulled) VALUES (@s, '2026-09-20', 50000, 0, 0), (@s, '2026-09-21', 100000, 1, 0), (@s, '2026-09-22', 70000, 0, 1)", ("@s", id));
        Assert.Equal(2, (await Ok(await c.GetAsync($"/api/student-profile/{id}/details?tab=receipts"))).GetProperty("totalCount").GetInt32());
        await Ok(await c.GetAsync($"/api/student-profile/{id}/details?tab=attendance"));
        var account = await c.GetFromJsonAsync<JsonElement>($"/api/finance/student-account/{id}");
        Assert.Equal(150000m, account.GetProperty("totalCredit").GetDecimal());
        var header = account.GetProperty("info");
        Assert.Equal(($"Grade 1 {tag}", $"1A {tag}", $"1A-S1 {tag}"), (header.GetProperty("gradeName").GetString(), header.GetProperty("className").GetString(), header.GetProperty("sectionName").GetString()));
        var due = await c.GetFromJsonAsync<JsonElement>($"/api/finance/receipts/student-summary/{id}");
        Assert.Equal(($"كريم {tag}", 900000m, 0m, 0m, 900000m), (due.GetProperty("studentName").GetString(), due.GetProperty("totalFees").GetDecimal(),
            due.GetProperty("totalDiscount").GetDecimal(), due.GetProperty("paid").GetDecimal(), due.GetProperty("remaining").GetDecimal()));
        Assert.All(due.GetProperty("installments").EnumerateArray(), i => Assert.Contains(i.GetProperty("status").GetString(), new[] { "Unpaid", "Overdue" }));
        var parent = (await c.GetFromJsonAsync<JsonElement>($"/api/school/parent-report/{id}")).GetProperty("student");
        Assert.Equal((planned.GetProperty("studentCode").GetString(), $"كريم {tag}", $"Grade 1 {tag}", $"1A-S1 {tag}", "أب"), (parent.GetProperty("studentCode").GetString(),
            parent.GetProperty("fullNameAr").GetString(), parent.GetProperty("gradeName").GetString(), parent.GetProperty("sectionName").GetString(), parent.GetProperty("relationType").GetString()));
        await Ok(await c.GetAsync($"/api/student-profile/{id}/details?tab=activity"));
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync($"/api/student-profile/{id}/details?tab=grades")).StatusCode);

        await Ok(await c.PostAsJsonAsync("/api/student-lifecycle/graduate", new { studentIDs = new[] { plain }, request = new { balancePolicy = "Keep", remarks = "تخرج " + tag } }));
        var history = await c.GetFromJsonAsync<JsonElement>($"/api/student-lifecycle/history?studentId={plain}");
        Assert.Equal("Graduate", history.EnumerateArray().Single().GetProperty("actionType").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/student-lifecycle/graduate", new { studentIDs = Array.Empty<int>(), request = new { balancePolicy = "Keep" } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/student-lifecycle/transfer", new { studentIDs = Array.Empty<int>(), classID = s.Class2, sectionID = s.Section2 })).StatusCode);
        var wrongYear = await c.PostAsJsonAsync("/api/student-lifecycle/promote", new { studentIDs = new[] { id }, request = new { nextAcademicYearID = 99999999, nextClassID = s.Class2, nextSectionID = s.Section2, balanceTransferPolicy = "carry" } });
        Assert.Equal(HttpStatusCode.BadRequest, wrongYear.StatusCode);
    }

    [Fact]
    public async Task The_archive_makes_a_pupils_folder_keeps_its_documents_newest_first_and_serves_them_back()
    {
        var c = await app.AdminAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var s = await SchoolAsync(c, tag);
        // First setup is the only route that sets the archive root; the fixture's setup gave none.
        var root = Path.Combine(Path.GetTempPath(), "teldalio-archive-" + tag);
        await InventorySeed.ScalarAsync(app, "INSERT INTO setting (key_name, value) VALUES ('School.ArchiveRoot', @r) ON DUPLICATE KEY UPDATE value = @r", ("@r", root));
        Assert.False((await c.GetFromJsonAsync<JsonElement>("/api/student-archive/status")).GetProperty("writable").GetBoolean());

        // Registration made the pupil's folder already, and the archive root with it.
        var id = Id(await PupilAsync(c, s, $"زهراء {tag}", "Female"), "studentID");
        Assert.True((await c.GetFromJsonAsync<JsonElement>("/api/student-archive/status")).GetProperty("writable").GetBoolean());
        Assert.Equal("FolderReused", (await Ok(await c.PostAsync($"/api/student-archive/students/{id}/folder", null))).GetProperty("status").GetString());
        var folder = await c.GetFromJsonAsync<JsonElement>($"/api/student-archive/students/{id}/folder");
        Assert.True(folder.GetProperty("exists").GetBoolean());
        Assert.Contains(Path.Combine($"Stage {tag}", $"Grade 1 {tag}", $"1A-S1 {tag}"), folder.GetProperty("relativePath").GetString());

        async Task<HttpResponseMessage> Upload(string query, string name, byte[] bytes)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } };
            return await c.PostAsync($"/api/student-archive/students/{id}/documents?{query}", form);
        }
        var pdf = "%PDF-1.4 decision"u8.ToArray();
        var first = await Ok(await Upload("category=decision&kind=document&notes=n1", "decision.pdf", pdf));
        Assert.Equal("القرارات", first.GetProperty("category").GetString());
        await Task.Delay(1100); // the list orders by the second it was saved
        await Ok(await Upload("category=personal_documents&kind=image", "card.png", [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]));
        Assert.Equal(HttpStatusCode.BadRequest, (await Upload("category=admission&kind=document", "list.csv", "a,b"u8.ToArray())).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Upload("category=nonsense&kind=document", "x.pdf", pdf)).StatusCode);

        await Task.Delay(1100);
        Assert.Equal("مستندات عامة", (await Ok(await Upload("", "other.pdf", pdf))).GetProperty("category").GetString());
        var docs = await c.GetFromJsonAsync<JsonElement>($"/api/student-archive/students/{id}/documents");
        Assert.Equal(["other.pdf", "card.png", "decision.pdf"], docs.EnumerateArray().Select(d => d.GetProperty("fileName").GetString()));
        Assert.Equal("other.pdf", (await c.GetFromJsonAsync<JsonElement>($"/api/student-archive/students/{id}/latest")).GetProperty("fileName").GetString());
        Assert.Equal(pdf, await c.GetByteArrayAsync($"/api/student-archive/documents/{Id(first, "fileID")}?download=true"));
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/api/student-archive/documents/99999999")).StatusCode);

        Assert.True((await Ok(await c.PostAsJsonAsync($"/api/student-archive/students/{id}/toggle-archive", new { }))).GetProperty("disabled").GetBoolean());
        Assert.True((await c.GetFromJsonAsync<JsonElement>($"/api/student-archive/students/{id}/folder")).GetProperty("studentArchiveDisabled").GetBoolean());
        Assert.False((await Ok(await c.PostAsJsonAsync($"/api/student-archive/students/{id}/toggle-archive", new { disabled = false }))).GetProperty("disabled").GetBoolean());
        await InventorySeed.ScalarAsync(app, "DELETE FROM setting WHERE key_name = 'School.ArchiveRoot'");
        Directory.Delete(root, true);
    }
}
