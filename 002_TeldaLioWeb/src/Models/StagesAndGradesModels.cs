namespace TeldaLio.Web.Models;

/// <summary>یک سطر از لیست پایه‌ها برای صفحه نمایش.</summary>
public sealed record StageListItem(
    int StageID,
    string StageCode,
    string StageName,
    int StageOrder,
    bool IsForSchool,
    bool IsForInstitute,
    bool IsActive,
    int GradeCount
);

/// <summary>درخواست ذخیره یک پایه در حالت افزودن/ویرایش.</summary>
public sealed record SaveStageRequest(
    string StageCode,
    string StageName,
    int StageOrder,
    bool IsForSchool,
    bool IsForInstitute,
    bool IsActive
);

/// <summary>نتیجه حذف پایه.</summary>
public sealed record DeleteStageResult(
    string Action,
    string Message
);

/// <summary>یک سطر از لیست پایه‌های تحصیلی برای صفحه نمایش.</summary>
public sealed record GradeListItem(
    int GradeID,
    int StageID,
    string StageName,
    string GradeCode,
    string GradeName,
    int GradeOrder,
    bool IsActive,
    int ClassCount,
    int EnrollmentCount,
    bool IsTerminal = false
);
