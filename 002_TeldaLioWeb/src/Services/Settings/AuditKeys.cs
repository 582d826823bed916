namespace TeldaLio.Web.Services.Settings;

/// <summary>Action names the audit log records user and permission changes under.</summary>
public static class AuditProcedure
{
    public const string UsersSaveUser = "Users.SaveUser";
    public const string UsersUpdateUser = "Users.UpdateUser";
    public const string UsersDeleteUser = "Users.DeleteUser";
    public const string UsersChangePassword = "Users.ChangePassword";
    public const string UsersAdminChangePassword = "Users.AdminChangePassword";
    public const string UsersSaveRole = "Users.SaveRole";
    public const string UsersRenameRole = "Users.RenameRole";
    public const string UsersDeleteRole = "Users.DeleteRole";
    public const string UsersLinkUserToStaff = "Users.LinkUserToStaff";
    public const string PermissionsSaveRolePermission = "Permissions.SaveRolePermission";
    public const string PermissionsSaveUserPermission = "Permissions.SaveUserPermission";
}

/// <summary>Entity names of the audited rows.</summary>
public static class AuditEntityKeys
{
    public const string User = "User";
    public const string Role = "Role";
}

/// <summary>Why an audited change was made.</summary>
public static class AuditReason
{
    public const string Settings = "Settings";
    public const string UserAccount = "UserAccount";
}
