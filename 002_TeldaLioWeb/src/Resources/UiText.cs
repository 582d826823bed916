namespace TeldaLio.Web.Resources;

/// <summary>
/// Stand-in for the UI text resource store (SQL and messages of the course-delete check), which is
/// not part of this source: like daa.hnb and SqlText.A, every entry returns the empty string and
/// nothing is decoded or written in its place.
/// </summary>
internal static class UiText
{
    public static string SqlCourseDeleteProductId() => string.Empty;
    public static string SqlParamId() => string.Empty;
    public static string SqlCourseDeleteHasSalesByProduct() => string.Empty;
    public static string SqlParamProductId() => string.Empty;
    public static string SqlCourseDeleteHasSalesByCourse() => string.Empty;
    public static string SqlCourseDeleteEnrollmentCount() => string.Empty;
    public static string SqlCourseDeleteHasLinkedRecords() => string.Empty;
    public static string SqlCourseDeleteHasPackageItems() => string.Empty;
    public static string SqlCourseDeleteHasPackageLinks() => string.Empty;
    public static string SqlCourseDeleteHasHistory() => string.Empty;
    public static string SqlCourseDeleteUsedSeatsByProduct() => string.Empty;
    public static string SqlCourseDeleteUsedSeatsByCourse() => string.Empty;
    public static string CrsDeleteReasonSales() => string.Empty;
    public static string CrsDeleteReasonEnrollmentsPrefix() => string.Empty;
    public static string CrsDeleteReasonLinkedRecords() => string.Empty;
    public static string CrsDeleteReasonPackages() => string.Empty;
    public static string CrsDeleteReasonHistory() => string.Empty;
    public static string CrsDeleteReasonSeats() => string.Empty;
    public static string CrsDeleteBlockedInstructionBase() => string.Empty;
    public static string ListSeparator() => string.Empty;
    public static string CrsDeleteBlockedInstructionSuffix() => string.Empty;
    public static string SdmBlocked() => string.Empty;
    public static string FailedTitle() => string.Empty;
    public static string CrsDeleteSafeMessage() => string.Empty;
}
