namespace TeldaLio.Web.Services.School;

#region Request Types

/// <summary>Row returned in vaccination list queries.</summary>
public sealed record VaccinationRow(
    int VaccID, int StudentID, string StudentName, string VaccineName,
    string VaccDate, int DoseNumber, string GivenBy, string NextDoseDate, string Notes);

/// <summary>
/// Only StudentID is required; every profile field is nullable, so a request may carry any subset
/// of them.
/// </summary>
public sealed record SaveHealthProfileRequest(
    int StudentID,
    string? BloodType, string? Allergies, string? ChronicConditions,
    string? Medications, string? Disabilities,
    string? EmergencyContact, string? EmergencyPhone,
    string? DoctorName, string? DoctorPhone,
    string? InsuranceNumber, string? Notes);

/// <summary>
/// VisitID may be null while StudentID is required; VisitDate is a plain string, so its format is
/// not checked by this type, and Temperature stays null when not taken.
/// </summary>
public sealed record SaveVisitRequest(
    int? VisitID,
    int StudentID, string VisitDate, string? Complaint, string? Diagnosis,
    string? Treatment, decimal? Temperature, string? BloodPressure,
    bool SentHome, bool ParentNotified, string? RecordedBy, string? Notes);

/// <summary>
/// VaccID is null or zero for a new row; the dates are plain strings like the visit's.
/// </summary>
public sealed record SaveVaccRequest(
    int? VaccID,
    int StudentID, string VaccineName, string VaccDate, int DoseNumber,
    string? GivenBy, string? NextDoseDate, string? Notes);

#endregion Request Types
