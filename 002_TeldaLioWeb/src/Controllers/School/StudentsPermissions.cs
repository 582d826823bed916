namespace TeldaLio.Web.Controllers.School;

// The permission actions that the student, receipt and refund controllers name beside the
// academics ones; actions are the names PermissionService maps to its grant columns.

internal static partial class PermissionColumn
{
    public const string Add = "Add", Del = "Delete", Void = "Void";
}

internal static partial class ActionKeys
{
    public const string View = "View", Add = "Add", Edit = "Edit", Delete = "Delete";
}

internal static partial class Col
{
    internal static class Ac
    {
        public const string View = "View", Rec = "Add", Del = "Delete";
    }
}

/// <summary>The modules that gate the student profile's tabs.</summary>
internal static partial class InstitutionFeatures
{
    public const string StudentInstallments = "StudentInstallments";
    public const string StudentReceipts = TeldaLio.Web.Constants.FeatureNames.StudentReceipts;
    public const string Attendance = TeldaLio.Web.Constants.FeatureNames.Attendance;
}
