using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Which subjects are printed (and how they're captioned) on the PDFs that have a
/// variable subject list — student grade report, whole-class sheet, and the blank
/// high-school sheets. Stored as a tri-state per subject: no row = free fallback to
/// the grade's subject list (the legacy behaviour), row with IsVisible=1 = show it
/// (optionally with a SortOrder + a print-only caption), row with IsVisible=0 = hide.
/// </summary>
public sealed class SubjectPrintConfigService
{
    private readonly MelroliaConnectionFactory _db;
    public SubjectPrintConfigService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>All document keys the screen can configure.</summary>
    public static readonly string[] DocKeys = ["report_card", "class_report", "blank_high3", "blank_high2", "blank_high1"];

    /// <summary>The student grade report, the document a request without a key configures.</summary>
    public const string DocExamSheet = "report_card";

    /// <summary>Loads every subject available for <paramref name="gradeId"/> together with its
    /// rule (if any) for <paramref name="docKey"/>.</summary>
    public async Task<IReadOnlyList<SubjectPrintItem>> GetAsync(string docKey, int? gradeId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Rules are read into memory before the subject reader opens, since one connection cannot
        // run a second command while a reader is open.
        var rules = await LoadRulesAsync(conn, docKey, gradeId);

        const string sql = """
            SELECT S.SubjectID, S.SubjectName, S.DisplayNameAr, S.CategoryId
            FROM Subjects S
            WHERE S.IsDeleted = 0
              AND EXISTS (SELECT 1 FROM Curriculum C WHERE C.SubjectID = S.SubjectID
                          AND (C.GradeLevelID = @g OR C.GradeLevelID IS NULL))
            ORDER BY S.SortOrder, S.SubjectName
            """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@g", (object?)gradeId ?? DBNull.Value);
        var list = new List<SubjectPrintItem>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var id = r.GetInt32(0);
            var hasRule = rules.TryGetValue(id, out var rule);
            list.Add(new SubjectPrintItem(
                id,
                r.GetString(1),
                r.IsDBNull(2) ? null : r.GetString(2),
                !hasRule || rule.IsVisible,   // no rule == visible (legacy default)
                hasRule ? rule.SortOrder : null,
                hasRule ? rule.CaptionAr : null,
                hasRule));
        }
        return list;
    }

    /// <summary>Replaces the rule set for <paramref name="req"/> atomically:
    /// delete the (DocKey, GradeID) tuple's existing rows, then insert the supplied ones
    /// (the request always carries the full intended state).</summary>
    public async Task SaveAsync(SaveSubjectPrintRequest req, int userId)
    {
        // A blank key falls back to "report_card"; the key is trimmed so the stored value matches
        // the keys used when reading.
        var docKey = string.IsNullOrWhiteSpace(req.DocKey) ? "report_card" : req.DocKey.Trim();

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Delete and inserts share one transaction, so a failed insert rolls back the delete and
        // the previous rules survive intact.
        await using var tx = await conn.BeginTransactionAsync();

        // A NULL grade matches only rows stored with NULL GradeID; a plain "GradeID = @g" would be
        // unknown for NULL and delete nothing, leaving old global rules behind.
        const string delSql = """
            DELETE FROM SubjectPrintConfig
            WHERE DocKey = @d
              AND ((@g IS NULL AND GradeID IS NULL) OR GradeID = @g)
            """;
        await using (var del = new MySqlCommand(delSql, conn, tx))
        {
            del.Parameters.AddWithValue("@d", docKey);
            del.Parameters.AddWithValue("@g", (object?)req.GradeID ?? DBNull.Value);
            await del.ExecuteNonQueryAsync();
        }

        const string insSql = """
            INSERT INTO SubjectPrintConfig (DocKey, GradeID, SubjectID, IsVisible, SortOrder, CaptionAr, UpdatedBy)
            VALUES (@d, @g, @s, @vis, @so, @caption, @uid)
            """;

        // A null Rows list saves nothing after the delete, which clears every rule for this
        // document and grade.
        foreach (var row in req.Rows ?? Array.Empty<SaveSubjectPrintRow>())
        {
            // Visible rows with no order and no caption say nothing beyond the default and are not stored.
            if (row.IsVisible && !row.SortOrder.HasValue && string.IsNullOrWhiteSpace(row.CaptionAr)) continue;

            // A fresh command per row keeps parameters from one row leaking into the next.
            await using var ins = new MySqlCommand(insSql, conn, tx);
            ins.Parameters.AddWithValue("@d", docKey);
            ins.Parameters.AddWithValue("@g", (object?)req.GradeID ?? DBNull.Value);
            ins.Parameters.AddWithValue("@s", row.SubjectID);
            ins.Parameters.AddWithValue("@vis", row.IsVisible ? 1 : 0);
            ins.Parameters.AddWithValue("@so", (object?)row.SortOrder ?? DBNull.Value);
            // A whitespace-only caption is stored as NULL, so it never overrides the subject's own
            // printed name.
            ins.Parameters.AddWithValue("@caption", string.IsNullOrWhiteSpace(row.CaptionAr) ? DBNull.Value : row.CaptionAr.Trim());
            ins.Parameters.AddWithValue("@uid", userId);
            await ins.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    /// <summary>Loads the rule set as <c>SubjectID → (IsVisible, SortOrder, CaptionAr)</c>.</summary>
    public static async Task<Dictionary<int, SubjectPrintRule>> LoadRulesAsync(System.Data.Common.DbConnection conn, string docKey, int? gradeId)
    {
        var rules = new Dictionary<int, SubjectPrintRule>();
        await using var cmd = conn.CreateCommand();
        // <=> is MySQL's null-safe equality, so a null gradeId reads the global rule set and never
        // mixes in grade-specific rows, matching what SaveAsync deletes.
        cmd.CommandText = """
            SELECT SubjectID, IsVisible, SortOrder, CaptionAr
            FROM SubjectPrintConfig
            WHERE DocKey = @d AND GradeID <=> @g
            """;
        var pD = cmd.CreateParameter(); pD.ParameterName = "@d"; pD.Value = docKey; cmd.Parameters.Add(pD);
        var pG = cmd.CreateParameter(); pG.ParameterName = "@g"; pG.Value = (object?)gradeId ?? DBNull.Value; cmd.Parameters.Add(pG);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Indexing rather than Add means a duplicate SubjectID row overwrites the earlier one
            // instead of throwing; the last row read wins.
            rules[r.GetInt32(0)] = new SubjectPrintRule(
                r.GetInt32(1) == 1,
                r.IsDBNull(2) ? null : r.GetInt32(2),
                r.IsDBNull(3) ? null : r.GetString(3));
        }
        return rules;
    }
}

/// <summary>What the rule for one subject on one paper says.</summary>
public sealed record SubjectPrintRule(bool IsVisible, int? SortOrder, string? CaptionAr);

/// <summary>Replace-all body for SaveAsync. Each request wipes the (DocKey, GradeID) tuple's
/// existing rows before inserting; using a delete-then-insert flow keeps the request shape
/// stateless (no client-side merging needed).</summary>
public sealed record SaveSubjectPrintRequest(string DocKey, int? GradeID, IReadOnlyList<SaveSubjectPrintRow> Rows);
public sealed record SaveSubjectPrintRow(int SubjectID, bool IsVisible, int? SortOrder, string? CaptionAr);
