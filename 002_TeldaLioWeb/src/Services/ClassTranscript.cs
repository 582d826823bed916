namespace TeldaLio.Web.Services;

/// <summary>
/// A whole class's transcript: a header block (year / grade / section / term) plus one
/// ranked <see cref="ClassTranscriptRow"/> per student.
/// </summary>
public sealed record ClassTranscript(
    int AcademicYearID,
    string? YearName,
    string? GradeName,
    string? SectionName,
    string TermName,
    IReadOnlyList<string> SubjectNames,
    IReadOnlyList<ClassTranscriptRow> Rows,
    IReadOnlyList<string>? SubjectCaptions = null);
