namespace TeldaLio.Web.Services;

/// <summary>The permission columns of user_permissions_master, by what they allow.</summary>
public static class PermissionSchema
{
    public const string AllowView = "allow_show";
    public const string AllowAdd = "allow_add";
    public const string AllowEdit = "allow_edit";
    public const string AllowDelete = "allow_del";
    public const string AllowPrint = "allow_print";
    public const string AllowProcess = "allow_validation";
}
