namespace TeldaLio.Web.Controllers.School;

/// <summary>Reply texts of the staff-affairs pages.</summary>
internal static partial class Messages
{
    public const string AttendanceSaved = "Attendance saved.";
    public const string AttendanceSavedSettledFormat = "Attendance saved; {0} pending absence(s) settled.";
    public const string LeaveSaved = "Leave saved.";
    public const string LeaveDeleted = "Leave deleted.";
    public const string AdvanceSaved = "Advance saved and posted.";
    public const string AdvanceCancelled = "Advance cancelled.";
    public const string AdvanceReverseFormat = "Advance cancelled; its entry was reversed on {0}.";
    public const string AdvanceDeleted = "Advance deleted.";
}

/// <summary>How ledger document dates are shown.</summary>
internal static class LedgerDocDates
{
    public const string Display = "yyyy/MM/dd";
}
