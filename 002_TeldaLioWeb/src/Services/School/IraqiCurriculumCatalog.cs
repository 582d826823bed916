/*
 * Sorts a grade into early primary (grades 1–3), primary up to grade 4, or higher bands. It does
 * this by matching trimmed stage codes, grade codes, grade-name fragments in Arabic or English,
 * and a numeric grade order. The result then drives the score scale, the subject eligibility
 * checks with their advisory messages, and the subject template list for each grade.
 * IsStrictlyPrimary1To3 is the base test and IsPrimaryEarly1To4 builds on it. Every other method
 * calls one or both, so changing a match there moves scales, permitted subjects and templates
 * together. The class holds no state, and each curriculum call builds a new array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// هيكل المواد الدراسية المعياري حسب المرحلة والصف، مع سلم الدرجات والتحقق من ملاءمة المادة للصف.
/// </summary>
public static class IraqiCurriculumCatalog
{
    /// <summary>
    /// الصفوف الثلاثة الأولى بالرمز أو بالاسم، أو مرحلة ابتدائية/رياض أطفال مع ترتيب صف 1–3.
    /// </summary>
    public static bool IsStrictlyPrimary1To3(string stageCode, string gradeName, int gradeOrder, string? gradeCode = null)
    {
        // Null arguments become empty strings, so a null stage, name or code never throws and
        // simply matches nothing. Stage and code are trimmed and uppercased, so " elem " and
        // "ELEM" compare equal.
        var stage = (stageCode ?? "").Trim().ToUpperInvariant();
        var code = (gradeCode ?? "").Trim().ToUpperInvariant();
        // The name is only trimmed, not uppercased, and string.Contains(string) is ordinal and
        // case-sensitive. So "second grade" in lower case does not match the "Second Grade" test
        // below.
        var name = (gradeName ?? "").Trim();

        // Grade codes must match exactly after normalisation: " g2 " becomes "G2" and matches, but
        // "G10" does not. KG1 and KG2 also count here, so kindergarten grades take the
        // early-primary path everywhere else in the class.
        var byCode = code is "G1" or "G2" or "G3"
            or "ELEM1" or "CLASS1" or "ELEM2" or "CLASS2" or "ELEM3" or "CLASS3"
            or "KG1" or "KG2";
        if (byCode) return true;

        // Name matching uses substrings, so any name that contains one of these phrases counts as
        // grades 1–3, whatever its gradeOrder or stage. The plain grade phrases do not count when
        // the name also marks a middle, preparatory or teen grade.
        if (((name.Contains("الصف الأول") || name.Contains("الصف الاول") || name.Contains("الصف الثاني") || name.Contains("الصف الثالث")) && !IsUpperStageName(name))
            || name.Contains("First Grade") || name.Contains("Second Grade") || name.Contains("Third Grade")
            || name.Contains("رياض الأطفال") || name.Contains("الروضة") || name.Contains("رياض أطفال") || name.Contains("رياض الاطفال")
            || name.Contains("KG1") || name.Contains("KG2")
            || name.Contains("الأول الابتدائي") || name.Contains("الاول الابتدائي") || name.Contains("الثاني الابتدائي") || name.Contains("الثالث الابتدائي")
            || name.Contains("1st Grade"))
            return true;

        // مرحلة ابتدائية أو رياض أطفال + صفوف 1–3 فقط
        var early = stage is "ELEM" or "PRIMARY" or "ABTIDAI" or "ELEMENTARY" or "KG";
        var isElem = name.Contains("الابتدائية") || name.Contains("ابتدائي") || name.Contains("Primary") || name.Contains("Kindergarten");
        // The numeric order only decides the result when the stage code or the name marks primary
        // or kindergarten. For example, stage "primary" with gradeOrder 3 returns true, but the
        // same stage with gradeOrder 4 falls through to false.
        if ((early || isElem) && gradeOrder is >= 1 and <= 3)
            return true;

        // Nothing matched. For example, stage "MIDDLE", code "M2", an empty name and gradeOrder 2
        // returns false, because an order of 1–3 alone is not enough without a primary stage or
        // name.
        return false;
    }

    /// <summary>
    /// صفوف 1–4: صفوف الابتدائي 1–3 والصف الرابع.
    /// </summary>
    public static bool IsPrimaryEarly1To4(string stageCode, string gradeName, int gradeOrder, string? gradeCode = null)
    {
        // Delegating first keeps the 1–4 set a strict superset of the 1–3 set. Callers that need
        // to tell grade 4 apart must therefore test IsStrictlyPrimary1To3 before this method.
        if (IsStrictlyPrimary1To3(stageCode, gradeName, gradeOrder, gradeCode)) return true;
        var stage = (stageCode ?? "").Trim().ToUpperInvariant();
        var code = (gradeCode ?? "").Trim().ToUpperInvariant();
        var name = (gradeName ?? "").Trim();
        // G4, J4 and ELEM4 are matched exactly after trimming and uppercasing, the same way as the
        // codes in IsStrictlyPrimary1To3.
        if (code is "G4" or "J4" or "ELEM4") return true;
        // A bare name fragment is enough here, with no stage check. Any grade whose name contains
        // this word is treated as grade 4, whatever its gradeOrder, unless the name also marks a
        // middle or preparatory grade.
        if (!IsUpperStageName(name) && (name.Contains("الصف الرابع") || name.Contains("الرابع") || name.Contains("رابع")
            || name.Contains("Fourth Grade") || name.Contains("الرابع الابتدائي") || name.Contains("4th Grade"))) return true;
        // Unlike the 1–3 test, this stage list has no "KG" and the name check has no
        // "Kindergarten". So gradeOrder 4 counts only under a primary stage or a primary name:
        // stage "ELEM" with gradeOrder 4 returns true, and with gradeOrder 5 returns false.
        var early = stage is "ELEM" or "PRIMARY" or "ABTIDAI" or "ELEMENTARY";
        var isElem = name.Contains("الابتدائية") || name.Contains("ابتدائي") || name.Contains("Primary");
        if ((early || isElem) && gradeOrder == 4) return true;
        return false;
    }

    /// <summary>
    /// Acts as a veto for ordinal name matches in both grade tests. It is a plain substring search,
    /// so the fragment can appear anywhere in the name, for example after an ordinal word.
    /// </summary>
    private static bool IsUpperStageName(string name)
        => name.Contains("متوسط") || name.Contains("إعدادي") || name.Contains("اعدادي") || name.Contains("عشر");

    /// <summary>مرادف لـ <see cref="IsPrimaryEarly1To4"/>.</summary>
    public static bool IsPrimary1To3(string stageCode, string gradeName, int gradeOrder, string? gradeCode = null)
        => IsPrimaryEarly1To4(stageCode, gradeName, gradeOrder, gradeCode);

    /// <summary>سلم الدرجات: حتى الصف الرابع 10/5؛ بعده 100/50.</summary>
    public static (decimal Max, decimal Pass) GetStandardBounds(string stageCode, string gradeName, int gradeOrder, string? gradeCode = null)
    {
        // Grades 1–4 use a 10-point scale passing at 5, and everything else uses 100 passing at
        // 50. For example, stage "ELEM" with gradeOrder 4 gives (10, 5), and with gradeOrder 5
        // gives (100, 50). The templates below use the same two pairs.
        return IsPrimaryEarly1To4(stageCode, gradeName, gradeOrder, gradeCode) ? (10, 5) : (100, 50);
    }

    /// <summary>
    /// هل تُعتبر المادة مطابقة لهيكل المقرر لهذا الصف.
    /// </summary>
    public static bool IsMinistryStandardSubject(string subjectCodeOrName, string stageCode, string gradeName, int gradeOrder, string? gradeCode = null )
    {
        // The raw text s is used for name fragments, which are case-sensitive. Its uppercased copy
        // u is used for exact subject codes, so "soc" and "SOC" both match the social code.
        var s = (subjectCodeOrName ?? "").Trim();
        var u = s.ToUpperInvariant();
        // Both band tests are needed: the social rule applies only to grades 1–3, while the later
        // rules use the wider 1–4 band.
        var g = IsStrictlyPrimary1To3(stageCode, gradeName, gradeOrder, gradeCode);
        var e4 = IsPrimaryEarly1To4(stageCode, gradeName, gradeOrder, gradeCode);
        var stage = (stageCode ?? "").Trim().ToUpperInvariant();
        var gn = (gradeName ?? "").Trim();
        // This band is wider than grades 1–4. It takes in every grade under stage ELEM or PRIMARY,
        // or with the primary word in its name, whatever the order. For example, stage "ELEM" with
        // gradeOrder 6 is inside it, but stage "ELEMENTARY" with gradeOrder 6 and an empty name is
        // not.
        var elemOrLow = e4
            || stage is "ELEM" or "PRIMARY"
            || gn.Contains("الابتدائية");

        // الاجتماعيات: ليست ضمن صفوف 1–3
        var isSocial = u is "SOCIAL_STUDIES" or "SOC" || s.Contains("اجتماعيات") || s.Contains("الاجتماعية") || s.Contains("Social") || s.Contains("الوطنية");
        // Social studies is rejected only for grades 1–3, so grade 4 accepts it. This matches the
        // grade-4 template list, which includes SOCIAL_STUDIES.
        if (g && isSocial)
            return false;

        // الفيزياء والأحياء والكيمياء: ليست ضمن الابتدائي
        var isScienceBranch = u is "SCIENCE_I" or "SCIENCE_P" or "SCIENCE_C" || s.Contains("فيزياء") || s.Contains("أحياء") || s.Contains("احياء") || s.Contains("كيمياء");
        // Any subject code or name that marks physics, biology or chemistry is rejected across the
        // whole primary band. For example, "SCIENCE_P" for stage "ELEM" with gradeOrder 6 returns
        // false.
        if (elemOrLow && isScienceBranch)
            return false;

        // Codes PHILOSOPHY, PHIL and PHILO are matched exactly after uppercasing. The Arabic and
        // English name fragments are matched as case-sensitive substrings.
        var isPhilosophy = u is "PHILOSOPHY" or "PHIL" or "PHILO" || s.Contains("فلسفة") || s.Contains("Philosophy");
        if (elemOrLow && isPhilosophy)
            return false;

        // التاريخ والجغرافية: ليست ضمن الابتدائي والمتوسط
        var isHistGeo = s.Contains("(د)") || s.Contains("التاريخ") || s.Contains("الجغرافية")
            || s.Contains("الجغرافية (متوسط)") || s.Contains("الجغرافية (الإعدادي)");
        // History and geography are rejected in the primary band and also in any middle grade.
        // Middle is detected the same way as in GetStandardCurriculumForGrade: stage MIDDLE or
        // MID, or the middle fragment in the grade name. The "(د)" marker in a subject name also
        // counts as history or geography here.
        if ((elemOrLow || stage is "MIDDLE" or "MID" || gn.Contains("متوسط")) && isHistGeo)
            return false;

        // A subject that trips none of the rules is permitted, and that includes an empty or null
        // subject, since none of the fragments are empty.
        return true;
    }

    /// <summary>
    /// مرادف لـ <see cref="IsMinistryStandardSubject"/>.
    /// </summary>
    public static bool IsSubjectPermitted(string subjectCodeOrName, string stageCode, string gradeName, int gradeOrder, string? gradeCode = null)
        => IsMinistryStandardSubject(subjectCodeOrName, stageCode, gradeName, gradeOrder, gradeCode);

    /// <summary>
    /// Repeats the four checks of IsMinistryStandardSubject with identical predicates, in the same
    /// order. It returns that rule's message for the first rule that fires and null otherwise. So
    /// the result is null exactly when IsMinistryStandardSubject returns true, and a rule changed
    /// in one method must be changed in the other.
    /// </summary>
    public static string? GetSubjectMinistryAdvisory(string subjectCodeOrName, string stageCode, string gradeName, int gradeOrder, string? gradeCode = null)
    {
        var s = (subjectCodeOrName ?? "").Trim();
        var u = s.ToUpperInvariant();
        // Both band flags are computed here just as in IsMinistryStandardSubject, so the same
        // grade gives the same band decisions in both methods.
        var g = IsStrictlyPrimary1To3(stageCode, gradeName, gradeOrder, gradeCode);
        var e4 = IsPrimaryEarly1To4(stageCode, gradeName, gradeOrder, gradeCode);
        var stage = (stageCode ?? "").Trim().ToUpperInvariant();
        var gn = (gradeName ?? "").Trim();
        var elemOrLow = e4
            || stage is "ELEM" or "PRIMARY"
            || gn.Contains("الابتدائية");
        var isSocial = u is "SOCIAL_STUDIES" or "SOC" || s.Contains("اجتماعيات") || s.Contains("الاجتماعية") || s.Contains("Social") || s.Contains("الوطنية");
        if (g && isSocial)
            return "هذه المادة خارج هيكل المقرر الرسمي لصفوف الابتدائي 1–3. يُستخدم التدرّج الأساسي التقييمي (حتى 10) دون الحاجة لمواد تعليمية إضافية.";
        var isScienceBranch = u is "SCIENCE_I" or "SCIENCE_P" or "SCIENCE_C" || s.Contains("فيزياء") || s.Contains("أحياء") || s.Contains("احياء") || s.Contains("كيمياء");
        // The science rule is checked after the social rule. A subject that matches both, in
        // grades 1–3, gets the social message.
        if (elemOrLow && isScienceBranch)
            return "هذه المادة خارج هيكل المقرر الرسمي لصفوف الابتدائي 1–3. يُوصى بالبقاء على المواد المقررة لضمان مطابقة التقارير.";
        var isPhilosophy = u is "PHILOSOPHY" or "PHIL" or "PHILO" || s.Contains("فلسفة") || s.Contains("Philosophy");
        if (elemOrLow && isPhilosophy)
            return "هذه المادة خارج هيكل المقرر الرسمي لصفوف الابتدائي 1–3 (الإنكليزية من الصف الرابع فما فوق).";
        var isHistGeo = s.Contains("(د)") || s.Contains("التاريخ") || s.Contains("الجغرافية")
            || s.Contains("الجغرافية (متوسط)") || s.Contains("الجغرافية (الإعدادي)");
        // The middle-grade part of this condition has no matching early-grade wording, but the
        // same message is returned for both cases.
        if ((elemOrLow || stage is "MIDDLE" or "MID" || gn.Contains("متوسط")) && isHistGeo)
        {
            return "التاريخ والجغرافية لصفوف الابتدائية من الصف الرابع في هيكل المقرر. للصفّ 1–3 يُفضّل التاريخ والجغرافية (متوسط/إعدادي) خارج هذا الملاءمة لنوع السير.";
        }
        // No rule fired, so the subject is treated as fitting this grade.
        return null;
    }

    /// <summary>قائمة المواد المعيارية للصف مع الدرجة العظمى ودرجة النجاح وعدد الحصص.</summary>
    public static IReadOnlyList<IraqiSubjectTemplate> GetStandardCurriculumForGrade(string stageCode, string gradeName, int gradeOrder, string? gradeCode = null, string? branch = null)
    {
        // The branches below run in a fixed order, and the first match wins. Moving a later band
        // above an earlier one would change which list a grade receives.
        var stage = (stageCode ?? "").Trim().ToUpperInvariant();
        var gn = (gradeName ?? "").Trim();
        
        // الصف الأول والثاني والثالث الابتدائي
        if (IsStrictlyPrimary1To3(stageCode, gradeName, gradeOrder, gradeCode))
        {
            // gradeOrder 2 or lower, or a first or second ordinal in the name, counts as grades
            // 1–2. This includes an order of 0 for a KG grade. For example, "الصف الثالث" with
            // gradeOrder 3 gives 6 mathematics periods and 3 science periods instead of 7 and 2.
            var is1or2 = gradeOrder <= 2 || gn.Contains("الأول") || gn.Contains("الثاني") || gn.Contains("First");
            return new[]
            {
                new IraqiSubjectTemplate("Arabic", "القراءة والكتابة", 10, 5, 4, "core", "language"),
                new IraqiSubjectTemplate("Mathematics", "الرياضيات", 10, 5, is1or2 ? 7 : 6, "core", "math"),
                new IraqiSubjectTemplate("Islamic_Education", "التربية الإسلامية", 10, 5, 2, "core", "religion"),
                new IraqiSubjectTemplate("English", "اللغة الانكليزية", 10, 5, 5, "core", "language"),
                new IraqiSubjectTemplate("Science", "لدينا الحلول (العلوم / الحياة)", 10, 5, is1or2 ? 2 : 3, "core", "science"),
                new IraqiSubjectTemplate("EnglishSub", "الإنكليزي الفرعي", 10, 5, 2, "optional", "extra"),
                new IraqiSubjectTemplate("ITSub", "اوffice الفرعي", 10, 5, 2, "optional", "extra")
            };
        }
        // الصف الرابع الابتدائي
        if (IsPrimaryEarly1To4(stageCode, gradeName, gradeOrder, gradeCode))
        {
            // Reached only for grade 4, because grades 1–3 already returned above. The scale stays
            // at 10/5, matching GetStandardBounds, and SOCIAL_STUDIES is added, which
            // IsMinistryStandardSubject permits from grade 4.
            return new[]
            {
                new IraqiSubjectTemplate("Arabic", "القراءة والكتابة", 10, 5, 4, "core", "language"),
                new IraqiSubjectTemplate("Mathematics", "الرياضيات", 10, 5, 6, "core", "math"),
                new IraqiSubjectTemplate("Islamic_Education", "التربية الإسلامية", 10, 5, 3, "core", "religion"),
                new IraqiSubjectTemplate("English", "اللغة الانكليزية", 10, 5, 5, "core", "language"),
                new IraqiSubjectTemplate("Science", "لدينا الحلول (العلوم / الحياة)", 10, 5, 4, "core", "science"),
                new IraqiSubjectTemplate("SOCIAL_STUDIES", "الاجتماعيات", 10, 5, 3, "core", "social"),
                new IraqiSubjectTemplate("EnglishSub", "الإنكليزي الفرعي", 10, 5, 1, "optional", "extra"),
                new IraqiSubjectTemplate("ITSub", "اوffice الفرعي", 10, 5, 1, "optional", "extra")
            };
        }

        // الابتدائي من الخامس والسادس
        var isPrimaryLowerCore = stage is "ELEM" or "PRIMARY" || gn.Contains("الابتدائية") || gn.Contains("الخامس الابتدائي") || gn.Contains("السادس الابتدائي");
        // The first test has no order check, so any grade under stage ELEM or PRIMARY that is past
        // grade 4 lands here, even gradeOrder 7. The fallback for ABTIDAI, ELEMENTARY or a primary
        // name fragment requires gradeOrder 5 or 6. For example, stage "ABTIDAI" with gradeOrder 5
        // gets this list, while gradeOrder 7 falls through.
        if (!isPrimaryLowerCore)
        {
            var isElem = stage is "ABTIDAI" or "ELEMENTARY" || gn.Contains("ابتدائي") || gn.Contains("Primary");
            isPrimaryLowerCore = isElem && gradeOrder is >= 5 and <= 6;
        }
        if (isPrimaryLowerCore)
        {
            // From grade 5 on, every template uses 100/50, in line with GetStandardBounds for any
            // grade outside 1–4.
            return new[]
            {
                new IraqiSubjectTemplate("Arabic", "القراءة والكتابة", 100, 50, 4, "core", "language"),
                new IraqiSubjectTemplate("Mathematics", "الرياضيات", 100, 50, 6, "core", "math"),
                new IraqiSubjectTemplate("Islamic_Education", "التربية الإسلامية", 100, 50, 3, "core", "religion"),
                new IraqiSubjectTemplate("English", "اللغة الانكليزية", 100, 50, 5, "core", "language"),
                new IraqiSubjectTemplate("Science", "لدينا الحلول (العلوم / الحياة)", 100, 50, 4, "core", "science"),
                new IraqiSubjectTemplate("SOCIAL_STUDIES", "الاجتماعيات", 100, 50, 3, "core", "social"),
                new IraqiSubjectTemplate("EnglishSub", "الإنكليزي الفرعي", 100, 50, 1, "optional", "extra"),
                new IraqiSubjectTemplate("ITSub", "اوffice الفرعي", 100, 50, 1, "optional", "extra")
            };
        }

        // This middle test matches the one IsMinistryStandardSubject uses to reject history and
        // geography, so the middle lists below contain no history or geography codes.
        var isMid = stage is "MIDDLE" or "MID" || gn.Contains("متوسط");
        if (isMid)
        {
            // The third middle year is picked by gradeOrder 3 or 9, or by the third ordinal in the
            // name. This covers both numbering within the stage and numbering across all years.
            // That year replaces the single Science entry with three separate branch codes.
            if (gradeOrder == 3 || gradeOrder == 9 || gn.Contains("الثالث"))
            {
                return new[]
                {
                    new IraqiSubjectTemplate("Arabic", "القراءة والكتابة", 100, 50, 3, "core", null),
                    new IraqiSubjectTemplate("Mathematics", "الرياضيات", 100, 50, 5, "core", null),
                    new IraqiSubjectTemplate("Islamic_Education", "التربية الإسلامية", 100, 50, 5, "core", null),
                    new IraqiSubjectTemplate("English", "اللغة الانكليزية", 100, 50, 5, "core", null),
                    new IraqiSubjectTemplate("SCIENCE_P", "الفيزياء", 100, 50, 2, "core", null),
                    new IraqiSubjectTemplate("SCIENCE_I", "الاحياء", 100, 50, 2, "core", null),
                    new IraqiSubjectTemplate("SCIENCE_C", "الكيمياء", 100, 50, 2, "core", null),
                    new IraqiSubjectTemplate("SOCIAL_STUDIES", "الاجتماعيات", 100, 50, 3, "core", "social"),
                    new IraqiSubjectTemplate("PHILOSOPHY", "اللغة الانكليزية 3", 100, 50, 1, "core", null),
                    new IraqiSubjectTemplate("EnglishSub", "الإنكليزي الفرعي", 100, 50, 1, "optional", null),
                    new IraqiSubjectTemplate("ITSub", "اوffice الفرعي", 100, 50, 1, "optional", null)
                };
            }
            return new[]
            {
                new IraqiSubjectTemplate("Arabic", "القراءة والكتابة", 100, 50, 3, "core", null),
                new IraqiSubjectTemplate("Mathematics", "الرياضيات", 100, 50, 5, "core", null),
                new IraqiSubjectTemplate("Islamic_Education", "التربية الإسلامية", 100, 50, 5, "core", null),
                new IraqiSubjectTemplate("English", "اللغة الانكليزية", 100, 50, 5, "core", null),
                new IraqiSubjectTemplate("Science", "لدينا الحلول (العلوم / الحياة)", 100, 50, 5, "core", "science"),
                new IraqiSubjectTemplate("SOCIAL_STUDIES", "الاجتماعيات", 100, 50, 3, "core", "social"),
                new IraqiSubjectTemplate("PHILOSOPHY", "اللغة الانكليزية 3", 100, 50, 2, "core", null),
                new IraqiSubjectTemplate("EnglishSub", "الإنكليزي الفرعي", 100, 50, 1, "optional", null),
                new IraqiSubjectTemplate("ITSub", "اوffice الفرعي", 100, 50, 1, "optional", null)
            };
        }

        // Checked only after middle, so a grade with stage MIDDLE never reaches here, even if its
        // name contains an institute fragment.
        if (stage is "INTERMEDIATE" || stage is "INTER_ST" || gn.Contains("المعهد") || gn.Contains("المعاهد") || gn.Contains("معهد"))
        {
            // A null branch is treated as empty. The literary list is chosen when either the
            // branch or the grade name contains a literary fragment. Otherwise the list at the
            // next return is used.
            var literary = (branch ?? "").Contains("الأدبي") || (branch ?? "").Contains("ادبي") || gn.Contains("الأدبي") || gn.Contains("ادبي");
            if (literary)
            {
                return new[]
                {
                    new IraqiSubjectTemplate("Arabic", "القراءة والكتابة", 100, 50, 2, "core", null),
                    new IraqiSubjectTemplate("Mathematics", "الرياضيات", 100, 50, 5, "core", null),
                    new IraqiSubjectTemplate("Islamic_Education", "التربية الإسلامية", 100, 50, 4, "core", null),
                    new IraqiSubjectTemplate("English", "اللغة الانكليزية", 100, 50, 4, "core", null),
                    new IraqiSubjectTemplate("History_G", "القرآن الكريمة + تلاوة", 100, 50, 4, "core", null),
                    new IraqiSubjectTemplate("History_Known", "تاريخ المعروف", 100, 50, 4, "core", null),
                    new IraqiSubjectTemplate("Islamic", "تاريخ أدبي", 100, 50, 3, "core", null),
                    new IraqiSubjectTemplate("Geography", "جديد أدبي غير برنامج", 100, 50, 2, "core", null),
                    new IraqiSubjectTemplate("PHILOSOPHY", "اللغة الانكليزية 3", 100, 50, 1, "core", null),
                    new IraqiSubjectTemplate("ITSub", "اوffice الفرعي", 100, 50, 1, "optional", null)
                };
            }
            return new[]
            {
                new IraqiSubjectTemplate("Arabic", "القراءة والكتابة", 100, 50, 2, "core", null),
                new IraqiSubjectTemplate("Mathematics", "الرياضيات", 100, 50, 4, "core", null),
                new IraqiSubjectTemplate("Islamic_Education", "التربية الإسلامية", 100, 50, 4, "core", null),
                new IraqiSubjectTemplate("English", "اللغة الانكليزية", 100, 50, 5, "core", null),
                new IraqiSubjectTemplate("SCIENCE_P", "الفيزياء", 100, 50, 4, "core", null),
                new IraqiSubjectTemplate("SCIENCE_I", "الاحياء", 100, 50, 4, "core", null),
                new IraqiSubjectTemplate("SCIENCE_C", "الكيمياء", 100, 50, 4, "core", null),
                new IraqiSubjectTemplate("PHILOSOPHY", "اللغة الانكليزية 3", 100, 50, 1, "core", null),
                new IraqiSubjectTemplate("ITSub", "اوffice الفرعي", 100, 50, 1, "optional", null)
            };
        }

        // The marker is looked for in the grade name or the branch. Because this test comes before
        // the "(د)" test, a grade carrying both markers gets this list.
        if (gn.Contains("(ج)") || (branch ?? "").Contains("(ج)"))
        {
            return new[]
            {
                new IraqiSubjectTemplate("Arabic", "القراءة والكتابة", 100, 50, 2, "core", null),
                new IraqiSubjectTemplate("Mathematics", "الرياضيات", 100, 50, 3, "core", null),
                new IraqiSubjectTemplate("Islamic_Education", "التربية الإسلامية", 100, 50, 3, "core", null),
                new IraqiSubjectTemplate("Optional1", "الثقافة التجارية", 100, 50, 5, "core", null),
                new IraqiSubjectTemplate("Optional2", "المحاسبة", 100, 50, 4, "core", null),
                new IraqiSubjectTemplate("Islamic", "التربية الإسلامية جديد", 100, 50, 4, "core", null),
                new IraqiSubjectTemplate("History_Science", "تاريخ العلوم", 100, 50, 3, "core", null),
                new IraqiSubjectTemplate("History_Inter", "تاريخ الإسلامي والثقافة الإسلامية", 100, 50, 3, "core", null),
                new IraqiSubjectTemplate("PHILOSOPHY", "اللغة الفارسية", 100, 50, 3, "core", null)
            };
        }
        if (gn.Contains("(د)") || (branch ?? "").Contains("(د)"))
        {
            // This list has no optional entries and includes codes such as Biology, Chemistry and
            // Physics. The upper-case science codes that IsMinistryStandardSubject matches exactly
            // are not among them.
            return new[]
            {
                new IraqiSubjectTemplate("Arabic", "القراءة والكتابة", 100, 50, 2, "core", null),
                new IraqiSubjectTemplate("Mathematics", "الرياضيات", 100, 50, 3, "core", null),
                new IraqiSubjectTemplate("Islamic_Education", "التربية الإسلامية", 100, 50, 3, "core", null),
                new IraqiSubjectTemplate("English", "اللغة الانكليزية", 100, 50, 4, "core", null),
                new IraqiSubjectTemplate("Biology", "لدينا الحلول أجزاء بقاع J9", 100, 50, 3, "core", null),
                new IraqiSubjectTemplate("Chemistry", "الأسئلة ج غير برنامج", 100, 50, 4, "core", null),
                new IraqiSubjectTemplate("Physics", "الأسئلة غير البرنامج", 100, 50, 5, "core", null),
                new IraqiSubjectTemplate("Math", "الرياضيات التطبيقية", 100, 50, 6, "core", null)
            };
        }

        // Fallback for everything not matched above, including empty stage and name values. For
        // example, stage "", an empty name and gradeOrder 2 gets this list, because an order alone
        // never places a grade in primary.
        return new[]
        {
            new IraqiSubjectTemplate("Arabic", "القراءة والكتابة", 100, 50, 3, "core", null),
            new IraqiSubjectTemplate("Mathematics", "الرياضيات", 100, 50, 5, "core", null),
            new IraqiSubjectTemplate("Islamic_Education", "التربية الإسلامية", 100, 50, 5, "core", null),
            new IraqiSubjectTemplate("English", "اللغة الانكليزية", 100, 50, 5, "core", null),
            new IraqiSubjectTemplate("Science", "لدينا الحلول (العلوم / الحياة)", 100, 50, 4, "core", null),
            new IraqiSubjectTemplate("SOCIAL_STUDIES", "الاجتماعيات", 100, 50, 3, "core", null),
            new IraqiSubjectTemplate("PHILOSOPHY", "اللغة الانكليزية 3", 100, 50, 2, "core", null),
            new IraqiSubjectTemplate("EnglishSub", "الإنكليزي الفرعي", 100, 50, 1, "optional", null),
            new IraqiSubjectTemplate("ITSub", "اوffice الفرعي", 100, 50, 1, "optional", null)
        };
    }
}
