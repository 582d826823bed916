/*
 * Immutable record shapes for guardian data: a list row with contact fields, an optional account
 * and totals, a save payload of editable text, and a per-student link with messaging flags.
 */
namespace TeldaLio.Web.Models;

public sealed record GuardianListItem(
    int GuardianID,
    string FullName,
    string Phone1,
    string Phone2,
    string RelationType,
    string JobTitle,
    string Address,
    int? AccountID,
    string? AccountCode,
    string? AccountName,
    string Notes,
    decimal TotalBalance,
    int LinkedStudentsCount);

/// <summary>
/// Holds no ID, account or balance fields, only the text values a caller supplies.
/// </summary>
public sealed record SaveGuardianRequest(
    string FullName,
    string Phone1,
    string Phone2,
    string RelationType,
    string JobTitle,
    string Address,
    string Notes);

public sealed record GuardianStudentLink(
    int StudentID,
    string RelationType,
    bool IsPrimary,
    bool CanReceiveMessages,
    bool CanReceiveFinancialAlerts);
