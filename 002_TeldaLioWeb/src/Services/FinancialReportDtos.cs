using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Services;

/// <summary>One section (row group) of the Income Statement, e.g. "Sales
/// Revenue", with its line items and group total. The category name plus
/// <see cref="CatCode"/> identify the group for rendering.</summary>
public sealed record IncomeStatementSection(
    int CatID,
    string CatName,
    int CatCode,
    IReadOnlyList<FinancialLineItem> Lines,
    decimal Total);

/// <summary>The Balance Sheet (صورت وضعیت مالی) as of a date: Assets vs
/// Liabilities+Equity grouped by sections (دارایی / بدهی / حقوق صاحبان سهام),
/// with the net income, the totals of both sides and an optional
/// <see cref="Comparative"/> prior-period presentation.</summary>
public sealed record BalanceSheetDto(
    DateTime AsOf,
    IReadOnlyList<IncomeStatementSection> AssetSections,
    IReadOnlyList<IncomeStatementSection> LiabilityEquitySections,
    decimal TotalAssets,
    decimal TotalLiabilitiesEquity,
    decimal NetIncome,
    string CurrencyCode,
    ComparativePeriodDto? Comparative = null,
    decimal PriorYearsResult = 0m);
