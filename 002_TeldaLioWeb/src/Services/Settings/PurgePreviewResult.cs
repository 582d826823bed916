/*
 * Immutable records describing what a purge would touch: PurgePreviewResult gives a record total,
 * the oldest and newest timestamps, a financial-operations count and a PurgeFinancialSummary of
 * per-category counts.
 */
using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// SampleReferences is a mutable List, unlike the read-only list used for audit log rows.
/// </summary>
public sealed record PurgeFinancialSummary(
    int ReceiptsCount,
    int JournalEntriesCount,
    int VouchersCount,
    int DiscountsCount,
    int RefundsCount,
    int FeeContractsCount,
    int InvoicesCount,
    int PayrollCount,
    int FiscalClosuresCount,
    int AccountsCount,
    List<string> SampleReferences);

public sealed record PurgePreviewResult(
    int TotalRecords,
    DateTime? OldestRecord,
    DateTime? NewestRecord,
    int FinancialOperationsCount,
    PurgeFinancialSummary FinancialSummary);
