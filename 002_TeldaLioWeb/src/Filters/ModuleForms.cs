namespace TeldaLio.Web.Filters;

/// <summary>Permission form names of the fee, payment and card screens that the student screens consult.</summary>
public static class ModuleForms
{
    public const string Fees = MelroliaPermissions.TuitionCharges;
    public const string Payments = MelroliaPermissions.TuitionPayments;
    public const string IncomeReport = "FrmIncomeReport";
    public const string ExtraParentPayConfig = "FrmExtraParentPayConfig";
    public const string StudentCard = "FrmStudentCard";
}
