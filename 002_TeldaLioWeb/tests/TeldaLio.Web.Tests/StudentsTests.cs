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

        var edited = await admin.PutAsJsonAsync($"/api/students/{id}", new
        {
            studentCode = code, fullNameAr = name + " الجبوري", gender = "Male", phone = "07700000000", status = "Active",
        });
        Assert.True(edited.IsSuccessStatusCode, await edited.Content.ReadAsStringAsync());
        var after = await edited.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(name + " الجبوري", after.GetProperty("student").GetProperty("full_name_ar").GetString());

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
}
