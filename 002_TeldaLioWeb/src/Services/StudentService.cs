using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Institutions;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Hosting;

namespace TeldaLio.Web.Services;

public sealed partial class StudentService
{
    private readonly MelroliaConnectionFactory _db;
    private readonly AuditLogService _auditLog;
    private readonly IWebHostEnvironment _environment;
    private readonly FeePlanAssignmentService _feePlanAssignmentService;
    private readonly ReceiptVoucherService _receiptVoucherService;
    private readonly AccountingDefaultsService _accountingDefaults;
    private readonly StudentArchiveService _archive;

    public const string NumberTemplateSettingKey = "School.StudentNumber.Template";
    public const string AllowManualNumberSettingKey = "School.StudentNumber.AllowManual";
    public const string ResetStudentNumberYearlySettingKey = "School.StudentNumber.ResetYearly";

    /// <summary>الافتراضي: <c>STU-YYYY-NNNNN</c>.</summary>
    public const string DefaultStudentNumberTemplate = "STU-{YEAR}-{SEQ:5}";

    public StudentService(
        MelroliaConnectionFactory db,
        AuditLogService auditLog,
        IWebHostEnvironment environment,
        FeePlanAssignmentService feePlanAssignmentService,
        ReceiptVoucherService receiptVoucherService,
        AccountingDefaultsService accountingDefaults,
        StudentArchiveService archive)
    {
        _db = db;
        _auditLog = auditLog;
        _environment = environment;
        _feePlanAssignmentService = feePlanAssignmentService;
        _receiptVoucherService = receiptVoucherService;
        _accountingDefaults = accountingDefaults;
        _archive = archive;
    }

    /// <summary>
    /// Returns the first problem found as a user-facing message, or null when the input is
    /// acceptable. Lengths are measured after trimming. Optional fields are checked only when they
    /// are not blank.
    /// </summary>
    internal static string? StudentInputProblem(string? fullNameAr, DateTime? birthDate, string? phone, string? guardianName, string? guardianPhone, string? studentCode)
    {
        if (string.IsNullOrWhiteSpace(fullNameAr))
            return "الاسم الكامل مطلوب.";
        if (fullNameAr!.Trim().Length > 150)
            return "الاسم الكامل يجب ألا يزيد عن 150 حرفاً.";
        if (!string.IsNullOrWhiteSpace(studentCode) && studentCode.Trim().Length > 50)
            return "رقم الطالب يجب ألا يزيد عن 50 حرفاً.";
        if (!string.IsNullOrWhiteSpace(phone) && phone.Trim().Length > 30)
            return "الهاتف يجب ألا يزيد عن 30 حرفاً.";
        if (!string.IsNullOrWhiteSpace(guardianName) && guardianName.Trim().Length > 220)
            return "اسم ولي الأمر يجب ألا يزيد عن 220 حرفاً.";
        if (!string.IsNullOrWhiteSpace(guardianPhone) && guardianPhone.Trim().Length > 30)
            return "هاتف ولي الأمر يجب ألا يزيد عن 30 حرفاً.";

        if (birthDate is not null)
        {
            var bd = birthDate.Value;
            // Only the date part is compared, so a birth date later today still counts as today
            // and is accepted.
            if (bd.Date > DateTime.Today)
                return "تاريخ الميلاد لا يمكن أن يكون في المستقبل.";
            // Years before 1900 are rejected as invalid.
            if (bd.Year < 1900)
                return "تاريخ الميلاد غير صالح.";
        }

        return null;
    }

    /// <summary>
    /// Throwing wrapper around StudentInputProblem for callers that need an exception. The message
    /// is the same text.
    /// </summary>
    internal static void ValidateStudentInput(string? fullNameAr, DateTime? birthDate, string? phone, string? guardianName, string? guardianPhone, string? studentCode)
    {
        var problem = StudentInputProblem(fullNameAr, birthDate, phone, guardianName, guardianPhone, studentCode);
        if (problem is not null)
            throw new InvalidOperationException(problem);
    }

    public async Task<IReadOnlyList<StudentLookupItem>> GetActiveYearsAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand("SELECT id, name FROM academic_years WHERE IsActive = 1 ORDER BY sort_order, name");
        return await ReadLookupAsync(command);
    }

    public async Task<IReadOnlyList<StudentLookupItem>> GetActiveGradesAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // StageSql appends the institution's stage condition to the grade list.
        await using var command = connection.CreateCommand($"SELECT id, name_ar AS name FROM grades WHERE IsActive = 1{InstitutionScope.StageSql(2)} ORDER BY sort_order, name_ar");
        return await ReadLookupAsync(command);
    }

    public async Task<IReadOnlyList<StudentClassLookupItem>> GetActiveClassesAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand("SELECT id, name, grade_id, academic_year_id, sort_order FROM classes WHERE IsActive = 1 ORDER BY sort_order, name");
        await using var reader = await command.ExecuteReaderAsync();
        var items = new List<StudentClassLookupItem>();
        while (await reader.ReadAsync())
        {
            items.Add(new StudentClassLookupItem(
                DbRows.Int(reader, "id"),
                DbRows.Text(reader, "name"),
                DbRows.Int(reader, "grade_id"),
                reader.IsDBNull(reader.GetOrdinal("academic_year_id")) ? null : DbRows.Int(reader, "academic_year_id"),
                reader.IsDBNull(reader.GetOrdinal("sort_order")) ? null : DbRows.Int(reader, "sort_order")));
        }

        return items;
    }

    public async Task<IReadOnlyList<StudentLookupItem>> GetActiveSectionsAsync(int? classId)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // Passing a null classId returns active sections of every class.
        await using var command = connection.CreateCommand("SELECT id, name_ar AS name FROM sections WHERE IsActive = 1 AND (@classId IS NULL OR class_id = @classId) ORDER BY sort_order, name_ar");
        command.Parameters.AddWithValue("@classId", classId is null ? DBNull.Value : (object)classId);
        return await ReadLookupAsync(command);
    }

    public async Task<(IReadOnlyList<StudentListItem> Students, int Total)> SearchStudentsAsync(
        string? q,
        int? yearId,
        int? gradeId,
        int? classId,
        int? sectionId,
        string? status,
        DateTime? enrolledFrom = null,
        DateTime? enrolledTo = null,
        int page = 1,
        int pageSize = 30,
        IReadOnlyList<int>? allowedSectionIds = null)
    {
        // An empty allowed-section list returns no rows, while null means no section restriction.
        // The empty case has to return here, because an empty IN () list is not valid SQL.
        if (allowedSectionIds is { Count: 0 })
            return (Array.Empty<StudentListItem>(), 0);

        if (page < 1) page = 1;
        // Page size is held between 1 and 100000. A page below 1 is treated as the first page.
        pageSize = Math.Clamp(pageSize, 1, 100_000);

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        string? normQ = null;
        string? normPhoneQ = null;
        string? normCodeQ = null;

        if (!string.IsNullOrWhiteSpace(q))
        {
            normQ = NormalizeArabicText(q);
            normPhoneQ = NormalizePhone(q);
            normCodeQ = q.Trim().ToLowerInvariant();
        }

        var studentFilters = new List<string> { "1=1" };
        string[] searchTerms = Array.Empty<string>();
        var searchJoin = "";
        if (!string.IsNullOrWhiteSpace(q))
        {
            // Each word of the normalized query must appear in search_key, because the words are
            // joined with AND. Word order does not matter.
            searchTerms = normQ!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var parts = new List<string>();
            for (var i = 0; i < searchTerms.Length; i++)
            {
                parts.Add($"s.search_key LIKE @searchtok{i}");
            }

            // If normalization leaves no words, "1=1" keeps the generated SQL well formed.
            var searchWhere = parts.Count > 0 ? string.Join(" AND ", parts) : "1=1";
            // The phone-number fallback runs only when the normalized query has at least 4
            // characters and the raw text holds only digits, spaces, brackets, '+' and '-'. For
            // example, "(079) 123" qualifies, but "079a" does not.
            var digitsOnly = normPhoneQ!.Length >= 4 && q.Trim().All(ch => char.IsDigit(ch) || ch is ' ' or '(' or ')' or '+' or '-');
            var fallbackNumeric = digitsOnly ? "OR s.phone_normalized LIKE @searchnum" : "";
            // The exact student-code match is added only when phone normalization leaves
            // something. The numeric phone fallback is nested inside this clause, so it never
            // appears without it.
            var fallbackCode = normPhoneQ.Length > 0 ? $"OR s.student_code = @searchcode {fallbackNumeric}" : "";
            searchJoin = $"""
 INNER JOIN (
    SELECT s.id
    FROM students s
    WHERE ({searchWhere.Replace("s.search_key", "COALESCE(s.search_key, '')")})
       OR (s.phone_normalized IS NOT NULL AND s.phone_normalized LIKE @searchphone)
       OR (s.guardian_phone_normalized IS NOT NULL AND s.guardian_phone_normalized LIKE @searchphone)
       {fallbackCode}
) __sr ON __sr.id = s.id
""";
        }

        if (yearId is not null)
            studentFilters.Add("e.academic_year_id = @yearId");
        if (gradeId is not null)
            studentFilters.Add("s.enrolled_grade_id = @gradeId");
        if (classId is not null)
            studentFilters.Add("e.class_id = @classId");
        if (sectionId is not null)
            studentFilters.Add("e.section_id = @sectionId");
        if (allowedSectionIds is not null)
            studentFilters.Add("s.enrolled_section_id IN (" + string.Join(",", allowedSectionIds.Distinct().OrderBy(x => x)) + ")");

        // The archived status value selects only archived students. Any other value, or none,
        // excludes archived students, and a non-blank value also filters on status.
        if (status == "مؤرشف")
        {
            studentFilters.Add("s.IsArchived = 1");
        }
        else
        {
            studentFilters.Add("s.IsArchived = 0");
            if (!string.IsNullOrWhiteSpace(status))
            {
                studentFilters.Add("s.status = @status");
            }
        }

        // Both date bounds compare calendar dates only, so an enrolment at any time on the
        // enrolledTo day is included. Students with no enrolled_at are dropped whenever either
        // bound is set.
        if (enrolledFrom is not null)
            studentFilters.Add("s.enrolled_at IS NOT NULL AND DATE(s.enrolled_at) >= DATE(@enrolledFrom)");
        if (enrolledTo is not null)
            studentFilters.Add("s.enrolled_at IS NOT NULL AND DATE(s.enrolled_at) <= DATE(@enrolledTo)");

        // فلاتر العام والفرع تُنقل إلى EXISTS على enrollments لتسمح بتسجيلات متعددة.
        var enrollmentFilters = studentFilters.Where(c => c.StartsWith("e.", StringComparison.Ordinal)).ToList();
        // Filters that start with "e." refer to enrolment columns, so they leave the student WHERE
        // and go into the EXISTS and latest-enrolment subqueries. Any new enrolment filter must
        // keep the "e." prefix, or it will be applied to students instead.
        var otherFilters = studentFilters.Where(c => !c.StartsWith("e.", StringComparison.Ordinal)).ToList();
        var studentWhere = string.Join(" AND ", otherFilters);
        var enrollAnd = enrollmentFilters.Count == 0 ? "" : " AND " + string.Join(" AND ", enrollmentFilters);
        // The same enrolment filters, rewritten for the "le" alias: "e.class_id = @classId"
        // becomes "le.class_id = @classId". The enrolment shown for each student is then the
        // newest one that matches the filters, not just the newest overall.
        var enrollAnd2 = enrollmentFilters.Count == 0 ? "" : " AND " + string.Join(" AND ", enrollmentFilters.Select(c => "le." + c.Substring(2)));
        // EXISTS lets a student with several enrolments match when any one of them fits. It also
        // adds no extra rows, so COUNT(*) counts each student once.
        var enrollExists = enrollmentFilters.Count == 0 ? "" : " AND EXISTS (SELECT 1 FROM daily_enrollments e WHERE e.student_id = s.id" + enrollAnd + ")";

        // The count and the page use the same search join and WHERE text, so Total agrees with the
        // paged rows.
        await using var countCommand = connection.CreateCommand($"""
        SELECT COUNT(*) FROM students s{searchJoin} WHERE {studentWhere}{enrollExists}
        """);
        // Both commands receive the same parameter set. A placeholder added to one query needs its
        // value bound for both.
        AddSearchParameters(countCommand, q, normPhoneQ, normCodeQ, searchTerms, yearId, gradeId, classId, sectionId, status, enrolledFrom, enrolledTo);
        // A null scalar is read as a total of zero.
        var total = Convert.ToInt32(await countCommand.ExecuteScalarAsync() ?? 0);

        // Offset is counted in students. For example, page 3 with a page size of 30 skips 60 rows.
        var offset = (page - 1) * pageSize;
        // Paging happens inside the derived table, before the enrolment join, so LIMIT counts
        // students rather than enrolments. The outer ORDER BY repeats the order because a derived
        // table's order is not carried over. Year, grade and class come from the chosen enrolment
        // and fall back to the student's own enrolled columns. Section has no fallback.
        await using var listCommand = connection.CreateCommand($"""
        SELECT s.id, s.student_code, s.full_name_ar, s.phone, s.guardian_phone, s.status,
               (SELECT y.name FROM academic_years y WHERE y.id = COALESCE(de.academic_year_id, s.enrolled_year_id)) AS year_name,
               (SELECT g.name_ar FROM grades g WHERE g.id = COALESCE(de.grade_id, s.enrolled_grade_id)) AS grade_name,
               (SELECT c.BalanceAmount
                FROM vw_account_balances c
                WHERE c.AccountType = 'student' AND c.OwnerId = s.id) AS BalanceAmount,
               (SELECT c.name FROM classes c WHERE c.id = COALESCE(de.class_id, s.enrolled_class_id)) AS class_name,
               (SELECT sec.name_ar FROM sections sec WHERE sec.id = de.section_id) AS section_name,
               s.PrimaryPhotoPath, s.birth_date,
               (SELECT b.name FROM student_backgrounds b WHERE b.id = s.background_id) AS background_name,
               (SELECT cc.name FROM chronic_conditions cc WHERE cc.id = s.chronic_condition_id) AS chronic_condition_name,
               s.ArchiveReason, s.ArchiveStatus, s.desired_title,
               s.gender, s.email, s.enrolled_at, s.notes
        FROM (
            SELECT s.* FROM students s{searchJoin} WHERE {studentWhere}{enrollExists}
            ORDER BY s.id DESC
            LIMIT @limit OFFSET @offset
        ) s
        LEFT JOIN daily_enrollments de ON de.id = (
            SELECT le.id FROM daily_enrollments le
            WHERE le.student_id = s.id{enrollAnd2}
            ORDER BY le.updated_at DESC
            LIMIT 1
        )
        ORDER BY s.id DESC
        """);
        AddSearchParameters(listCommand, q, normPhoneQ, normCodeQ, searchTerms, yearId, gradeId, classId, sectionId, status, enrolledFrom, enrolledTo);
        listCommand.Parameters.AddWithValue("@limit", pageSize);
        listCommand.Parameters.AddWithValue("@offset", offset);

        await using var reader = await listCommand.ExecuteReaderAsync();
        var students = new List<StudentListItem>();
        while (await reader.ReadAsync())
        {
            students.Add(new StudentListItem(
                DbRows.Int(reader, "id"),
                DbRows.Text(reader, "student_code"),
                DbRows.Text(reader, "full_name_ar"),
                DbRows.Text(reader, "phone"),
                DbRows.Text(reader, "guardian_phone"),
                DbRows.Text(reader, "status"),
                DbRows.Text(reader, "year_name"),
                DbRows.Text(reader, "grade_name"),
                DbRows.Decimal(reader, "BalanceAmount"),
                DbRows.Text(reader, "class_name"),
                DbRows.Text(reader, "section_name"),
                DbRows.Text(reader, "PrimaryPhotoPath"),
                DbRows.Text(reader, "birth_date"),
                DbRows.Text(reader, "background_name"),
                DbRows.Text(reader, "chronic_condition_name"),
                DbRows.Text(reader, "ArchiveReason"),
                DbRows.Text(reader, "ArchiveStatus"),
                DbRows.Text(reader, "desired_title"),
                DbRows.Text(reader, "gender"),
                DbRows.Text(reader, "email"),
                DbRows.Text(reader, "enrolled_at"),
                DbRows.Text(reader, "notes")));
        }

        return (students, total);
    }

    /// <summary>
    /// Returns null when no student has this id. Otherwise it loads up to five each of enrolments,
    /// invoices and open receivables. Receivables marked paid or cancelled are left out.
    /// </summary>
    public async Task<StudentProfile?> GetStudentProfileAsync(int id)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        var students = await SchoolDashboardService.QueryObjectsAsync(
            connection,
            $"SELECT s.*, a.url AS PrimaryPhotoUrl FROM students s LEFT JOIN attachments a ON a.id = s.PrimaryPhotoAttachmentId WHERE s.id = {id} LIMIT 1");
        if (students.Count == 0) return null;

        var student = students[0];
        var mergedTags = await SchoolDashboardService.QueryObjectsAsync(
            connection,
            $"SELECT t.* FROM person_tags t JOIN person_tags p ON p.NormalizedName = t.NormalizedName WHERE p.id = {id}");
        var attachments = await SchoolDashboardService.QueryObjectsAsync(
            connection,
            $"SELECT * FROM attachments WHERE IsArchived = 0 AND subject_local_ids LIKE CONCAT('%', CAST({id} AS CHAR), '%') ORDER BY subject_type, is_primary DESC, created_at DESC");
        var enrollments = await SchoolDashboardService.QueryObjectsAsync(
            connection,
            $"SELECT * FROM daily_enrollments WHERE student_id = {id} ORDER BY year_name DESC, updated_at DESC LIMIT 5");
        var invoices = await SchoolDashboardService.QueryObjectsAsync(
            connection,
            $"SELECT d.*, i.invoice_no, i.issue_date FROM debt_invoice_objects d JOIN debt_invoices i ON i.id = d.debt_invoice_id WHERE d.subject_local_id = {id} ORDER BY i.issue_date DESC LIMIT 5");
        var receivables = await SchoolDashboardService.QueryObjectsAsync(
            connection,
            $"SELECT * FROM receivables WHERE social_id = {id} AND status NOT IN ('مسدد','ملغى') ORDER BY due_date LIMIT 5");

        return new StudentProfile(student, mergedTags, attachments, enrollments, invoices, receivables);
    }

    /// <summary>
    /// A missing student yields (null, null), but an existing student with empty name columns
    /// yields empty strings. Callers can use this to tell the two cases apart. The read runs inside
    /// the caller's transaction.
    /// </summary>
    private static async Task<(string? NameAr, string? NameEn)> ReadStudentLabelAsync(DbConnection connection, DbTransaction transaction, int studentId)
    {
        await using var cmd = connection.CreateCommand("SELECT full_name_ar, full_name_en FROM students WHERE id = @id LIMIT 1", transaction);
        cmd.Parameters.AddWithValue("@id", studentId);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return (null, null);
        return (reader.IsDBNull(0) ? "" : reader.GetString(0), reader.IsDBNull(1) ? "" : reader.GetString(1));
    }

    private static async Task<bool> IsArchivedAsync(DbConnection connection, DbTransaction transaction, int studentId)
    {
        await using var cmd = connection.CreateCommand("SELECT IsArchived FROM students WHERE id = @id LIMIT 1", transaction);
        cmd.Parameters.AddWithValue("@id", studentId);
        var result = await cmd.ExecuteScalarAsync();
        // A missing student reads as not archived. Only a stored value of 1 counts as archived.
        return Convert.ToInt32(result ?? 0) == 1;
    }
}
