namespace TeldaLio.Web.Filters;

/// <summary>Permission form names that guard the shared reference lookups.</summary>
public static class MelroliaPermissions
{
    public const string StudyStudents = "FrmStudents";
    public const string StudyGuardians = "FrmGuardians";
    public const string InjuryNew = "FrmStudentHealth";
    public const string MeetingStudents = "FrmParentReport";
    public const string TuitionCharges = "FrmFeePlans";
    public const string TuitionPayments = "FrmReceipts";
    public const string ReportsStudents = "School.Students";
    public const string ReportsEmployees = "School.Staff";
    public const string LifecycleTransferCreate = "School.Students";
    public const string LifecycleGraduation = "School.Promotion";
    public const string ProductsProducts = "FrmItems";
    public const string CoursesClasses = "FrmSchoolClasses";
    public const string StaffPersonnel = "School.Staff";
    public const string StaffAttendance = "FrmAttendanceMgmt";
    public const string StaffLeaves = "School.Staff";
    public const string PayrollChecks = "FrmPayroll";
    public const string PayrollPayments = "School.Payroll";
}
