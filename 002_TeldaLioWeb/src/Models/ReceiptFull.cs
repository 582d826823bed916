/*
 * Holds one receipt as an immutable positional record, where the header and its allocation lines
 * are required and every other value has a default of zero or null, so callers can set only the
 * values they have.
 */
using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Models;

/// <summary>
/// Two instances are equal when all members match, and a with expression copies one with changed
/// values; InvoiceAllocations defaults to null, not an empty list.
/// </summary>
public sealed record ReceiptFull(
    ReceiptListItem Header,
    IReadOnlyList<ReceiptAllocationDetail> Allocations,
    int CashBoxAccountID = 0,
    int CurrencyID = 0,
    string? GuardianName = null,
    string? GuardianPhone = null,
    string? SchoolName = null,
    string? GradeSection = null,
    decimal TotalTuition = 0m,
    decimal RemainingBalance = 0m,
    string? LogoUrl = null,
    string? Address = null,
    string? Phone = null,
    string? AcademicYear = null,
    int? CenterID = null,
    string? CenterName = null,
    decimal CreditCreated = 0m,
    decimal CreditUsed = 0m,
    decimal StudentOpenCredit = 0m,
    int? ModifiedBy = null,
    DateTime? ModifiedAt = null,
    IReadOnlyList<ReceiptInvoiceAllocationDetail>? InvoiceAllocations = null,
    string? ModifiedByName = null,
    DateTime? CancelledAt = null,
    string? CancelReason = null,
    string? CancelledByName = null,
    DateTime? ReviewedAt = null,
    string? ReviewedByName = null,
    string? ConcurrencyStamp = null,
    decimal PaidUpTo = 0m,
    decimal CollectionRate = 0m
);
