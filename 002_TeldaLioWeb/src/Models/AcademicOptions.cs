/*
 * Immutable records carry section data: a list row with its class, year and grade names and
 * counts, a save request, and a delete outcome.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// ActiveCount defaults to zero, so callers may leave it out; every other member must be given.
/// </summary>
public sealed record SectionListItem(
    int SectionID,
    int ClassID,
    string ClassName,
    string YearName,
    string GradeName,
    string SectionCode,
    string SectionName,
    int? Capacity,
    bool IsActive,
    int EnrollmentCount,
    int AttendanceSessionCount,
    int ActiveCount = 0);

public sealed record SaveSectionRequest(
    int ClassID,
    string SectionCode,
    string SectionName,
    int? Capacity,
    bool IsActive);

public sealed record DeleteSectionResult(string Action, string Message);
