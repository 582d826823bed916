using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MySqlConnector;

namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class SettingsTests(AppFixture app)
{
    [Fact]
    public async Task Export_writes_the_rows_to_a_workbook_and_refuses_a_body_without_rows()
    {
        var client = app.NewClient();
        var response = await client.PostAsJsonAsync("/api/export", new
        {
            title = "Fees", sheet = "Fees:2026", fileName = "fees",
            rows = new[] { new Dictionary<string, object> { ["name"] = "Ali", ["amount"] = 1500.5 }, new() { ["name"] = "Sara", ["amount"] = 250 } },
            moneyColumns = new[] { "amount" },
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        Assert.Equal((byte)'P', bytes[0]);
        Assert.Equal((byte)'K', bytes[1]);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/export", new { title = "x" })).StatusCode);
    }

    [Fact]
    public async Task Client_device_from_this_machine_is_the_approved_console_and_keeps_its_token()
    {
        var client = app.NewClient();
        var first = await client.GetFromJsonAsync<JsonElement>("/api/client-devices/me");
        var second = await client.GetFromJsonAsync<JsonElement>("/api/client-devices/me");
        Assert.Equal("Allowed", first.GetProperty("state").GetString());
        Assert.Equal(64, first.GetProperty("deviceToken").GetString()!.Length);
        Assert.Equal(first.GetProperty("deviceToken").GetString(), second.GetProperty("deviceToken").GetString());
    }

    [Fact]
    public async Task Client_devices_are_listed_and_the_console_can_be_neither_blocked_nor_deleted()
    {
        var me = await app.NewClient().GetFromJsonAsync<JsonElement>("/api/client-devices/me");
        var admin = await app.AdminAsync();
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/client-devices");
        var console = list.GetProperty("devices").EnumerateArray()
            .Single(d => d.GetProperty("deviceToken").GetString() == me.GetProperty("deviceToken").GetString());
        Assert.True(console.GetProperty("isServerConsole").GetBoolean());
        // The trial licence grants no client seats.
        Assert.Equal(0, list.GetProperty("status").GetProperty("seatLimit").GetInt32());
        var id = console.GetProperty("deviceID").GetInt32();
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/client-devices/{id}/block", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/client-devices/{id}")).StatusCode);
        var pairing = await admin.PostAsJsonAsync("/api/client-devices/pairing-ticket", new { deviceName = "Front desk" });
        Assert.Equal(HttpStatusCode.BadRequest, pairing.StatusCode);
        var byToken = await admin.PostAsJsonAsync("/api/client-devices/approve-by-token", new { deviceToken = "12ab" });
        Assert.Equal(HttpStatusCode.BadRequest, byToken.StatusCode);
    }

    [Fact]
    public async Task Backup_is_taken_with_mysqldump_listed_downloaded_and_deleted()
    {
        var admin = await app.AdminAsync();
        var created = await admin.PostAsync("/api/backup/create?label=term-end", null);
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        var fileName = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("fileName").GetString()!;
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/backup/list");
        Assert.Contains(list.EnumerateArray(), b => b.GetProperty("fileName").GetString() == fileName && b.GetProperty("kind").GetString() == "manual");
        var dump = await admin.GetStringAsync($"/api/backup/download/{fileName}");
        Assert.Contains("CREATE TABLE `client_devices`", dump);
        Assert.True((await admin.DeleteAsync($"/api/backup/{fileName}")).IsSuccessStatusCode);
        Assert.DoesNotContain((await admin.GetFromJsonAsync<JsonElement>("/api/backup/list")).EnumerateArray(), b => b.GetProperty("fileName").GetString() == fileName);
    }

    [Fact]
    public async Task Backup_retention_is_saved_and_an_out_of_range_count_is_refused()
    {
        var admin = await app.AdminAsync();
        var saved = await admin.PutAsJsonAsync("/api/backup/retention", new { daily = 7, session = 3, manual = 0, safety = 5 });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        Assert.Equal(7, (await admin.GetFromJsonAsync<JsonElement>("/api/backup/retention")).GetProperty("daily").GetInt32());
        var refused = await admin.PutAsJsonAsync("/api/backup/retention", new { daily = 5000, session = 3, manual = 0, safety = 5 });
        Assert.False(refused.IsSuccessStatusCode);
        Assert.Equal(7, (await admin.GetFromJsonAsync<JsonElement>("/api/backup/retention")).GetProperty("daily").GetInt32());
    }

    [Fact]
    public async Task Integrity_scan_reports_the_fee_checks_and_the_summary_counts_only()
    {
        var admin = await app.AdminAsync();
        var report = await admin.GetFromJsonAsync<JsonElement>("/api/settings/integrity");
        var codes = report.GetProperty("checks").EnumerateArray().Select(c => c.GetProperty("code").GetString()).ToList();
        Assert.Contains("orphan_installments", codes);
        Assert.Contains("duplicate_active_carry_over", codes);
        Assert.Equal(codes.Count, report.GetProperty("total").GetInt32());
        Assert.All(report.GetProperty("checks").EnumerateArray(), c => Assert.True(c.GetProperty("evaluated").GetBoolean(), c.GetProperty("sample").GetString()));
        var summary = await admin.GetFromJsonAsync<JsonElement>("/api/settings/integrity/summary");
        Assert.Equal(report.GetProperty("failed").GetInt32(), summary.GetProperty("checks").GetArrayLength());
    }

    [Fact]
    public async Task Network_readiness_reports_its_checks_to_the_admin_only()
    {
        var admin = await app.AdminAsync();
        var report = await admin.GetFromJsonAsync<JsonElement>("/api/settings/network");
        Assert.Equal(report.GetProperty("total").GetInt32(), report.GetProperty("checks").GetArrayLength());
        Assert.False((await app.NewClient().GetAsync("/api/settings/network")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Company_info_is_saved_and_read_back_with_the_header_logo_and_an_unknown_school_level_is_refused()
    {
        var admin = await app.AdminAsync();
        var saved = await admin.PutAsJsonAsync("/api/settings/company-info", new
        {
            companyName = "Al-Noor School", address = "Basra", phone = "07700000001", email = "office@school.test",
            taxNumber = "TX-61", directorName = "Huda Kareem", baseCurrencyID = 1, institutionType = "School",
        });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        var png = new ByteArrayContent([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4]);
        png.Headers.ContentType = new("image/png");
        var logo = await (await admin.PostAsync("/api/settings/logo", new MultipartFormDataContent { { png, "file", "a.png" } })).Content.ReadFromJsonAsync<JsonElement>();
        var info = await admin.GetFromJsonAsync<JsonElement>("/api/settings/company-info");
        Assert.Equal("TX-61", info.GetProperty("taxNumber").GetString());
        Assert.Equal(logo.GetProperty("url").GetString(), info.GetProperty("logoUrl").GetString());
        Assert.Equal("Huda Kareem", (await admin.GetFromJsonAsync<JsonElement>("/api/settings/branding")).GetProperty("directorName").GetString());
        // The wizard seeds a kindergarten-only school's kindergarten grades, and no intermediate ones for a kindergarten and primary school.
        var stage = (await (await admin.PostAsJsonAsync("/api/structure/stages", new { stageCode = "K" + Guid.NewGuid().ToString("N")[..6], stageName = "Kindergarten", stageOrder = 0, isForSchool = true, isForInstitute = false, isActive = true })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("stageID").GetInt32();
        foreach (var code in new[] { "KG", "PRIMARY", "INTERMEDIATE" })
            Assert.True((await admin.PostAsJsonAsync("/api/structure/grades", new { stageID = stage, gradeCode = code, gradeName = code, gradeOrder = 1, isActive = true })).IsSuccessStatusCode);
        var profiles = await app.NewClient().GetFromJsonAsync<JsonElement>("/api/settings/institution-profiles");
        Assert.Contains(profiles.EnumerateArray(), p => p.GetProperty("key").GetString() == "kindergarten");
        var levels = profiles.EnumerateArray().Single(p => p.GetProperty("key").GetString() == "School").GetProperty("schoolLevels").EnumerateArray();
        Assert.Equal(["KG", "PRIMARY"], levels.Take(2).Select(l => string.Join(",", l.GetProperty("grades").EnumerateArray().Select(g => g.GetProperty("code").GetString()))));
        var level = await admin.PutAsJsonAsync("/api/settings/school-level", new { level = "Grade13" });
        Assert.Equal(HttpStatusCode.BadRequest, level.StatusCode);
        // A known level passes the approval grant and the operations count, and is read back.
        var changed = await admin.PutAsJsonAsync("/api/settings/school-level", new { level = "IntermediateOnly" });
        Assert.True(changed.IsSuccessStatusCode, await changed.Content.ReadAsStringAsync());
        // The stage scope reads the changed level: an intermediate school lists no primary grades.
        await InventorySeed.ScalarAsync(app, "UPDATE Stages SET ParentType = 'PRIMARY' WHERE StageID = @s", ("@s", stage));
        Assert.DoesNotContain((await admin.GetFromJsonAsync<JsonElement>("/api/structure/grades")).EnumerateArray(), g => g.GetProperty("stageID").GetInt32() == stage);
        Assert.True((await admin.PutAsJsonAsync("/api/settings/school-level", new { level = "Comprehensive" })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Institution_profile_reads_the_company_that_setup_wrote()
    {
        var profile = await (await app.AdminAsync()).GetFromJsonAsync<JsonElement>("/api/settings/institution/profile");
        Assert.Equal("Al-Noor School", profile.GetProperty("companyName").GetString());
        Assert.NotEqual("other", profile.GetProperty("activity").GetString());
        Assert.Equal("07700000001", profile.GetProperty("phone").GetString());
        Assert.Equal("office@school.test", profile.GetProperty("email").GetString());
        Assert.Equal(1, profile.GetProperty("baseCurrencyID").GetInt32());
        // Setup's address (company-info may have moved it) and base currency's name.
        Assert.NotEmpty(profile.GetProperty("address").GetString()!);
        Assert.NotEmpty(profile.GetProperty("currencyName").GetString()!);
    }

    [Fact]
    public async Task Money_format_asks_before_lowering_the_decimals_below_a_stored_amount()
    {
        var admin = await app.AdminAsync();
        var before = (await admin.GetFromJsonAsync<JsonElement>("/api/settings/money-format")).GetProperty("decimals").GetInt32();
        Assert.True((await admin.PutAsJsonAsync("/api/school/iraqi-payroll/scale", new { gradeNo = 20, stepNo = 30, nominalSalary = 1250.75m })).IsSuccessStatusCode);
        Assert.True((await admin.PutAsJsonAsync("/api/settings/money-format", new { decimals = 2 })).IsSuccessStatusCode);
        var asked = await admin.PutAsJsonAsync("/api/settings/money-format", new { decimals = 1 });
        Assert.Equal(HttpStatusCode.Conflict, asked.StatusCode);
        Assert.True((await asked.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("finerAmounts").GetInt64() > 0);
        var saved = await admin.PutAsJsonAsync("/api/settings/money-format", new { decimals = before, confirm = true });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Branding_asset_takes_a_png_and_refuses_other_files_and_unknown_keys()
    {
        var admin = await app.AdminAsync();
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];
        HttpContent File(byte[] bytes, string type)
        {
            var body = new ByteArrayContent(bytes);
            body.Headers.ContentType = new(type);
            return new MultipartFormDataContent { { body, "file", "a.png" } };
        }
        var uploaded = await admin.PostAsync("/api/settings/branding-assets/logo_emblem", File(png, "image/png"));
        Assert.True(uploaded.IsSuccessStatusCode, await uploaded.Content.ReadAsStringAsync());
        var assets = await admin.GetFromJsonAsync<JsonElement>("/api/settings/branding-assets");
        Assert.Equal(12, assets.EnumerateArray().Single(a => a.GetProperty("key").GetString() == "logo_emblem").GetProperty("asset").GetProperty("bytes").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/settings/branding-assets/logo_emblem", File("text"u8.ToArray(), "text/plain"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/settings/branding-assets/nokey", File(png, "image/png"))).StatusCode);
    }

    [Fact]
    public async Task Print_setting_is_saved_for_the_system_and_an_unknown_document_is_refused()
    {
        var admin = await app.AdminAsync();
        var saved = await admin.PostAsJsonAsync("/api/print-settings?scope=system", new
        {
            documentType = "generalDocuments", paperSize = "A5", copies = 2, templateName = "default", showLogo = true, orientation = "Portrait",
        });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        Assert.Equal("A5", (await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("paperSize").GetString());
        Assert.Contains("generalDocuments", await admin.GetStringAsync("/api/print-settings/saved?scope=system"));
        var unknown = await admin.PostAsJsonAsync("/api/print-settings?scope=system", new { documentType = "noSuchDoc", copies = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task Print_job_and_printer_assignments_refuse_an_unregistered_browser_and_an_unknown_scope()
    {
        var admin = await app.AdminAsync();
        var job = await admin.PostAsJsonAsync("/api/print/jobs", new CreatePrintJobRequestBody("generalDocuments", "Receipt", "Office", "A4", 210, 297, "Portrait", 1, "mono", 1, 150));
        Assert.Equal(HttpStatusCode.BadRequest, job.StatusCode);
        Assert.Contains("not a registered print client", await job.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/print/assignments?scope=galaxy")).StatusCode);
    }

    [Fact]
    public async Task Demo_seed_is_refused_while_demo_students_stand_and_clear_removes_them()
    {
        var admin = await app.AdminAsync();
        await using (var conn = await InventorySeed.OpenAsync(app))
        await using (var cmd = new MySqlCommand("INSERT INTO sch_students (StudentCode, FullName) VALUES ('DEMO-9001', 'Demo student')", conn))
            await cmd.ExecuteNonQueryAsync();
        var seed = await admin.PostAsync("/api/settings/demo-data/seed", null);
        Assert.Equal(HttpStatusCode.BadRequest, seed.StatusCode);
        Assert.Contains("(1 ", await seed.Content.ReadAsStringAsync());
        var clear = await admin.PostAsync("/api/settings/demo-data/clear", null);
        Assert.True((await clear.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        var status = await admin.GetFromJsonAsync<JsonElement>("/api/settings/demo-data/status");
        Assert.False(status.GetProperty("status").GetProperty("isSeeded").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.NewClient().GetAsync("/api/settings/demo-data/status")).StatusCode);
    }

    [Fact]
    public async Task Notifications_bell_and_summary_count_for_a_signed_in_user_only()
    {
        var admin = await app.AdminAsync();
        var bell = await admin.GetAsync("/api/notifications");
        Assert.True(bell.IsSuccessStatusCode, await bell.Content.ReadAsStringAsync());
        var summary = await admin.GetFromJsonAsync<JsonElement>("/api/notifications/summary");
        Assert.True(summary.GetProperty("debtors").GetInt64() >= 0);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.NewClient().GetAsync("/api/notifications/summary")).StatusCode);
    }

    [Fact]
    public async Task Regression_tests_list_their_registry_and_find_a_student_by_id_within_the_allowed_statuses()
    {
        var admin = await app.AdminAsync();
        await using var conn = await InventorySeed.OpenAsync(app);
        await using var cmd = new MySqlCommand("INSERT INTO students (student_code, full_name_ar, status) VALUES ('RT-7001', 'Huda Salim', 'Active'); SELECT LAST_INSERT_ID()", conn);
        var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());

        var registry = await admin.GetFromJsonAsync<JsonElement>("/api/regression-tests");
        Assert.Equal(JsonValueKind.Array, registry.GetProperty("tests").ValueKind);
        var found = await admin.GetFromJsonAsync<JsonElement>($"/api/regression-tests/list-students?id={id}");
        Assert.Equal("RT-7001", found.GetProperty("student").GetProperty("number").GetString());
        var invalid = await admin.GetFromJsonAsync<JsonElement>("/api/regression-tests/list-students?id=abc");
        Assert.Equal("INVALID_STUDENT_ID", invalid.GetProperty("error_code").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.GetAsync("/api/regression-tests/list-students?status=graduated")).StatusCode);
        await using var fixture = new MySqlCommand("INSERT INTO students (student_code, full_name_ar, status) VALUES ('RT-7002', 'TC_ControlStudent_1', 'Active')", conn);
        await fixture.ExecuteNonQueryAsync();
        var none = await admin.GetFromJsonAsync<JsonElement>("/api/regression-tests/list-students?name_like=Nobody-By-This-Name");
        Assert.Equal(JsonValueKind.Null, none.GetProperty("student").ValueKind);
    }

    private sealed record CreatePrintJobRequestBody(string DocType, string Title, string PrinterName, string PaperName, decimal WidthMm,
        decimal HeightMm, string Orientation, int Copies, string ColorMode, int PageCount, int Dpi);

    [Fact]
    public async Task Clearing_demo_data_keeps_the_users_audit_rows_about_real_data()
    {
        var admin = await app.AdminAsync();
        var user = (await admin.GetFromJsonAsync<JsonElement>("/api/auth/check")).GetProperty("userID").GetInt32();
        var note = "Edited student STU-" + Guid.NewGuid().ToString("N")[..6];
        await InventorySeed.ScalarAsync(app, "INSERT INTO sch_audit_log (UserID, Details) VALUES (@u, @d)", ("@u", user), ("@d", note));
        var clear = await admin.PostAsync("/api/settings/demo-data/clear", null);
        Assert.True((await clear.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        Assert.Equal(1L, await InventorySeed.ScalarAsync(app, "SELECT COUNT(*) FROM sch_audit_log WHERE Details = @d", ("@d", note)));
    }
}
