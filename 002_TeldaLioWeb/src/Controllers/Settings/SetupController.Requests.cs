/*
 * Immutable records describe one institution setup request: the top-level record carries
 * institution contact details, fiscal and academic year ranges and a revenue policy. It optionally
 * carries an admin account, a list of classes (grade, name, section count, capacity) and a list of
 * fee items (amount, installment count, due policy).
 */
namespace TeldaLio.Web.Controllers.Settings;

public sealed record SetupClassRequest(int? GradeID, string? ClassName, int SectionCount, int? Capacity, string? GradeCode = null);
public sealed record SetupFeeItemRequest(string? FeeName, decimal Amount, int InstallmentCount, string? DuePolicy);
/// <summary>
/// The trailing parameters default to null, so callers can leave out the admin, classes, fee items
/// and later options.
/// </summary>
public sealed record SetupRequest(
    string? InstitutionName, string? Address, string? Phone, string? Email, int BaseCurrencyID,
    string? FiscalYearName, DateTime FiscalYearStartDate, DateTime FiscalYearEndDate,
    string? AcademicYearName, DateTime AcademicYearStartDate, DateTime AcademicYearEndDate,
    string? RevenueRecognitionPolicy, string? InstitutionType,
    string? AdminUserName = null, string? AdminPassword = null, string? AdminFullName = null,
    IReadOnlyList<SetupClassRequest>? Classes = null, IReadOnlyList<SetupFeeItemRequest>? FeeItems = null,
    bool? SuppliesEnabled = null,
    string? SchoolLevel = null, string? ArchiveRoot = null);
