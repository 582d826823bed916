using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Services;

/// <summary>
/// پیش‌نمایش بستن سال مالی (قبل از ثبت): ترازِ موقت حساب‌های درآمد/هزینه
/// و سود یا زیان خالص سال، بدون ایجاد هیچ سند و بدون تغییر وضعیت سال.
/// </summary>
public sealed record FiscalYearClosingPreview(
    int FiscalYearID,
    string Name,
    DateTime StartDate,
    DateTime EndDate,
    bool IsClosed,
    IReadOnlyList<ClosingPreviewLine> RevenueLines,
    IReadOnlyList<ClosingPreviewLine> ExpenseLines,
    decimal TotalRevenue,
    decimal TotalExpense,
    decimal NetProfit,
    bool IsProfit,
    YearEndPlan Plan,
    YearEndOptions Options);

/// <summary>
/// تنظیمات بستن سال مالی که از فرم ادمین می‌آید (مالیات، اندوخته قانونی،
/// تقسیم سود و سند آغازین سال بعد). اگر هیچ‌کدام از این گزینه‌ها پر نباشد،
/// <see cref="ToOptions"/> مقدار null برمی‌گرداند.
/// </summary>
public sealed record FiscalYearClosingRequest(
    string? Notes = null,
    bool? ApplyTax = null,
    decimal? TaxRate = null,
    bool? ApplyLegalReserve = null,
    decimal? LegalReserveRate = null,
    IReadOnlyList<PartnerDistributionInput>? Distributions = null,
    bool GenerateOpeningEntry = false)
{
    /// <summary>
    /// Returns null only when no closing choice was sent at all; a note alone does not count. Once
    /// any choice is present, every unset flag falls back to false and every unset rate to 0.
    /// </summary>
    public YearEndOptions? ToOptions()
    {
        // TaxRate and LegalReserveRate are left out of this test, so a rate sent without its Apply
        // flag still yields null.
        if (ApplyTax == null && ApplyLegalReserve == null && Distributions == null && !GenerateOpeningEntry)
            return null;
        // Distributions passes through unchanged and may be null. An empty list is not null, so it
        // alone is enough to produce options.
        return new YearEndOptions(
            ApplyTax: ApplyTax ?? false,
            TaxRate: TaxRate ?? 0m,
            ApplyLegalReserve: ApplyLegalReserve ?? false,
            LegalReserveRate: LegalReserveRate ?? 0m,
            Distributions: Distributions,
            GenerateOpeningEntry: GenerateOpeningEntry);
    }
}

/// <summary>
/// نتیجهٔ بستن سال مالی. <see cref="Plan"/> جزئیات قابل حسابرسی هر بخش را دارد.
/// </summary>
public sealed record FiscalYearClosingResult(
    int JournalEntryId,
    decimal TotalRevenue,
    decimal TotalExpense,
    decimal NetProfit,
    bool IsProfit,
    string Message,
    int? TaxEntryId,
    int? ReserveEntryId,
    int? DistributionEntryId,
    int? OpeningEntryId,
    YearEndPlan? Plan);
