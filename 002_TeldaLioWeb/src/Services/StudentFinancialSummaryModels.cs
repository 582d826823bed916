/*
 * Declares immutable records that carry one student's fee and payment summary, plus a result that
 * bundles a list of those rows with a count and fee totals.
 */
using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Services;

/// <summary>
/// The record only stores values, so whatever builds it must supply NetFees, RemainingAmount and
/// PaymentRate consistently.
/// </summary>
public sealed record StudentFinancialSummaryItem(
    int StudentID,
    string StudentCode,
    string FullNameAr,
    string StageName,
    string GradeName,
    string SectionName,
    string YearName,
    string GuardianName,
    string GuardianPhone,
    decimal OriginalFees,
    decimal DiscountAmount,
    decimal NetFees,
    decimal PaidAmount,
    decimal RemainingAmount,
    decimal OverdueAmount,
    int OverdueCount,
    DateTime? EarliestDueDate,
    decimal PaymentRate,
    string PaymentStatus,
    string Notes);

/// <summary>
/// TotalCount and the Sum fields are separate inputs, and nothing ties them to Items.Count or the
/// item values.
/// </summary>
public sealed record StudentFinancialSummaryResult(
    IReadOnlyList<StudentFinancialSummaryItem> Items,
    int TotalCount,
    decimal SumOriginalFees,
    decimal SumDiscountAmount,
    decimal SumNetFees,
    decimal SumPaidAmount,
    decimal SumRemainingAmount,
    decimal SumOverdueAmount);
