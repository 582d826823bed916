using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;

namespace TeldaLio.Web.Tests;

/// <summary>Start and health, first setup, sign-in, password recovery, users and roles, the user
/// lookup, the permission matrix and the sync hub.</summary>
[Collection("app")]
public sealed class AccessTests(AppFixture app)
{
    private const string Password = "Str0ng#Pass26";
    private const string Users = "/api/users-management/users";
    private const string Roles = "/api/users-management/roles";

    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    private static async Task<JsonElement> Ok(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static object Grant(string form, bool view = true, bool edit = false) => new
    {
        formName = form, canView = view, canAdd = false, canEdit = edit, canDelete = false, canPrint = false,
        canExport = false, canReview = false, canCancel = false, canApprove = false, canPost = false, canVoid = false,
    };

    /// <summary>A new role with a new user in it.</summary>
    private static async Task<(int Role, int User, string Name)> NewUserAsync(HttpClient admin)
    {
        var role = await Ok(await admin.PostAsJsonAsync(Roles, new { roleName = Unique("role-") }));
        var name = Unique("user");
        var roleId = role.GetProperty("roleID").GetInt32();
        var user = await Ok(await admin.PostAsJsonAsync(Users, new { userName = name, fullName = "User " + name, password = Password, roleID = roleId, isActive = true }));
        return (roleId, user.GetProperty("userID").GetInt32(), name);
    }

    [Fact]
    public async Task Health_answers_anyone_and_the_database_state_only_to_a_signed_in_admin()
    {
        var anonymous = app.NewClient();
        Assert.Equal("ok", (await Ok(await anonymous.GetAsync("/api/health"))).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/health/db")).StatusCode);
        var db = await Ok(await (await app.AdminAsync()).GetAsync("/api/health/db"));
        Assert.True(db.GetProperty("details").GetProperty("databaseReachable").GetBoolean());
    }

    [Fact]
    public async Task First_setup_refuses_a_blank_institution_name_and_a_second_run()
    {
        var client = app.NewClient();
        var status = await client.GetFromJsonAsync<JsonElement>("/api/settings/setup-status");
        // Before setup has run (a fresh database), a blank name is refused; afterwards every run is.
        if (!status.GetProperty("isSetupCompleted").GetBoolean())
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/settings/setup", AppFixture.SetupBody("  "))).StatusCode);
        await app.EnsureSetupAsync();
        status = await client.GetFromJsonAsync<JsonElement>("/api/settings/setup-status");
        Assert.True(status.GetProperty("isSetupCompleted").GetBoolean());
        Assert.True(status.GetProperty("hasFiscalYears").GetBoolean() && status.GetProperty("hasAcademicYears").GetBoolean());
        var classes = await (await app.AdminAsync()).GetFromJsonAsync<JsonElement>("/api/structure/classes");
        Assert.Equal(2, classes.EnumerateArray().Single(c => c.GetProperty("className").GetString() == "Setup Class").GetProperty("sectionCount").GetInt32());
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/settings/setup", AppFixture.SetupBody("Other School"))).StatusCode);
    }

    [Fact]
    public async Task Sign_in_sets_the_cookie_that_check_reads_until_logout()
    {
        await app.EnsureSetupAsync();
        var client = app.NewClient();
        var wrong = await client.PostAsJsonAsync("/api/auth/login", new { userName = AppFixture.AdminUser, password = "Wrong#Pass26" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        await Ok(await client.PostAsJsonAsync("/api/auth/login", new { userName = AppFixture.AdminUser, password = AppFixture.AdminPassword }));
        var check = await Ok(await client.GetAsync("/api/auth/check"));
        Assert.Equal(AppFixture.AdminUser, check.GetProperty("userName").GetString());
        Assert.True(check.GetProperty("isSystemAdmin").GetBoolean());
        await Ok(await client.PostAsync("/api/auth/logout", null));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/check")).StatusCode);
    }

    [Fact]
    public async Task Five_failed_sign_ins_lock_the_account_out()
    {
        var client = app.NewClient();
        var login = new { userName = Unique("ghost"), password = "Wrong#Pass26" };
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", login)).StatusCode);
        var locked = await client.PostAsJsonAsync("/api/auth/login", login);
        Assert.Equal(HttpStatusCode.TooManyRequests, locked.StatusCode);
        Assert.Contains("Too many failed attempts", await locked.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Password_recovery_questions_reset_the_password_and_the_local_challenge_writes_its_token_file()
    {
        var (_, _, name) = await NewUserAsync(await app.AdminAsync());
        var user = await app.SignInAsync(name, Password);
        await Ok(await user.PutAsJsonAsync("/api/auth/recovery/questions/mine",
            new { items = new[] { new { question = "First pet?", answer = "Rex" }, new { question = "Home town?", answer = "Basra" } } }));

        var anonymous = app.NewClient();
        var start = await Ok(await anonymous.PostAsJsonAsync("/api/auth/recovery/start", new { userName = name }));
        var ids = start.GetProperty("questions").EnumerateArray().Select(q => q.GetProperty("questionID").GetInt32()).ToArray();
        object Answers(string town) => new { userName = name, newPassword = "Recov3r#2026", answers = new[] { new { questionID = ids[0], answer = " REX " }, new { questionID = ids[1], answer = town } } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("/api/auth/recovery/verify", Answers("Mosul"))).StatusCode);
        await Ok(await anonymous.PostAsJsonAsync("/api/auth/recovery/verify", Answers("basra")));
        await app.SignInAsync(name, "Recov3r#2026");

        var challenge = await Ok(await anonymous.PostAsync("/api/auth/recovery/local/challenge", null));
        Assert.True(File.Exists(challenge.GetProperty("tokenFile").GetString()));
    }

    [Fact]
    public async Task Users_management_creates_edits_resets_links_and_deletes_users_and_roles()
    {
        var admin = await app.AdminAsync();
        var role = await Ok(await admin.PostAsJsonAsync(Roles, new { roleName = Unique("role-") }));
        var roleId = role.GetProperty("roleID").GetInt32();
        var name = Unique("user");
        object Body(string fullName, string? password, int? cashBoxID = null) => new { userName = name, fullName, password, roleID = roleId, isActive = true, cashBoxID };
        async Task<int> Account(object body) => (await Ok(await admin.PostAsJsonAsync("/api/accounts", body))).GetProperty("accountID").GetInt32();
        var students = (await Ok(await admin.GetAsync("/api/accounts?type=A"))).EnumerateArray().First(a => a.GetProperty("accountCode").GetString() == "1103");
        var cash = await Account(new { accountName = "صندوق " + name, parentAccountID = students.GetProperty("accountID").GetInt32(), accountType = "A", dmType = 0, isMainAccount = false });

        Assert.False((await admin.PostAsJsonAsync(Users, Body("Weak", "qwerty123"))).IsSuccessStatusCode);
        Assert.Equal(0, (await Ok(await admin.GetAsync($"{Users}?q={name}"))).GetArrayLength());
        var id = (await Ok(await admin.PostAsJsonAsync(Users, Body("First Name", Password)))).GetProperty("userID").GetInt32();
        Assert.Equal(1, (await Ok(await admin.GetAsync($"{Users}?q={name}"))).GetArrayLength());

        await Ok(await admin.PutAsJsonAsync($"{Users}/{id}", Body("Second Name", null, cash)));
        var ghost = new { userName = Unique("ghost"), fullName = "Nobody", roleID = roleId, isActive = true };
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync($"{Users}/999999", ghost)).StatusCode);
        var edited = await Ok(await admin.GetAsync($"{Users}/{id}"));
        Assert.Equal("Second Name", edited.GetProperty("fullName").GetString());
        Assert.Equal("صندوق " + name, edited.GetProperty("cashBoxName").GetString());
        await Ok(await admin.PostAsJsonAsync($"{Users}/{id}/reset-password", new { newPassword = "Reset#2026x" }));
        var user = await app.SignInAsync(name, "Reset#2026x");
        Assert.True((await Ok(await user.GetAsync("/api/auth/check"))).GetProperty("mustChangePassword").GetBoolean());
        await Ok(await user.PostAsJsonAsync("/api/users-management/change-password", new { currentPassword = "Reset#2026x", newPassword = "Mine#2026yz" }));
        user = await app.SignInAsync(name, "Mine#2026yz");
        Assert.False((await Ok(await user.GetAsync("/api/auth/check"))).GetProperty("mustChangePassword").GetBoolean());

        await Ok(await admin.PutAsJsonAsync($"{Users}/{id}/staff-link", new { staffId = 7 }));
        Assert.Equal(7, (await Ok(await user.GetAsync("/api/users-management/my-scope"))).GetProperty("staffId").GetInt32());

        await Ok(await admin.PostAsJsonAsync($"{Roles}/{roleId}/permissions", Grant("System.Users")));
        Assert.True((await Ok(await admin.GetAsync($"{Roles}/{roleId}/permissions")))[0].GetProperty("canView").GetBoolean());
        // A role copied from this one keeps the grant of a form that the menu also lists.
        await InventorySeed.ScalarAsync(app, "INSERT INTO menus (menu_key, form_name) VALUES ('System.Users', 'System.Users')");
        var copied = await admin.PostAsJsonAsync(Roles, new { roleName = Unique("copy-"), copyFromRoleId = roleId });
        await InventorySeed.ScalarAsync(app, "DELETE FROM menus");
        var copy = (await Ok(copied)).GetProperty("roleID").GetInt32();
        Assert.True((await Ok(await admin.GetAsync($"{Roles}/{copy}/permissions")))[0].GetProperty("canView").GetBoolean());
        await Ok(await admin.PostAsJsonAsync($"{Users}/{id}/permissions", new { formName = "System.Users", canView = true }));
        var perms = await Ok(await admin.GetAsync($"{Users}/{id}/permissions"));
        Assert.True(perms.EnumerateArray().Single(p => p.GetProperty("formName").GetString() == "System.Users").GetProperty("effectiveCanView").GetBoolean());

        var revenue = await Account(new { accountName = "Fees " + name, parentAccountID = await Account(new { accountName = "Revenue " + name, accountType = "M", dmType = 1, isMainAccount = true }), accountType = "M", dmType = 1, isMainAccount = false });
        await Ok(await admin.PostAsJsonAsync("/api/accounting/vouchers", new { voucherDate = "2026-04-10", shType = 2, cashBoxAccountID = cash, currencyID = 1, exchangeRate = 1, notes = name, lines = new[] { new { accountID = revenue, amount = 1000, notes = "x" } } }));
        var me = (await Ok(await admin.GetAsync("/api/auth/check"))).GetProperty("userID").GetInt32();
        Assert.True((await Ok(await admin.GetAsync($"{Users}/{me}"))).GetProperty("hasFinancialHistory").GetBoolean());

        await Ok(await admin.PutAsJsonAsync($"{Roles}/{roleId}", new { roleName = Unique("renamed-") }));
        Assert.False((await admin.DeleteAsync($"{Roles}/{roleId}")).IsSuccessStatusCode);
        await Ok(await admin.DeleteAsync($"{Users}/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Users}/{id}")).StatusCode);
        await Ok(await admin.DeleteAsync($"{Roles}/{roleId}"));
        var roles = (await Ok(await admin.GetAsync(Roles))).EnumerateArray().ToList();
        Assert.DoesNotContain(roles, r => r.GetProperty("roleID").GetInt32() == roleId);
        Assert.DoesNotContain(roles, r => r.GetProperty("roleName").GetString() == "");
    }

    [Fact]
    public async Task Every_role_a_school_makes_is_listed_the_legacy_role_7_is_not_given_out()
    {
        var admin = await app.AdminAsync();
        var made = new List<int>();
        do made.Add((await Ok(await admin.PostAsJsonAsync(Roles, new { roleName = Unique("role-") }))).GetProperty("roleID").GetInt32());
        while (made[^1] < 7);
        var listed = (await Ok(await admin.GetAsync(Roles))).EnumerateArray().Select(r => r.GetProperty("roleID").GetInt32()).ToList();
        Assert.All(made, id => Assert.Contains(id, listed));
    }

    [Fact]
    public async Task A_user_reaches_a_form_only_once_the_role_or_the_user_is_granted_it()
    {
        var admin = await app.AdminAsync();
        var (roleId, userId, name) = await NewUserAsync(admin);
        var user = await app.SignInAsync(name, Password);
        Assert.False((await user.GetAsync(Users)).IsSuccessStatusCode);
        await Ok(await admin.PostAsJsonAsync($"{Roles}/{roleId}/permissions", Grant("System.Users")));
        Assert.Equal(HttpStatusCode.OK, (await user.GetAsync(Users)).StatusCode);
        Assert.False((await user.GetAsync(Roles)).IsSuccessStatusCode);
        await Ok(await admin.PostAsJsonAsync($"{Users}/{userId}/permissions", new { formName = "System.Roles", canView = true }));
        Assert.Equal(HttpStatusCode.OK, (await user.GetAsync(Roles)).StatusCode);
    }

    [Fact]
    public async Task Only_a_system_admin_edits_the_grants_of_another_admin()
    {
        var admin = await app.AdminAsync();
        var (roleId, _, name) = await NewUserAsync(admin);
        await Ok(await admin.PostAsJsonAsync($"{Roles}/{roleId}/permissions", Grant("System.UserPermissions", edit: true)));
        var second = (await Ok(await admin.PostAsJsonAsync(Users, new { userName = Unique("admin"), fullName = "Second Admin", password = Password, roleID = 1, isActive = true }))).GetProperty("userID").GetInt32();
        var user = await app.SignInAsync(name, Password);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync($"{Users}/{second}/permissions", new { formName = "System.Users", canView = false })).StatusCode);
        var revoke = new { items = new[] { new { formName = "System.Users", values = new Dictionary<string, bool?> { ["CanEditProfile"] = false } } } };
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync($"/api/permission-matrix/users/{second}", revoke)).StatusCode);
        await Ok(await admin.PostAsJsonAsync($"{Users}/{second}/permissions", new { formName = "System.Users", canView = false }));
    }

    [Fact]
    public async Task A_session_ends_when_the_password_is_reset_or_the_user_deactivated()
    {
        var admin = await app.AdminAsync();
        var (roleId, userId, name) = await NewUserAsync(admin);
        var user = await app.SignInAsync(name, Password);
        await Ok(await admin.PostAsJsonAsync($"{Users}/{userId}/reset-password", new { newPassword = "Reset#2026x" }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("/api/auth/check")).StatusCode);
        user = await app.SignInAsync(name, "Reset#2026x");
        await Ok(await user.GetAsync("/api/auth/check"));
        await Ok(await admin.PutAsJsonAsync($"{Users}/{userId}", new { userName = name, fullName = "Gone", roleID = roleId, isActive = false }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("/api/auth/check")).StatusCode);
        await Ok(await admin.GetAsync("/api/auth/check"));
    }

    [Fact]
    public async Task User_lookup_lists_the_users_to_a_signed_in_caller_only()
    {
        Assert.False((await app.NewClient().GetAsync("/api/lookups/users")).IsSuccessStatusCode);
        var list = await Ok(await (await app.AdminAsync()).GetAsync("/api/lookups/users"));
        Assert.Contains(list.EnumerateArray(), u => u.GetProperty("name").GetString() == AppFixture.AdminUser);
    }

    [Fact]
    public async Task Permission_matrix_applies_role_grants_and_user_overrides()
    {
        var admin = await app.AdminAsync();
        var (roleId, userId, _) = await NewUserAsync(admin);
        var catalog = await Ok(await admin.GetAsync("/api/permission-matrix/catalog"));
        Assert.NotEqual(0, catalog.GetProperty("columns").GetProperty("core").GetArrayLength());

        object Patch(bool value) => new { items = new[] { new { formName = "System.Users", values = new Dictionary<string, bool?> { ["CanEditProfile"] = value } } } };
        await Ok(await admin.PostAsJsonAsync($"/api/permission-matrix/roles/{roleId}", Patch(true)));
        var roleRows = await Ok(await admin.GetAsync($"/api/permission-matrix/roles/{roleId}"));
        Assert.True(roleRows.EnumerateArray().Single(r => r.GetProperty("formName").GetString() == "System.Users")
            .GetProperty("effective").GetProperty("CanEditProfile").GetBoolean());

        await Ok(await admin.PostAsJsonAsync($"/api/permission-matrix/users/{userId}", Patch(false)));
        var row = (await Ok(await admin.GetAsync($"/api/permission-matrix/users/{userId}"))).EnumerateArray().Single();
        Assert.True(row.GetProperty("role").GetProperty("CanEditProfile").GetBoolean());
        Assert.False(row.GetProperty("effective").GetProperty("CanEditProfile").GetBoolean());

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/permission-matrix/users/{userId}", new { items = Array.Empty<object>() })).StatusCode);
        Assert.False((await admin.PostAsJsonAsync("/api/permission-matrix/roles/1", Patch(true))).IsSuccessStatusCode);
    }

    [Fact]
    public async Task Sync_hub_relays_an_entity_update_to_the_other_signed_in_clients()
    {
        await app.EnsureSetupAsync();
        var login = await app.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false })
            .PostAsJsonAsync("/api/auth/login", new { userName = AppFixture.AdminUser, password = AppFixture.AdminPassword });
        await Ok(login);
        var cookie = string.Join("; ", login.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
        HubConnection Connect(string? withCookie) => new HubConnectionBuilder()
            .WithUrl(new Uri(app.Server.BaseAddress, "/hubs/sync"), o =>
            {
                o.HttpMessageHandlerFactory = _ => app.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
                if (withCookie != null) o.Headers["Cookie"] = withCookie;
            })
            .Build();

        await using var sender = Connect(cookie);
        await using var receiver = Connect(cookie);
        var received = new TaskCompletionSource<JsonElement>();
        receiver.On<JsonElement>("EntityUpdated", e => received.TrySetResult(e));
        await sender.StartAsync();
        await receiver.StartAsync();
        await sender.InvokeAsync("BroadcastEntityUpdate", "Student", "42", "updated", "someone else");
        var update = await received.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal("42", update.GetProperty("entityId").GetString());
        Assert.Equal(AppFixture.AdminUser, update.GetProperty("updatedBy").GetString());

        await using var anonymous = Connect(null);
        await Assert.ThrowsAnyAsync<Exception>(() => anonymous.StartAsync());
    }
}
