namespace TeldaLio.Web.Controllers.School;

/// <summary>The payroll page's print and posting rights, beside the view/add/edit/delete ones.</summary>
internal static partial class PermissionSchema
{
    public const string AllowPrint = "Print", AllowProcess = "Post";
}
