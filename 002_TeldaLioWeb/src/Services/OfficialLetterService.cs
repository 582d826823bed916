/*
 * Stores and reads official letters in MySQL: letter templates, letters with their recipient
 * lists, and the yearly letter numbers. Each instance method opens its own connection from the
 * factory. SaveLetterAsync and SetStatusAsync run inside one transaction and call
 * ReserveNumberAsync within it, so a number is taken only when a letter becomes issued, and it is
 * rolled back with everything else if a later step throws. PreviewNextNumberAsync reads the same
 * counters without locking or writing. Letter HTML passes through SanitizeLetterHtml before it is
 * stored, and status and category strings are checked against fixed sets and stored in the sets'
 * own spelling.
 */
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Institutions;

namespace TeldaLio.Web.Services;

/// <summary>
/// مکاتبات رسمی: قالب‌های نامه، ثبت نامه‌ها، گیرندگان و شماره‌گذاری سالانه.
/// </summary>
public sealed class OfficialLetterService
{
    /// <summary>
    /// The only state the service keeps. Each call creates and disposes its own connection from
    /// this factory, so no connection stays open between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    public OfficialLetterService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    // ────────────────────────────────────────────────────────
    // سربرگ نامه — فقط خواندنی
    // ────────────────────────────────────────────────────────
    public async Task<LetterheadInfo> GetLetterheadAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Every field starts empty, so a failed or empty query leaves it blank. NullIfEmpty later
        // turns those blanks into null.
        string title = "";
        string header = "", director = "", logo = "",
               headerArBig = "", headerArSmall = "", footer = "";
        // The school row is read in its own try, so a failure here is only logged and the
        // letterhead is still built from the settings below. A NULL in either Arabic header column
        // makes GetString throw; the catch then keeps whatever fields were already set, such as
        // the title.
        try
        {
            await using var cmd = new MySqlCommand(
                "SELECT COALESCE(title,'دارالقرآن الکریم'), " +
                "letterhead_header_ar_big, letterhead_header_ar_small " +
                "FROM schools WHERE id=1 LIMIT 1",
                conn);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                title = r.GetString(0);
                headerArBig = r.GetString(1);
                headerArSmall = r.GetString(2);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[official_letter_ar_header_font_load]" + ex.Message);
        }

        // Each setting key is paired with a closure that writes into one of the locals above, so a
        // single loop fills all four fields.
        var settings = new (string Key, Action<string> Set)[]
        {
            ("letterhead_header", v => header = v),
            ("letterhead_director", v => director = v),
            ("letterhead_logo", v => logo = v),
            ("letterhead_footer", v => footer = v),
        };
        foreach (var (key, set) in settings)
        {
            // Each key is queried in its own try. A failing query or a missing row leaves only
            // that field empty and the other keys are still read.
            try
            {
                await using var cmd = new MySqlCommand(
                    "SELECT setting_value FROM app_settings WHERE setting_key=@k LIMIT 1",
                    conn);
                cmd.Parameters.AddWithValue("@k", key);
                var v = await cmd.ExecuteScalarAsync();
                if (v != null && v != DBNull.Value) set(v.ToString() ?? "");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[official_letter_setting] " + key + ": " + ex.Message);
            }
        }

        // The number format falls back to {N}/{Y} when the setting is absent or unreadable, the
        // same default that PreviewNextNumberAsync and ReserveNumberAsync use.
        var formatPattern = await GetSettingAsync(conn, "official_letter_number_format") ?? "{N}/{Y}";

        // A blank title falls back to the same fixed text as the COALESCE in the query; every
        // other blank field becomes null.
        return new LetterheadInfo(
            string.IsNullOrWhiteSpace(title) ? "دارالقرآن الکریم" : title,
            NullIfEmpty(header),
            NullIfEmpty(director),
            NullIfEmpty(logo),
            NullIfEmpty(headerArBig),
            NullIfEmpty(headerArSmall),
            NullIfEmpty(footer),
            formatPattern);
    }

    // ────────────────────────────────────────────────────────
    // قالب‌های نامه
    // ────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<LetterTemplateDto>> GetTemplatesAsync(
        string? category, bool activeOnly = true)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The WHERE 1=1 prefix lets each optional filter be appended as " AND ...". The clause
        // from InstitutionScope.Sql is always added for this table.
        var sql = "SELECT tpl_id, tpl_code, tpl_name, category, default_subject, default_recipient, " +
                  "default_body, active, notes, target_kind, sort_order, is_builtin, " +
                  "short_code, allow_multiple, design_key FROM letter_templates WHERE 1=1 AND " +
                  InstitutionScope.Sql("letter_templates");
        // The same condition adds the @cat parameter below, which keeps the placeholder and its
        // value in step.
        if (!string.IsNullOrWhiteSpace(category)) sql += " AND category=@cat";
        if (activeOnly) sql += " AND active=1";
        sql += " ORDER BY sort_order, tpl_name";
        await using var cmd = new MySqlCommand(sql, conn);
        if (!string.IsNullOrWhiteSpace(category)) cmd.Parameters.AddWithValue("@cat", category);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<LetterTemplateDto>();
        // Columns are read by ordinal, not in SELECT order: category (3) comes before tpl_name
        // (2), and allow_multiple (13) and sort_order (10) sit at their DTO positions. Any change
        // to the SELECT list must update these ordinals. Columns 1, 2, 3, 6 and 9 are read with
        // GetString without a NULL check.
        while (await r.ReadAsync())
            list.Add(new LetterTemplateDto(
                r.GetInt32(0), r.GetString(1), r.GetString(3), r.GetString(2),
                r.IsDBNull(4) ? null : r.GetString(4),
                r.GetString(6), r.GetString(9), r.GetInt32(13) == 1,
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(14) ? null : r.GetString(14),
                r.GetInt32(10), r.GetInt32(7) == 1,
                r.IsDBNull(12) ? null : r.GetString(12)));
        return list;
    }

    /// <summary>ویرایش متن‌های پیش‌فرض، طرح و کوتاهه یک قالب نامه.</summary>
    public async Task<int> SaveTemplateAsync(int templateId, string? subject,
        string? body, string? defaultRecipient, string? designKey, int userId,
        string? shortCode = null)
    {
        // کوتاهه: فقط حرف، رقم، «-»، «.» و «_»، حداکثر 20 نویسه؛ خالی → NULL
        string? code = shortCode?.Trim();
        // A null or whitespace-only short code skips validation. For example, " AB-1 " trims to
        // "AB-1" and passes, "A B" fails because of the space, and a 21-character code fails on
        // length. char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII ones.
        if (!string.IsNullOrEmpty(code))
        {
            if (code.Length > 20 || !code.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))
                throw new InvalidOperationException(
                    "کوتاهه‌ها فقط لندن انگلیسی، ارقام زنگاران، خط بنر، بازو و دورتر می‌باشند.");
        }
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // short_code فقط وقتی مقدار داده شده باشد تغییر می‌کند
        var sql = @"UPDATE letter_templates SET default_subject=@subject, default_body=@body,
                  default_recipient=@recipient, design_key=@design" +
                (shortCode == null ? "" : ", short_code=@sc") + @"
                WHERE tpl_id=@id";
        await using var cmd = new MySqlCommand(sql, conn);
        if (shortCode != null)
            cmd.Parameters.AddWithValue("@sc", string.IsNullOrEmpty(code) ? DBNull.Value : code);
        cmd.Parameters.AddWithValue("@subject", subject ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@body", body ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@recipient", defaultRecipient ?? (object)DBNull.Value);
        // A blank design key is stored as "classic", the same value GetLetterAsync falls back to
        // when a letter has no template design.
        cmd.Parameters.AddWithValue("@design", string.IsNullOrWhiteSpace(designKey) ? "classic" : designKey);
        cmd.Parameters.AddWithValue("@uid", userId);
        cmd.Parameters.AddWithValue("@id", templateId);
        return await cmd.ExecuteNonQueryAsync();
    }

    // ────────────────────────────────────────────────────────
    // لیست نامه‌ها (فیلتر نوع، وضعیت، قالب، بازه تاریخ و جستجو)
    // ────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<LetterListItem>> GetLettersAsync(
        string? category, string? status, int? templateId, DateTime? from, DateTime? to, string? q)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // recipient_count is a correlated subquery, so each listed letter carries its recipient
        // count without loading the recipient rows.
        var sql = @"SELECT l.letterID, l.letterNo, l.letterDate, l.category, l.subject, l.recipient,
                           t.tpl_name, l.status, l.has_paper_attachment,
                           (SELECT COUNT(*) FROM letter_recipients rc WHERE rc.letterID=l.letterID) AS recipient_count
                    FROM letters l LEFT JOIN letter_templates t ON t.tpl_id=l.tpl_id
                    WHERE 1=1";
        if (!string.IsNullOrWhiteSpace(category)) sql += " AND l.category=@cat";
        if (!string.IsNullOrWhiteSpace(status)) sql += " AND l.status=@st";
        if (templateId.HasValue) sql += " AND l.tpl_id=@tpl";
        // Both date bounds compare on DATE(letterDate) and both are inclusive. Setting from and to
        // to the same day returns every letter of that day, whatever its time.
        if (from.HasValue) sql += " AND DATE(l.letterDate) >= @from";
        if (to.HasValue) sql += " AND DATE(l.letterDate) <= @to";
        // The search term can match anywhere in the letter number, subject and recipient joined by
        // spaces. COALESCE stops a missing number from nulling the whole string, since MySQL's
        // CONCAT returns NULL when any argument is NULL.
        if (!string.IsNullOrWhiteSpace(q)) sql += " AND (CONCAT(COALESCE(l.letterNo,''),' ',l.subject,' ',l.recipient) LIKE @q)";
        // Results come newest first, with letterID breaking ties on the same date, and are capped
        // at 500 rows.
        sql += " ORDER BY l.letterDate DESC, l.letterID DESC LIMIT 500";
        await using var cmd = new MySqlCommand(sql, conn);
        if (!string.IsNullOrWhiteSpace(category)) cmd.Parameters.AddWithValue("@cat", category);
        if (!string.IsNullOrWhiteSpace(status)) cmd.Parameters.AddWithValue("@st", status);
        if (templateId.HasValue) cmd.Parameters.AddWithValue("@tpl", templateId.Value);
        if (from.HasValue) cmd.Parameters.AddWithValue("@from", from.Value.Date);
        if (to.HasValue) cmd.Parameters.AddWithValue("@to", to.Value.Date);
        // The term is trimmed and wrapped in % wildcards on both sides.
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", "%" + q.Trim() + "%");
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<LetterListItem>();
        // The ordinal mapping skips around again: tpl_name (6) comes before subject (4) in the
        // DTO, and has_paper_attachment is read as an int compared to 1.
        while (await r.ReadAsync())
            list.Add(new LetterListItem(
                r.GetInt32(0), r.IsDBNull(1) ? null : r.GetString(1),
                r.GetDateTime(2), r.GetString(3),
                r.IsDBNull(6) ? null : r.GetString(6),
                r.GetString(4), r.IsDBNull(5) ? null : r.GetString(5),
                r.GetString(7), r.GetInt32(8) == 1,
                r.GetInt32(9)));
        return list;
    }

    // ────────────────────────────────────────────────────────
    // جزئیات نامه + گیرندگان
    // ────────────────────────────────────────────────────────
    public async Task<LetterDetail?> GetLetterAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        {
            // d is filled inside the first using block so its reader is disposed before the
            // recipient query runs on the same connection. A MySQL connection allows only one open
            // reader at a time.
            LetterDetail? d;
            await using (var cmd = new MySqlCommand(
                @"SELECT l.letterID, l.letterNo, l.seqNo, l.shamsi_year, l.letterDate, l.tpl_id, l.category, l.subject,
                           l.recipient, l.body_text, l.list_mode, l.target_kind, l.status,
                           l.has_paper_attachment, l.paper_attachment_note, l.copy_to, l.notes, l.body_html,
                           COALESCE(t.design_key,'classic') AS design
                    FROM letters l LEFT JOIN letter_templates t ON t.tpl_id=l.tpl_id
                    WHERE l.letterID=@id LIMIT 1", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                await using var r = await cmd.ExecuteReaderAsync();
                // An unknown id returns null before the recipients are queried.
                if (!await r.ReadAsync()) return null;
                // The DTO takes design (18) right after body_text and list_mode (10) last, with
                // "none" when list_mode is NULL. Recipients starts empty and is filled in at the
                // end.
                d = new LetterDetail(
                    r.GetInt32(0), r.IsDBNull(1) ? null : r.GetString(1),
                    r.IsDBNull(2) ? null : r.GetInt32(2),
                    r.IsDBNull(3) ? null : r.GetInt32(3),
                    r.GetDateTime(4),
                    r.IsDBNull(5) ? null : r.GetInt32(5),
                    r.GetString(6),
                    r.IsDBNull(7) ? null : r.GetString(7),
                    r.IsDBNull(8) ? null : r.GetString(8),
                    r.IsDBNull(9) ? null : r.GetString(9),
                    r.GetString(18), r.GetString(11), r.GetString(12),
                    r.GetInt32(13) == 1,
                    r.IsDBNull(14) ? null : r.GetString(14),
                    r.IsDBNull(15) ? null : r.GetString(15),
                    r.IsDBNull(16) ? null : r.GetString(16),
                    Array.Empty<LetterRecipientDto>(),
                    r.IsDBNull(17) ? null : r.GetString(17),
                    r.IsDBNull(10) ? "none" : r.GetString(10));
            }
            var list = new List<LetterRecipientDto>();
            await using (var cmd = new MySqlCommand(
                "SELECT target_kind, entity_id, seq_no, member_name, detail1, detail2 FROM letter_recipients WHERE letterID=@id ORDER BY target_kind, seq_no", conn))
            {
                cmd.Parameters.AddWithValue("@id", id);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    list.Add(new LetterRecipientDto(
                        r.GetString(0),
                        r.IsDBNull(1) ? null : r.GetInt32(1),
                        r.GetInt32(2), r.GetString(3),
                        r.IsDBNull(4) ? null : r.GetString(4),
                        r.IsDBNull(5) ? null : r.GetString(5)));
            }
            // The with-expression gives a LetterDetail equal to d except for Recipients, which
            // holds the loaded rows ordered by target_kind, then seq_no.
            return d with { Recipients = list };
        }
    }

    // ────────────────────────────────────────────────────────
    // پیش‌نمایش شماره بعدی (فقط نمایش — شماره‌ای رزرو نمی‌شود)
    // ────────────────────────────────────────────────────────
    public async Task<string> PreviewNextNumberAsync(int? templateId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The preview uses the current numbering year from DateTimeYear, while ReserveNumberAsync
        // uses the letter's own date. Nothing is locked or written, so two previews can show the
        // same number and a later save can receive a different one.
        var year = DateTimeYear();
        var fmt = await GetSettingAsync(conn, "official_letter_number_format") ?? "{N}/{Y}";
        // The template's type code is looked up only when the format contains {T}; otherwise the
        // year-only counter is read.
        var type = UsesType(fmt) ? await TypeCodeAsync(conn, null, templateId) : "";
        var next = await PeekSeqAsync(conn, year, type);
        return FormatNumber(fmt, next, year, type);
    }

    // ────────────────────────────────────────────────────────
    // ذخیره نامه (ایجاد/ویرایش)
    // ────────────────────────────────────────────────────────
    public async Task<int> SaveLetterAsync(SaveLetterRequest req, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // All writes, including any number reservation, share tx. The catch rolls back, so a
        // failed recipient insert also undoes the increment of the sequence counter.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // A blank status means "pending". Any other value must be in AllowedStatuses, compared
            // without regard to case, and is then replaced by the set's own spelling, so "ISSUED"
            // is stored as "issued".
            var targetStatus =
                string.IsNullOrWhiteSpace(req.Status) ? "pending" : req.Status.Trim();
            if (!AllowedStatuses.Contains(targetStatus))
                throw new InvalidOperationException("وضعیت نامه نام درست است.");
            targetStatus = AllowedStatuses.First(x => string.Equals(x, targetStatus, StringComparison.OrdinalIgnoreCase));

            // شماره فقط هنگام صدور (issued) گرفته می‌شود
            string? letterNo = null;
            int? seqNo = null, shamsiYear = null;
            var issuedType = "";
            var willIssue = targetStatus == "issued";

            // A letter cannot be saved straight into "cancelled" here; that state is set only
            // through SetStatusAsync.
            if (targetStatus == "cancelled")
                throw new InvalidOperationException("نامه لغو شده بدون نمبره‌رخم ممکن نمی‌باشد.");

            int letterId;
            // A null LetterID creates a new letter; otherwise the existing row is updated.
            if (req.LetterID == null)
            {
                if (willIssue)
                {
                    // A new letter gets a number only when it is saved as issued. The reservation
                    // runs in tx, so it is undone if the insert fails.
                    var rsv = await ReserveNumberAsync(conn, tx, req.LetterDate, req.TemplateID);
                    letterNo = rsv.No; seqNo = rsv.Seq; shamsiYear = rsv.Year; issuedType = rsv.Type;
                }
                // The INSERT and SELECT LAST_INSERT_ID() run as one batch. ExecuteScalarAsync
                // returns the new id from the SELECT, because the INSERT produces no result set.
                await using var ins = new MySqlCommand(
                    @"INSERT INTO letters(letterNo,seqNo,shamsi_year,letterDate,tpl_id,category,subject,recipient,
                          body_text,body_html,list_mode,target_kind,status,
                          has_paper_attachment,paper_attachment_note,copy_to,notes,created_by,updated_by,issued_type)
                      VALUES(@no,@seq,@yr,@date,@tpl,@cat,@subject,@recipient,@btxt,@bhtml,@lm,@tk,@st,
                          @hap,@note,@copy,@notes,@uid,@uid,@itype);
                      SELECT LAST_INSERT_ID();", conn, tx);
                BindLetter(ins, req, letterNo, seqNo, shamsiYear, targetStatus, userId);
                // BindLetter adds @no, @seq and @yr only when there is a number. For a draft they
                // are bound to NULL here, because the INSERT always names them.
                if (letterNo == null)
                {
                    ins.Parameters.AddWithValue("@no", DBNull.Value);
                    ins.Parameters.AddWithValue("@seq", DBNull.Value);
                    ins.Parameters.AddWithValue("@yr", DBNull.Value);
                }
                // issued_type is "" for a draft and the reserved type code for an issued letter.
                ins.Parameters.AddWithValue("@itype", issuedType);
                letterId = Convert.ToInt32(await ins.ExecuteScalarAsync());
            }
            else
            {
                letterId = req.LetterID.Value;
                string? existingNo;
                string origStatus;
                DateTime dbDate;
                // The current row is read inside tx before any change, so the status, number and
                // date checks below see the row that is about to be updated.
                await using (var cur = new MySqlCommand(
                    "SELECT letterNo, status, letterDate FROM letters WHERE letterID=@id", conn, tx))
                {
                    cur.Parameters.AddWithValue("@id", letterId);
                    await using var r = await cur.ExecuteReaderAsync();
                    if (!await r.ReadAsync()) throw new InvalidOperationException("نامه نام وجود ندارد.");
                    // A whitespace-only letterNo counts as no number.
                    existingNo = r.IsDBNull(0) || string.IsNullOrWhiteSpace(r.GetString(0)) ? null : r.GetString(0);
                    origStatus = r.GetString(1);
                    dbDate = r.GetDateTime(2).Date;
                }

                // A cancelled letter cannot be edited in any way.
                if (origStatus == "cancelled")
                    throw new InvalidOperationException("نامه لغو شده قادر نیست ویرایش شود — قبل HISTORY ثبت شده.");
                // نامه شماره‌دار به پیش‌نویس برنمی‌گردد
                if (existingNo != null && targetStatus == "pending")
                    targetStatus = origStatus == "pending" ? "issued" : origStatus;

                // The number's year was taken from this date, so a numbered letter's date may not
                // change. Only the date part is compared, so a different time on the same day is
                // accepted.
                if (existingNo != null && req.LetterDate.Date != dbDate)
                    throw new InvalidOperationException($"این نامه نمبره دار '{existingNo}' نگرفته است و تاریخ آن قابل تغییر نیست (قبل از صدور تاریخ درست را بدهید: {dbDate:yyyy/MM/dd}).");

                // A number is reserved only for a letter that has none yet. An already numbered
                // letter keeps its number, and the UPDATE leaves those columns alone.
                if (willIssue && existingNo == null)
                {
                    var rsv = await ReserveNumberAsync(conn, tx, req.LetterDate, req.TemplateID);
                    letterNo = rsv.No; seqNo = rsv.Seq; shamsiYear = rsv.Year; issuedType = rsv.Type;
                }

                // The number columns join the SET list only when a number was just reserved, which
                // matches BindLetter adding @no, @seq and @yr only in that case.
                var upSql = letterNo != null ? ", letterNo=@no, seqNo=@seq, shamsi_year=@yr, issued_type=@itype" : "";
                await using (var cmd = new MySqlCommand(
                    @"UPDATE letters SET letterDate=@date, tpl_id=@tpl, category=@cat, subject=@subject,
                            recipient=@recipient, body_text=@btxt, body_html=@bhtml, list_mode=@lm,
                            target_kind=@tk, status=@st, has_paper_attachment=@hap,
                            paper_attachment_note=@note, copy_to=@copy, notes=@notes, updated_by=@uid" + upSql + @"
                      WHERE letterID=@id", conn, tx))
                {
                    BindLetter(cmd, req, letterNo, seqNo, shamsiYear, targetStatus, userId);
                    if (letterNo != null)
                        cmd.Parameters.AddWithValue("@itype", issuedType);
                    cmd.Parameters.AddWithValue("@id", letterId);
                    await cmd.ExecuteNonQueryAsync();
                }

                // Recipients are replaced as a whole: every existing row for the letter is deleted
                // and the request's list is inserted below. An edit with null Recipients therefore
                // leaves the letter with none.
                await using var del = new MySqlCommand("DELETE FROM letter_recipients WHERE letterID=@id", conn, tx);
                del.Parameters.AddWithValue("@id", letterId);
                await del.ExecuteNonQueryAsync();
            }

            // گیرندگان
            if (req.Recipients != null)
            {
                // i is the 1-based position in the request list. A recipient without a positive
                // SeqNo gets its position; for example, the third entry with SeqNo 0 is stored
                // with seq_no 3.
                int i = 1;
                foreach (var d in req.Recipients)
                {
                    await using var ins = new MySqlCommand(
                        @"INSERT INTO letter_recipients(letterID,target_kind,entity_id,seq_no,member_name,detail1,detail2)
                          VALUES(@lid,@tk,@eid,@seq,@name,@d1,@d2)", conn, tx);
                    ins.Parameters.AddWithValue("@lid", letterId);
                    // A blank EntityType is stored as "internal", and a null Name is stored as an
                    // empty string.
                    ins.Parameters.AddWithValue("@tk", string.IsNullOrWhiteSpace(d.EntityType) ? "internal" : d.EntityType);
                    ins.Parameters.AddWithValue("@eid", d.EntityID ?? (object)DBNull.Value);
                    ins.Parameters.AddWithValue("@seq", d.SeqNo > 0 ? d.SeqNo : i);
                    ins.Parameters.AddWithValue("@name", d.Name ?? "");
                    ins.Parameters.AddWithValue("@d1", d.Detail1 ?? (object)DBNull.Value);
                    ins.Parameters.AddWithValue("@d2", d.Detail2 ?? (object)DBNull.Value);
                    await ins.ExecuteNonQueryAsync();
                    i++;
                }
            }
            // The commit happens only after the letter row and all of its recipients are written.
            await tx.CommitAsync();
            return letterId;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    // ────────────────────────────────────────────────────────
    // تغییر وضعیت (مثلاً cancelled/returned/issued)
    // ────────────────────────────────────────────────────────
    public async Task SetStatusAsync(int id, string status, int userId)
    {
        // A null status is tested as "" and rejected. A valid status is replaced with the set's
        // lowercase spelling, so the comparisons below can use ==.
        if (!AllowedStatuses.Contains(status ?? ""))
            throw new InvalidOperationException("وضعیت نامه نام درست است.");
        status = AllowedStatuses.First(x => string.Equals(x, status, StringComparison.OrdinalIgnoreCase));
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // The number, date, template and status are read inside the transaction, so the checks
            // and the update work on the same row.
            string? currentNo = null;
            DateTime letterDate = DateTime.Today;
            int? templateId = null;
            string currentStatus = "pending";
            await using (var cur = new MySqlCommand(
                "SELECT letterNo, letterDate, tpl_id, status FROM letters WHERE letterID=@id", conn, tx))
            {
                cur.Parameters.AddWithValue("@id", id);
                await using var r = await cur.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("نامه نام وجود ندارد.");
                currentNo = r.IsDBNull(0) ? null : r.GetString(0);
                letterDate = r.GetDateTime(1);
                templateId = r.IsDBNull(2) ? null : r.GetInt32(2);
                currentStatus = r.GetString(3);
            }
            // Three rules follow: a numbered letter cannot go back to "pending", a cancelled
            // letter can only be set to "cancelled" again, and only a numbered letter can be
            // cancelled.
            if (status == "pending" && !string.IsNullOrWhiteSpace(currentNo))
                throw new InvalidOperationException("نامه نمبره دار گرفته است — به وضعیت «مکاتبه» ppb برگردید.");
            if (string.Equals(currentStatus, "cancelled", StringComparison.OrdinalIgnoreCase) && status != "cancelled")
                throw new InvalidOperationException("لغو نامه قادر نمی‌شود — نامه لغو شده دارای شماره نشت ثبت شده و می‌خورد.");
            if (status == "cancelled" && string.IsNullOrWhiteSpace(currentNo))
                throw new InvalidOperationException("برای لغو نامه بدون نمبره‌رختم، موقت از طریق ویرایش (صرفا مثلی وود نمپ) و یا وضعیت Returned ponio می داره.");

            var numberSql = "";
            string? assignedNo = null;
            int seq = 0, yr = 0;
            var assignedType = "";
            // Moving to "issued" reserves a number only when the letter has none. The year comes
            // from the stored letterDate and the type code from the stored template.
            if (status == "issued" && string.IsNullOrWhiteSpace(currentNo))
            {
                var rsv = await ReserveNumberAsync(conn, tx, letterDate, templateId);
                // ReserveNumberAsync sets Seq and Year on both of its return paths, so .Value does
                // not throw here.
                assignedNo = rsv.No; seq = rsv.Seq.Value; yr = rsv.Year.Value; assignedType = rsv.Type;
                numberSql = ", letterNo=@no, seqNo=@seq, shamsi_year=@yr, issued_type=@itype";
            }

            await using var cmd = new MySqlCommand(
                @"UPDATE letters SET status=@st" + numberSql + @"
                  WHERE letterID=@id", conn, tx);
            // The four number parameters are bound only when numberSql has added their
            // placeholders to the UPDATE.
            if (assignedNo != null)
            {
                cmd.Parameters.AddWithValue("@no", assignedNo);
                cmd.Parameters.AddWithValue("@seq", seq);
                cmd.Parameters.AddWithValue("@yr", yr);
                cmd.Parameters.AddWithValue("@itype", assignedType);
            }
            cmd.Parameters.AddWithValue("@st", status);
            cmd.Parameters.AddWithValue("@uid", userId);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    // ────────────────────────────────────────────────────────
    // حذف نامه (فقط پیش‌نویس بدون شماره)
    // ────────────────────────────────────────────────────────
    public async Task DeleteLetterAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The existence and draft checks run on the plain connection before the transaction. Only
        // a "pending" letter without a number may be deleted.
        await using (var chk = new MySqlCommand("SELECT status, letterNo FROM letters WHERE letterID=@id", conn))
        {
            chk.Parameters.AddWithValue("@id", id);
            string? st = null, no = null;
            await using (var r = await chk.ExecuteReaderAsync())
            {
                // A missing row leaves st null, which is reported as "not found" below.
                if (await r.ReadAsync()) { st = r.GetString(0); no = r.IsDBNull(1) ? null : r.GetString(1); }
            }
            if (st == null) throw new InvalidOperationException("نامه نام وجود ندارد.");
            // The status test ignores case, and a whitespace-only letterNo counts as no number.
            if (!string.Equals(st, "pending", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(no))
                throw new InvalidOperationException("فقط نامه‌های بنمبره‌رخم و پیش‌نویس قبل حذف نمی‌باشند. — تکراپا ماندگار نموند نمی‌ست.");
        }
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            await using (var chk = new MySqlCommand("DELETE FROM letters WHERE letterID=@id", conn, tx))
            {
                chk.Parameters.AddWithValue("@id", id);
                // If the DELETE removes no row, the exception rolls back the transaction through
                // the catch.
                if (await chk.ExecuteNonQueryAsync() == 0)
                    throw new InvalidOperationException("حذف نامه صورت قادر نی شد (در حال بسته دام دار تیشن نامه متصل نجیا).");
            }
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    // ────────────────────────────────────────────────────────
    // جستجوی گیرنده
    // ────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<LetterRecipientSuggestion>> SearchRecipientsAsync(
        string kind, string? q, int limit = 25)
    {
        // A term shorter than two characters after trimming returns an empty list without touching
        // the database.
        var term = (q ?? "").Trim();
        if (term.Length < 2) return Array.Empty<LetterRecipientSuggestion>();
        // limit is clamped to 1..50 and then written into the SQL text; being an int, it carries
        // no SQL.
        limit = Math.Clamp(limit, 1, 50);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        string sql;
        // The kind "incoming", in any case, searches letter_inc_temporary by name or phone; any
        // other kind searches members with status 0.
        if (string.Equals(kind, "incoming", StringComparison.OrdinalIgnoreCase))
        {
            // In this query the third column is always "" and the phone fills the fourth.
            sql = @"SELECT id, name, '', phone FROM letter_inc_temporary
                    WHERE name LIKE @q OR phone LIKE @q OR " + ArabicSearch.SqlNormalized("name") + @" LIKE @qe
                    ORDER BY id LIMIT " + limit;
        }
        else
        {
            sql = @"SELECT memberID, name, '', '' FROM members
                    WHERE status=0
                      AND (name LIKE @q OR family LIKE @q OR fatherName LIKE @q OR tazkira LIKE @q OR name_ere LIKE @qe OR family_ere LIKE @qe OR fatherName_ere LIKE @qe)
                    ORDER BY name LIMIT " + limit;
        }
        await using var cmd = new MySqlCommand(sql, conn);
        // @q matches the raw term anywhere. @qe holds the term after ArabicSearch.Normalize and is
        // compared with the normalized name expression or the members' *_ere columns.
        cmd.Parameters.AddWithValue("@q", "%" + term + "%");
        cmd.Parameters.AddWithValue("@qe", "%" + ArabicSearch.Normalize(term) + "%");
        var list = new List<LetterRecipientSuggestion>();
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
                list.Add(new LetterRecipientSuggestion(
                    r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1),
                    r.IsDBNull(2) ? "" : r.GetString(2),
                    r.IsDBNull(3) ? "" : r.GetString(3)));
        }
        return list;
    }

    // ────────────────────────────────────────────────────────
    // کمکی‌های شماره‌گذاری — داخل همان تراکنش صدا می‌شوند
    // ────────────────────────────────────────────────────────
    private static async Task<int> ReserveSeqAsync(MySqlConnection conn, int year,
        MySqlTransaction tx)
    {
        // Takes the next number from the year-only counter. INSERT IGNORE makes sure the row
        // exists without failing when it already does. SELECT ... FOR UPDATE locks that row until
        // tx ends, so concurrent reservations wait, and the incremented value is written back. For
        // example, last_seq 41 yields and stores 42.
        await using var ensure = new MySqlCommand(
            "INSERT IGNORE INTO letter_sequences(shamsi_year,last_seq) VALUES(@yr,0)", conn, tx);
        ensure.Parameters.AddWithValue("@yr", year);
        await ensure.ExecuteNonQueryAsync();

        await using var cmd = new MySqlCommand(
            "SELECT last_seq FROM letter_sequences WHERE shamsi_year=@yr FOR UPDATE", conn, tx);
        cmd.Parameters.AddWithValue("@yr", year);
        // If no row came back, the null is read as 0, so the first number of a year is 1.
        var last = Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0);
        var next = last + 1;
        await using var upd = new MySqlCommand(
            "UPDATE letter_sequences SET last_seq=@nx WHERE shamsi_year=@yr", conn, tx);
        upd.Parameters.AddWithValue("@nx", next);
        upd.Parameters.AddWithValue("@yr", year);
        await upd.ExecuteNonQueryAsync();
        return next;
    }

    /// <summary>شماره بعدی بدون رزرو (فقط برای نمایش).</summary>
    private static async Task<int> PeekSeqAsync(MySqlConnection conn, int year, string type = "")
    {
        // Reads last_seq+1 without locking or writing and returns 1 when no counter row exists
        // yet. A non-empty type adds a term_code filter, so each type code is read from its own
        // counter.
        await using var cmd = new MySqlCommand(type.Length == 0
            ? "SELECT last_seq+1 FROM letter_sequences WHERE shamsi_year=@yr"
            : "SELECT last_seq+1 FROM letter_sequences WHERE shamsi_year=@yr AND term_code=@tc",
            conn);
        cmd.Parameters.AddWithValue("@yr", year);
        if (type.Length > 0) cmd.Parameters.AddWithValue("@tc", type);
        var v = await cmd.ExecuteScalarAsync();
        return v == null || v == DBNull.Value ? 1 : Convert.ToInt32(v);
    }

    /// <summary>رزرو شماره بعدی داخل تراکنش جاری.</summary>
    private static async Task<(string No, int? Seq, int? Year, string Type)> ReserveNumberAsync(
        MySqlConnection conn, MySqlTransaction tx, DateTime letterDate, int? templateId)
    {
        // The year comes from the letter date, or from DateTimeYear when the date is default.
        // Without {T} the year-only counter is used. With {T}, a separate row per year and type
        // code is created, locked, incremented and written back in the same way. For example,
        // format {T}-{N}/{Y} with type AB and last_seq 7 gives AB-8/ followed by the year.
        var year = NumberingYearFor(letterDate);
        // The format is read with tx because MySqlConnector rejects a command that lacks the
        // connection's active transaction, and GetSettingAsync would then silently return null.
        var fmt = await GetSettingAsync(conn, "official_letter_number_format", tx) ?? "{N}/{Y}";
        if (!UsesType(fmt))
        {
            var seq = await ReserveSeqAsync(conn, year, tx);
            return (FormatNumber(fmt, seq, year, ""), seq, year, "");
        }
        // شمارنده جداگانه برای هر کد قالب
        var type = await TypeCodeAsync(conn, tx, templateId);
        await using (var b = new MySqlCommand(
            "INSERT IGNORE INTO letter_sequences(shamsi_year,term_code,last_seq) VALUES(@yr,@tc,0)", conn, tx))
        {
            b.Parameters.AddWithValue("@yr", year);
            b.Parameters.AddWithValue("@tc", type);
            await b.ExecuteNonQueryAsync();
        }
        int last;
        await using (var c = new MySqlCommand(
            "SELECT last_seq FROM letter_sequences WHERE shamsi_year=@yr AND term_code=@tc FOR UPDATE", conn, tx))
        {
            c.Parameters.AddWithValue("@yr", year);
            c.Parameters.AddWithValue("@tc", type);
            last = Convert.ToInt32(await c.ExecuteScalarAsync() ?? 0);
        }
        var next = last + 1;
        await using (var u = new MySqlCommand(
            "UPDATE letter_sequences SET last_seq=@nx WHERE shamsi_year=@yr AND term_code=@tc", conn, tx))
        {
            u.Parameters.AddWithValue("@nx", next);
            u.Parameters.AddWithValue("@yr", year);
            u.Parameters.AddWithValue("@tc", type);
            await u.ExecuteNonQueryAsync();
        }
        return (FormatNumber(fmt, next, year, type), next, year, type);
    }

    /// <summary>
    /// Finds {T} in any case, matching the case-insensitive replacement in FormatNumber; {N} and
    /// {Y} are replaced only in exactly that case.
    /// </summary>
    private static bool UsesType(string fmt) =>
        fmt.Contains("{T}", StringComparison.OrdinalIgnoreCase);

    /// <summary>کد نوع برای {T}: کوتاهه قالب، یا مقدار پیش‌فرض.</summary>
    private static async Task<string> TypeCodeAsync(MySqlConnection conn,
        MySqlTransaction? tx, int? templateId)
    {
        // A missing or non-positive template id, an unknown template and a blank short_code all
        // give the default "s". Longer codes are cut to 20 characters, the same limit
        // SaveTemplateAsync enforces.
        if (templateId == null || templateId <= 0) return "s";
        await using var cmd = new MySqlCommand(
            "SELECT short_code FROM letter_templates WHERE tpl_id=@id", conn, tx);
        cmd.Parameters.AddWithValue("@id", templateId.Value);
        var raw = (await cmd.ExecuteScalarAsync())?.ToString()?.Trim();
        if (string.IsNullOrEmpty(raw)) return "s";
        return raw.Length > 20 ? raw[..20] : raw;
    }

    /// <summary>
    /// Returns the setting's text, or null when the key is absent, the value is NULL or the query
    /// throws, and callers then apply their own default. tx must be passed whenever the connection
    /// has an open transaction.
    /// </summary>
    private static async Task<string?> GetSettingAsync(MySqlConnection conn, string key,
        MySqlTransaction? tx = null)
    {
        try
        {
            await using var cmd = new MySqlCommand(
                "SELECT setting_value FROM app_settings WHERE setting_key=@k", conn, tx);
            cmd.Parameters.AddWithValue("@k", key);
            var v = await cmd.ExecuteScalarAsync();
            return v == null || v == DBNull.Value ? null : v.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fills the number format. For example, "{N}/{Y}" with seq 12 gives "12/" followed by the
    /// year. A null format falls back to "{N}/{Y}", and an empty type simply removes {T}.
    /// </summary>
    private static string FormatNumber(string fmt, int seq, int year, string type = "") =>
        (fmt ?? "{N}/{Y}")
            .Replace("{N}", seq.ToString())
            .Replace("{Y}", year.ToString())
            .Replace("{T}", type, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The year of the current UTC time shifted forward by three hours. It is used for previews and
    /// for letters saved with a default date.
    /// </summary>
    private static int DateTimeYear() => DateTime.UtcNow.AddHours(3).Year;

    /// <summary>
    /// A default DateTime counts as no date.
    /// </summary>
    private static int NumberingYearFor(DateTime letterDate) =>
        letterDate == default ? DateTimeYear() : letterDate.Year;

    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;

    private static void BindLetter(MySqlCommand c, SaveLetterRequest req, string? no,
        int? seq, int? yr, string status, int userId)
    {
        if (no != null)
        {
            c.Parameters.AddWithValue("@no", no);
            c.Parameters.AddWithValue("@seq", seq ?? (object)DBNull.Value);
            c.Parameters.AddWithValue("@yr", yr ?? (object)DBNull.Value);
        }
        c.Parameters.AddWithValue("@date", req.LetterDate.Date);
        c.Parameters.AddWithValue("@tpl", req.TemplateID ?? (object)DBNull.Value);
        c.Parameters.AddWithValue("@cat", NormalizeCategory(req.Category));
        c.Parameters.AddWithValue("@subject", req.Subject ?? (object)DBNull.Value);
        c.Parameters.AddWithValue("@recipient", req.Recipient ?? (object)DBNull.Value);
        c.Parameters.AddWithValue("@btxt", req.BodyText ?? (object)DBNull.Value);
        c.Parameters.AddWithValue("@bhtml", (object?)SanitizeLetterHtml(req.BodyHtml) ?? DBNull.Value);
        // List mode keeps only an exact "members" or "free"; any other value, including null,
        // becomes "none".
        c.Parameters.AddWithValue("@lm", req.ListMode == "members" || req.ListMode == "free" ? req.ListMode : "none");
        c.Parameters.AddWithValue("@design", string.IsNullOrWhiteSpace(req.DesignKey) ? "classic" : req.DesignKey);
        c.Parameters.AddWithValue("@tk", string.IsNullOrWhiteSpace(req.TargetKind) ? "none" : req.TargetKind);
        c.Parameters.AddWithValue("@st", status);
        // Only an explicit false stores 0; null is stored as 1.
        c.Parameters.AddWithValue("@hap", req.HasPaperAttachment != false ? 1 : 0); // default true
        c.Parameters.AddWithValue("@note", req.PaperAttachmentNote ?? (object)DBNull.Value);
        c.Parameters.AddWithValue("@copy", req.CopyTo ?? (object)DBNull.Value);
        c.Parameters.AddWithValue("@notes", req.Notes ?? (object)DBNull.Value);
        c.Parameters.AddWithValue("@uid", userId);
    }

    /// <summary>
    /// A blank or unknown category becomes "outgoing". A known one is trimmed and replaced with the
    /// set's spelling, so " Incoming " is stored as "incoming".
    /// </summary>
    private static string NormalizeCategory(string? category) =>
        string.IsNullOrWhiteSpace(category) || !AllowedCategories.Contains(category.Trim())
            ? "outgoing"
            : AllowedCategories.First(c => string.Equals(c, category.Trim(), StringComparison.OrdinalIgnoreCase));

    // ────────────────────────────────────────────────────────
    // پاک‌سازی HTML نامه (allowlist تگ‌ها و ویژگی‌ها)؛
    // محتوای فقط‌خالی مثل "<p>&nbsp;</p>" به NULL تبدیل می‌شود.
    // ────────────────────────────────────────────────────────
    public static string? SanitizeLetterHtml(string? html)
    {
        // Blank input gives null, and longer input is cut to 200000 characters before scanning.
        if (string.IsNullOrWhiteSpace(html)) return null;
        if (html.Length > 200000) html = html.Substring(0, 200000);
        // The output is rebuilt token by token: text between tags is copied unchanged, and each
        // tag is either escaped or rewritten. pos marks the end of the last tag handled.
        var sb = new StringBuilder(html.Length);
        var pos = 0;
        // TagToken finds each "<name ...>" or "</name>" candidate in order, and the text before
        // each match is appended first.
        foreach (Match token in TagToken.Matches(html))
        {
            sb.Append(html, pos, token.Index - pos);
            pos = token.Index + token.Length;
            var tag = TagParse.Match(token.Value);
            // A tag missing from AllowedTags is not removed but kept as visible escaped text; for
            // example, "<script>" becomes "&lt;script&gt;".
            if (!tag.Success || !AllowedTags.Contains(tag.Groups[2].Value))
            {
                // Escaping & first matters. Doing it after < and > would double-escape them into
                // &amp;lt; and &amp;gt;.
                sb.Append(token.Value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
                continue;
            }
            var name = tag.Groups[2].Value.ToLowerInvariant();
            // A closing tag is rewritten as just "</name>", dropping anything that followed the
            // name.
            if (tag.Groups[1].Value == "/")
            {
                sb.Append("</").Append(name).Append('>');
                continue;
            }
            // An opening tag is rebuilt from its lowercased name and the attributes accepted
            // below; every other attribute is dropped.
            var open = new StringBuilder("<").Append(name);
            foreach (Match attr in AttrParse.Matches(tag.Groups[3].Value))
            {
                var attrName = attr.Groups[1].Value.ToLowerInvariant();
                // The value comes from whichever AttrParse group matched: double-quoted,
                // single-quoted or unquoted.
                var value = attr.Groups[3].Success ? attr.Groups[3].Value
                    : attr.Groups[4].Success ? attr.Groups[4].Value
                    : attr.Groups[5].Value;
                switch (attrName)
                {
                    case "style":
                    {
                        var props = new List<string>();
                        // Each declaration is split at its first ':' and kept only when the
                        // property is allowed and the value passes StyleValue. For example,
                        // "color:red; position:absolute" keeps only "color:red".
                        foreach (var decl in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        {
                            var parts = decl.Split(':', 2);
                            if (parts.Length == 2 && AllowedStyleProps.Contains(parts[0].Trim()) && StyleValue.IsMatch(parts[1].Trim()))
                                props.Add(parts[0].Trim().ToLowerInvariant() + ":" + parts[1].Trim());
                        }
                        if (props.Count > 0)
                            open.Append(" style=\"").Append(string.Join(';', props)).Append('"');
                        break;
                    }
                    case "colspan":
                    case "rowspan":
                        // A span is kept only on td or th and only from 1 to 20. The parsed
                        // integer is written back, so "3" stays 3 while "0" or "21" is dropped.
                        if ((name == "td" || name == "th") && int.TryParse(value, out var span) && span > 0 && span <= 20)
                            open.Append(' ').Append(attrName).Append("=\"").Append(span).Append('"');
                        break;
                    case "dir":
                        // Only an exact lowercase "rtl" or "ltr" is kept.
                        if (value == "rtl" || value == "ltr")
                            open.Append(" dir=\"").Append(value).Append('"');
                        break;
                }
            }
            // Self-closing input such as "<br/>" comes out as "<br>", because "/" matches no
            // attribute.
            sb.Append(open).Append('>');
        }
        // Any text after the last tag is appended here; without this the tail of the letter would
        // be lost. A tag left without its closing ">" can only stand here; its "<" is escaped.
        sb.Append(Regex.Replace(html.Substring(pos), "<(?=/?[a-zA-Z])", "&lt;"));
        var result = sb.ToString().Trim();
        // Emptiness is judged after removing every tag and &nbsp;. For example,
        // "<p>&nbsp;</p><br>" becomes NULL, while the stored result itself keeps its markup.
        return string.IsNullOrWhiteSpace(Regex.Replace(result, @"<[^>]*>|&nbsp;", "").Trim()) ? null : result;
    }

    public async Task<IReadOnlyList<LetterRecipientSuggestion>> BulkStudentsAsync(
        int? yearId, int? classId, int? sectionId, string? status)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(@"
            SELECT m.memberID, m.name, s.section_name, c.class_name
            FROM members m
            JOIN class_year_students cy ON cy.memberID=m.memberID
            JOIN school_classes c ON c.class_id=cy.class_id
            JOIN class_sections s ON s.section_id=cy.section_id
            WHERE m.member_type='student' AND m.status=0 AND cy.class_year_id=@y
              AND (@c IS NULL OR cy.class_id=@c)
              AND (@s IS NULL OR cy.section_id=@s)
              AND (@st IS NULL OR m.student_status=@st)
            ORDER BY c.sort_order, s.sort_order, m.name", conn);
        cmd.Parameters.AddWithValue("@y", yearId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@c", classId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@s", sectionId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@st", string.IsNullOrWhiteSpace(status) ? DBNull.Value : status.Trim());
        var list = new List<LetterRecipientSuggestion>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new LetterRecipientSuggestion(
                r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        return list;
    }

    /// <summary>
    /// The statuses a letter may take. The case-insensitive comparer accepts input in any case, and
    /// callers then store the set's own lowercase spelling.
    /// </summary>
    private static readonly HashSet<string> AllowedStatuses =
        new(StringComparer.OrdinalIgnoreCase) { "pending", "issued", "returned", "cancelled" };
    /// <summary>
    /// The accepted letter categories; NormalizeCategory maps anything else to "outgoing".
    /// </summary>
    private static readonly HashSet<string> AllowedCategories =
        new(StringComparer.OrdinalIgnoreCase) { "incoming", "internal", "outgoing" };

    /// <summary>
    /// Tags that SanitizeLetterHtml keeps as markup; all other tags are escaped into text.
    /// </summary>
    private static readonly HashSet<string> AllowedTags =
        new(StringComparer.OrdinalIgnoreCase)
        { "p", "br", "b", "strong", "i", "em", "u", "s", "span", "div", "h1", "h2", "h3",
          "h4", "ol", "ul", "li", "table", "thead", "tbody", "tr", "hr", "td", "th" };
    /// <summary>
    /// CSS properties kept in style attributes; any other declaration is dropped.
    /// </summary>
    private static readonly HashSet<string> AllowedStyleProps =
        new(StringComparer.OrdinalIgnoreCase)
        { "color", "background-color", "text-align", "font-weight", "font-style",
          "text-decoration", "direction", "font-size", "font-family", "margin", "padding",
          "width" };

    /// <summary>
    /// Matches one tag token, opening or closing: group 1 is the slash, group 2 the name, and group
    /// 3 the rest up to the first '&gt;'.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TagToken =
        new(@"<\s*(/)?\s*([a-zA-Z][a-zA-Z0-9]*)([^>]*)>",
            System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// The same pattern anchored to a whole token. SanitizeLetterHtml applies it to each TagToken
    /// match to read the slash, the name and the attribute text.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TagParse =
        new(@"^<\s*(/?)\s*([a-zA-Z][a-zA-Z0-9]*)([^>]*)>$",
            System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// An attribute name followed by a value in double quotes (group 3), single quotes (group 4) or
    /// unquoted (group 5). An attribute without a value is not matched and is therefore dropped.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AttrParse =
        new(@"(\w[\w-]*)\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))",
            System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// A style value must be non-empty and may not contain ';', braces, double quotes or angle
    /// brackets.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex StyleValue =
        new(@"^[^;{}""<>]+$", System.Text.RegularExpressions.RegexOptions.Compiled);
}
