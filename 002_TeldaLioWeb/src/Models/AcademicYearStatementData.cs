/*
 * Immutable records that carry a student's refund with its allocations, and a student's account
 * statement with identity details, totals in one currency code and the movement lines.
 */
namespace TeldaLio.Web.Models;

/// <summary>
/// RegHeadID and RegHeadCode are nullable, so a refund can exist without them.
/// </summary>
public sealed record StudentRefundFull(
    StudentRefundListItem Header,
    IReadOnlyList<StudentRefundDetail> Allocations,
    int? RegHeadID,
    string? RegHeadCode);

/// <summary>
/// DiscountAmount and FineAmount default to zero, so callers may omit them.
/// </summary>
public sealed record StudentStatementLine(
    string MovementType,
    DateTime MovementDate,
    string Description,
    decimal DebitAmount,
    decimal CreditAmount,
    decimal RunningBalance,
    string Status,
    string Reference,
    decimal DiscountAmount = 0m,
    decimal FineAmount = 0m);

public sealed record StudentAccountInfo(
    int StudentID,
    string StudentName,
    string StudentCode,
    string GradeName,
    string ClassName,
    string SectionName,
    string AcademicYearName,
    string GuardianName,
    string GuardianPhone);

/// <summary>
/// All totals are decimal.
/// </summary>
public sealed record StudentAccountSummary(
    StudentAccountInfo Info,
    decimal TotalDebit,
    decimal TotalDiscount,
    decimal TotalFine,
    decimal NetDebit,
    decimal TotalCredit,
    decimal Balance,
    string CurrencyCode,
    IReadOnlyList<StudentStatementLine> Lines);
