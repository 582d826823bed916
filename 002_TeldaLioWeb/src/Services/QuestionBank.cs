/*
 * Defines grading result and option records, and maps exam kinds between canonical names, round
 * numbers and Arabic labels. ExamKinds.Normalize turns free text into one of the six constants,
 * and LabelAr labels the result. RoundOf expects a kind that is already canonical. Infer picks a
 * kind from term text, exam name and round number through an ordered series of checks.
 */
namespace TeldaLio.Web.Services;

public sealed record GradeTotals(
    decimal TotalScore, decimal TotalMax, decimal Percentage,
    bool IsPassed, string Label, int FailedSubjects,
    bool IsIncomplete = false, int DeferredSubjects = 0);

public sealed record GradingOptions(
    bool Round2KeepsCoursework = true, bool RoundFinalHalfUp = false)
{
    public static readonly GradingOptions Default = new();
}

public static class ExamKinds
{
    public const string Monthly = "Monthly";
    public const string MidYear = "MidYear";
    public const string Final = "Final";
    public const string Round2 = "Round2";
    public const string Round3 = "Round3";
    public const string Other = "Other";

    public static readonly string[] All = [Final, Monthly, MidYear, Round2, Round3, Other];

    public static string? Normalize(string? kind)
    {
        // Null, blank or unmatched text gives null, not Other.
        if (string.IsNullOrWhiteSpace(kind)) return null;
        var k = kind.Trim();
        return All.FirstOrDefault(x => x.Equals(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Compares exactly, without Normalize, so "round2" or null gives round 1.
    /// </summary>
    public static int RoundOf(string? kind)
        => kind == Round3 ? 3 : kind == Round2 ? 2 : 1;

    public static string LabelAr(string? kind) => Normalize(kind) switch
    {
        Final => "نهائي",
        Monthly => "شهري",
        MidYear => "نصف العام",
        Round2 => "دور ثانٍ",
        Round3 => "دور ثالث",
        Other => "غير محدد",
        _ => ""
    };

    // Best-effort inference of the exam kind from its name and term.
    public static string? Infer(string? examName, string? termName, int examRound)
    {
        // Checks run in priority order and the first hit wins. A round of 2 or more beats every
        // keyword: round 2 with a final-sounding name gives Round2.
        var term = termName ?? "";
        var all = (term + " " + examName).Trim();
        if (examRound >= 3 || all.Contains("ثالث") || all.Contains("دور ثالث")) return Round3;
        if (examRound >= 2 || all.Contains("ثانٍ") || all.Contains("ثاني")
            || all.Contains("الدور الثاني") || all.Contains("إعادة")) return Round2;
        if (all.Contains("نصف العام") || all.Contains("منتصف") || all.Contains("تحريري")
            || all.Contains("مسابقة") || all.Contains("قصير") || all.Contains("علاجي"))
            return MidYear;
        if (all.Contains("شهري") || all.Contains("اختبار شهري")) return Monthly;
        // A nonzero HalfOfText result for the term returns Final before the remaining term and
        // name keyword checks are tried.
        if (GradingCalculator.HalfOfText(term) != 0) return Final;
        if (term.Contains("فصل") || term.Contains("ترم")) return Monthly;
        if (all.Contains("نهائي") || all.Contains("نهايه") || all.Contains("نهاية")) return Final;
        if (all.Contains("فصل") || all.Contains("ترم")) return Monthly;
        if (GradingCalculator.HalfOfText(examName) != 0) return Final;
        return Other;
    }
}
