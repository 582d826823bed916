/*
 * Immutable record shapes for a student's lifecycle history entries and for promotion, graduation
 * and general lifecycle action requests.
 */
namespace TeldaLio.Web.Models;

public sealed record StudentLifecycleHistoryItem(
 int HistoryID, int StudentID, string StudentName, string ActionType, string? FromDetails, string? ToDetails,
 string? Remarks, DateTime CreatedAt, string? CreatedByName);
/// <summary>
/// As records, instances compare equal when every field matches.
/// </summary>
public sealed record PromoteStudentRequest(int NextAcademicYearID, int NextClassID, int NextSectionID, string BalanceTransferPolicy);
public sealed record GraduateStudentRequest(string BalancePolicy, string? Remarks);
public sealed record LifecycleActionRequest(string ActionType, string Remarks);
