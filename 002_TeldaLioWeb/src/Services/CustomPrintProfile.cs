namespace TeldaLio.Web.Services;

/// <summary>
/// One school-created print template: a name in its own vocabulary
/// laid out as the document `BaseDocType` names.
/// </summary>
public sealed record CustomPrintProfile(string ProfileKey, string BaseDocType, string NameAr, bool IsActive);
