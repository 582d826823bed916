/*
 * Defines the fixed list of permission columns, each with a key, two labels and a core flag, plus
 * the string names of actions that callers check. Core and Commercial are concatenated into All,
 * and All feeds a case-insensitive key set. IsValid answers membership from that set, while
 * Canonical maps a differently cased key back to its stored spelling by scanning All. Action names
 * are separate constants and are not column keys.
 */
using System.Linq;

namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// Key is the column or property name matched by IsValid and Canonical, Name and Hint are the
/// display label and short description, and IsCore is true for every Core entry and false for every
/// Commercial one.
/// </summary>
public sealed record PermissionColumnInfo(string Key, string Name, string Hint, bool IsCore);

/// <summary>Single source of truth for panel permission columns.</summary>
public static class PermissionColumns
{
    /// <summary>The actions the permission matrix itself is guarded by.</summary>
    public const string View = "View", Update = "Update";
    /// <summary>
    /// These are action names, not column keys, so IsValid returns false for "View", "Update",
    /// "Insert" and "All".
    /// </summary>
    public const string Insert = "Insert", ShowPurchasePrice = "All";

    /// <summary>
    /// The order of these entries sets their order at the front of All.
    /// </summary>
    public static readonly PermissionColumnInfo[] Core =
    [
        new("CanCommentOnBlog", "ثبت نظر در وبلاگ", "نظر می‌گذارد", true),
        new("CanRateBlog", "امتیاز به وبلاگ", "امتیاز می‌دهد", true),
        new("CanSubmitFeedback", "ایده و انتقاد", "جعبه ایده و پستِ انجمن", true),
        new("CanReceiveMessages", "دریافت پیام", "پیام‌های داخلی", true),
        new("CanAccessHelpCenter", "مرکز راهنما", "راهنما را می‌بیند", true),
        new("CanEditProfile", "ویرایش پروفایل", "پروفایل را ویرایش می‌کند", true),
        new("CanManageClassStudents", "مدیریت دانش‌آموزان", "ثبت‌نام و تخصیص شاخه", true),
        new("CanDownloadCertificatesAndDocuments", "گواهینامه و مدارک", "چاپ و دانلود گواهینامه", true),
        new("CanGrantStudentStoryPermission", "نمونه کار", "دانلود پروژه‌های نمونه‌کار", true),
        new("CanDownloadSalarySlips", "فیش حقوقی", "فیش حقوقی را می‌بیند", true),
        new("CanRespondToMessages", "پاسخ به پیام", "به پیام‌های داخلی پاسخ می‌دهد", true)
    ];

    /// <summary>Commercial permissions (not core); appended after
    /// <see cref="Core"/> in <see cref="All"/>.</summary>
    public static readonly PermissionColumnInfo[] Commercial =
    [
        new("CanManageCommercialInvoices", "مدیریت پیش‌فاکتور", "ایجاد/ثبت پیش‌فاکتور و مشاهده جزئیات مالی", false),
        new("CanAccessServicesPortal", "پرتالِ خدمات جانبی", "ورود همکار به پرتال خدمات و دریافت لینک وب‌هوک", false),
        new("CanViewCommercialReports", "گزارش‌های مالی", "مشاهده تب گزارش‌های تحلیلی بازرگانی", false),
        new("CanManagePromotions", "مدیریت پروموشن", "ایجاد و ویرایش پروموشن فعال در تب تنظیمات بازرگانی", false),
        new("CanManageStudentPayments", "پرداخت‌های دانشجو", "ثبت و ویرایش پرداخت قسط دانشجو", false),
        new("CanManageAllLevels", "تغییر همه مراحل", "تغییر مرحله هر پیش‌فاکتور", false),
        new("CanEditLowerLevelPhases", "ویرایش مراحل پایین‌تر", "ویرایش فاکتورهای مراحل قبل از مرحله فعلی کاربر", false),
        new("CanRevertToCounseling", "تغییر به مرحله مشاوره", "توانمندسازی برگشت فاکتور به مرحله صفر (مشاوره)", false),
        new("CanEditInventory", "مدیریت موجودی", "ثبت ورود و خروج کالا در انبار", false),
        new("CanCreateProducts", "تعریف کالای جدید", "ساخت کالای تازه در حساب‌داری (فقط ثبت، امکان ویرایش بعدی در حساب‌داری نیست)", false),
        new("CanSearchProducts", "جستجوی کد حسابداری", "دسترسی به تب جستجوی موجودی حسابداری", false),
        new("CanEvaluateCounselingRequests", "ارزیابی درخواست مشاوره", "ثبت و ویرایش امتیازدهی درخواست‌های مشاوره", false),
        new("CanManageInventoryRequests", "درخواست برداشت کالا", "ثبت درخواست برداشت و بازگردانی کالا از انبار", false),
        new("CanShowImplementerToStudent", "نمایش مجری به دانشجو", "اعطای مجوز نمایش نام دانشجو در بخش مجری به صندوق دانشجو", false),
        new("CanEditInvoiceSubscription", "ویرایش طرح رسانه‌ای", "ویرایش پلن رسانه‌ای در ویرایش پیش‌فاکتور در دسترس نقش‌هایی که اجازه تغییر دارند", false)
    ];

    /// <summary>
    /// Static fields initialize in textual order, so this line must stay below Core and Commercial
    /// and above Names, or it would read null arrays. The result holds the 11 core entries followed
    /// by the 15 commercial ones, 26 in all.
    /// </summary>
    public static readonly PermissionColumnInfo[] All = [.. Core, .. Commercial];

    /// <summary>
    /// The set is built once from All's keys with an ordinal, case-insensitive comparer, so
    /// "canrateblog" and "CanRateBlog" count as the same key.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Names =
        new(
            System.Linq.Enumerable.Select(All, c => c.Key),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Membership ignores case, so "CANEDITPROFILE" is valid, but an action name such as "Save" is
    /// not, because only All's keys are in the set.
    /// </summary>
    public static bool IsValid(string? column) => Names.Contains(column!);

    /// <summary>Canonical property name for a possibly different-cased key
    /// (case-insensitive match against <see cref="All"/>), or null if unknown.</summary>
    public static string? Canonical(string column) =>
        All.FirstOrDefault(c => string.Equals(c.Key, column, StringComparison.OrdinalIgnoreCase))?.Key;

    /// <summary>The other action names callers check by (PermissionService maps each to its grant column).</summary>
    public const string Read = "Read", Save = "Save", Delete = "Delete",
        CanView = "CanView", CanAdd = "CanAdd", CanEdit = "CanEdit", CanDelete = "CanDelete", CanChange = "Update",
        BtnSaveWithGrants = "Save";
}

