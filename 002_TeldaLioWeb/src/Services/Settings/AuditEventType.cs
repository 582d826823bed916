namespace TeldaLio.Web.Services.Settings;

/// <summary>Action names written to the audit log; each value is its own name.</summary>
public static class AuditEventType
{
    public const string Create = "Create";
    public const string Approve = "Approve";
    public const string Reject = "Reject";
    public const string Delete = "Delete";
}
