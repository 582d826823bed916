using System;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// One year's timetable approval decision: status plus the approver and the decision timestamp,
/// together with the director, institution name and lesson count.
/// </summary>
public sealed record ScheduleApproval(
    int AcademicYearID,
    string? Status,
    string? ApprovedByName,
    DateTime? ApprovedAt,
    string? Notes,
    string DirectorName,
    string InstitutionName,
    int Lessons);
