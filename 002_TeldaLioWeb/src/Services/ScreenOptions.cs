namespace TeldaLio.Web.Services;

/// <summary>Action keys of a screen's permission row (the barcode-label screen checks View).</summary>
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
