using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TeldaLio.Web.Tests;

/// <summary>
/// The real program against the MariaDB that database/start-db.sh started. First setup runs once
/// (from this machine, as the program asks), and AdminAsync gives a client signed in as the admin
/// that setup created.
/// </summary>
public sealed class AppFixture : WebApplicationFactory<Program>
{
    public const string AdminUser = "admin";
    public const string AdminPassword = "Adm1n#Teld2026";
    private readonly SemaphoreSlim _setupLock = new(1, 1);
    private bool _setupDone;

    public HttpClient NewClient() => CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });

    public static object SetupBody(string institutionName) => new
    {
        institutionName, address = "Baghdad", phone = "07700000001", email = "office@school.test", baseCurrencyID = 1,
        fiscalYearName = "2026", fiscalYearStartDate = "2026-01-01", fiscalYearEndDate = "2026-12-31",
        academicYearName = "2026-2027", academicYearStartDate = "2026-09-01", academicYearEndDate = "2027-06-30",
        revenueRecognitionPolicy = "Accrual", institutionType = "School",
        adminUserName = AdminUser, adminPassword = AdminPassword, adminFullName = "System Admin",
        classes = new[] { new { className = "Setup Class", sectionCount = 2 } },
        feeItems = new[] { new { feeName = "Setup Fee", amount = 250000, installmentCount = 2 } },
    };

    public async Task EnsureSetupAsync()
    {
        await _setupLock.WaitAsync();
        try
        {
            if (_setupDone) return;
            var status = await NewClient().GetFromJsonAsync<JsonElement>("/api/settings/setup-status");
            if (!status.GetProperty("isSetupCompleted").GetBoolean())
            {
                var response = await NewClient().PostAsJsonAsync("/api/settings/setup", SetupBody("Al-Noor School"));
                Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            }
            _setupDone = true;
        }
        finally { _setupLock.Release(); }
    }

    public async Task<HttpClient> SignInAsync(string user, string password)
    {
        var client = NewClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { userName = user, password });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return client;
    }

    /// <summary>One signed-in admin client, shared by the tests.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        await EnsureSetupAsync();
        await _setupLock.WaitAsync();
        try { return _admin ??= await SignInAsync(AdminUser, AdminPassword); }
        finally { _setupLock.Release(); }
    }

    private HttpClient? _admin;
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
