namespace TeldaLio.Web.Services;

/// <summary>Permission columns that the POS, invoice-report and barcode screens check.</summary>
public static class PermissionCols
{
    public const string View = "CanView";
    public const string Add = "CanAdd";
    public const string Edit = "CanEdit";
    public const string Delete = "CanDelete";
    public const string Print = "CanPrint";
    public const string Review = "CanReview";
    public const string History = "CanHistory";
    public const string Admin = "CanAdmin";
    public const string Register = "CanRegister";
    public const string Lock = "CanLock";
}

/// <summary>Action keys of a screen's permission row.</summary>
public static class ActionKeys
{
    public const string View = PermissionCols.View;
}

/// <summary>Per-screen options of an invoice form, checked as permission columns.</summary>
public static class ScreenOptions
{
    public const string AllowEditDiscount = "AllowEditDiscount";
    public const string AllowEndedSettlementsEdit = "AllowEndedSettlementsEdit";
    public const string AllowSaveEmptyBalance = "AllowSaveEmptyBalance";
}
