using Microsoft.AspNetCore.Authentication.Cookies;

namespace TeldaLio.Web.Services.Settings;

/// <summary>The sign-in scheme that the admin endpoints and the session guard use.</summary>
public static class AdminAuthEndpoints
{
    public const string AdminScheme = CookieAuthenticationDefaults.AuthenticationScheme;
}
