namespace TeldaLio.Web.Services.Devices;

/// <summary>Staff statuses (staff.Status) as the attendance workflow reads them.</summary>
public static class AttendanceWorkflowService
{
    public const string Working = "ACTIVE";
    public const string Left = "LEFT";
}

/// <summary>How a board row counts for the day.</summary>
public static class WorkDay
{
    /// <summary>Checked in, or marked present/half without punches.</summary>
    public static bool IsPresent(BoardStaffRow s) =>
        s.CheckInAt.HasValue || s.Status is AttendanceCalendar.StatusPresent or "half";

    /// <summary>Checked in with no check-out yet.</summary>
    public static bool IsIncomplete(BoardStaffRow s) => s.CheckInAt.HasValue && !s.CheckOutAt.HasValue;
}

/// <summary>What kind of day a date is for one staff member in the reports.</summary>
public static class DayKind
{
    public const string BeforeHire = "before-hire";
    public const string Holiday = "holiday";
    public const string OffShift = "off";
    public const string Leave = "leave";
    public const string Work = "work";
}
