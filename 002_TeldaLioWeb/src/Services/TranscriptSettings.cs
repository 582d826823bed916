/*
 * Holds one academic year's transcript and grading settings and a request to save them. The stored
 * row turns itself into the grading settings and options objects.
 */
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>صف إعدادات نموذج الدرجات.</summary>
public sealed record TranscriptSettingItem(
    int SettingID,
    int AcademicYearID,
    decimal PassPercent,
    string GradeScaleJson,
    string HeaderText,
    string FooterText,
    string SignatureLabel,
    bool ShowRank,
    bool ShowPercent,
    int MaxExamRounds = 2,
    int MaxFailedForCompletion = 3,
    decimal DecisionMarks = 5m,
    int DecisionRounds = 1,
    decimal MaxDecisionPerSubject = 5m,
    string Round2Mode = "WithCoursework",
    bool RoundFinalGrade = false)
{
    /// <summary>
    /// Passes six of the row's fields by position, so their order has to match what the
    /// IraqiGradingSettings constructor expects.
    /// </summary>
    public IraqiGradingSettings ToGradingSettings() =>
        new(PassPercent, MaxExamRounds, MaxFailedForCompletion,
            DecisionMarks, DecisionRounds, MaxDecisionPerSubject);

    /// <summary>
    /// The first flag is true unless Round2Mode equals "FullExam", ignoring case. For example, the
    /// default "WithCoursework" gives true, "fullexam" gives false, and any other text also gives
    /// true.
    /// </summary>
    public GradingOptions ToOptions() => new(
        !string.Equals(Round2Mode, "FullExam", StringComparison.OrdinalIgnoreCase),
        RoundFinalGrade);
}

/// <summary>طلب حفظ/تحديث إعدادات نموذج الدرجات لسنة دراسية.</summary>
public sealed record SaveTranscriptSettingRequest(
    int AcademicYearID,
    decimal PassPercent,
    string GradeScaleJson,
    string HeaderText,
    string FooterText,
    string SignatureLabel,
    bool ShowRank,
    bool ShowPercent,
    int MaxExamRounds = 2,
    int MaxFailedForCompletion = 3,
    decimal DecisionMarks = 5m,
    int DecisionRounds = 1,
    decimal MaxDecisionPerSubject = 5m,
    string? Round2Mode = null,
    bool? RoundFinalGrade = null);
