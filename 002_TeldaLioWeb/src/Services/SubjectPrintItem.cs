/*
 * Holds one subject's print settings: display name, visibility, ordering, caption and rule flag.
 */
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed record SubjectPrintItem(
    int SubjectID,
    string SubjectName,
    string? DisplayNameAr,
    bool IsVisible,
    int? SortOrder,
    string? CaptionAr,
    bool HasRule);
