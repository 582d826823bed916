/*
 * Turns one student's raw exam rows into per-subject outcomes and report totals. ResolveSubjects
 * groups rows by subject and sorts each row into a term, mid-year, final, retake or other bucket
 * through Classify. It then averages the term buckets, combines that average with the best final
 * or latest-retake score, rounds the result with FinalRound and decides pass/fail against the
 * basis exam's minimum. ComputeTotals leaves out activity and deferred subjects, turns score and
 * maximum sums into an overall percentage, and picks a label through ResolveGradeLabel. Compute
 * chains these two steps, and CompetitionRanks ranks an already-sorted list of totals.
 */
using System.Text.Json;

namespace TeldaLio.Web.Services;

/// <summary>
/// Result calculation: consumes raw per-exam rows and resolves retakes, term
/// averages, final grade, pass/fail, weighted percentage, grade labels and ranks.
/// </summary>
public static class GradingCalculator
{
    /// <summary>
    /// Null or whitespace types are never activities. Otherwise the trimmed type is compared
    /// case-insensitively against four fixed values, and any match flags the subject, which
    /// ComputeTotals then leaves out of totals.
    /// </summary>
    public static bool IsActivitySubject(string? subjectType)
    {
        if (string.IsNullOrWhiteSpace(subjectType)) { return false; }
        var t = subjectType.Trim();
        return t.Equals(daa.hnb.tc(), StringComparison.OrdinalIgnoreCase)
            || t.Equals(daa.hnb.tD(), StringComparison.OrdinalIgnoreCase)
            || t.Equals(daa.hnb.Sh(), StringComparison.OrdinalIgnoreCase)
            || t.Equals(daa.hnb.td(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Apply the school's final-grade rounding rule.</summary>
    public static decimal FinalRound(decimal score, GradingOptions options)
        => options.RoundFinalHalfUp
            ? Math.Round(score, 0, MidpointRounding.AwayFromZero) // .5 rounds UP
            : Math.Round(score, 2);

    /// <summary>Resolve per-subject outcomes (passing, average, final score).</summary>
    public static IReadOnlyList<SubjectOutcome> ResolveSubjects(
        IEnumerable<RawExamResult> rawResults)
        => ResolveSubjects(rawResults, GradingOptions.Default);

    /// <summary>
    /// Each SubjectID group yields one outcome, and the outcomes are sorted by subject name; an
    /// empty input gives an empty list. The options decide whole-number half-up rounding and
    /// whether a retake keeps the coursework average.
    /// </summary>
    public static IReadOnlyList<SubjectOutcome> ResolveSubjects(
        IEnumerable<RawExamResult> rawResults, GradingOptions options)
    {
        return rawResults
            .GroupBy(r => r.SubjectID)
            .Select(g =>
            {
                var rows = g.ToList();
                // A single activity-typed row is enough to flag the whole subject.
                var isActivity = rows.Any(r => IsActivitySubject(r.SubjectType));

                // Mid-year boundary = earliest mid-year exam date.
                var midDate = rows
                    .Where(r => KindOf(r) == daa.hnb.Tq() && r.ExamDate.HasValue)
                    .Select(r => r.ExamDate!.Value)
                    .DefaultIfEmpty(DateTime.MaxValue)
                    .Min();

                // When no dated mid-year exam exists, midDate stays DateTime.MaxValue, which
                // Classify reads as no boundary for splitting terms by date.
                var classified = rows.Select(r => (Row: r, Bucket: Classify(r, midDate))).ToList();

                // Final exams when one counts, otherwise the unclassified exams.
                var finals = classified.Any(x => x.Bucket == Bucket.Final && Counted(x.Row))
                    ? classified.Where(x => x.Bucket == Bucket.Final).Select(x => x.Row).ToList()
                    : classified.Where(x => x.Bucket == Bucket.Other).Select(x => x.Row).ToList();

                // Excused means no final row has a real score, yet at least one is an excused
                // absence with no score; this later stops a retake from replacing the whole grade.
                var excused = !finals.Any(CountedScored) && finals.Any(Advisory);

                var retakes = classified.Where(x => x.Bucket == Bucket.Retake && Counted(x.Row)).ToList();
                var hasRetakes = retakes.Count > 0;

                // The latest retake round replaces the final exam when present.
                var foot = hasRetakes
                    ? retakes
                        .Where(x => x.Row.ExamRound == retakes.Max(y => y.Row.ExamRound))
                        .Select(x => x.Row)
                        .ToList()
                    : finals;
                // Rows are compared by the fraction of their own maximum, so 40/50 (0.8) beats
                // 70/100 (0.7). The result is null when no row in foot has a non-absent score.
                var bestFoot = foot.Where(CountedScored).OrderByDescending(Pct).FirstOrDefault();
                // The subject is treated as absent only when nothing in foot is scored and some
                // row is an excused, unscored absence.
                var treatedAbsent = bestFoot == null && foot.Any(Advisory);
                // This is the fallback row: scored non-absent rows come first, then the highest
                // round, then the highest score. First() cannot throw because GroupBy never yields
                // an empty group.
                var median = rows
                    .OrderByDescending(r => r.Score.HasValue && !r.IsAbsent)
                    .ThenByDescending(r => r.ExamRound)
                    .ThenByDescending(r => r.Score ?? decimal.MinValue)
                    .First();

                // Scale to the maximum of the exam the final grade is built from.
                var basis = bestFoot ?? median;
                // A zero or negative maximum falls back to 100.
                var maxGrade = basis.MaxGrade > 0 ? basis.MaxGrade : 100m;

                // Rescales a score onto maxGrade, so with maxGrade 50 a 60/100 row becomes 30.
                // Every caller passes only scored rows, because Score is dereferenced here.
                decimal Scale(RawExamResult r)
                    => r.Score!.Value * maxGrade / (r.MaxGrade > 0 ? r.MaxGrade : 100m);

                // Per-bucket average, on the subject's final max.
                decimal? Avg(Bucket k)
                {
                    var vals = classified
                        .Where(x => x.Bucket == k && CountedScored(x.Row))
                        .Select(x => Scale(x.Row))
                        .ToList();
                    // A bucket with no scored rows returns null rather than zero, so it drops out
                    // of the period average.
                    return vals.Count > 0 ? vals.Average() : null;
                }

                // Average over the term periods that have scores.
                var present = new[]
                {
                    Avg(Bucket.Term1),
                    Avg(Bucket.Midyear),
                    Avg(Bucket.Term2),
                }.Where(v => v.HasValue).Select(v => v!.Value).ToList();
                // Each present period weighs equally, so term 1 at 40 and term 2 at 45 with no
                // mid-year give 42.5.
                decimal? weightedAvg = present.Count > 0 ? Math.Round(present.Average(), 2) : null;
                // With half-up final rounding the unrounded average is used.
                decimal? finalSource = options.RoundFinalHalfUp && present.Count > 0
                    ? present.Average()
                    : weightedAvg;

                // If the student missed the final exam, score it 0.
                decimal? finalScore = bestFoot == null ? null : Scale(bestFoot);
                // A missing final with existing coursework becomes 0 only when some foot row is
                // absent. With no absence, finalScore stays null and the average alone feeds the
                // grade.
                if (!finalScore.HasValue && weightedAvg.HasValue && !treatedAbsent)
                {
                    if (foot.Any(r => r.IsAbsent))
                    {
                        finalScore = 0m;
                    }
                }

                // A retake replaces the grade unless coursework is kept or the final was excused.
                var retakeOnly = hasRetakes && !options.Round2KeepsCoursework && !excused;
                // Choice order: a subject treated as absent gets null; a retake-only score stands
                // alone; otherwise the average and the final score are halved together, so 42.5
                // and 38 give 40.25. Failing those, whichever one exists is used, and last comes
                // the fallback row's raw, unscaled score.
                decimal? finalGrade = treatedAbsent
                    ? null
                    : retakeOnly && finalScore.HasValue
                        ? finalScore
                        : finalSource.HasValue && finalScore.HasValue
                            ? (finalSource.Value + finalScore.Value) / 2m
                            : finalScore
                                ?? finalSource
                                ?? (median.Score.HasValue && !median.IsAbsent ? median.Score : null);

                if (finalGrade.HasValue)
                {
                    // With RoundFinalHalfUp, 40.5 becomes 41 and 40.25 becomes 40; otherwise two
                    // decimals are kept.
                    finalGrade = FinalRound(finalGrade.Value, options);
                }

                // Flags any non-retake row that has neither a score nor an absence mark, which
                // means an exam not yet recorded.
                var hasMissed = classified.Any(x => x.Bucket != Bucket.Retake && !Counted(x.Row));
                // The student was absent from every row, yet the excused-absence path did not
                // apply.
                var allStudentAbsent = !treatedAbsent && rows.All(r => r.IsAbsent);

                // The rounded grade is compared with the basis row's MinPassGrade, which sits on
                // the same maximum the grade was scaled to.
                var isPassed = !allStudentAbsent
                               && !treatedAbsent
                               && finalGrade.HasValue
                               && finalGrade.Value >= basis.MinPassGrade;

                // Weighted percentage (not used for pass).
                var weightedPercentage = finalGrade.HasValue
                    ? Math.Round(finalGrade.Value / maxGrade * 100m, 1)
                    : 0m;

                // Highest round among counted rows, or 0 when none count; unlike basis.ExamRound,
                // this covers the whole subject.
                var round = rows.Where(Counted).Select(r => r.ExamRound).DefaultIfEmpty(0).Max();

                // The last flag marks an excused final with a counted retake whose grade was still
                // averaged with coursework and not treated as absent.
                return new SubjectOutcome(
                    basis.SubjectID, basis.SubjectName, finalGrade, maxGrade, basis.MinPassGrade,
                    allStudentAbsent, isPassed, weightedPercentage, basis.ExamRound, basis.ExamName,
                    basis.TermName, round, isActivity,
                    weightedAvg, finalScore, treatedAbsent, hasMissed,
                    excused && !treatedAbsent && hasRetakes);
            })
            .OrderBy(s => s.SubjectName)
            .ToList();
    }

    /// <summary>
    /// Unscored rows rank lowest through decimal.MinValue; scored rows give a fraction of their
    /// maximum, using 100 when it is unset.
    /// </summary>
    private static decimal Pct(RawExamResult r)
        => r.Score.HasValue ? r.Score.Value / (r.MaxGrade > 0 ? r.MaxGrade : 100m) : decimal.MinValue;

    /// <summary>
    /// An explicit kind is normalized first, and only a null result makes the kind inferred from
    /// name, term and round.
    /// </summary>
    private static string KindOf(RawExamResult r)
        => ExamKinds.Normalize(r.ExamKind) ?? ExamKinds.Infer(r.ExamName, r.TermName, r.ExamRound);

    // Order matters: retake/makeup first, then final, mid-year, then term.
    private static Bucket Classify(RawExamResult r, DateTime midDate)
    {
        // Round 2 or higher wins over any kind, so a second-round final counts as a retake.
        var kind = KindOf(r);

        if (r.ExamRound >= 2 || kind == daa.hnb.TP() || kind == daa.hnb.Tp())
        {
            return Bucket.Retake;
        }
        if (kind == daa.hnb.Iq())
        {
            return Bucket.Final;
        }
        if (kind == daa.hnb.Tq())
        {
            return Bucket.Midyear;
        }
        if (kind == daa.hnb.TQ())
        {
            // Term rows get their half from the term name, then the exam name, then the date
            // against the mid-year boundary, where on or before the boundary means half 1. A half
            // that stays unknown falls to Term1.
            var half = HalfOfText(r.TermName);
            if (half == 0)
            {
                half = HalfOfText(r.ExamName);
            }
            if (half == 0 && r.ExamDate.HasValue && midDate != DateTime.MaxValue)
            {
                half = r.ExamDate.Value <= midDate ? 1 : 2;
            }
            return half == 2 ? Bucket.Term2 : Bucket.Term1;
        }

        return Bucket.Other;
    }

    /// <summary>
    /// Checks three first-half markers and four second-half markers as ordinal substrings; text
    /// matching both sides or neither returns 0, meaning unknown.
    /// </summary>
    internal static int HalfOfText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) { return 0; }
        bool first = text.Contains(daa.hnb.tE()) || text.Contains(daa.hnb.te()) || text.Contains(daa.hnb.tF());
        bool second = text.Contains(daa.hnb.tf()) || text.Contains(daa.hnb.tG()) || text.Contains(daa.hnb.tg()) || text.Contains(daa.hnb.tH());
        if (first && !second)
        {
            return 1;
        }
        if (second && !first)
        {
            return 2;
        }
        return 0;
    }

    /// <summary>Average per-subject final grades into report totals and the pass verdict.</summary>
    public static GradeTotals ComputeTotals(
        IReadOnlyList<SubjectOutcome> subjects,
        decimal passPercent,
        string? gradeScaleJson)
    {
        // Activity subjects never enter the sums, the counts or the pass verdict.
        var subjectsOnly = subjects.Where(s => !s.IsActivity).ToList();

        // Deferred subjects don't count toward the totals.
        var counted = subjectsOnly.Where(s => !s.IsDeferred).ToList();

        // Absent or ungraded subjects add 0 to the sum while their maximum still counts, so 40/50
        // plus an absent subject out of 50 gives 40%.
        var sumFinalScores = counted
            .Where(s => s.Score.HasValue && !s.IsAbsent)
            .Sum(s => s.Score!.Value);

        var sumMaxGrades = counted.Sum(s => s.MaxGrade);
        // No counted subjects gives 0%.
        var overallPercentage = sumMaxGrades > 0
            ? Math.Round(sumFinalScores / sumMaxGrades * 100m, 1)
            : 0m;

        // Absent subjects always count as fails here, since ResolveSubjects never passes them.
        var fails = counted.Count(s => !s.IsPassed);
        var deferred = subjectsOnly.Count(s => s.IsDeferred);
        // Incompleteness is checked over all non-activity subjects, including deferred ones.
        var pending = subjectsOnly.Any(s => s.IsIncomplete);

        // Pass = percentage met + no fails + nothing deferred or incomplete.
        var isPassed = overallPercentage >= passPercent && fails == 0 && deferred == 0 && !pending;

        // An incomplete subject decides the label first; deferral with no fails gets its own
        // label; otherwise the scale decides.
        var gradeLabel = pending
            ? daa.hnb.tI()
            : deferred > 0 && fails == 0
                ? daa.hnb.th()
                : ResolveGradeLabel(overallPercentage, gradeScaleJson, passPercent);

        return new GradeTotals(
            sumFinalScores,
            sumMaxGrades,
            overallPercentage,
            isPassed,
            gradeLabel,
            fails,
            pending,
            deferred);
    }

    /// <summary>Run the pipeline for one student and return subjects plus totals.</summary>
    public static (IReadOnlyList<SubjectOutcome> Subjects, GradeTotals Totals) Compute(
        IEnumerable<RawExamResult> rawResults,
        decimal passPercent,
        string? gradeScaleJson)
        => Compute(rawResults, passPercent, gradeScaleJson, GradingOptions.Default);

    public static (IReadOnlyList<SubjectOutcome> Subjects, GradeTotals Totals) Compute(
        IEnumerable<RawExamResult> rawResults,
        decimal passPercent,
        string? gradeScaleJson,
        GradingOptions options)
    {
        // The order is fixed, because the totals are built from the resolved subjects.
        var subjects = ResolveSubjects(rawResults, options);
        var totals = ComputeTotals(subjects, passPercent, gradeScaleJson);
        return (subjects, totals);
    }

    /// <summary>Competition ranking: equal totals share a rank, next rank skips.</summary>
    public static int[] CompetitionRanks(IReadOnlyList<decimal> scoresDescending)
    {
        // Input must already be sorted descending, so scores 95, 90, 90, 85 give ranks 1, 2, 2, 4;
        // an empty list gives an empty array.
        var ranks = new int[scoresDescending.Count];
        for (var i = 0; i < ranks.Length; i++)
        {
            ranks[i] = i > 0 && scoresDescending[i] == scoresDescending[i - 1]
                ? ranks[i - 1]
                : i + 1;
        }
        return ranks;
    }

    /// <summary>Resolve the grade label from the school's configurable scale, highest band first.</summary>
    public static string ResolveGradeLabel(decimal percentage, string? scaleJson, decimal passPercent)
    {
        // Without a scale, only the pass/fail label pair is used.
        if (string.IsNullOrWhiteSpace(scaleJson))
        {
            return percentage >= passPercent ? daa.hnb.tJ() : daa.hnb.ti();
        }

        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var entries = JsonSerializer.Deserialize<List<GradeScaleEntry>>(scaleJson, options);
            if (entries == null || entries.Count == 0)
            {
                return percentage >= passPercent ? daa.hnb.tJ() : daa.hnb.ti();
            }

            // Bands are tried from the highest Min down, and the first one the percentage reaches
            // wins, so entries may come in any order: bands 0, 50 and 85 with 70% pick 50.
            var matched = entries
                .OrderByDescending(e => e.Min)
                .FirstOrDefault(e => percentage >= e.Min);

            return matched?.Label ?? (percentage >= passPercent ? daa.hnb.tJ() : daa.hnb.ti());
        }
        catch
        {
            // Malformed JSON falls back to the pass/fail labels instead of throwing.
            return percentage >= passPercent ? daa.hnb.tJ() : daa.hnb.ti();
        }
    }

    /// <summary>A result that counts: either absent or scored.</summary>
    internal static bool Counted(RawExamResult r) => r.IsAbsent || r.Score.HasValue;

    /// <summary>
    /// A real score that is not marked absent; only such rows feed averages and best-score picks.
    /// </summary>
    internal static bool CountedScored(RawExamResult r) => r.Score.HasValue && !r.IsAbsent;

    /// <summary>
    /// An excused absence with no score, which makes a subject excused or treated as absent.
    /// </summary>
    internal static bool Advisory(RawExamResult r) => r.IsAbsent && r.IsExcused && !r.Score.HasValue;

    /// <summary>A grade-scale band: lowest percentage and its label.</summary>
    public sealed class GradeScaleEntry
    {
        public decimal Min { get; set; }
        public string Label { get; set; } = daa.hnb.cr();
    }

    /// <summary>
    /// Classify assigns each row exactly one bucket; Term1, Midyear and Term2 feed the coursework
    /// average.
    /// </summary>
    private enum Bucket { Term1, Midyear, Term2, Final, Retake, Other }
}
