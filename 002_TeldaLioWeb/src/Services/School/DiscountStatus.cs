namespace TeldaLio.Web.Services.School;

/// <summary>Status values of a student discount, as SCH_StudentDiscount stores them.</summary>
public static class DiscountStatus
{
    public const string Pending = "PENDING";
    public const string Approved = "APPROVED";
    public const string Rejected = "REJECTED";
    public const string Cancelled = "CANCELLED";
}
