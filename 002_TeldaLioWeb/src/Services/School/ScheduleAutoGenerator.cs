/*
 * Declares the immutable records for schedule generation: the options passed in, a capacity
 * verdict, and a result holding placed and unplaced lessons, statistics and an optional capacity
 * verdict.
 */
namespace TeldaLio.Web.Services.School;

/// <summary>
/// Only AcademicYearID is required, so new GenerateOptions(5) gets MaxSameSubjectPerDay 2,
/// ReplaceExisting true and TimeBudgetSeconds 10.
/// </summary>
public sealed record GenerateOptions(
    int AcademicYearID,
    int[]? Days = null,
    int MaxSameSubjectPerDay = 2,
    int? MaxPeriodsPerTeacherPerDay = null,
    bool AssignRooms = false,
    bool ReplaceExisting = true,
    int TimeBudgetSeconds = 10);

public sealed record CapacityVerdict(
    bool Feasible,
    int DemandHours,
    int TeacherCapacity,
    int SectionCapacity,
    int ShortfallHours,
    int ExtraTeachersNeeded,
    string Verdict);

/// <summary>
/// Capacity is null unless the caller supplies it.
/// </summary>
public sealed record GenerateResult(
    bool Ok,
    string Message,
    IReadOnlyList<PlacedLesson> Placed,
    IReadOnlyList<UnplacedLesson> Unplaced,
    GenerateStats Stats,
    CapacityVerdict? Capacity = null);
