namespace TeldaLio.Web.Services.Settings;

/// <summary>Permission columns the device pages check.</summary>
public static class AppPermissions
{
    public const string View = PermissionService.View;
    public const string Edit = PermissionService.Edit;
    public const string Delete = PermissionService.Delete;
    public const string Create = PermissionService.Add;
}

/// <summary>Form names checked outside their own pages.</summary>
public static class AppForms
{
    /// <summary>The staff form whose edit right covers a staff member's photo and hardware.</summary>
    public const string StaffHardware = "School.Staff";
}

/// <summary>Labels and formats of the device page's audit notes and messages.</summary>
public static class Persian
{
    public const string Deleted = "Deleted";
    public const string RecordRemoved = "Record removed";
    public const string Other = "Other";
    public const string Date = "yyyy/MM/dd";
    public const string DateTime = "yyyy/MM/dd HH:mm:ss";
    /// <summary>Whole numbers with group separators.</summary>
    public const string Fa = "N0";
}
