namespace TeldaLio.Web.Services.School;

/// <summary>One standard subject to provision.</summary>
/// <param name="SubjectCode">Subject code.</param>
/// <param name="SubjectName">Arabic name.</param>
/// <param name="MaxGrade">Max/full grade (عظمى).</param>
/// <param name="MinPassGrade">Minimum pass (نجاح).</param>
/// <param name="WeeklyPeriods">Weekly periods (حصص أسبوعي).</param>
public sealed record IraqiSubjectTemplate(
    string SubjectCode, string SubjectName,
    decimal MaxGrade, decimal MinPassGrade,
    int WeeklyPeriods,
    string SubjectType = "Required", string? Notes = null);
