namespace TeldaLio.Web.Controllers.Settings;

public sealed record LoginRequest(string UserName, string Password, bool RememberMe = false);
