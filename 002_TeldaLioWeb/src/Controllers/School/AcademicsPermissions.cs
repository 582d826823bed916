namespace TeldaLio.Web.Controllers.School;

// The permission actions and fixed texts that the academics controllers name. Actions are the
// names PermissionService maps to its grant columns. The classes are partial, so other controllers
// in this namespace can keep their own members beside these.

internal static partial class PermissionCols
{
    public const string CanView = "CanView", CanAdd = "CanAdd", CanDelete = "CanDelete";
}

internal static partial class PermissionColumns
{
    public const string CanView = "CanView", CanAdd = "CanAdd", CanChange = "CanEdit", CanDelete = "CanDelete";
    public const string Read = "Read", Save = "Save", BtnSaveWithGrants = "Edit", Delete = "Delete";
}

internal static partial class PermissionSchema
{
    public const string AllowView = "View", AllowAdd = "Add", AllowEdit = "Edit", AllowDelete = "Delete";
}

internal static partial class PermissionColumn
{
    public const string View = "View", Edit = "Edit";
}

internal static partial class PermissionCatalog
{
    public const string ViewAction = "View", InsertAction = "Insert", UpdateAction = "Update", DeleteAction = "Delete";
}

/// <summary>Rights of the timetable and transcript screens.</summary>
internal static partial class Ru
{
    public const string View = "View", Edit = "Edit", Delete = "Delete", Publish = "Approve";
}

internal static partial class FixedLiterals
{
    public const string Empty = "";
    /// <summary>The claim that carries the signed-in user's id (as PermissionService reads it).</summary>
    public const string ClaimUserId = "UserId";

    public const string ScheduleRuleSaved = "تم حفظ قاعدة الجدول.";
    public const string PlanCopiedPrefix = "تم نسخ ";
    public const string PlanCopiedSuffix = " خطة من الشعب.";
    public const string AppliedToSectionsPrefix = "تم تطبيق الخطة على ";
    public const string AppliedToSectionsMid = " شعبة (";
    public const string AppliedToSectionsSuffix = " سطر).";
    public const string SkippedAssignmentsPrefix = " لم يُسند مدرّس لـ ";
    public const string SkippedAssignmentsSuffix = " مادة.";

    public const string NotAllowedStudent = "غير مصرّح الوصول إلى هذا الطالب.";
    public const string StudentNotFoundTranscript = "لم يُعثر على كشف درجات لهذا الطالب.";
    public const string ChooseClassOrSection = "اختر الصف أو الشعبة.";
    public const string NotAllowedTeacherSection = "هذه الشعبة ليست ضمن شعبك.";
    public const string ChooseClassOrSectionTeacher = "اختر إحدى شعبك.";
    public const string ClassNotFoundTranscript = "لم يُعثر على كشف درجات لهذا الصف.";
}
