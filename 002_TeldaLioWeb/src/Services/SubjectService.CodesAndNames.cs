/*
 * Helpers of SubjectService for matching and assigning subject codes and for preparing subject
 * save requests and filter parameters. Code pairs map in both directions, so either form of a code
 * finds its partner, and CanonicalSubjectKey folds history and social-studies names into one key.
 * ResolveAvailableSubjectCodeAsync queries the Subjects table inside the caller's transaction to
 * pick an unused code. NormalizeSubjectBoundsAndPermittedAsync reads the request's grade and stage
 * to adjust its grade bounds.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.School;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class SubjectService
{
    /// <summary>
    /// توحيد رموز المرحلة الأولى القديمة مع رموز الهيكل الحكومي الحديث
    /// (تاريخ ← الاجتماعيات، إنگليزي ← Eng، وبالعكس).
    /// </summary>
    internal static string AlternateSubjectCode(string code)
    {
        // Matching ignores case, but an unmapped code is returned in its original case, not
        // upper-cased.
        var c = code.ToUpperInvariant();
        return c switch
        {
            "ART" => "PS",
            "PS" => "ART",
            "ENG" => "EIT",
            "EIT" => "ENG",
            "MAT" => "RIY",
            "RIY" => "MAT",
            "CS" => "IT",
            "IT" => "CS",
            _ => code
        };
    }

    /// <summary>
    /// Any name containing either Arabic word, even inside a longer name, collapses to the
    /// social-studies name; every other name passes through unchanged.
    /// </summary>
    internal static string AlternateSubjectName(string name)
    {
        if (name.Contains("الاجتماعيات"))
        {
            return "الاجتماعيات";
        }
        if (name.Contains("التاريخ"))
        {
            return "الاجتماعيات";
        }
        return name;
    }

    /// <summary>مفتاح تطبيع يجمع «الاجتماعيات» و«التاريخ» كمادة واحدة.</summary>
    internal static string CanonicalSubjectKey(string code, string name)
    {
        var byName = AlternateSubjectName(name.Trim());
        // byName is blank only when the trimmed name is blank, because AlternateSubjectName
        // otherwise returns text. Only then does the key come from the code, with whitespace
        // removed before mapping: " a rt " becomes "ART", then "PS".
        if (!string.IsNullOrWhiteSpace(byName))
        {
            return byName;
        }
        return AlternateSubjectCode(Regex.Replace(code.Trim().ToUpperInvariant(), @"\s+", ""));
    }

    internal static async Task<string> ResolveAvailableSubjectCodeAsync(DbConnection conn, DbTransaction? tx, IEnumerable<string> candidates)
    {
        // Blank candidates are skipped, and repeats differing only in case are tried once, in the
        // given order. Each candidate gets its own lookup within tx.
        foreach (var cand in candidates.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            await using var chk = conn.CreateCommand("SELECT SubjectID FROM Subjects WHERE SubjectCode=@c LIMIT 1;", tx);
            chk.Parameters.AddWithValue("@c", cand);
            var obj = await chk.ExecuteScalarAsync();
            // ExecuteScalarAsync yields null when no row matches, so an absent code counts as
            // free.
            if (obj is null or DBNull)
            {
                return cand;
            }
        }
        // When every candidate is taken, a four-character uppercase hex suffix is appended to the
        // first candidate as given, or to IMP when the sequence is empty, e.g. MAT_3F0A. This
        // result is not checked against the table.
        return (candidates.FirstOrDefault() ?? "IMP") + "_" + Guid.NewGuid().ToString("N")[..4].ToUpperInvariant();
    }

    /// <summary>
    /// Seven type names, held with the default case-sensitive string comparer.
    /// </summary>
    private static readonly HashSet<string> SubjectTypes = new()
    {
        "Standard", "Elective", "Extra", "Coding", "Reserved", "Sports", "Social"
    };

    private static async Task<SaveSubjectRequest> NormalizeSubjectBoundsAndPermittedAsync(DbConnection conn, SaveSubjectRequest req, DbTransaction? tx = null)
    {
        // Without a grade, or when the grade row is not found, the request comes back unchanged.
        if (!req.GradeID.HasValue)
        {
            return req;
        }
        await using var cmd = conn.CreateCommand(
            "SELECT g.GradeName, g.GradeCode, g.SortOrder, s.StageName, s.StageCode FROM SchoolGrades g JOIN SchoolStages s ON s.StageID=g.StageID WHERE g.GradeID=@id LIMIT 1;",
            tx);
        cmd.Parameters.AddWithValue("@id", req.GradeID.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            string? gradeName = r.IsDBNull(0) ? null : r.GetString(0);
            string? gradeCode = r.IsDBNull(1) ? null : r.GetString(1);
            int sortOrder = r.IsDBNull(2) ? 0 : r.GetInt32(2);
            string? stageName = r.IsDBNull(3) ? null : r.GetString(3);
            string? stageCode = r.IsDBNull(4) ? null : r.GetString(4);
            var isPrimary1To3 = IraqiCurriculumCatalog.IsPrimary1To3(stageName, gradeCode, sortOrder, gradeName);
            // Primary 1–3 uses a 0–10 scale with pass mark 5: replace the 100/50 defaults or a non-positive maximum.
            if (isPrimary1To3
                && (req.MaxGrade == 100m
                && req.MinPassGrade == 50m
                || req.MaxGrade <= 0))
            {
                // Because && binds tighter than ||, the test is primary 1–3 and either exactly
                // 100/50 or a maximum of zero or less. So 100/40 is kept, while 0/40 becomes 10/5.
                // The with expression returns a changed copy.
                return req with { MaxGrade = 10m, MinPassGrade = 5m };
            }
        }
        return req;
    }

    private static void AddParams(DbCommand cmd, string q, int? stageId, int? gradeId, bool? isActive)
    {
        // Each parameter is added only when its filter is given, so the command text must use the
        // matching names under the same conditions. q is trimmed and wrapped in % for a substring
        // LIKE match, and isActive is sent as 1 or 0.
        if (!string.IsNullOrWhiteSpace(q))
        {
            cmd.Parameters.AddWithValue("@q", "%" + q.Trim() + "%");
        }
        if (stageId.HasValue)
        {
            cmd.Parameters.AddWithValue("@stageId", stageId.Value);
        }
        if (gradeId.HasValue)
        {
            cmd.Parameters.AddWithValue("@gradeId", gradeId.Value);
        }
        if (isActive.HasValue)
        {
            cmd.Parameters.AddWithValue("@isActive", isActive.Value ? 1 : 0);
        }
    }
}
