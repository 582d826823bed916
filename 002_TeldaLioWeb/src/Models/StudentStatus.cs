namespace TeldaLio.Web.Models;

/// <summary>Values of a student's status column; each value is its own name.</summary>
public static class StudentStatus
{
    public const string Active = "Active";
    public const string Draft = "Draft";
    public const string PendingReview = "PendingReview";
    public const string Enrolled = "Enrolled";
    public const string Waiting = "Waiting";
    public const string Withdrawn = "Withdrawn";
    public const string Graduated = "Graduated";
    public const string Alumni = "Alumni";
}

/// <summary>Fee arrangements chosen at registration.</summary>
public static class StudentFeeArrangementValues
{
    public const string ExtraParents = "ExtraParents";
}

/// <summary>Print document keys of the student screens.</summary>
public static class ReportCatalog
{
    public const string StudentCard = "studentCard";
}
