/*
 * Sends school notifications to the mobile number stored on a student and records every attempt in
 * notification_log. Each trigger loads all sms_settings rows into a case-insensitive dictionary
 * and checks its enable flag. It then picks the target students, fills a text template and passes
 * each message to LogAndSendAsync on one shared open connection. LogAndSendAsync picks SMS or
 * WhatsApp from the settings, calls the dispatch service, and writes one log row whatever the
 * outcome. GetLogAsync reads those rows back filtered and paged, and the settings methods read and
 * upsert the key/value pairs that drive the triggers.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.School;

namespace TeldaLio.Web.Services;

public sealed class NotificationService
{
    private readonly MelroliaConnectionFactory _db;
    private readonly NotificationDispatchService _dispatch;
    private readonly ILogger<NotificationService> _log;

    public NotificationService(MelroliaConnectionFactory db, NotificationDispatchService dispatch, ILogger<NotificationService> log)
    {
        _db = db;
        _dispatch = dispatch;
        _log = log;
    }

    /// <summary>
    /// The screen key wins whenever it exists, even with a value other than "1"; the legacy key is
    /// consulted only when the screen key is absent. Example: screen "0" and legacy "1" gives
    /// false, while a missing screen key and legacy "1" gives true.
    /// </summary>
    private static bool Enabled(Dictionary<string, string> s, string screenKey, string legacyKey) =>
        s.TryGetValue(screenKey, out var v) ? v == "1" : s.GetValueOrDefault(legacyKey) == "1";

    /// <summary>
    /// A value of exactly "1" under the channel key selects WhatsApp; a missing key or any other
    /// value falls back to SMS.
    /// </summary>
    private static string ChannelFor(Dictionary<string, string> s, string whatsappKey) =>
        s.GetValueOrDefault(whatsappKey) == "1" ? NotificationDispatchService.ChannelWhatsApp : NotificationDispatchService.ChannelSms;

    // --- Settings ---
    private async Task<Dictionary<string, string>> LoadSettingsAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("SELECT setting_key, setting_value FROM sms_settings");
        await using var r = await cmd.ExecuteReaderAsync();
        // OrdinalIgnoreCase lets lookups match keys saved with different casing, and the indexer
        // assignment below keeps the last value read if a key repeats.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (await r.ReadAsync()) d[r.GetString(0)] = r.GetString(1);
        return d;
    }

    public async Task<Dictionary<string, string>> GetSettingsAsync() => await LoadSettingsAsync();

    public async Task SaveSettingAsync(string key, string value)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Upsert: a new key is inserted, and an existing key only has its value replaced, so each
        // key holds a single value.
        await using var cmd = conn.CreateCommand("INSERT INTO sms_settings (setting_key, setting_value) VALUES (@k,@v) ON DUPLICATE KEY UPDATE setting_value=@v");
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    // --- Log ---
    public async Task<(IReadOnlyList<NotificationRow> Rows, int Total)> GetLogAsync(string? type, string? status, DateTime? from, DateTime? to, int page, int pageSize)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Only the filters that were supplied become conditions; with none, both queries run
        // unfiltered.
        var w = new List<string>();
        if (!string.IsNullOrWhiteSpace(type)) w.Add("n.notification_type=@type");
        if (!string.IsNullOrWhiteSpace(status)) w.Add("n.status=@st");
        if (from.HasValue) w.Add("n.created_at>=@f");
        if (to.HasValue) w.Add("n.created_at<@t");
        var whereStr = w.Count > 0 ? "WHERE " + string.Join(" AND ", w) : "";

        // The count and the page query are separate commands, so each must receive the same filter
        // parameters or the placeholders would be unbound.
        await using var cCmd = conn.CreateCommand("SELECT COUNT(*) FROM notification_log n " + whereStr);
        if (!string.IsNullOrWhiteSpace(type)) cCmd.Parameters.AddWithValue("@type", type);
        if (!string.IsNullOrWhiteSpace(status)) cCmd.Parameters.AddWithValue("@st", status);
        if (from.HasValue) cCmd.Parameters.AddWithValue("@f", from.Value.Date);
        // The upper bound is midnight after the given day with a strict "<", so the whole "to" day
        // is included; a time of 15:00 on some day becomes midnight of the next day.
        if (to.HasValue) cCmd.Parameters.AddWithValue("@t", to.Value.Date.AddDays(1));
        var total = Convert.ToInt32(await cCmd.ExecuteScalarAsync() ?? 0);

        await using var cmd = conn.CreateCommand("SELECT n.id, n.notification_type, n.student_id, CONCAT_WS(' ', s.first_name, s.last_name) AS student_name, n.phone_number AS guardian_phone, n.message_text, n.status, n.sent_at, n.error_message, n.created_at FROM notification_log n LEFT JOIN students s ON n.student_id=s.id " + whereStr + " ORDER BY n.created_at DESC LIMIT @lim OFFSET @off");
        if (!string.IsNullOrWhiteSpace(type)) cmd.Parameters.AddWithValue("@type", type);
        if (!string.IsNullOrWhiteSpace(status)) cmd.Parameters.AddWithValue("@st", status);
        if (from.HasValue) cmd.Parameters.AddWithValue("@f", from.Value.Date);
        if (to.HasValue) cmd.Parameters.AddWithValue("@t", to.Value.Date.AddDays(1));
        cmd.Parameters.AddWithValue("@lim", pageSize);
        // Pages are 1-based: page 3 with pageSize 20 skips 40 rows, and page 1 skips none.
        cmd.Parameters.AddWithValue("@off", (page - 1) * pageSize);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<NotificationRow>();
        // student_id and sent_at are read as nullable because log rows may lack a student (hence
        // the LEFT JOIN) and only sent messages carry a send time.
        while (await r.ReadAsync())
            list.Add(new NotificationRow(
                DbRows.Int(r, "id"), DbRows.Text(r, "notification_type"), r.IsDBNull(r.GetOrdinal("student_id")) ? null : DbRows.Int(r, "student_id"),
                DbRows.Text(r, "student_name"), DbRows.Text(r, "guardian_phone"), DbRows.Text(r, "message_text"), DbRows.Text(r, "status"),
                r.IsDBNull(r.GetOrdinal("sent_at")) ? null : DbRows.DateVal(r, "sent_at"),
                DbRows.Text(r, "error_message"), DbRows.DateVal(r, "created_at")));
        return (list, total);
    }

    // --- Triggers ---
    public async Task TriggerAbsenceAlertAsync(int studentId, int yearId, int createdBy)
    {
        var settings = await LoadSettingsAsync();
        // Uses the screen flag when it is stored, otherwise the older absence flag.
        if (!Enabled(settings, Keys.AbsenceScreenEnabled, Keys.AbsenceNotifyEnabled)) return;
        // A missing or non-numeric threshold falls back to 3 absences.
        var minDays = int.TryParse(settings.GetValueOrDefault(Keys.AbsenceMinDays), out var d) ? d : 3;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        int absences;
        // CURDATE() minus 29 days through today is a 30-day window including today, matching the
        // default template's wording.
        await using (var cmd = conn.CreateCommand("SELECT COUNT(*) FROM attendance WHERE student_id=@sid AND academic_year_id=@y AND status='absent' AND attendance_date >= CURDATE() - INTERVAL 29 DAY"))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            cmd.Parameters.AddWithValue("@y", yearId);
            absences = Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0);
            // Below the threshold nothing is sent or logged; with minDays 3, two absences return
            // here.
            if (absences < minDays) return;
        }
        // Allows at most one absence alert per student per calendar day; any logged alert counts,
        // including failed or skipped ones, so a failed send today is not retried by this trigger.
        await using (var cmd = conn.CreateCommand("SELECT COUNT(*) FROM notification_log WHERE notification_type='absence_alert' AND student_id=@sid AND DATE(created_at)=CURDATE()"))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            if (Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0) > 0) return;
        }
        // An unknown student comes back as empty strings, so the whitespace check below also
        // covers a missing student.
        var (first, phone) = await GetStudentGuardianAsync(conn, studentId);
        if (string.IsNullOrWhiteSpace(phone)) return;
        // Placeholders are filled by plain string replacement; a template without {absences} just
        // omits the count.
        var text = settings.GetValueOrDefault(Keys.AbsenceTemplate, NotificationTemplates.Default).Replace("{first_name}", first).Replace("{absences}", absences.ToString());
        await LogAndSendAsync(conn, NotificationTypes.AbsenceAlert, studentId, phone, text, null, createdBy, settings);
    }

    public async Task<int> SendOverdueRemindersBulkAsync(int? yearId, int createdBy)
    {
        var settings = await LoadSettingsAsync();
        // Only the single overdue flag is checked; this trigger has no screen-level key.
        if (settings.GetValueOrDefault(Keys.OverdueNotifyEnabled) != "1") return 0;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Selects every unpaid or partially paid due past its due date, one row per due, so a
        // student with two overdue dues gets two messages; without yearId all years are included.
        var sql = "SELECT fd.student_id, s.first_name, s.mobile_number AS guardian_phone, (fd.amount - fd.paid_amount) AS remaining FROM fee_dues fd JOIN students s ON fd.student_id=s.id WHERE fd.status IN ('unpaid','partial') AND fd.due_date < CURDATE() " + (yearId.HasValue ? "AND fd.academic_year_id=@y" : "");
        await using var cmd = conn.CreateCommand(sql);
        if (yearId.HasValue) cmd.Parameters.AddWithValue("@y", yearId.Value);
        await using var r = await cmd.ExecuteReaderAsync();
        var rows = new List<(int studentId, string first, string phone, decimal remaining)>();
        while (await r.ReadAsync()) rows.Add((DbRows.Int(r, "student_id"), DbRows.Text(r, "first_name"), DbRows.Text(r, "guardian_phone"), DbRows.Decimal(r, "remaining")));
        // The reader is closed before the loop because the loop runs INSERT commands on the same
        // connection, and a MySQL connection cannot run another command while a reader is still
        // open.
        await r.CloseAsync();
        var template = settings.GetValueOrDefault(Keys.OverdueTemplate, NotificationTemplates.OverdueDefault);
        var cur = BaseCurrency.Symbol;
        // Looked up once, before the loop, and reused for every message.
        var dd = await BaseCurrency.DecimalsAsync(conn, null);
        var sent = 0;
        foreach (var (sid, first, phone, remaining) in rows)
        {
            var text = template.Replace("{first_name}", first).Replace("{amount}", BaseCurrency.Format(remaining, dd) + " " + cur);
            // Rows with no phone are not filtered here; LogAndSendAsync logs them as skipped.
            await LogAndSendAsync(conn, NotificationTypes.OverdueReminder, sid, phone, text, null, createdBy, settings);
            // Counts every row processed, whether the dispatch succeeded, failed or was skipped.
            sent++;
        }
        return sent;
    }

    public async Task TriggerExamPublishedAsync(int examId, int createdBy)
    {
        var settings = await LoadSettingsAsync();
        // Screen flag first, then the older exam flag, as in Enabled.
        if (!Enabled(settings, Keys.ExamScreenEnabled, Keys.ExamEnabled)) return;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        string examName = "";
        int? yearId = null;
        await using (var cmd = conn.CreateCommand("SELECT name, academic_year_id FROM exams WHERE id=@e"))
        {
            cmd.Parameters.AddWithValue("@e", examId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync()) { examName = DbRows.Text(r, "name"); yearId = r.IsDBNull(r.GetOrdinal("academic_year_id")) ? null : DbRows.Int(r, "academic_year_id"); }
        }
        // An unknown exam, or one without an academic year, ends the trigger silently.
        if (!yearId.HasValue) return;
        // Targets every student whose academic year equals the exam's year.
        await using var studCmd = conn.CreateCommand("SELECT s.id AS student_id, s.first_name, s.mobile_number AS guardian_phone FROM students s JOIN exams e ON s.academic_year_id=e.academic_year_id WHERE e.id=@e");
        studCmd.Parameters.AddWithValue("@e", examId);
        await using var r2 = await studCmd.ExecuteReaderAsync();
        var rows = new List<(int studentId, string first, string phone)>();
        while (await r2.ReadAsync()) rows.Add((DbRows.Int(r2, "student_id"), DbRows.Text(r2, "first_name"), DbRows.Text(r2, "guardian_phone")));
        // Closed before sending for the same single-reader reason as in the overdue reminders.
        await r2.CloseAsync();
        var template = settings.GetValueOrDefault(Keys.ExamTemplate, NotificationTemplates.ExamDefault);
        foreach (var (sid, first, phone) in rows)
        {
            var text = template.Replace("{first_name}", first).Replace("{exam_name}", examName);
            // The exam id is stored as reference_id so the log row can be traced back to the exam.
            await LogAndSendAsync(conn, NotificationTypes.ExamPublished, sid, phone, text, examId, createdBy, settings);
        }
    }

    public async Task SendCustomAsync(int studentId, string message, int createdBy)
    {
        var settings = await LoadSettingsAsync();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var (_, phone) = await GetStudentGuardianAsync(conn, studentId);
        // Unlike the triggers, a missing phone here raises an error to the caller instead of being
        // logged as skipped.
        if (string.IsNullOrWhiteSpace(phone)) throw new InvalidOperationException("ولی قیم شماره موبایل ندارد.");
        // The custom type has no channel key, so LogAndSendAsync always sends it by SMS.
        await LogAndSendAsync(conn, NotificationTypes.Custom, studentId, phone, message, null, createdBy, settings);
    }

    /// <summary>Dispatches a notification on its channel and logs the outcome.</summary>
    private async Task LogAndSendAsync(System.Data.Common.DbConnection conn, string type, int? studentId, string phone, string message, int? referenceId, int createdBy, Dictionary<string, string> settings)
    {
        // Each automatic type reads its own WhatsApp flag; any other type, including custom, goes
        // by SMS.
        var channel = type switch
        {
            NotificationTypes.AbsenceAlert => ChannelFor(settings, Keys.AbsenceChannel),
            NotificationTypes.OverdueReminder => ChannelFor(settings, Keys.OverdueChannel),
            NotificationTypes.ExamPublished => ChannelFor(settings, Keys.ExamChannel),
            _ => NotificationDispatchService.ChannelSms
        };

        string status;
        string? errorMsg = null;
        DateTime? sentAt = null;

        // With no number the dispatcher is not called, and the attempt is still logged as skipped.
        if (string.IsNullOrWhiteSpace(phone))
        {
            status = NotificationStatus.Skipped;
            errorMsg = "شماره موجود نیست";
        }
        else
        {
            try
            {
                // A createdBy of zero or below is passed as null, matching how it is stored in the
                // log.
                var (ok, channelError, _) = await _dispatch.SendAsync(new SendRequest(channel, phone, studentId, null, message, type, createdBy > 0 ? createdBy : null));
                status = ok ? NotificationStatus.Sent : NotificationStatus.Failed;
                errorMsg = ok ? null : channelError;
                // The send time is recorded in UTC and only for successful sends.
                sentAt = ok ? DateTime.UtcNow : null;
            }
            catch (Exception ex)
            {
                // Exceptions are caught, logged and turned into a failed row, so one bad send does
                // not stop a bulk loop or prevent the log insert.
                status = NotificationStatus.Failed;
                errorMsg = ex.Message;
                _log.LogWarning(ex, "Notification dispatch failed for {Phone}", phone);
            }
        }

        // Runs for every outcome (sent, failed or skipped), so each call adds exactly one log row.
        await using var ins = conn.CreateCommand("INSERT INTO notification_log (notification_type, student_id, phone_number, message_text, status, sent_at, error_message, reference_id, created_by) VALUES (@type,@sid,@ph,@m,@st,@sa,@em,@ref,@by)");
        ins.Parameters.AddWithValue("@type", type);
        ins.Parameters.AddWithValue("@sid", (object?)studentId ?? DBNull.Value);
        ins.Parameters.AddWithValue("@ph", phone);
        ins.Parameters.AddWithValue("@m", message);
        ins.Parameters.AddWithValue("@st", status);
        ins.Parameters.AddWithValue("@sa", (object?)sentAt ?? DBNull.Value);
        ins.Parameters.AddWithValue("@em", (object?)errorMsg ?? DBNull.Value);
        ins.Parameters.AddWithValue("@ref", (object?)referenceId ?? DBNull.Value);
        // Non-positive creator ids are stored as NULL.
        ins.Parameters.AddWithValue("@by", createdBy > 0 ? createdBy : DBNull.Value);
        await ins.ExecuteNonQueryAsync();
    }

    private static async Task<(string first, string phone)> GetStudentGuardianAsync(System.Data.Common.DbConnection conn, int studentId)
    {
        await using var cmd = conn.CreateCommand("SELECT first_name, mobile_number AS guardian_phone FROM students WHERE id=@sid");
        cmd.Parameters.AddWithValue("@sid", studentId);
        await using var r = await cmd.ExecuteReaderAsync();
        // No matching student gives ("", ""), which callers treat as having no phone.
        if (!await r.ReadAsync()) return ("", "");
        return (DbRows.Text(r, "first_name"), DbRows.Text(r, "guardian_phone"));
    }

    /// <summary>Keys of sms_settings.</summary>
    private static class Keys
    {
        public const string AbsenceNotifyEnabled = "absence_notify_enabled";
        public const string AbsenceScreenEnabled = "absence_screen_enabled";
        public const string AbsenceMinDays = "absence_min_days";
        public const string AbsenceTemplate = "absence_template";
        /// <summary>
        /// The *_whatsapp keys hold "1" for WhatsApp; any other value means SMS, as read by
        /// ChannelFor.
        /// </summary>
        public const string AbsenceChannel = "absence_whatsapp";
        public const string OverdueNotifyEnabled = "overdue_notify_enabled";
        public const string OverdueTemplate = "overdue_template";
        public const string OverdueChannel = "overdue_whatsapp";
        public const string ExamEnabled = "exam_notify_enabled";
        public const string ExamScreenEnabled = "exam_screen_enabled";
        public const string ExamTemplate = "exam_template";
        public const string ExamChannel = "exam_whatsapp";
    }

    /// <summary>notification_log.notification_type values.</summary>
    public static class NotificationTypes
    {
        /// <summary>
        /// These strings go into the log's notification_type column and are matched by the absence
        /// duplicate check and the channel switch.
        /// </summary>
        public const string AbsenceAlert = "absence_alert";
        public const string OverdueReminder = "overdue_reminder";
        public const string ExamPublished = "exam_published";
        public const string Custom = "custom";
    }

    /// <summary>notification_log.status values.</summary>
    public static class NotificationStatus
    {
        public const string Sent = "sent";
        public const string Failed = "failed";
        public const string Skipped = "skipped";
    }

    /// <summary>Message texts used when no template is saved.</summary>
    private static class NotificationTemplates
    {
        /// <summary>
        /// Placeholders in braces are replaced by the trigger that uses each template; a saved
        /// template under the matching key overrides these.
        /// </summary>
        public const string Default = "{first_name} has been absent {absences} day(s) in the last 30 days.";
        public const string OverdueDefault = "An instalment of {first_name} is overdue: {amount} remains.";
        public const string ExamDefault = "The results of {exam_name} for {first_name} are published.";
    }
}
