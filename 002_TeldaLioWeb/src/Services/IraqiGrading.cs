/*
 * Immutable records that carry grading settings, the marks granted to single subjects and the
 * assembled final result. They hold data only and contain no grading logic.
 */
namespace TeldaLio.Web.Services;

public sealed record IraqiGradingSettings(
    decimal PassPercent,
    int MaxExamRounds,
    int MaxFailedForCompletion,
    decimal DecisionMarks,
    int DecisionRounds,
    decimal MaxDecisionPerSubject);

/// <summary>
/// Round defaults to 1 when omitted. ScoreAfter is stored as passed in, not computed from
/// ScoreBefore plus Granted.
/// </summary>
public sealed record DecisionGrant(
    int SubjectID,
    string SubjectName,
    decimal ScoreBefore,
    decimal Granted,
    decimal ScoreAfter,
    int Round = 1);

/// <summary>
/// The last three members are optional: both lists default to null and DecisionMarksPerRound to
/// zero.
/// </summary>
public sealed record IraqiFinalResult(
    FinalStatus Status,
    string StatusLabel,
    int FailedBefore,
    int FailedAfter,
    decimal DecisionUsed,
    decimal DecisionBudget,
    IReadOnlyList<DecisionGrant> Grants,
    IReadOnlyList<string> FailedSubjectsAfter,
    IReadOnlyList<SubjectOutcome> SubjectsAfterDecision,
    IReadOnlyList<string>? DeferredSubjects = null,
    IReadOnlyList<string>? IncompleteSubjects = null,
    decimal DecisionMarksPerRound = 0m);
