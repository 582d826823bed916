namespace TeldaLio.Web.Services;

/// <summary>
/// Works out a student's final result from the subject outcomes. Decision marks
/// are granted to failed subjects to close small gaps to the pass mark, round by
/// round. The student is then classed as Passed (ناجح), Completion (إكمال),
/// Deferred (مؤجل), Incomplete (ناقص المواد) or Failed (راسب).
/// </summary>
public static class IraqiGradingEngine
{
    public static string LabelOf(FinalStatus s) => s switch
    {
        FinalStatus.Passed        => "ناجح",
        FinalStatus.Completion    => "إكمال",
        FinalStatus.Deferred      => "مؤجل",
        FinalStatus.Incomplete    => "ناقص المواد",
        _                         => "راسب"
    };

    /// <summary>
    /// Evaluates every exam round in turn, using only the results recorded up to
    /// that round. A lift granted in an earlier round is carried onto a subject
    /// that has not been sat again since. The result of the last round is
    /// returned with the grants and budgets of all rounds totalled.
    /// </summary>
    public static IraqiFinalResult EvaluateRounds(
        IReadOnlyList<RawExamResult> raw, IraqiGradingSettings settings, GradingOptions options)
    {
        // Only results that were sat or marked absent count toward the number of rounds. A round
        // below 1 counts as 1, and with no such results a single round is run.
        int maxRound = System.Linq.Enumerable.Max(System.Linq.Enumerable.DefaultIfEmpty(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(raw, r => r.IsAbsent || r.Score.HasValue),
                r => Math.Max(1, r.ExamRound)), 1));

        var latest  = GradingCalculator.ResolveSubjects(raw, options);
        // This count uses the full set of results, not any single round's view.
        var failedBefore = latest.Count(s => !s.IsActivity && !s.IsPassed && !s.IsDeferred);

        // The last grant made to each subject, and every grant made in any round.
        var carried = new Dictionary<int, DecisionGrant>();
        var grants  = new List<DecisionGrant>();
        decimal budget = 0m;

        IraqiFinalResult? final = null;
        // With raw results but none sat, maxRound is 1 and the loop still runs once, so final
        // always has a value afterward.
        for (int round = 1; round <= maxRound; round++)
        {
            // Each round only sees the results recorded up to that round.
            var full = round == maxRound
                ? latest
                : GradingCalculator.ResolveSubjects(raw.Where(r => r.ExamRound <= round), options);

            // The loop variable is copied so each closure captures its own round number.
            int r = round;
            var evaluate = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(full, s =>
            {
                // A subject keeps its earlier lift while it has not been sat
                // again and still holds the mark the grant was made on.
                if (carried.TryGetValue(s.SubjectID, out var c)
                    && s.LastRoundSat < r
                    && s.Score == c.ScoreBefore)
                    return Lift(s, c.ScoreAfter);
                return s;
            }));

            // Decision marks are only available in the first DecisionRounds rounds.
            decimal roundBudget = round <= Math.Max(0, settings.DecisionRounds)
                ? Math.Max(0m, settings.DecisionMarks)
                : 0m;
            budget += roundBudget;

            var result = Evaluate(evaluate, settings, roundBudget, round,
                round == 1 ? null : s => s.LastRoundSat == r);
            final = result;
            // A later grant to the same subject replaces the earlier one, so only the newest lift
            // is carried into later rounds. The grants list still keeps every round's grant for
            // the totals.
            foreach (var g in result.Grants) carried[g.SubjectID] = g;
            grants.AddRange(result.Grants);
        }

        // Each round's result replaces the previous one, so status and subject lists come from the
        // last round only. The grants and budgets are summed across all rounds.
        return final! with
        {
            FailedBefore = failedBefore,
            DecisionUsed = grants.Sum(g => g.Granted),
            DecisionBudget = budget,
            Grants = grants
        };
    }

    /// <summary>Raises a subject to the given mark and counts it as passed.</summary>
    private static SubjectOutcome Lift(SubjectOutcome s, decimal after) => s with
    {
        Score = after,
        IsPassed = true,
        Percentage = s.MaxGrade > 0 ? Math.Round(after / s.MaxGrade * 100m, 1) : 0m
    };

    public static IraqiFinalResult Evaluate(IReadOnlyList<SubjectOutcome> subjects, IraqiGradingSettings settings)
        => Evaluate(subjects, settings, Math.Max(0m, settings.DecisionMarks), round: 1, eligible: null);

    /// <param name="roundBudget">Decision marks available in this round.</param>
    /// <param name="eligible">The failed subjects that may receive a grant in
    /// this round; null allows every failed subject.</param>
    private static IraqiFinalResult Evaluate(
        IReadOnlyList<SubjectOutcome> subjects,
        IraqiGradingSettings settings,
        decimal roundBudget,
        int round,
        Func<SubjectOutcome, bool>? eligible)
    {
        var graded = subjects.Where(s => !s.IsActivity).ToList();
        int total = graded.Count(s => !s.IsPassed && !s.IsDeferred);
        var incomplete = graded.Where(s => s.IsIncomplete).Select(s => s.SubjectName).ToList();

        // No decision marks are granted while a subject is incomplete.
        decimal remaining = incomplete.Count > 0 ? 0m : roundBudget;
        // When MaxDecisionPerSubject is zero or less, a single subject may take the whole
        // remaining budget.
        decimal perSubjectCap = settings.MaxDecisionPerSubject > 0m ? settings.MaxDecisionPerSubject : remaining;

        // When every subject is out of less than 100, a budget above a fifth of
        // the largest maximum grade is scaled down to that maximum.
        decimal widest = graded.Where(s => s.MaxGrade > 0m).Select(s => s.MaxGrade).DefaultIfEmpty(100m).Max();
        // A budget of 50 with every subject out of 50 becomes Math.Round(50 × 0.5) = 25, and a
        // budget of 8 stays 8 because it does not exceed 10. The result is never below 1.
        if (remaining > 0m && widest > 0m && widest < 100m && remaining > widest * 0.2m)
            remaining = Math.Max(1m, Math.Round(remaining * (widest / 100m), 0, MidpointRounding.AwayFromZero));

        var grants = new List<DecisionGrant>();
        var adjusted = subjects.ToDictionary(s => s.SubjectID, s => s);
        if (remaining > 0m)
        {
            // The per-subject cap is scaled the same way for a subject out of
            // less than 100.
            var withRepair = eligible is null
                ? graded
                : graded.Where(eligible);
            var failedFormulas = withRepair
                .Where(s => !(s.IsPassed || s.IsAbsent || s.IsDeferred) && s.Score.HasValue)
                .Select(s => new
                {
                    Subject = s,
                    Gap = s.MinPassGrade - s.Score!.Value,
                    Cap = s.MaxGrade > 0m && s.MaxGrade < 100m && perSubjectCap > s.MaxGrade * 0.2m
                        ? Math.Max(1m, Math.Round(perSubjectCap * (s.MaxGrade / 100m), 0, MidpointRounding.AwayFromZero))
                        : perSubjectCap
                })
                .ToList();

            // A gap larger than the subject's cap is never lifted, even when the budget could
            // cover it. Ties on gap are broken by subject name, so the order is stable.
            var gaps = failedFormulas
                .Where(x => x.Gap > 0m && x.Gap <= x.Cap)
                .OrderBy(x => x.Gap)
                .ThenBy(x => x.Subject.SubjectName)
                .ToList();

            // Smallest gaps first; a gap larger than what is left is skipped.
            foreach (var pick in gaps)
            {
                // The list is sorted by gap, so a skipped gap is never followed by a smaller one.
                // A later equal gap cannot fit either. The loop carries on only to reach the
                // break.
                if (pick.Gap > remaining) continue;
                decimal before = pick.Subject.Score!.Value;
                decimal lift   = pick.Gap;
                decimal after  = before + lift;
                remaining -= lift;
                grants.Add(new DecisionGrant(pick.Subject.SubjectID, pick.Subject.SubjectName, before, lift, after, round));
                adjusted[pick.Subject.SubjectID] = Lift(pick.Subject, after);
                if (remaining <= 0) break;
            }
        }

        // Rebuilding the list from subjects keeps the original order, including activity subjects,
        // in the returned outcomes.
        var adjusted2 = subjects.Select(s => adjusted[s.SubjectID]).ToList();
        var adjustedGraded = adjusted2.Where(s => !s.IsActivity).ToList();
        int failedAfter = adjustedGraded.Count(s => !s.IsPassed && !s.IsDeferred);
        var remainingDeferred = adjustedGraded.Where(s => s.IsDeferred).Select(s => s.SubjectName).ToList();
        // A failed subject that has already been sat in the last allowed round.
        bool deficient = adjustedGraded.Any(s => !s.IsPassed && !s.IsDeferred
                                                   && !(s.LastRoundSat < Math.Max(1, settings.MaxExamRounds)));

        // Order matters. Incomplete outranks everything else, and Deferred applies only when
        // nothing is left failing.
        FinalStatus status =
            incomplete.Count > 0                                                           ? FinalStatus.Incomplete :
            failedAfter == 0                                                               ? (remainingDeferred.Count > 0 ? FinalStatus.Deferred : FinalStatus.Passed) :
            failedAfter <= Math.Max(0, settings.MaxFailedForCompletion) && !deficient      ? FinalStatus.Completion :
            FinalStatus.Failed;

        return new IraqiFinalResult(
            status,
            LabelOf(status),
            total,
            failedAfter,
            grants.Sum(g => g.Granted),
            roundBudget,
            grants,
            adjustedGraded.Where(s => !s.IsPassed && !s.IsDeferred).Select(s => s.SubjectName).ToList(),
            adjusted2,
            remainingDeferred,
            incomplete,
            Math.Max(0m, settings.DecisionMarks));
    }
}
