/*
 * Immutable records carrying discount data: the input for saving a student's discount, and a
 * flattened list row joining student, year, approval and journal details.
 */
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// Contract, percent, amount, reason, notes and date are nullable, so callers may leave them out.
/// </summary>
public sealed record SaveDiscountRequest(
    int  StudentID,
    int? FeeContractID,
    string DiscountKind,
    decimal? Percent,
    decimal? Amount,
    string? Reason,
    string? Notes,
    DateTime? DiscountDate);

public sealed record DiscountListItem(
    int DiscountID, int StudentID, string StudentName, string? StudentCode,
    int FeeContractID, int AcademicYearID, string YearName,
    string DiscountKind, string KindLabel,
    decimal Percent, decimal Amount,
    string? Reason, string? ReasonLabel, string? Notes,
    string ApprovalStatus,
    string StatusLabel,
    DateTime CreatedAt, DateTime? ApprovedAt, string? ApprovedByName,
    int? JournalID, string? JournalCode);
