/*
 * Carries the academic year ID and notes for approving a schedule.
 */
namespace TeldaLio.Web.Services.School;

public sealed record ApproveScheduleRequest(int AcademicYearID, string Notes);
