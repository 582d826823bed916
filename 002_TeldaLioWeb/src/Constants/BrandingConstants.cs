namespace TeldaLio.Web.Constants;

/// <summary>What the login page shows before an institution has set its own name and logo.</summary>
public static class BrandingConstants
{
    public const string CompanyNameDefault = "TeldaLio";

    /// <summary>No platform logo ships with the program, so an unset logo stays empty.</summary>
    public const string LogoFallback = "";
}
