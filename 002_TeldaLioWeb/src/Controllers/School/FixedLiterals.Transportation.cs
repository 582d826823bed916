namespace TeldaLio.Web.Controllers.School;

/// <summary>Reply texts of the transportation endpoints.</summary>
internal static partial class FixedLiterals
{
    public const string BusSaved = "Bus saved.";
    public const string BusDeleted = "Bus deleted.";
    public const string RouteSaved = "Route saved.";
    public const string RouteDeleted = "Route deleted.";
    public const string StopSaved = "Stop saved.";
    public const string StopDeleted = "Stop deleted.";
    public const string AssignmentSaved = "Subscription saved.";
    public const string AssignmentMoved = "Subscription moved.";
    public const string AssignmentEnded = "Subscription ended.";
    public const string AssignmentDeleted = "Subscription cancelled.";
    /// <summary>The end reason a deleted subscription is stored with.</summary>
    public const string SoftDelete = "Cancelled (deleted)";
}

/// <summary>Filter values of the transportation lists.</summary>
internal static class Fx
{
    /// <summary>Active and ended subscriptions together.</summary>
    public const string All = "all";
}

/// <summary>The create right of the Transportation form, beside the view, edit and delete ones.</summary>
internal static partial class Ru
{
    public const string Create = "Create";
}

/// <summary>School forms other pages check.</summary>
internal static class SchoolCols
{
    /// <summary>The receipts form (ReceiptsController).</summary>
    public const string PaymentReceipts = "FrmReceipts";
}
