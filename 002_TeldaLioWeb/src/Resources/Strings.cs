namespace TeldaLio.Web.Resources;

/// <summary>Messages and response headers of the student screens.</summary>
public static class Strings
{
    public static class Students
    {
        public const string PermDenied = "ليست لديك صلاحية إضافة الطلاب أو تعديلهم.";
        public const string PermDeniedFeePlan = "ليست لديك صلاحية تحديد الرسوم الدراسية.";
        public const string PermDeniedExtraParents = "ليست لديك صلاحية إعداد دفع أولياء الأمور الإضافيين.";
        public const string PermDeniedInitialPayment = "ليست لديك صلاحية قبض الدفعة الأولى.";
        public const string ErrPhotoRequired = "الصورة مطلوبة.";
        public const string MsgPhotoUploaded = "تم رفع الصورة.";
        public const string ErrDocKindInvalid = "نوع المستند غير معروف.";
        public const string ErrFileRequired = "الملف مطلوب.";
        public const string MsgDocUploaded = "تم رفع المستند.";
        public const string ErrFileNotFound = "الملف غير موجود.";
        public const string FileHeaderName = "X-Content-Type-Options";
        public const string FileHeaderValue = "nosniff";
        public const string FileCacheControl = "private, no-store";
        public const string StudentNotFound = "الطالب غير موجود.";
        public const string StudentTransferred = "تم نقل الطالب.";
        public const string ErrTransferNotFound = "الطالب أو الصف المطلوب غير موجود، أو الطالب مؤرشف.";
    }
}
