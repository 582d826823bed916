/*
 * Holds the data for a student import in two immutable records: one row's fields kept as unparsed
 * text alongside its row number, and the import settings, whose string modes default to "fixed",
 * "skip" and "none".
 */
namespace TeldaLio.Web.Services.School;

/// <summary>
/// FullName and Gender are the only text fields that cannot be null, and the last three fields
/// default to null.
/// </summary>
public sealed record ImportRow(
    int RowNum,
    string FullName,
    string Gender,
    string? BirthDate,
    string? Stage,
    string? Grade,
    string? Section,
    string? GuardianName,
    string? GuardianPhone,
    string? Relation,
    string? StudentCode,
    string? Phone,
    string? MotherName,
    string? BirthPlace,
    string? ExamNumber,
    string? RegistryNumber,
    string? NationalID,
    string? Address,
    string? EnrollmentDate,
    string? FeePlan,
    string? Notes,
    string? IssueDate = null,
    string? RegistryIssueDate = null,
    string? HealthNotes = null);

public sealed record ImportOptions(
    string Mode = "fixed",
    int? YearId = null,
    int? ClassId = null,
    string? SectionMode = null,
    int? SectionId = null,
    string DuplicatePolicy = "skip",
    string FeePlanMode = "none",
    int? FeePlanId = null,
    DateTime? FeePlanStartDate = null,
    DateTime? DefaultEnrollmentDate = null,
    bool DeriveGuardian = true)
{
    /// <summary>
    /// These are string values defined alongside the "none" default.
    /// </summary>
    public const string FeeInvoice = "invoice";
    public const string FeeAuto = "auto";
}
