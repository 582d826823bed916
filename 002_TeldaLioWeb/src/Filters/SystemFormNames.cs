namespace TeldaLio.Web;

/// <summary>Permission form names that the student profile consults beside its own form.</summary>
public static class SystemFormNames
{
    public const string StudChange = Filters.MelroliaPermissions.StudyStudents;
    public const string StudViewBalance = "FrmStudentBalance";
    public const string ReceiptViewList = Filters.MelroliaPermissions.TuitionPayments;
    public const string ReceiptRcRecv = "FrmReceiptReceive";
    public const string AttnRecord = "FrmAttendance";
}
