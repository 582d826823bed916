namespace TeldaLio.Web.Services;

/// <summary>Application-wide defaults.</summary>
public static class AppConstants
{
    /// <summary>Fee plans without a due policy bill monthly, as FeePlanAssignmentService assumes for unknown policies.</summary>
    public const string DefaultDuePolicy = "MONTHLY";
}
