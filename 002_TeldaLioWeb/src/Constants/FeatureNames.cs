namespace TeldaLio.Web.Constants;

/// <summary>
/// أسماء ميزات / وحدات النظام كثوابت مكتوبة لتجنّب النصوص المكرّرة (magic strings).
/// كل قيمة هي قيمة النص نفسه، فلا تغيير في السلوك عند استبدال النص الخام بالثابت.
/// يمكن استخدام الثابت داخل سلاسل تعبيرية (interpolated): <c>$"Permission.{FeatureNames.X}.View"</c>
/// ويبقى المفتاح الناتج مطابقاً حرفاً بحرف.
/// </summary>
public static class FeatureNames
{
	/// <summary>
	/// Each value equals its own name, so the key built from the constant matches the raw text
	/// exactly.
	/// </summary>
	public const string Accounting = "Accounting";
	public const string Accounts = "Accounts";
	/// <summary>
	/// Renaming a value changes every permission key built from it, such as
	/// "Permission.JournalEntries.View", and leaves stored keys for the old text unmatched.
	/// </summary>
	public const string JournalEntries = "JournalEntries";
	public const string GeneralVouchers = "GeneralVouchers";
	public const string CashBanks = "CashBanks";
	public const string CostCenters = "CostCenters";
	public const string Currencies = "Currencies";
	public const string Inventory = "Inventory";
	public const string Items = "Items";
	public const string Invoices = "Invoices";
	/// <summary>
	/// This name sits next to the module features yet keeps the same name-equals-value rule, so it
	/// stays usable in interpolated keys.
	/// </summary>
	public const string FullCommercial = "FullCommercial";
	public const string GeneralReports = "GeneralReports";
	public const string Settings = "Settings";
	public const string Dashboard = "Dashboard";
	public const string Staff = "Staff";
	public const string Students = "Students";
	public const string Guardians = "Guardians";
	public const string SchoolStructure = "SchoolStructure";
	public const string Attendance = "Attendance";
	public const string Academics = "Academics";
	public const string Exams = "Exams";
	public const string EducationFees = "EducationFees";
	public const string StudentReceipts = "StudentReceipts";
	public const string StudentRefunds = "StudentRefunds";
	public const string Transcripts = "Transcripts";
	public const string Payroll = "Payroll";
	public const string UniversityGPA = "UniversityGPA";
	/// <summary>
	/// The profile-specific module names follow the same pattern, and a profile's ModuleFeature is
	/// a string of the same kind.
	/// </summary>
	public const string KindergartenModule = "KindergartenModule";
	public const string PrivateInstituteModule = "PrivateInstituteModule";
	public const string MoeForms = "MoeForms";
}
