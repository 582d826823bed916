/*
 * Defines immutable records for a school statistics report: one row per category with enrollment,
 * capacity, fee and collection figures, plus totals and retention.
 */
using System.Collections.Generic;

namespace TeldaLio.Web.Services;

/// <summary>
/// CatID is nullable, so a row may have no category ID.
/// </summary>
public sealed record StatisticsRow(
    int? CatID,
    string CatName,
    int Students,
    int Capacity,
    decimal OccupancyPercent,
    decimal AvgNetFee,
    decimal DiscountPercent,
    decimal CollectionRate);

public sealed record SchoolStatisticsReport(
    string DimensionLabel,
    string Dimension,
    string CurrencyCode,
    IReadOnlyList<StatisticsRow> Rows,
    int TotalStudents,
    int TotalCapacity,
    decimal OverallOccupancy,
    int PreviousYearStudents,
    int RetainedStudents,
    decimal RetentionPercent,
    string RetentionNote);
