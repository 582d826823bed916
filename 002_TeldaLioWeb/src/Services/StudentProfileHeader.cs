/*
 * An immutable record carrying one student's header data: identity and contact details, archive
 * state, the linked account and its balance, the guardian, and the current academic placement.
 */
#nullable enable

namespace TeldaLio.Web.Services;

/// <summary>
/// The trailing exam, registry and document fields default to empty strings, so callers may omit
/// them.
/// </summary>
public sealed record StudentProfileHeader(
    int StudentID,string StudentCode,string FullNameAr,string? Phone,string Status,
    string? Address,string? Gender,DateTime? BirthDate,bool IsArchived,DateTime? ArchivedAt,string? ArchiveReason,
    int? AccountID,string? AccountCode,decimal? Balance,string? GuardianName,string? GuardianPhone,string? RelationType,
    string? AcademicYearName,string? GradeName,string? ClassName,string? SectionName,
    string ExamNumber="",string RegistryNumber="",string BirthPlace="",string PhotoPath="",
    string MotherName="",string NationalIdDocPath="",string ResidenceDocPath="",
    string PassportDocPath="",string EducationApprovalDocPath="");
