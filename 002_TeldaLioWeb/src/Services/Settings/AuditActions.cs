namespace TeldaLio.Web.Services.Settings;

/// <summary>Action names written to audit_logs.</summary>
public static partial class AuditActions
{
    public const string Create = nameof(Create);
    public const string Update = nameof(Update);
    public const string Delete = nameof(Delete);
    public const string SettingsChanged = nameof(SettingsChanged);
    public const string Other = nameof(Other);
    public const string CreateBus = nameof(CreateBus);
    public const string UpdateBus = nameof(UpdateBus);
    public const string DeleteBus = nameof(DeleteBus);
    public const string CreateRoute = nameof(CreateRoute);
    public const string UpdateRoute = nameof(UpdateRoute);
    public const string DeleteRoute = nameof(DeleteRoute);
    public const string CreateAssignment = nameof(CreateAssignment);
    public const string UpdateAssignment = nameof(UpdateAssignment);
    public const string MoveAssignment = nameof(MoveAssignment);
    public const string EndAssignment = nameof(EndAssignment);
}

/// <summary>Severity values the audit rows carry.</summary>
public static class GeneralStatusCodes
{
    public const string Active = nameof(Active);
    public const string Cancelled = nameof(Cancelled);
}
