namespace TeldaLio.Web.Services;

/// <summary>Permission columns that the POS, invoice-report and barcode screens check.</summary>
public static class PermissionCols
{
    public const string View = "View";
    public const string Add = "Add";
    public const string Edit = "Edit";
    public const string Delete = "Delete";
    public const string Print = "Print";
    public const string Review = "Review";
    public const string History = "Export";
    public const string Admin = "All";
    public const string Register = "Post";
    public const string Lock = "Lock";
}

/// <summary>Action keys of a screen's permission row.</summary>
public static class ActionKeys
{
    public const string View = PermissionCols.View;
}

/// <summary>Per-screen options of an invoice form, checked as permission columns.</summary>
public static class ScreenOptions
{
    public const string AllowEditDiscount = "Validation";
    public const string AllowEndedSettlementsEdit = "Pay";
    public const string AllowSaveEmptyBalance = "All";
}
