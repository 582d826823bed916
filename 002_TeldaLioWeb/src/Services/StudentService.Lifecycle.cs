/*
 * Manages a student's lifecycle in the database: archiving, restoring, reporting what a permanent
 * delete would remove, permanently deleting, and moving the student between classes. It also holds
 * helpers that normalise Arabic-script text and phone numbers and that pick the primary guardian
 * when a student is created or edited. Each public write opens its own connection and transaction,
 * does all its reads and writes on that transaction, and commits before writing an audit entry. An
 * exception rolls the transaction back and is rethrown. The guardian helpers take the caller's
 * connection and transaction, so they join the caller's unit of work and match guardians by
 * normalised phone.
 */
using System.Text;
using System.Linq;
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Services;

public sealed partial class StudentService
{
    /// <summary>
    /// Archives a student in one transaction: it marks the row archived, not enrolled and inactive,
    /// withdraws the student's open fee charges and ends bus assignments, so all three changes land
    /// together or none do. Throws InvalidOperationException for an unknown student, for one
    /// already archived, or for a reason shorter than three characters after trimming.
    /// </summary>
    public async Task<DeleteStudentResult> ArchiveStudentAsync(int id, int? archivedBy, string reason)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            // A null code means no student row was found for this id. The code and name are reused
            // later in the audit text.
            var (studentCode, studentName) = await ReadStudentLabelAsync(connection, transaction, id);
            if (studentCode is null)
                throw new InvalidOperationException("دانش‌آموز یافت نشد.");
            if (await IsArchivedAsync(connection, transaction, id))
                throw new InvalidOperationException("دانش‌آموز از قبل بایگانی شده است.");
            // The reason is checked after the lookups, inside the transaction. For example, "  ab
            // " trims to "ab" (length 2) and is rejected, while "abc" passes.
            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
                throw new InvalidOperationException("ثبت دلیل بایگانی الزامی است.");
            var archiveReason = reason.Trim();
            // One timestamp is shared by the archive stamp and the fee reversal stamp, so both
            // records carry the same moment.
            var now = DateTime.Now;

            await using var command = connection.CreateCommand(
    "UPDATE dq_students SET is_archived = 1, is_enrolled = 0, is_active = 0, archived_at = @now, archived_by = @by, archive_reason = @reason WHERE id = @id",
    transaction);
            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@now", now);
            // A null archiving user is bound as SQL NULL.
            command.Parameters.AddWithValue("@by", archivedBy.HasValue ? archivedBy.Value : DBNull.Value);
            command.Parameters.AddWithValue("@reason", archiveReason);
            await command.ExecuteNonQueryAsync();

            // Only charges still owed ('unpaid' or 'partial') are withdrawn; charges in any other
            // status keep it. The affected row count feeds both the audit text and the result
            // message.
            await using var withdraw = connection.CreateCommand(
                """
                UPDATE dq_fee_charges SET status_code = 'withdrawn', reversed_at = @now, reversed_by = @by
                WHERE student_id = @id AND status_code IN ('unpaid', 'partial')
                """, transaction);
            withdraw.Parameters.AddWithValue("@id", id);
            withdraw.Parameters.AddWithValue("@now", now);
            withdraw.Parameters.AddWithValue("@by", archivedBy.HasValue ? archivedBy.Value : DBNull.Value);
            var withdrawn = await withdraw.ExecuteNonQueryAsync();
            await StudentLifecycleService.EndBusAssignmentsAsync(connection, transaction, id, archivedBy, "خروج دانش‌آموز از مدرسه (بایگانی)");
            // The commit comes before the audit call, so an audit entry is written only after the
            // archive has committed.
            await transaction.CommitAsync();

            await _auditLog.LogAsync("Archive", "Student", id.ToString(), studentCode, null, null, "StudentArchive",
                $"بایگانی دانش‌آموز {studentName} ({studentCode}) — دلیل: {archiveReason}؛ نادیده گرفتن {withdrawn} شهریهٔ معوق.");
            // The detail message depends on the withdrawn count. With withdrawn = 2 it reports two
            // charges; with 0 it gives the generic archive note.
            return new DeleteStudentResult("دانش‌آموز بایگانی شد",
                withdrawn > 0 ? $"{withdrawn} شهریهٔ معوق از حساب مالی کسر شد." : "دانش‌آموز از فهرست سایر بخش‌ها حذف شد و در بایگانی قابل مشاهده است.");
        }
        catch
        {
            // A failure in any check or update undoes every change made so far in this
            // transaction, then the exception propagates.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Clears the archive flag on a currently archived student and sets it active and enrolled
    /// again. The archived_at, archived_by and archive_reason columns and the fee charges are not
    /// touched here.
    /// </summary>
    public async Task<DeleteStudentResult> RestoreStudentAsync(int id)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            var (studentCode, studentName) = await ReadStudentLabelAsync(connection, transaction, id);
            if (studentCode is null)
                throw new InvalidOperationException("دانش‌آموز یافت نشد.");
            // Restoring is allowed only from the archived state. A non-archived student gets an
            // error rather than a silent no-op.
            if (!await IsArchivedAsync(connection, transaction, id))
                throw new InvalidOperationException("این دانش‌آموز در بایگانی نیست.");

            await using var reactivate = connection.CreateCommand(
                "UPDATE dq_students SET is_archived = 0, is_active = 1 WHERE id = @id",
                transaction);
            reactivate.Parameters.AddWithValue("@id", id);
            // restored is the number of student rows the reactivation update changed. That count
            // is used in the audit text and the result message.
            var restored = await reactivate.ExecuteNonQueryAsync();

            // Enrolment is set in a separate statement on the same transaction, so it commits or
            // rolls back together with the reactivation.
            await using var command = connection.CreateCommand("UPDATE dq_students SET is_enrolled = 1 WHERE id = @id", transaction);
            command.Parameters.AddWithValue("@id", id);
            await command.ExecuteNonQueryAsync();

            await transaction.CommitAsync();
            await _auditLog.LogAsync("Restore", "Student", id.ToString(), studentCode, null, null, "StudentRestore",
                $"لغو بایگانی و بازگردانی دانش‌آموز {studentName} ({studentCode}) به حالت فعال؛ {restored} شهریهٔ نادیده گرفته‌شده بازگردانده شد.");
            return new DeleteStudentResult("دانش‌آموز از بایگانی بازگردانده شد",
                restored > 0 ? $"{restored} شهریهٔ نادیده گرفته‌شده بازگردانده شد." : "دانش‌آموز دوباره در فهرست فعال قرار گرفت.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Reports how much history a student has, so a caller can show the impact of a permanent
    /// delete. One query returns the flags plus four correlated counts. A soft-deleted student
    /// (deleted_at set) is reported as not found.
    /// </summary>
    public async Task<StudentDeleteInfo> GetStudentDeleteInfoAsync(int id)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        const string sql = """
            SELECT s.id, s.first_name, s.last_name, s.student_code, s.is_active, s.is_archived,
                (SELECT COUNT(*) FROM dq_attendance a WHERE a.student_id = s.id) AS attendance_count,
                (SELECT COUNT(*) FROM dq_evaluations e WHERE e.student_id = s.id) AS evaluation_count,
                (SELECT COUNT(*) FROM dq_fee_charges fc WHERE fc.student_id = s.id) AS fee_charge_count,
                (SELECT COUNT(*) FROM dq_fee_payments fp WHERE fp.student_id = s.id) AS fee_payment_count
            FROM dq_students s WHERE s.id = @id AND s.deleted_at IS NULL LIMIT 1
            """;
        await using var command = connection.CreateCommand(sql);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            throw new InvalidOperationException("دانش‌آموز یافت نشد.");
        var first = DbRows.Text(reader, "first_name");
        var last = DbRows.Text(reader, "last_name");
        var code = DbRows.Text(reader, "student_code");
        // The display name falls back to the student code when both name parts are blank. For
        // example, first "" and last "" give " ", which trims to "", so the code is shown.
        var name = $"{first} {last}".Trim();
        // is_archived is compared with 1 directly, so any other stored value counts as not
        // archived.
        var archived = Convert.ToInt32(reader["is_archived"]) == 1;
        var attendance = DbRows.Int(reader, "attendance_count");
        var evaluations = DbRows.Int(reader, "evaluation_count");
        var charges = DbRows.Int(reader, "fee_charge_count");
        var payments = DbRows.Int(reader, "fee_payment_count");
        // The last argument is the sum of the four counts. For example, 10 attendance rows, 2
        // evaluations, 3 charges and 1 payment give 16.
        return new StudentDeleteInfo(id, string.IsNullOrWhiteSpace(name) ? code : name, code, archived,
            attendance, evaluations, charges, payments, attendance + evaluations + charges + payments);
    }

    /// <summary>
    /// Permanently removes a student and its dependent rows in one transaction. Child tables go
    /// first, then the linked login account if asked for, then the student row. A non-admin caller
    /// may delete only an archived student with no serious financial history; a system admin
    /// bypasses both checks.
    /// </summary>
    public async Task<DeleteStudentResult> HardDeleteStudentAsync(int id, bool deleteAccount, int currentUserId)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            var (studentCode, studentName) = await ReadStudentLabelAsync(connection, transaction, id);
            if (studentCode is null)
                throw new InvalidOperationException("دانش‌آموز یافت نشد.");

            // The admin check and the guards run on the same transaction as the deletes, so they
            // see the state the deletes act on.
            var isAdmin = await IsSystemAdminAsync(connection, currentUserId, transaction);
            var archived = await IsArchivedAsync(connection, transaction, id);
            var guards = await GetHardDeleteGuardsAsync(connection, transaction, id);

            // An admin is always allowed. A non-admin is allowed only when the student is archived
            // and has no serious financial record. A serious financial record gives the financial
            // message even if the student is archived; otherwise a non-archived student gives the
            // archive-first message.
            if ((guards.SeriousFinancial || !archived) && !isAdmin)
            {
                throw new InvalidOperationException(guards.SeriousFinancial
                    ? "این دانش‌آموز دارای سابقهٔ مالی مهم است و حذف دائمی آن ممکن نیست؛ فقط توسط مدیر سیستم قابل حذف دائمی است. برای ادامهٔ کار او را ابتدا بایگانی کنید."
                    : "حذف دائمی فقط پس از بایگانی مجاز است. ابتدا دانش‌آموز را بایگانی کنید و سپس آن را حذف دائمی کنید.");
            }

            var lines = await GetHardDeleteLinesAsync(connection, transaction, id);

            // 1) Attendance-layer references.
            await Exec(connection, transaction, "DELETE FROM dq_behavior_alerts WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_behavior_records WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_attendance WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_student_class_members WHERE student_id = @id", id);
            // 2) Evaluation.
            await Exec(connection, transaction, "DELETE FROM dq_evaluations WHERE student_id = @id", id);
            // 3) Finance layer.
            await Exec(connection, transaction, "DELETE FROM dq_direct_sale_items WHERE student_id = @id", id);
            // Allocations and payments find the student's orders through dq_order_headers, so they
            // must be deleted before the order headers. Deleting the headers first would leave the
            // subquery empty and those rows in place.
            await Exec(connection, transaction, "DELETE FROM dq_payment_allocations WHERE order_id IN (SELECT id FROM (SELECT id FROM dq_order_headers WHERE student_id = @id) AS order_ids)", id);
            await Exec(connection, transaction, "DELETE FROM dq_fee_payments WHERE student_id = @id OR order_id IN (SELECT id FROM (SELECT id FROM dq_order_headers WHERE student_id = @id) AS order_ids)", id);
            await Exec(connection, transaction, "DELETE FROM dq_order_headers WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_financial_actions WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_fee_charges WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_student_scholarships WHERE student_id = @id", id);
            // 4) Bus layer.
            await Exec(connection, transaction, "DELETE FROM dq_bus_routes WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_transport_passes WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_transport_pickups WHERE student_id = @id", id);
            // 5) Access cards / guardians / memberships / attachments.
            await Exec(connection, transaction, "DELETE FROM dq_student_cards WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_student_guardians WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_student_attachments WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_student_referral_records WHERE student_id = @id", id);
            // 6) LMS & messaging & comms.
            await Exec(connection, transaction, "DELETE FROM dq_admissions_feedback WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_lms_notifications WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_lms_meeting_attendance WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_lms_recognitions WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_lms_portal_event_logs WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_guardian_comment_visits WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_guardian_messages WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_message_recipients WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_messaging WHERE student_id = @id", id);
            await Exec(connection, transaction, "DELETE FROM dq_portal_announcement_recipients WHERE student_id = @id", id);
            // 8) Optional platform user account deletion.
            if (deleteAccount)
            {
                // The session and user deletes find the account through dq_students.user_id, so
                // they must run before the student row is deleted at the end.
                await Exec(connection, transaction, "DELETE FROM dq_security_sessions WHERE user_id IN (SELECT user_id FROM dq_students WHERE id = @id)", id);
                // Accounts whose user type is 'admin' or 'staff' are kept even when linked to the
                // student. The staff id list is wrapped in a derived table because MySQL rejects a
                // direct subquery on the table being deleted from, and accepts it when it is
                // materialised this way.
                await Exec(connection, transaction, "DELETE FROM dq_users WHERE user_id IN (SELECT user_id FROM dq_students WHERE id = @id) AND user_id NOT IN (SELECT id FROM (SELECT id FROM dq_users WHERE user_type_code IN ('admin', 'staff')) AS staff)", id);
            }
            // 7) Students profile.
            await Exec(connection, transaction, "DELETE FROM dq_students WHERE id = @id", id);
            await transaction.CommitAsync();

            await _auditLog.LogAsync("HardDelete", "Student", id.ToString(), studentCode, null, null, "StudentHardDelete",
                $"حذف دائمی دانش‌آموز {studentName} ({studentCode}) با حساب کاریری و همهٔ سوابق وابسته {(isAdmin ? "(با تأیید مدیر سیستم)" : "")}");
            return new DeleteStudentResult("دانش‌آموز و همهٔ سوابق وابسته حذف شدند",
                $"حذف دائمی کامل شد. جزئیات در فهرست ممیزی ثبت شده است.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Counts user rows with this id and user type 'admin'. The transaction is optional, so the
    /// check can run inside or outside a caller's transaction.
    /// </summary>
    private static async Task<bool> IsSystemAdminAsync(DbConnection connection, int userId, DbTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand("SELECT COUNT(*) FROM dq_users WHERE id = @id AND user_type_code = 'admin'", transaction);
        command.Parameters.AddWithValue("@id", userId);
        var result = await command.ExecuteScalarAsync();
        // A missing row gives COUNT 0, so the user is treated as not an admin.
        return Convert.ToInt32(result ?? 0) > 0;
    }

    /// <summary>
    /// Moves a student to another class, or clears the class when classId is null, and logs the old
    /// and new class and section names. Returns false without committing when the target class does
    /// not exist or the student is archived, soft-deleted or missing. It throws only on database
    /// errors.
    /// </summary>
    public async Task<bool> TransferStudentAsync(int studentId, int? classId, int? sectionId, int? userId = null)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            string? oldClass = null, oldSection = null;
            // The old names are read before the update so the audit label can show where the
            // student came from. The LEFT JOINs give null names when the student has no class, the
            // class has no department, or the department has no section.
            await using (var read = connection.CreateCommand(
                """
                SELECT cc.name, s.name FROM dq_students st
                LEFT JOIN dq_school_classes cc ON cc.id = st.current_class_id
                LEFT JOIN dq_school_departments d ON d.id = cc.department_id
                LEFT JOIN dq_school_sections s ON s.id = d.section_id
                WHERE st.id = @id
                """, transaction))
            {
                read.Parameters.AddWithValue("@id", studentId);
                await using var r = await read.ExecuteReaderAsync();
                if (await r.ReadAsync())
                {
                    oldClass = r[0] == DBNull.Value ? null : Convert.ToString(r[0]);
                    oldSection = r[1] == DBNull.Value ? null : Convert.ToString(r[1]);
                }
            }

            string? newClass = null, newSection = null;
            // With no classId the existence check is skipped and newClass and newSection stay
            // null, which the label shows as placeholders.
            if (classId.HasValue)
            {
                await using var exists = connection.CreateCommand("SELECT cc.name, s.name FROM dq_school_classes cc LEFT JOIN dq_school_departments d ON d.id = cc.department_id LEFT JOIN dq_school_sections s ON s.id = d.section_id WHERE cc.id = @id", transaction);
                exists.Parameters.AddWithValue("@id", classId.Value);
                await using var r = await exists.ExecuteReaderAsync();
                // Returning here leaves the transaction uncommitted before any write has happened.
                if (!await r.ReadAsync())
                    return false;
                newClass = r[0] == DBNull.Value ? null : Convert.ToString(r[0]);
                newSection = r[1] == DBNull.Value ? null : Convert.ToString(r[1]);
            }

            // The WHERE filters act as the gate for archived and soft-deleted students. Such a
            // student matches no row, affected is 0, and the method returns false.
            await using var cmd = connection.CreateCommand(
                "UPDATE dq_students SET current_class_id = @cid WHERE id = @id AND is_archived = 0 AND deleted_at IS NULL",
                transaction);
            cmd.Parameters.AddWithValue("@id", studentId);
            cmd.Parameters.AddWithValue("@cid", classId ?? (object)DBNull.Value);
            var affected = await cmd.ExecuteNonQueryAsync();
            if (affected == 0)
                return false;
            // The section and the current enrolment move with the class.
            await using (var move = connection.CreateCommand(
                "UPDATE students s LEFT JOIN StudentEnrollments e ON e.StudentID = s.id AND e.IsCurrent = 1 SET s.enrolled_section_id = @sid, e.ClassID = @cid, e.SectionID = @sid WHERE s.id = @id",
                transaction))
            {
                // The move statement sets the student's section and, through the LEFT JOIN,
                // changes only the enrolment flagged IsCurrent = 1. A student with no current
                // enrolment still gets the new section.
                move.Parameters.AddWithValue("@id", studentId);
                move.Parameters.AddWithValue("@cid", classId ?? (object)DBNull.Value);
                move.Parameters.AddWithValue("@sid", sectionId ?? (object)DBNull.Value);
                await move.ExecuteNonQueryAsync();
            }

            await transaction.CommitAsync();
            // Each missing name gets its own placeholder text, so a move from no class into a
            // class still produces a complete label.
            var label = $"{(oldClass ?? "ثبت‌نام")} ({oldSection ?? "بدون رزومه"}) به {(newClass ?? "بدون کلاس")} ({newSection ?? "—"})";
            await _auditLog.LogAsync("Transfer", "Student", studentId.ToString(), null, label, null, "StudentTransfer", "جا به جایی");
            return true;
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    private static async Task Exec(DbConnection conn, DbTransaction tx, string sql, int id)
    {
        await using var cmd = conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Accepts only site-relative paths. Each non-blank value, once trimmed, must fit maxLength,
    /// start with exactly one '/', and contain no ':', '\', control character, double quote or
    /// angle bracket. For example, "/uploads/a.png" passes, while "//host/a.png", "C:\a.png" and
    /// "uploads/a.png" throw; null or blank entries are skipped.
    /// </summary>
    private static void EnsureLocalFileRefs(int maxLength, params string?[] refs)
    {
        foreach (var raw in refs)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var v = raw.Trim();
            if (v.Length <= maxLength && v.StartsWith('/') && !v.StartsWith("//")
                && !v.Contains(':') && !v.Contains('\\') && !v.Any(char.IsControl)
                && !v.Contains('"') && !v.Contains('<') && !v.Contains('>'))
            {
                continue;
            }
            throw new InvalidOperationException("مسیر فایل باید یک مسیر داخلی سایت باشد.");
        }
    }

    private static object DbValue(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    /// <summary>
    /// Builds a comparison key for Arabic-script text. The text is trimmed and lower-cased; hamza
    /// and madda alef forms become bare alef, Arabic yeh becomes Persian yeh, teh marbuta becomes
    /// heh, and harakat (U+064B–U+0652) are removed. For example, "عليّ" becomes "علی", because the
    /// shadda (U+0651) is dropped and ي becomes ی; blank input gives "".
    /// </summary>
    public static string NormalizeArabicText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var result = text.Trim().ToLowerInvariant()
            .Replace("أ", "ا").Replace("إ", "ا").Replace("آ", "ا")
            .Replace("ي", "ی")
            .Replace("ة", "ه");
        var sb = new StringBuilder();
        foreach (var ch in result)
        {
            if (ch is >= '\u064B' and <= '\u0652') continue;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Same mapping as DbValue: blank input becomes DBNull, otherwise the trimmed text is used.
    /// </summary>
    private static object Trimmed(string? v) => string.IsNullOrWhiteSpace(v) ? DBNull.Value : v.Trim();
    /// <summary>
    /// Reduces a phone number to ASCII digits, strips a leading 98 or 0098, then prefixes 0 to a
    /// ten-digit number that starts with 7. For example, "+98 912 345 6789" gives "989123456789",
    /// then "9123456789", which starts with 9 and stays as it is. "۰۰۹۸۷۱۲۳۴۵۶۷۸۹" gives
    /// "00987123456789", then "7123456789", then "07123456789". Blank input gives "".
    /// </summary>
    public static string NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return string.Empty;
        var digits = new string(phone.Where(char.IsDigit).Select(AsciiDigit).ToArray());
        if (digits.StartsWith("98")) digits = digits[2..];
        else if (digits.StartsWith("0098")) digits = digits[4..];
        if (digits.Length == 10 && digits[0] == '7') digits = "0" + digits;
        return digits;
    }

    /// <summary>
    /// Maps Extended Arabic-Indic digits (U+06F0–U+06F9) and Arabic-Indic digits (U+0660–U+0669) to
    /// '0'–'9' by offset; for example, U+06F5 becomes '5'. Any other character is returned
    /// unchanged.
    /// </summary>
    internal static char AsciiDigit(char c) =>
        c is >= '\u06F0' and <= '\u06F9' ? (char)('0' + (c - '\u06F0')) :
        c is >= '\u0660' and <= '\u0669' ? (char)('0' + (c - '\u0660')) :
        c;

    // Live guardian de-dup (fee parity): same normalized phone → link the existing guardian
    private static async Task<int?> ResolveGuardianAsync(MelroliaConnectionFactory db,
        DbConnection connection, DbTransaction transaction, CreateStudentRequest request, int? userId)
    {
        var name = request.GuardianName?.Trim();
        var phone = NormalizePhone(request.GuardianPhone);
        // An explicit guardian id wins when that row exists: its phone is filled in only if it has
        // none, and the id is returned. An id with no matching row falls through to matching by
        // name and phone.
        if (request.GuardianID is > 0)
        {
            await using var chk = connection.CreateCommand("SELECT id FROM dq_guardians WHERE id = @id", transaction);
            chk.Parameters.AddWithValue("@id", request.GuardianID.Value);
            var result = await chk.ExecuteScalarAsync();
            if (result is not null && result is not DBNull)
            {
                await FillMissingPhoneAsync(connection, transaction, request.GuardianID.Value, request.GuardianPhone);
                return request.GuardianID.Value;
            }
        }
        // With neither a name nor a phone there is no guardian. With a phone only, the method
        // returns whatever guardian already has that normalised phone, possibly null, and creates
        // none. With a name, GuardianService finds a guardian by phone or creates one, and Item1
        // of its result is used as the id.
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(phone)) return null;
        if (string.IsNullOrWhiteSpace(name))
            return await GuardianService.FindByNormalizedPhoneAsync(db, phone);
        return (await GuardianService.FindOrCreateByPhoneAsync(db, connection, transaction, new GuardianService.GuardianDraft(
            name, request.GuardianPhone, null, request.RelationType, null, null, null, null), userId)).Item1;
    }

    // Guardian switching: fill a blank phone on a kept primary guardian (legacy phone-less rows)
    private static async Task FillMissingPhoneAsync(DbConnection connection, DbTransaction transaction, int guardianId, string? rawPhone)
    {
        // Does nothing when the new phone has no digits. The WHERE clause matches only a guardian
        // whose UserPhone is empty, so an existing number is not overwritten. The raw trimmed text
        // goes to phone and the normalised digits to UserPhone; for example, "0912 345 6789"
        // stores "0912 345 6789" and "09123456789".
        var newPhone = NormalizePhone(rawPhone);
        if (string.IsNullOrWhiteSpace(newPhone)) return;
        await using var upd = connection.CreateCommand(
            "UPDATE dq_guardians SET phone = @raw, UserPhone = @u WHERE id = @id AND (UserPhone IS NULL OR TRIM(UserPhone) = '')",
            transaction);
        upd.Parameters.AddWithValue("@raw", rawPhone!.Trim());
        upd.Parameters.AddWithValue("@u", newPhone);
        upd.Parameters.AddWithValue("@id", guardianId);
        await upd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Applies the edited guardian fields of an update to the student's primary guardian, which is
    /// the link with the lowest id. Depending on the request it edits that guardian in place,
    /// re-links the student to another or a new guardian, or throws when the change would alter a
    /// guardian other children share.
    /// </summary>
    private static async Task UpsertPrimaryGuardianAsync(MelroliaConnectionFactory db, DbConnection connection, DbTransaction transaction, int studentId,
        UpdateStudentRequest request)
    {
        var name = request.GuardianName?.Trim();
        var phone = NormalizePhone(request.GuardianPhone);
        // Current single primary link
        int? linkId = null, currentGuardianId = null;
        var currentName = string.Empty;
        var currentPhone = string.Empty;
        var children = 0;
        // The query takes the student's lowest-id guardian link as primary and counts every link
        // to that guardian across all students as children. For example, a guardian linked to
        // three siblings gives children = 3. The student row drives the LEFT JOINs, so a row comes
        // back whenever the student exists.
        await using var find = connection.CreateCommand(
            """
            SELECT sgJ.id AS link_id, sgJ.guardianID AS current_gid, g.Name, g.UserPhone,
              COUNT(sg2.id) AS children
            FROM dq_students s
            LEFT JOIN (SELECT MIN(id) AS mid FROM dq_student_guardians WHERE studentID = @sid) h ON 1 = 1
            LEFT JOIN dq_student_guardians sgJ ON sgJ.id = h.mid
            LEFT JOIN dq_guardians g ON g.id = sgJ.guardianID
            LEFT JOIN dq_student_guardians sg2 ON sg2.guardianID = sgJ.guardianID
            WHERE s.id = @sid
            GROUP BY h.mid, sgJ.id, sgJ.guardianID, g.Name, g.UserPhone
            """, transaction);
        find.Parameters.AddWithValue("@sid", studentId);
        await using (var r = await find.ExecuteReaderAsync())
        {
            if (await r.ReadAsync())
            {
                linkId = DbRows.Int(r, "link_id");
                currentGuardianId = DbRows.Int(r, "current_gid");
                currentName = DbRows.Text(r, "Name");
                currentPhone = DbRows.Text(r, "UserPhone");
                children = DbRows.Int(r, "children");
            }
        }
        // Wizard-prefilled edit: the guardian dropdown/id was NOT changed by the user
        // (id still equals the stored link). The edited Name/Phone/relationship are then
        // the authoritative data and must overlay that guardian — re-pointing the link here
        // would orphan the old guardian and re-home the child on someone else's phone
        // (e.g. sharing a sibling's). When the user DID pick from the dropdown the id
        // differs, so the resolver below re-points as intended.
        var prefilledCurrent = request.GuardianID is > 0 && request.GuardianID == currentGuardianId;
        // For a prefilled edit, only a non-blank relation type is written to the link here. The
        // name and phone are handled by the later steps, and execution continues.
        if (prefilledCurrent && linkId is not null)
        {
            var editedTid = linkId.Value;
            if (!string.IsNullOrWhiteSpace(request.RelationType))
            {
                await using var ru = connection.CreateCommand(
                    "UPDATE dq_student_guardians SET relationType = @r WHERE id = @id", transaction);
                ru.Parameters.AddWithValue("@r", request.RelationType.Trim());
                ru.Parameters.AddWithValue("@id", editedTid);
                await ru.ExecuteNonQueryAsync();
            }
        }

        // A different, explicitly chosen guardian must exist. The student is then re-linked to it,
        // and only a missing phone on that guardian is filled in.
        if (request.GuardianID is > 0 && !prefilledCurrent)
        {
            await using var chk = connection.CreateCommand("SELECT id FROM dq_guardians WHERE id = @id", transaction);
            chk.Parameters.AddWithValue("@id", request.GuardianID.Value);
            if (await chk.ExecuteScalarAsync() is null)
                throw new InvalidOperationException("سرپرست انتخاب‌شده وجود ندارد.");
            await FillMissingPhoneAsync(connection, transaction, request.GuardianID.Value, request.GuardianPhone);
            await RelinkPrimaryAsync(connection, transaction, studentId, linkId, request.GuardianID.Value, request.RelationType);
            return;
        }
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(phone))
            return;

        // If another guardian already owns the normalised phone, the student is moved to that
        // guardian instead of a duplicate being created. A match on the current guardian falls
        // through to the steps below.
        await GuardianService.LockPhoneAsync(connection, transaction, phone);
        var existing = await GuardianService.FindByNormalizedPhoneAsync(db, phone);
        if (existing is int existingId && existingId != currentGuardianId)
        {
            await RelinkPrimaryAsync(connection, transaction, studentId, linkId, existingId, request.RelationType);
            return;
        }

        // With no current guardian, a new one is created and linked only when a name is given; a
        // phone alone changes nothing.
        if (currentGuardianId is null)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var gidFinal = await GuardianService.InsertGuardianAsync(connection, transaction, new GuardianService.GuardianDraft(
                name, request.GuardianPhone, null, request.RelationType, null, null, null, null));
            await RelinkPrimaryAsync(connection, transaction, studentId, null, gidFinal, request.RelationType);
            return;
        }

        // A blank name or phone counts as unchanged, so leaving a field empty never triggers a
        // rename or a new number. Phones are compared in normalised form against the stored
        // UserPhone.
        var sameName = string.IsNullOrWhiteSpace(name) || name == currentName;
        var samePhone = string.IsNullOrWhiteSpace(phone) || phone == currentPhone;
        // A guardian linked to at most this one student is edited in place. IFNULL keeps each
        // column whose new value is blank, since DbValue turns blanks into NULL.
        if (children <= 1)
        {
            await using var upd = connection.CreateCommand(
                """
                UPDATE dq_guardians
                SET Name = IFNULL(@n, Name), Phone = IFNULL(@p, Phone),
                    UserPhone = IFNULL(@u, UserPhone), relationType = IFNULL(@rt, relationType)
                WHERE id = @gid
                """, transaction);
            upd.Parameters.AddWithValue("@gid", currentGuardianId.Value);
            upd.Parameters.AddWithValue("@n", DbValue(name));
            upd.Parameters.AddWithValue("@p", DbValue(request.GuardianPhone));
            upd.Parameters.AddWithValue("@u", DbValue(phone));
            upd.Parameters.AddWithValue("@rt", DbValue(request.RelationType));
            await upd.ExecuteNonQueryAsync();
            return;
        }

        // For a shared guardian, the method stops here when both fields are unchanged. A prefilled
        // edit may only add a phone to a guardian that has none, and changing an existing phone is
        // rejected. Otherwise a new phone with a name creates a separate guardian for this
        // student, and any other change, such as a rename alone, is rejected.
        if (sameName && samePhone)
            return;

        // Shared by other children — never rewrite in place.
        if (prefilledCurrent && !samePhone && string.IsNullOrEmpty(currentPhone))
        {
            await FillMissingPhoneAsync(connection, transaction, currentGuardianId.Value, request.GuardianPhone);
            return;
        }
        if (prefilledCurrent && !samePhone)
            throw new InvalidOperationException($"شماره‌ای که انتخاب کردید متعلق به {currentName} ({children} فرزند در این خانواده) است و تغییر شماره آن برخلاف منطق مالی است. نام سرپرست را همان قدیمی نگه دارید و ثبت را تکرار کنید؛ یا تنظیمات مالی خود را ادامه دهید.");

        if (!samePhone && !string.IsNullOrWhiteSpace(name))
        {
            var insertedId = await GuardianService.InsertGuardianAsync(connection, transaction, new GuardianService.GuardianDraft(
                name, request.GuardianPhone, null, request.RelationType, null, null, null, null));
            await RelinkPrimaryAsync(connection, transaction, studentId, linkId, insertedId, request.RelationType);
            return;
        }

        throw new InvalidOperationException($"وی مستقل از هم خانواده است و تغییر نام یا تلفن برخلاف منطق مالی است. برای فرزند همچنین می‌توانید سرپرستی با همین نام و (شماره هم خانواده‌های دیگر) انتخاب کنید یا سرپرست قدیمی را حفظ نمایید. (علت: {currentName} دارای {children} فرزند)");
    }
}
