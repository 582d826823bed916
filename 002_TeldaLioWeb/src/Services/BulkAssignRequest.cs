/*
 * Immutable record of a year, section IDs and subject lines; ReplaceSectionPlan defaults to false.
 */
namespace TeldaLio.Web.Services;

public sealed record BulkAssignRequest(
    int AcademicYearID,
    int[] SectionIDs,
    List<BulkSubjectLine> Lines,
    bool ReplaceSectionPlan = false);
