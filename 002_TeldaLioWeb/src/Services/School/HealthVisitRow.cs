/*
 * Immutable record of a single student health visit: complaint, findings, treatment, vitals and
 * follow-up flags.
 */
namespace TeldaLio.Web.Services.School;
/// <summary>
/// Visit and creation dates are nullable strings, not DateTime values.
/// </summary>
public sealed record HealthVisitRow(int VisitID, int StudentID, string? StudentName, string? StudentCode, string? VisitDate, string? Complaint, string? Diagnosis, string? Treatment, decimal? Temperature, string? BloodPressure, bool SentHome, bool ParentNotified, string? RecordedBy, string? Notes, string? CreatedAt);
