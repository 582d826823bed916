/*
 * Manages student records in a MySQL-backed school system: lookup lists for years, grades, classes
 * and sections, a paged filtered search, a profile read, and registration. Registration validates
 * input first. Then, in one transaction, it picks or checks a student code, refuses a likely
 * duplicate unless confirmed, and inserts the student, its ledger account, its guardian link, its
 * enrolment, its fees and an optional first receipt. It commits before auditing. Imported rows go
 * through the same registration path and get refusals back as results. Public reads and
 * registration open their own connection, while most private helpers take the caller's connection
 * and transaction so they join its unit of work.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Institutions;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Hosting;

namespace TeldaLio.Web.Services;

public sealed partial class StudentService
{
    /// <summary>
    /// Connection factory; each method creates, opens and disposes its own connection from it
    /// instead of keeping one open on the service.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    private readonly AuditLogService _auditLog;
    private readonly IWebHostEnvironment _environment;
    /// <summary>
    /// Assigns a chosen fee plan inside the registration transaction; the message it returns is
    /// appended to the registration message.
    /// </summary>
    private readonly FeePlanAssignmentService _feePlanAssignmentService;
    /// <summary>
    /// Writes the first-payment receipt voucher on the registration's connection and transaction,
    /// so a failed receipt rolls back the whole registration.
    /// </summary>
    private readonly ReceiptVoucherService _receiptVoucherService;
    /// <summary>
    /// Supplies the per-user default cash account and cost center used when a first payment is
    /// recorded.
    /// </summary>
    private readonly AccountingDefaultsService _accountingDefaults;
    /// <summary>
    /// Decides after commit whether a new student gets an archive folder, and creates that folder.
    /// </summary>
    private readonly StudentArchiveService _archive;

    public const string NumberTemplateSettingKey = "School.StudentNumber.Template";
    public const string AllowManualNumberSettingKey = "School.StudentNumber.AllowManual";
    public const string ResetStudentNumberYearlySettingKey = "School.StudentNumber.ResetYearly";

    /// <summary>الافتراضي: <c>STU-YYYY-NNNNN</c>.</summary>
    public const string DefaultStudentNumberTemplate = "STU-{YEAR}-{SEQ:5}";

    /// <summary>
    /// Dependencies arrive by constructor injection; apart from them the instance holds only the
    /// numbering helper field.
    /// </summary>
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
    /// Returns the first broken rule as an Arabic message, or null when the input passes. Checks
    /// run in the order name, code, phone, guardian name, guardian phone, birth date, so only one
    /// message comes back. Lengths are measured after Trim, so a 152-character name with one
    /// leading and one trailing space counts as 150 and passes. Optional fields are skipped when
    /// they are null or whitespace.
    /// </summary>
    internal static string? StudentInputProblem(string? fullNameAr, DateTime? birthDate, string? phone, string? guardianName, string? guardianPhone, string? studentCode)
    {
        if (string.IsNullOrWhiteSpace(fullNameAr))
            return "الاسم الكامل مطلوب.";
        // The null-forgiving operator holds because the whitespace check above has already
        // returned for a null name.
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
            // Only the date parts are compared, so today's date at any time of day passes and
            // tomorrow fails.
            if (bd.Date > DateTime.Today)
                return "تاريخ الميلاد لا يمكن أن يكون في المستقبل.";
            // Rejects very old values such as the year 1 that an unset or misread date can
            // produce.
            if (bd.Year < 1900)
                return "تاريخ الميلاد غير صالح.";
        }

        return null;
    }

    /// <summary>
    /// Throwing form used by registration; the InvalidOperationException it raises is the exception
    /// type that CreateAsync turns into a failed result.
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
        // Active years are ordered by sort_order and then by name, and ReadLookupAsync maps each
        // row from its id and name columns.
        await using var command = connection.CreateCommand("SELECT id, name FROM academic_years WHERE IsActive = 1 ORDER BY sort_order, name");
        return await ReadLookupAsync(command);
    }

    public async Task<IReadOnlyList<StudentLookupItem>> GetActiveGradesAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // name_ar is aliased to name so ReadLookupAsync reads it like the other lookups, and the
        // InstitutionScope fragment for the grades table is placed inside the WHERE before ORDER
        // BY.
        await using var command = connection.CreateCommand($"SELECT id, name_ar AS name FROM grades WHERE IsActive = 1{InstitutionScope.StageSql("grades")} ORDER BY sort_order, name_ar");
        return await ReadLookupAsync(command);
    }

    public async Task<IReadOnlyList<StudentClassLookupItem>> GetActiveClassesAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // The stage comes from a correlated lookup on the class's grade, so a class with no grade
        // yields null for both grade and stage, and the reader maps those nulls instead of reading
        // them as integers.
        await using var command = connection.CreateCommand("SELECT id, name, grade_id, academic_year_id, (SELECT stage_id FROM grades g WHERE g.id = classes.grade_id) AS stage_id FROM classes WHERE IsActive = 1 ORDER BY sort_order, name");
        await using var reader = await command.ExecuteReaderAsync();
        var items = new List<StudentClassLookupItem>();
        while (await reader.ReadAsync())
        {
            items.Add(new StudentClassLookupItem(
                DbRows.Int(reader, "id"),
                DbRows.Text(reader, "name"),
                DbRows.Int(reader, "academic_year_id"),
                reader.IsDBNull(reader.GetOrdinal("grade_id")) ? null : DbRows.Int(reader, "grade_id"),
                reader.IsDBNull(reader.GetOrdinal("stage_id")) ? null : DbRows.Int(reader, "stage_id")));
        }

        return items;
    }

    public async Task<IReadOnlyList<StudentLookupItem>> GetActiveSectionsAsync(int? classId)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // A null classId makes the first OR branch true, so every active section is returned;
        // otherwise only sections of that class are returned.
        await using var command = connection.CreateCommand("SELECT id, name_ar AS name FROM sections WHERE IsActive = 1 AND (@classId IS NULL OR class_id = @classId) ORDER BY sort_order, name_ar");
        // SQL NULL is passed as DBNull.Value so that the @classId IS NULL test matches when no
        // class is chosen.
        command.Parameters.AddWithValue("@classId", classId is null ? DBNull.Value : classId);
        return await ReadLookupAsync(command);
    }

    /// <summary>
    /// Returns one page of students together with the total count matching the same filters. For
    /// example, page 2 with pageSize 30 returns rows 31 to 60 in id-descending order, and Total is
    /// the count over all pages.
    /// </summary>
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
        // A non-null empty list means the caller may see no section, so no query runs; a null list
        // means no section restriction at all.
        if (allowedSectionIds is { Count: 0 })
            return (Array.Empty<StudentListItem>(), 0);

        // Pages below 1 become 1 and the page size is forced into 1..100000, so the offset is
        // never negative; page 3 with size 30 skips 60 rows.
        if (page < 1) page = 1;
        pageSize = Math.Clamp(pageSize, 1, 100_000);

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        string? normQ = null;
        string? normPhoneQ = null;
        string? normCodeQ = null;

        // The raw query is normalized three ways: as Arabic text for name tokens, as a phone form
        // for phone columns, and trimmed and lowercased for the code comparison.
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
            // Each space-separated token of the normalized text gets its own parameter, and the
            // parts are joined with AND, so a two-word query matches only rows whose search_key
            // matches both tokens.
            searchTerms = normQ!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var parts = new List<string>();
            for (var i = 0; i < searchTerms.Length; i++)
            {
                parts.Add($"s.search_key LIKE @searchtok{i}");
            }

            // When normalization leaves no tokens, the name branch becomes the constant condition
            // 1=1.
            var searchWhere = parts.Count > 0 ? string.Join(" AND ", parts) : "1=1";
            // The numeric phone fallback needs a phone form of at least 4 characters and a trimmed
            // query made only of digits, spaces, parentheses, plus and minus signs; any letter in
            // the query turns it off.
            var digitsOnly = normPhoneQ!.Length >= 4 && q.Trim().All(ch => char.IsDigit(ch) || ch is ' ' or '(' or ')' or '+' or '-');
            var fallbackNumeric = digitsOnly ? "OR s.phone_normalized LIKE @searchnum" : "";
            // The exact student_code match is added only when the phone form is non-empty, and the
            // numeric fallback rides along with it; with an empty phone form neither is added.
            var fallbackCode = normPhoneQ.Length > 0 ? $"OR s.student_code = @searchcode {fallbackNumeric}" : "";
            // The search is a subquery of matching ids that is inner-joined back on s.id, so it
            // narrows the same alias the filters use and can be dropped unchanged into both the
            // count and the page query. COALESCE turns a null search_key into an empty string
            // before the LIKE comparison.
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

        // Year, class and section conditions use the e. prefix because they are split off below
        // into an enrolment EXISTS; grade is tested on the student row itself.
        if (yearId is not null)
            studentFilters.Add("e.academic_year_id = @yearId");
        if (gradeId is not null)
            studentFilters.Add("s.enrolled_grade_id = @gradeId");
        if (classId is not null)
            studentFilters.Add("e.class_id = @classId");
        if (sectionId is not null)
            studentFilters.Add("e.section_id = @sectionId");
        // The ids are integers written into the SQL text after removing repeats and sorting, so
        // [7, 3, 7] becomes IN (3,7).
        if (allowedSectionIds is not null)
            studentFilters.Add("s.enrolled_section_id IN (" + string.Join(",", allowedSectionIds.Distinct().OrderBy(x => x)) + ")");

        // The archived status value selects archived students only; any other value, including
        // null, excludes archived students and adds an exact status match when the value is not
        // blank.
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

        // Both bounds compare dates only and leave out students with no enrolment date; when both
        // are given they form an inclusive range.
        if (enrolledFrom is not null)
            studentFilters.Add("s.enrolled_at IS NOT NULL AND DATE(s.enrolled_at) >= DATE(@enrolledFrom)");
        if (enrolledTo is not null)
            studentFilters.Add("s.enrolled_at IS NOT NULL AND DATE(s.enrolled_at) <= DATE(@enrolledTo)");

        // فلاتر العام والفرع تُنقل إلى EXISTS على enrollments لتسمح بتسجيلات متعددة.
        var enrollmentFilters = studentFilters.Where(c => c.StartsWith("e.", StringComparison.Ordinal)).ToList();
        // With yearId and classId set, the e. conditions produce EXISTS (SELECT 1 FROM
        // daily_enrollments e WHERE e.student_id = s.id AND e.academic_year_id = @yearId AND
        // e.class_id = @classId), so a single enrolment row must satisfy both.
        var otherFilters = studentFilters.Where(c => !c.StartsWith("e.", StringComparison.Ordinal)).ToList();
        var studentWhere = string.Join(" AND ", otherFilters);
        var enrollAnd = enrollmentFilters.Count == 0 ? "" : " AND " + string.Join(" AND ", enrollmentFilters);
        // The same enrolment conditions are rewritten from e. to le., for example le.class_id =
        // @classId, so the enrolment shown on each row is the latest one that satisfies the
        // filters.
        var enrollAnd2 = enrollmentFilters.Count == 0 ? "" : " AND " + string.Join(" AND ", enrollmentFilters.Select(c => "le." + c.Substring(2)));
        var enrollExists = enrollmentFilters.Count == 0 ? "" : " AND EXISTS (SELECT 1 FROM daily_enrollments e WHERE e.student_id = s.id" + enrollAnd + ")";

        // The count uses the same join and WHERE text as the page query, so Total agrees with what
        // paging can reach.
        await using var countCommand = connection.CreateCommand($"""
        SELECT COUNT(*) FROM students s{searchJoin} WHERE {studentWhere}{enrollExists}
        """);
        // Both commands receive the same filter parameters because they share the filter text;
        // only the list command gets limit and offset.
        AddSearchParameters(countCommand, q, normPhoneQ, normCodeQ, searchTerms, yearId, gradeId, classId, sectionId, status, enrolledFrom, enrolledTo);
        // A null scalar is treated as a count of 0.
        var total = Convert.ToInt32(await countCommand.ExecuteScalarAsync() ?? 0);

        var offset = (page - 1) * pageSize;
        // Students are paged first inside the derived table, newest id first, and only then is
        // each page row joined to its most recently updated matching daily enrolment. Year, grade
        // and class names fall back to the student's enrolled_* columns when no enrolment row
        // joins, while the section name has no fallback. The outer ORDER BY restores id-descending
        // order after the join.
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
            // GuardianName is set to an empty string because this query reads no guardian name;
            // the balance comes from the student-type row of vw_account_balances.
            students.Add(new StudentListItem(
                StudentID: DbRows.Int(reader, "id"),
                StudentCode: DbRows.Text(reader, "student_code"),
                FullNameAr: DbRows.Text(reader, "full_name_ar"),
                Phone: DbRows.Text(reader, "phone"),
                GuardianPhone: DbRows.Text(reader, "guardian_phone"),
                Status: DbRows.Text(reader, "status"),
                YearName: DbRows.Text(reader, "year_name"),
                GradeName: DbRows.Text(reader, "grade_name"),
                GuardianName: "",
                Balance: DbRows.Decimal(reader, "BalanceAmount"),
                ClassName: DbRows.Text(reader, "class_name"),
                SectionName: DbRows.Text(reader, "section_name"),
                PhotoPath: DbRows.Text(reader, "PrimaryPhotoPath"),
                BirthDate: DbRows.Text(reader, "birth_date"),
                BackgroundName: DbRows.Text(reader, "background_name"),
                ChronicConditionName: DbRows.Text(reader, "chronic_condition_name"),
                ArchiveReason: DbRows.Text(reader, "ArchiveReason"),
                ArchiveStatus: DbRows.Text(reader, "ArchiveStatus"),
                DesiredTitle: DbRows.Text(reader, "desired_title"),
                Gender: DbRows.Text(reader, "gender"),
                Email: DbRows.Text(reader, "email"),
                EnrollmentDate: DbRows.Text(reader, "enrolled_at"),
                Notes: DbRows.Text(reader, "notes")));
        }

        return (students, total);
    }

    /// <summary>
    /// Builds the profile from six queries on one connection: the student row with its primary
    /// photo URL, merged tags, non-archived attachments, the latest five enrolments, the latest
    /// five invoice lines, and up to five open receivables. Returns null when no student row
    /// exists, before any of the other queries run.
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
        // Attachments keep their subject ids in one text column, and the regular expression
        // matches the id only as a whole number between non-digits or the ends, so id 12 matches
        // 5,12,40 but not 112 or 120.
        var attachments = await SchoolDashboardService.QueryObjectsAsync(
            connection,
            $"SELECT * FROM attachments WHERE IsArchived = 0 AND subject_local_ids REGEXP CONCAT('(^|[^0-9])', CAST({id} AS CHAR), '([^0-9]|$)') ORDER BY subject_type, is_primary DESC, created_at DESC");
        var enrollments = await SchoolDashboardService.QueryObjectsAsync(
            connection,
            $"SELECT * FROM daily_enrollments WHERE student_id = {id} ORDER BY year_name DESC, updated_at DESC LIMIT 5");
        var invoices = await SchoolDashboardService.QueryObjectsAsync(
            connection,
            $"SELECT d.*, i.invoice_no, i.issue_date FROM debt_invoice_objects d JOIN debt_invoices i ON i.id = d.debt_invoice_id WHERE d.subject_local_id = {id} ORDER BY i.issue_date DESC LIMIT 5");
        // Receivables in the two listed closing statuses are left out, and the rest are returned
        // soonest due first.
        var receivables = await SchoolDashboardService.QueryObjectsAsync(
            connection,
            $"SELECT * FROM receivables WHERE social_id = {id} AND status NOT IN ('مسدد','ملغى') ORDER BY due_date LIMIT 5");

        return new StudentProfile(student, mergedTags, attachments, enrollments, invoices, receivables);
    }

    /// <summary>
    /// Runs on the caller's transaction and returns (null, null) when the student row is missing
    /// but empty strings for NULL name columns, so a caller can tell a missing student from blank
    /// names.
    /// </summary>
    private static async Task<(string? NameAr, string? NameEn)> ReadStudentLabelAsync(DbConnection connection, DbTransaction transaction, int studentId)
    {
        await using var cmd = connection.CreateCommand("SELECT full_name_ar, full_name_en FROM students WHERE id = @id LIMIT 1", transaction);
        cmd.Parameters.AddWithValue("@id", studentId);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return (null, null);
        return (reader.IsDBNull(0) ? "" : reader.GetString(0), reader.IsDBNull(1) ? "" : reader.GetString(1));
    }

    private const string DeleteStudentCommandText = "DELETE FROM students WHERE id = @studentID";
    /// <summary>
    /// Resolves a section to its class, year, grade and stage; grades is left-joined so a class
    /// without a grade still resolves, with null grade and stage.
    /// </summary>
    private const string ResolveEnrollmentBySectionSql = """
        SELECT sec.class_id AS ClassID, c.academic_year_id AS AcademicYearID, c.grade_id AS YearLevelId, g.stage_id AS EducationalYearLevelId
        FROM sections sec JOIN classes c ON c.id = sec.class_id LEFT JOIN grades g ON g.id = c.grade_id
        WHERE sec.id = @sectionId
        """;
    /// <summary>
    /// Resolves a class to its year, grade and stage, with the same left join on grades.
    /// </summary>
    private const string ResolveEnrollmentByClassSql = """
        SELECT c.academic_year_id AS AcademicYearID, c.grade_id AS YearLevelId, g.stage_id AS EducationalYearLevelId
        FROM classes c LEFT JOIN grades g ON g.id = c.grade_id
        WHERE c.id = @classId
        """;
    /// <summary>
    /// Looks up the stage of a single grade.
    /// </summary>
    private const string ResolveYearLevelSql = "SELECT stage_id FROM grades WHERE id = @yearLevelId";
    private const string InvalidSectionSelectionMessage = "الشعبة المحددة غير موجودة.";
    private const string SectionClassMismatchMessage = "الشعبة المحددة لا تنتمي إلى الصف المحدد.";
    private const string InvalidClassSelectionMessage = "الصف المحدد غير موجود.";

    private readonly StudentNumberingService numberingService = new();

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose; the cancellation
    /// token applies only to opening it.
    /// </summary>
    private async Task<MySqlConnector.MySqlConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        var connection = _db.CreateConnection();
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Registers a student in one transaction: the student row with its ledger account, the primary
    /// guardian, the enrolment of the chosen year/class/section, then the fee plan or the direct
    /// annual fee, and an initial receipt when one is paid.
    /// </summary>
    public async Task<CreateStudentResult> CreateStudentAsync(CreateStudentRequest request, int userId)
    {
        // Input is validated before any connection is opened, so rejected input costs no database
        // work.
        ValidateStudentInput(request.FullNameAr, request.BirthDate, request.Phone, request.GuardianName, request.GuardianPhone, request.StudentCode);
        await using var connection = await OpenConnectionAsync();
        // Every write below runs on this transaction, so all of them are committed together or
        // rolled back together.
        await using var transaction = await connection.BeginTransactionAsync();
        CreateStudentResult result;
        try
        {
            var policy = await ReadNumberingPolicyAsync(connection, transaction);
            // A blank requested code is generated from the numbering policy, and a given code is
            // normalized and validated; both kinds then pass the availability check inside the
            // transaction.
            var studentCode = string.IsNullOrWhiteSpace(request.StudentCode)
                ? await GenerateUniqueStudentCodeAsync(connection, transaction, policy)
                : NormalizeAndValidateStudentCode(request.StudentCode);
            await EnsureStudentCodeAvailableAsync(connection, transaction, studentCode);

            var fullName = request.FullNameAr.Trim();
            // A likely duplicate is a student whose search_key starts with the normalized name and
            // who has the same birth date or the same non-empty normalized phone. The <=> operator
            // is MySQL's null-safe equality, so two missing birth dates count as equal. Because
            // the match is a prefix, an existing full name that starts with the new name also
            // counts.
            if (!request.ConfirmDuplicate)
            {
                await using var dup = connection.CreateCommand(
                    "SELECT student_code FROM students WHERE search_key LIKE CONCAT(@name, '%') AND (birth_date <=> @birth OR (@phone <> '' AND phone_normalized = @phone)) LIMIT 1", transaction);
                dup.Parameters.AddWithValue("@name", NormalizeArabicText(fullName));
                dup.Parameters.AddWithValue("@birth", request.BirthDate?.Date);
                dup.Parameters.AddWithValue("@phone", NormalizePhone(request.Phone));
                if (await dup.ExecuteScalarAsync() is string existingCode)
                    throw new InvalidOperationException($"يوجد طالب مسجل بالاسم نفسه ({existingCode}). أكد التسجيل إن كان طالباً آخر.");
            }

            // The enrolment is resolved before the insert because the student row itself stores
            // the resolved year, stage, grade, class and section.
            var enrollment = await ResolveEnrollmentAsync(request, connection, transaction);
            // Enrolment defaults to today when no date is given, and this date also becomes the
            // fee start date unless one is supplied.
            var enrolledAt = request.EnrollmentDate ?? DateTime.Today;
            int studentId;
            // The insert and SELECT LAST_INSERT_ID() run as one command, so the scalar result is
            // the new student's id. EnrollmentNumber is bound to @code and so equals the student
            // code, and IsArchived starts at 0.
            await using (var insert = connection.CreateCommand("""
                INSERT INTO students (student_code, full_name_ar, gender, birth_date, phone, address, guardian_phone, guardian_name,
                    search_key, phone_normalized, guardian_phone_normalized, status, IsArchived,
                    enrolled_year_id, enrolled_stage_id, enrolled_grade_id, enrolled_class_id, enrolled_section_id, enrolled_at,
                    PrimaryPhotoPath, ExamNumber, RegistryNumber, BirthPlace, MotherName, NationalID, NationalIdDocPath,
                    ResidenceDocPath, PassportDocPath, EducationApprovalDocPath, EnrollmentNumber, notes, CreatedBy)
                VALUES (@code, @name, @gender, @birth, @phone, @address, @gphone, @gname, @key, @phoneNorm, @gphoneNorm, @status, 0,
                    @year, @stage, @grade, @class, @section, @enrolledAt, @photo, @exam, @registry, @birthPlace, @mother,
                    @nationalId, @nationalIdDoc, @residenceDoc, @passportDoc, @approvalDoc, @code, @notes, @userId);
                SELECT LAST_INSERT_ID();
                """, transaction))
            {
                insert.Parameters.AddWithValue("@code", studentCode);
                insert.Parameters.AddWithValue("@name", fullName);
                insert.Parameters.AddWithValue("@gender", DbValue(request.Gender));
                insert.Parameters.AddWithValue("@birth", request.BirthDate?.Date);
                insert.Parameters.AddWithValue("@phone", DbValue(request.Phone));
                insert.Parameters.AddWithValue("@address", DbValue(request.Address));
                insert.Parameters.AddWithValue("@gphone", DbValue(request.GuardianPhone));
                insert.Parameters.AddWithValue("@gname", DbValue(request.GuardianName));
                // search_key joins name, code and guardian name, so a search token can match any
                // of them, while the duplicate check's prefix test relies on the name coming
                // first.
                insert.Parameters.AddWithValue("@key", NormalizeArabicText($"{fullName} {studentCode} {request.GuardianName}"));
                insert.Parameters.AddWithValue("@phoneNorm", DbValue(NormalizePhone(request.Phone)));
                insert.Parameters.AddWithValue("@gphoneNorm", DbValue(NormalizePhone(request.GuardianPhone)));
                insert.Parameters.AddWithValue("@status", StudentStatus.Active);
                insert.Parameters.AddWithValue("@year", enrollment.AcademicYearID);
                insert.Parameters.AddWithValue("@stage", enrollment.StageID);
                insert.Parameters.AddWithValue("@grade", enrollment.GradeID);
                insert.Parameters.AddWithValue("@class", enrollment.ClassID);
                insert.Parameters.AddWithValue("@section", enrollment.SectionID);
                insert.Parameters.AddWithValue("@enrolledAt", enrolledAt);
                insert.Parameters.AddWithValue("@photo", DbValue(request.PhotoPath));
                insert.Parameters.AddWithValue("@exam", DbValue(request.ExamNumber));
                insert.Parameters.AddWithValue("@registry", DbValue(request.RegistryNumber));
                insert.Parameters.AddWithValue("@birthPlace", DbValue(request.BirthPlace));
                insert.Parameters.AddWithValue("@mother", DbValue(request.MotherName));
                insert.Parameters.AddWithValue("@nationalId", DbValue(request.NationalID));
                insert.Parameters.AddWithValue("@nationalIdDoc", DbValue(request.NationalIdDocPath));
                insert.Parameters.AddWithValue("@residenceDoc", DbValue(request.ResidenceDocPath));
                insert.Parameters.AddWithValue("@passportDoc", DbValue(request.PassportDocPath));
                insert.Parameters.AddWithValue("@approvalDoc", DbValue(request.EducationApprovalDocPath));
                insert.Parameters.AddWithValue("@notes", DbValue(request.Notes));
                // A userId of 0 or less, as the import path passes, is stored as a NULL creator.
                insert.Parameters.AddWithValue("@userId", userId > 0 ? userId : null);
                studentId = Convert.ToInt32(await insert.ExecuteScalarAsync());
            }

            // The ledger account is created after the insert because it needs the new student id;
            // its id and code go into the result.
            var account = await CreateStudentAccountAsync(connection, transaction, studentId, studentCode, fullName, request.Phone, request.Address, request.GuardianName);
            // When no guardian id is resolved, the student is saved without a primary guardian
            // link.
            var guardianId = await ResolveGuardianAsync(_db, connection, transaction, request, userId);
            if (guardianId is int linkedGuardian)
                await RelinkPrimaryAsync(connection, transaction, studentId, null, linkedGuardian, request.RelationType);

            int? enrollmentId = null;
            // An enrolment row is written only when a year was resolved; otherwise enrollmentId
            // stays null, which also rules out the direct annual fee branch.
            if (enrollment.AcademicYearID is int yearId)
            {
                await using var enroll = connection.CreateCommand("""
                    INSERT INTO student_enrollments (StudentID, AcademicYearID, StageID, GradeID, ClassID, SectionID, IsCurrent, EnteredAt, EnteredBy)
                    VALUES (@sid, @year, @stage, @grade, @class, @section, 1, @at, @userId);
                    SELECT LAST_INSERT_ID();
                    """, transaction);
                enroll.Parameters.AddWithValue("@sid", studentId);
                enroll.Parameters.AddWithValue("@year", yearId);
                enroll.Parameters.AddWithValue("@stage", enrollment.StageID);
                enroll.Parameters.AddWithValue("@grade", enrollment.GradeID);
                enroll.Parameters.AddWithValue("@class", enrollment.ClassID);
                enroll.Parameters.AddWithValue("@section", enrollment.SectionID);
                enroll.Parameters.AddWithValue("@at", enrolledAt);
                enroll.Parameters.AddWithValue("@userId", userId > 0 ? userId : null);
                enrollmentId = Convert.ToInt32(await enroll.ExecuteScalarAsync());
            }

            var message = "تم تسجيل الطالب.";
            // A chosen fee plan takes precedence. The direct annual fee applies only when there is
            // no plan, the amount is positive, and both an enrolment and a year exist. The
            // exemption flag is true whenever a non-blank reason is given.
            if (request.FeePlanID is int feePlanId)
            {
                var assigned = await _feePlanAssignmentService.AssignAsync(connection, transaction, studentId, feePlanId,
                    request.FeePlanStartDate ?? enrolledAt, enrollmentId, userId);
                message += " " + assigned.Message;
            }
            else if (request.AnnualFeeAmount is > 0m && enrollmentId is int directEnrollment && enrollment.AcademicYearID is int directYear)
            {
                await FeePlanAssignmentService.AssignDirectAsync(connection, transaction, studentId, directEnrollment, directYear,
                    request.AnnualFeeAmount.Value, request.FeePlanStartDate ?? enrolledAt,
                    !string.IsNullOrWhiteSpace(request.ExemptionReason), request.ExemptionReason, userId);
            }

            int? receiptId = null;
            string? receiptCode = null;
            // A first payment needs a cash box: the request's, else the user's default, else an
            // exception that rolls back the whole registration. The receipt is dated today in the
            // base currency at rate 1 and is auto-allocated.
            if (request.InitialPaymentAmount is > 0m)
            {
                var context = await _accountingDefaults.GetContextAsync(userId);
                var cashBox = request.CashBoxAccountID ?? context.CashAccountID
                    ?? throw new InvalidOperationException("لم يُحدد صندوق لاستلام الدفعة الأولى.");
                receiptId = await _receiptVoucherService.CreateAsync(connection, transaction, new CreateReceiptRequest(
                    DateTime.Today, studentId, cashBox, context.CostCenterID, await BaseCurrency.ResolveIdAsync(connection, transaction), 1m,
                    "دفعة التسجيل", null, [], request.InitialPaymentAmount, AutoAllocate: true), userId);
                // The receipt code returned to the caller is the voucher id as text.
                receiptCode = receiptId.ToString();
            }

            await transaction.CommitAsync();
            // The guardian phone locks held on this connection are released after commit and also
            // after rollback, so they do not outlive the attempt either way.
            await GuardianService.ReleasePhoneLocksAsync(connection);
            result = new CreateStudentResult(studentId, guardianId, enrollmentId, account.AccountID, account.AccountCode, studentCode,
                message, receiptId, receiptCode, request.InitialPaymentAmount);
        }
        catch
        {
            // The transaction is rolled back and the original exception is rethrown unchanged to
            // the caller.
            await transaction.RollbackAsync();
            await GuardianService.ReleasePhoneLocksAsync(connection);
            throw;
        }
        // The audit entry and the archive folder follow the commit, so neither is written for a
        // registration that rolled back.
        await _auditLog.SafeLogAsync("Create", "Student", result.StudentID.ToString(), result.StudentCode, null,
            new { result.StudentCode, request.FullNameAr, result.EnrollmentID });
        // The folder is created only when automatic archiving is enabled for this student.
        if (await _archive.IsAutoArchiveEnabledForStudentAsync(result.StudentID))
            await _archive.EnsureFolderAsync(result.StudentID);
        return result;
    }

    /// <summary>One imported row, already mapped to the registration fields.</summary>
    public sealed record AdmissionInput(
        string FullName, string Gender, string? BirthDate, string? IssueDate, string? Phone,
        string? GuardianName, string RelationType, string? GuardianPhone, string? StudentCode, string? NationalID,
        int AcademicYearID, int ClassID, int? SectionID, bool Enroll, DateTime? EnrollmentDate,
        string? MotherName, string? ExamNumber, string? RegistryNumber, string? BirthPlace, DateTime? RegistryIssueDate,
        string? Stage, string? HealthNotes, int? FeePlanID, int? FeePlanAcademicYearID,
        bool ReceiptMode, decimal InitialPaymentAmount, int? CashBoxAccountID, string? ReceiptNo, string? ReceiptNotes,
        DateTime? ReceiptDate, bool PendingOnly);

    /// <summary>
    /// Registers an imported row through CreateStudentAsync; a rule that refuses the row comes back
    /// as a failed result with its message instead of an exception.
    /// </summary>
    public async Task<CreateStudentResult> CreateAsync(AdmissionInput input)
    {
        // A missing or unparseable birth date becomes null rather than a refusal; parsing uses the
        // invariant culture.
        DateTime? birthDate = DateTime.TryParse(input.BirthDate, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : null;
        // The year is always passed, but class and section only when Enroll is set; health notes
        // become the student notes, and an initial payment is sent only in receipt mode.
        var request = new CreateStudentRequest(
            input.StudentCode ?? "", input.FullName, input.Gender, birthDate, input.Phone, null,
            input.GuardianName, input.GuardianPhone, input.RelationType,
            input.AcademicYearID, null, input.Enroll ? input.ClassID : null, input.Enroll ? input.SectionID : null,
            FeePlanID: input.FeePlanID, EnrollmentDate: input.EnrollmentDate, MotherName: input.MotherName,
            ExamNumber: input.ExamNumber, RegistryNumber: input.RegistryNumber, BirthPlace: input.BirthPlace,
            NationalID: input.NationalID, Notes: input.HealthNotes,
            InitialPaymentAmount: input.ReceiptMode ? input.InitialPaymentAmount : null, CashBoxAccountID: input.CashBoxAccountID);
        try
        {
            // A user id of 0 makes the creator column NULL.
            return await CreateStudentAsync(request, 0);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException, such as a validation, duplicate or cash-box refusal,
            // becomes a failed result with zero ids and the message in Error; any other exception
            // propagates.
            return new CreateStudentResult(0, null, null, 0, "", input.StudentCode ?? "", ex.Message) { Error = ex.Message };
        }
    }

    /// <summary>The academic year marked active, used when an edit keeps the student's current year.</summary>
    private async Task<int?> ResolveCurrentAcademicYearIdAsync()
    {
        // Opens its own connection outside any caller transaction.
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand("SELECT id FROM academic_years WHERE IsActive = 1 ORDER BY sort_order, id LIMIT 1");
        // Returns null when no active year exists or the id is NULL; otherwise the first by
        // sort_order and then id.
        return await command.ExecuteScalarAsync() is { } value and not DBNull ? Convert.ToInt32(value) : null;
    }

    /// <summary>
    /// A non-blank mother name wins over the selected guardian's name, both are trimmed, and the
    /// result is an empty string when neither exists.
    /// </summary>
    private static string ResolveMotherDisplayName(string? motherName, GuardianService.GuardianDraft? selectedGuardian) =>
        !string.IsNullOrWhiteSpace(motherName) ? motherName.Trim() : selectedGuardian?.FullName.Trim() ?? string.Empty;

    /// <summary>Copies the edited name, phone and address onto the student's ledger account.</summary>
    private static async Task ApplyAccountStudentPersonalInfoAsync(DbConnection connection, DbTransaction transaction, StudentProfile profile)
    {
        // Values are read from the students row rather than the profile, so this must run after
        // the student update in the same transaction to copy the new values; a student named Sara
        // with code S-12 gets the account name "#: Sara - S-12".
        await using var command = connection.CreateCommand(
            "UPDATE htinstit a JOIN students s ON s.account_id = a.ID SET a.htinstname = CONCAT('#: ', s.full_name_ar, ' - ', s.student_code), a.F_TL = s.phone, a.F_ADRS = s.address, a.T_MD_TYM = CURRENT_TIMESTAMP WHERE s.id = @id", transaction);
        command.Parameters.AddWithValue("@id", profile.StudentID);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// True when the student has any financial history that counts as serious.
    /// </summary>
    private sealed record HardDeleteGuards(bool SeriousFinancial);

    /// <summary>Paid money or posted receipts count as serious financial history.</summary>
    private static async Task<HardDeleteGuards> GetHardDeleteGuardsAsync(DbConnection connection, DbTransaction transaction, int studentId)
    {
        // The payment count plus the count of paid or partial charges; for example 0 payments and
        // 1 partial charge give 1, which sets SeriousFinancial to true.
        await using var command = connection.CreateCommand(
            "SELECT (SELECT COUNT(*) FROM dq_fee_payments WHERE student_id = @id) + (SELECT COUNT(*) FROM dq_fee_charges WHERE student_id = @id AND status_code IN ('paid', 'partial'))", transaction);
        command.Parameters.AddWithValue("@id", studentId);
        return new HardDeleteGuards(Convert.ToInt32(await command.ExecuteScalarAsync() ?? 0) > 0);
    }

    /// <summary>Counts of the dependent rows that a hard delete removes, for the audit trail.</summary>
    private static async Task<IReadOnlyList<string>> GetHardDeleteLinesAsync(DbConnection connection, DbTransaction transaction, int studentId)
    {
        // The table names come from a fixed array, so only these names reach the SQL text, and
        // each line reads like "dq_attendance: 3".
        var lines = new List<string>();
        foreach (var table in new[] { "dq_attendance", "dq_evaluations", "dq_fee_charges", "dq_fee_payments", "dq_student_guardians" })
        {
            await using var command = connection.CreateCommand($"SELECT COUNT(*) FROM {table} WHERE student_id = @id", transaction);
            command.Parameters.AddWithValue("@id", studentId);
            lines.Add($"{table}: {Convert.ToInt32(await command.ExecuteScalarAsync() ?? 0)}");
        }
        return lines;
    }

    private static async Task<bool> IsArchivedAsync(DbConnection connection, DbTransaction transaction, int studentId)
    {
        // A missing student row gives a null scalar, which converts to 0, so the method returns
        // false.
        await using var cmd = connection.CreateCommand("SELECT IsArchived FROM students WHERE id = @id LIMIT 1", transaction);
        cmd.Parameters.AddWithValue("@id", studentId);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result ?? 0) == 1;
    }
}
