namespace TeldaLio.Web.Models;

/// <summary>Reduced student row for the list screen — only what a grid needs.</summary>
public sealed record StudentListItem(
    int StudentID,
    string StudentCode,
    string FullNameAr,
    string Phone,
    string Status,
    string GradeName,
    string SectionName,
    string GuardianName,
    decimal Balance,
    string EnrollmentDate   = "",   // YYYY-MM-DD
    string? PhotoPath       = null, // relative path under PhotosRoot, null if none
    // Personal / guardian details the grid needs to build an edit row without
    // an extra fetch. All default to "" so mock/test instances don't have to
    // supply every field.
    string Gender           = "",
    string BirthDate        = "",   // YYYY-MM-DD
    string BirthPlace       = "",
    string MotherName       = "",
    string Address          = "",
    string NationalID       = "",
    string ExamNumber       = "",
    string RegistryNumber   = "",
    string GuardianPhone    = "",
    string RelationType     = "",
    string Notes            = "",
    // Placement and profile labels the list query reads beside the grid fields.
    string YearName         = "",
    string ClassName        = "",
    string BackgroundName   = "",
    string ChronicConditionName = "",
    string ArchiveReason    = "",
    string ArchiveStatus    = "",
    string DesiredTitle     = "",
    string Email            = ""
);

/// <summary>Minimal student descriptor for referential lookups (SMS recipients, threads, etc.).</summary>
public sealed record StudentLookupItem(int ID, string Name);

/// <summary>Student descriptor joined with their class (grade) — needed when composing SMS by class.</summary>
public sealed record StudentClassLookupItem(
    int     ID,
    string  Name,
    int     AcademicYearID,
    int?    GradeID,
    int?    StageID);
