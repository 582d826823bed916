namespace TeldaLio.Web.Controllers.School;

// Route prefixes, permission columns and messages that the structure controllers name.

internal static class RouteFragments
{
    public const string ApiStructure = "/api/structure/sections";
}

/// <summary>Messages of the school controllers; partial, so each controller's texts can stand apart.</summary>
internal static partial class Messages
{
    public const string SectionNotFound = "گروه یافت نشد.";
}

/// <summary>
/// The academic-years screen: its buttons' permission columns (the user_permissions_master flags),
/// the reader forms whose view right also lists the years, the actions named to the system-admin
/// check, the route prefix of a created year and its not-found message.
/// </summary>
internal static class FormView
{
    public const string BtpView = "allow_show";
    public const string BtpAdd = "allow_add";
    public const string BtpEdit = "allow_edit";
    public const string BtpDelete = "allow_del";

    public const string Country = "FrmCountry";
    public const string Cities = "FrmCities";
    public const string Zones = "FrmZones";
    public const string NationalIDTypes = "FrmNationalIDTypes";
    public const string Board = "FrmBoard";
    public const string Subjects = "FrmSubjects";
    public const string Groups = "FrmGroups";
    public const string Classes = "FrmSchoolClasses";
    public const string Sections = "FrmSchoolSections";

    public const string CloseAcYear = "close academic year";
    public const string ReopenAcYear = "reopen academic year";
    public const string CalcYearByDate = "/api/structure/academic-years/";
    public const string AcademicYearNotFound = "سال تحصیلی یافت نشد.";
}
