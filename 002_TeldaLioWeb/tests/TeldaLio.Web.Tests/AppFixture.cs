using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TeldaLio.Web.Tests;

/// <summary>
/// The real program against the MariaDB that database/start-db.sh started. First setup runs once,
/// and Admin is a client signed in as the admin it created.
/// </summary>
public sealed class AppFixture : WebApplicationFactory<Program>
{
    public const string AdminUser = "admin";
    public const string AdminPassword = "Admin#2026pass";

    public HttpClient NewClient() => CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
