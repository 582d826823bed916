/*
 * Immutable records that carry academic-year data: a school structure of untyped lists, summary
 * rows with counts, a save request, a delete outcome, and a copy request wrapping a save request.
 */
namespace TeldaLio.Web.Models;
public sealed record SchoolStructure(IReadOnlyList<object> AcademicYears, IReadOnlyList<object> Stages, IReadOnlyList<object> Grades, IReadOnlyList<object> Classes, IReadOnlyList<object> Sections);
public sealed record AcademicYearListItem(int AcademicYearID, string YearName, DateTime? StartDate, DateTime? EndDate, bool IsActive, bool IsClosed, int EnrollmentCount, int ClassCount, int FeePlanCount);
public sealed record SaveAcademicYearRequest(string YearName, DateTime? StartDate, DateTime? EndDate, bool IsActive, bool IsClosed, string Notes);
public sealed record DeleteAcademicYearResult(string Action, string Message);
/// <summary>
/// CopySubjectAssignments defaults to true, so a caller that leaves it out passes true alongside
/// the new year's fields in NewYear.
/// </summary>
public sealed record CopyYearRequest(SaveAcademicYearRequest NewYear, bool CopySubjectAssignments = true);
