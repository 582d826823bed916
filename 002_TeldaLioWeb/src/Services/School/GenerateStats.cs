namespace TeldaLio.Web.Services.School;

/// <summary>Statistics about a generated timetable.</summary>
public sealed record GenerateStats(
    int DemandHours, int PlacedHours, int UnplacedHours,
    int Sections, int Teachers, int Days, int PeriodsPerDay,
    int SectionSlotCapacity, int TeacherSlotCapacity,
    int TeacherGaps, int SectionGaps, long ElapsedMs, int Repairs);
