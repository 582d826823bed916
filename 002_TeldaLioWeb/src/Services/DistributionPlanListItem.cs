/*
 * Defines an immutable positional record with one value per column of a distribution plan listing,
 * including item and distributed totals and the creation time.
 */
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed record DistributionPlanListItem(
    int PlanID,
    string PlanName,
    int AcademicYearID,
    string YearName,
    string PlanType,
    string DistributionMode,
    int MaxDistributions,
    bool AlertOnExceed,
    int? DefaultStoreID,
    string DefaultStoreName,
    string AppliesTo,
    bool IsActive,
    int ItemCount,
    int TotalDistributed,
    DateTime CreatedAt);
