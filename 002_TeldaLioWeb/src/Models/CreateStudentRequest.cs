/*
 * Groups the values for a new student in one immutable positional record: personal and contact
 * fields, guardian details, placement ids, document paths and fee settings.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// Every parameter from GuardianID onward has a default, so callers may leave them out. Each
/// omitted one then reads null, and ConfirmDuplicate reads false. As a record, two requests holding
/// equal values compare equal.
/// </summary>
public sealed record CreateStudentRequest(
    string StudentCode, string FullNameAr, string Gender, DateTime? BirthDate,
    string? Phone, string? Address,
    string? GuardianName, string? GuardianPhone, string RelationType,
    int? AcademicYearID, int? GradeID, int? ClassID, int? SectionID,
    int? GuardianID = null, int? FeePlanID = null, DateTime? FeePlanStartDate = null,
    bool ConfirmDuplicate = false,
    string? PhotoPath = null, string? ExamNumber = null, string? RegistryNumber = null,
    string? BirthPlace = null, DateTime? EnrollmentDate = null, string? MotherName = null,
    string? NationalIdDocPath = null, string? ResidenceDocPath = null,
    string? PassportDocPath = null, string? EducationApprovalDocPath = null,
    string? NationalID = null, string? Notes = null,
    // Fee assignment at enrollment
    string? FeeArrangement = null, decimal? AnnualFeeAmount = null,
    string? ExemptionReason = null, decimal? InitialPaymentAmount = null,
    int? CashBoxAccountID = null);
