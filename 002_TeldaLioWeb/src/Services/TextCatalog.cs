namespace TeldaLio.Web.Services;

/// <summary>Texts and SQL pieces of staff removal and staff ledger accounts.</summary>
public static class TextCatalog
{
    public const string RemovedActiveTitle = "Deactivated";
    public const string RemovedActiveMessage = "The person was kept and marked as left.";
    public const string RemovedCompletelyTitle = "Deleted";
    public const string RemovedCompletelyMessage = "The person and their ledger account were deleted.";
    public const string ParticipatingAccountInUseForStudent = "The chosen account already belongs to a student.";
    public const string ParticipatingAccountInUseForStaff =
        "The chosen account is frozen, a group account, or already belongs to another staff member.";

    /// <summary>Columns of the parent account read for a new staff account.</summary>
    public const string StaffAccountReferenceParentId = "pa.AccountID";
    public const string StaffAccountReferenceParentLevel = "pa.AccLevel";
    public const string StaffAccountReferenceParentType = "pa.AccountType";
    public const string StaffAccountReferenceParentDm = "pa.DMType";

    public const string StaffRemovalStaffDelete = "DELETE FROM staff WHERE StaffID=@id";
}
