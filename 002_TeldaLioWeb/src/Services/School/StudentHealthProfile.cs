/*
 * Immutable record of a student's standing medical details, doctor, insurance and emergency
 * contact.
 */
namespace TeldaLio.Web.Services.School;
/// <summary>
/// HealthID is nullable but StudentID is not, so a profile can carry a student without any health
/// identifier.
/// </summary>
public sealed record StudentHealthProfile(int? HealthID, int StudentID, string? StudentName, string? StudentCode, string? BloodType, string? Allergies, string? ChronicConditions, string? Medications, string? Disabilities, string? EmergencyContact, string? EmergencyPhone, string? DoctorName, string? DoctorPhone, string? InsuranceNumber, string? Notes, string? UpdatedAt);
