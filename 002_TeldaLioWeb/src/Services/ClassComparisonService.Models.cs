/*
 * Immutable records carrying a class comparison for one year and term: section summaries, top
 * students and subject averages, tied together by SectionID.
 */
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed record ClassComparisonDto(
    string YearName,
    string TermName,
    IReadOnlyList<SectionSummary> Sections,
    IReadOnlyList<StudentRankRow> TopStudents,
    IReadOnlyList<SubjectAverage> SubjectAverages);

/// <summary>
/// Rank defaults to 0 unless supplied; AvgPct and PassRate may be null.
/// </summary>
public sealed record SectionSummary(
    int SectionID,
    string SectionName,
    string ClassName,
    string GradeName,
    int Students,
    decimal? AvgPct,
    decimal? PassRate,
    int Rank = 0);

public sealed record StudentRankRow(
    int SectionID,
    int StudentID,
    string FullNameAr,
    decimal AvgPct,
    int Rank);

/// <summary>
/// One row per subject and section pair.
/// </summary>
public sealed record SubjectAverage(int SubjectID, string SubjectName, int SectionID, decimal AvgPct);
