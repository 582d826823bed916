/*
 * Builds student numbers and ledger accounts and links guardians, with a few lookup,
 * search-parameter and update helpers, all against a MySQL schema scoped to ID_CMP=1. Student
 * numbers come from a stored policy: ReadNumberingPolicyAsync loads and checks the template,
 * StudentSequenceKey picks the counter, and GenerateUniqueStudentCodeAsync draws values until
 * FormatStudentCode yields a code that IsStudentCodeAvailableAsync finds unused.
 * CreateStudentAccountAsync finds the students' parent account, derives the next child code with
 * GenerateChildAccountCodeAsync, inserts the account and stores its ID on the student row. The
 * helpers that take a DbTransaction lock rows with FOR UPDATE, so they must run inside the
 * caller's transaction for those locks to hold.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class StudentService
{
    /// <summary>
    /// Matches {SEQ} or {DOC} in any letter case, optionally followed by a colon and a width of 1
    /// to 9 digits. Group 1 holds the width, so "{SEQ:5}" gives width 5 and "{doc}" leaves group 1
    /// unmatched.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SequenceToken = new(@"\{(?:SEQ|DOC)(?::(\d{1,9}))?\}", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Makes the given guardian the primary link for a student, reusing rows where it can. The
    /// steps: lock any existing student–guardian row; if one exists, delete the caller's other link
    /// and promote the existing row. Otherwise, retarget linkId to the guardian. If that is absent
    /// or changes nothing, insert a new primary link.
    /// </summary>
    private static async Task RelinkPrimaryAsync(DbConnection connection, DbTransaction transaction, int studentId, int? linkId, int guardianId, string relationType)
    {
        await using var exists = connection.CreateCommand(
            "SELECT ID_N_STL FROM S_T_UTH_N WHERE ID_STU_N=@studentId AND ID_STL=@guardianId AND ID_CMP=1 LIMIT 1 FOR UPDATE",
            transaction);
        exists.Parameters.AddWithValue("@studentId", studentId);
        exists.Parameters.AddWithValue("@guardianId", guardianId);
        var keepId = await exists.ExecuteScalarAsync();
        // An existing row for this exact pair wins, so the pair never ends up with two link rows.
        if (keepId is not null and not DBNull)
        {
            var keep = Convert.ToInt32(keepId);
            // Removes linkId only when it is a different row from the kept one. Passing the kept
            // row's own ID leaves it in place.
            if (linkId is int current && current != keep)
            {
                await using var drop = connection.CreateCommand("DELETE FROM S_T_UTH_N WHERE ID_N_STL=@linkId AND ID_CMP=1", transaction);
                drop.Parameters.AddWithValue("@linkId", current);
                await drop.ExecuteNonQueryAsync();
            }
            await using (var promote = connection.CreateCommand("UPDATE S_T_UTH_N SET BOOL=1, F_STL=@relationType WHERE ID_N_STL=@linkId AND ID_CMP=1", transaction))
            {
                promote.Parameters.AddWithValue("@linkId", keep);
                promote.Parameters.AddWithValue("@relationType", DbValue(relationType));
                await promote.ExecuteNonQueryAsync();
            }
            return;
        }
        if (linkId is int id)
        {
            await using var promote = connection.CreateCommand(
                "UPDATE S_T_UTH_N SET ID_STL=@guardianId, F_STL=@relationType, BOOL=1 WHERE ID_N_STL=@linkId AND ID_CMP=1",
                transaction);
            promote.Parameters.AddWithValue("@linkId", id);
            promote.Parameters.AddWithValue("@guardianId", guardianId);
            promote.Parameters.AddWithValue("@relationType", DbValue(relationType));
            // Exactly one affected row means linkId existed and now points at the guardian. Zero
            // falls through to the insert, so a stale linkId still yields a link.
            if (await promote.ExecuteNonQueryAsync() == 1) return;
        }
        await using var link = connection.CreateCommand(
            """
            INSERT INTO S_T_UTH_N(ID_STU_N,ID_STL,F_STL,BOOL,F_ENT_TYM,ID_CMP)
            VALUES(@studentId,@guardianId,@relationType,1,CURRENT_TIMESTAMP,1)
            """,
            transaction);
        link.Parameters.AddWithValue("@studentId", studentId);
        link.Parameters.AddWithValue("@guardianId", guardianId);
        link.Parameters.AddWithValue("@relationType", DbValue(relationType));
        // A single-row insert must report one row; anything else aborts the caller's transaction
        // via the exception.
        if (await link.ExecuteNonQueryAsync() != 1) throw new InvalidOperationException("تعذر ربط الحساب # بولي الأمر.");
    }

    /// <summary>
    /// A null requested year always passes; only a non-null value that differs from the class's
    /// year throws.
    /// </summary>
    private static void EnsureSameYear(int? requestedYear, int classYear)
    {
        if (requestedYear.HasValue && requestedYear.Value != classYear)
            throw new InvalidOperationException("الصف المحدد # ينتمي إلى # مختلفة. أجر عملية الترفيع لنقل الطالب إلى الصف المناسب.");
    }

    /// <summary>
    /// Same null-passes rule as EnsureSameYear, but returns the class's grade so callers can adopt
    /// it directly.
    /// </summary>
    private static int EnsureSameGrade(int? requestedGrade, int classGrade)
    {
        if (requestedGrade.HasValue && requestedGrade.Value != classGrade)
            throw new InvalidOperationException("الصف المحدد # ينتمي إلى # مختلفة. أجر عملية الترفيع لنقل الطالب إلى الصف المناسب.");
        return classGrade;
    }

    /// <summary>
    /// Creates a ledger sub-account for a student under the students' parent account and links it
    /// back through S_T_UN.ID_HFS. It returns the new row ID and its generated code. It must share
    /// the caller's transaction, because the code generation locks the sibling rows it counts.
    /// </summary>
    internal static async Task<StudentAccount> CreateStudentAccountAsync(
        DbConnection connection, DbTransaction transaction, int studentId, string studentCode,
        string fullNameAr, string? phone, string? address, string? contactPerson)
    {
        var parent = await GetStudentAccountParentAsync(connection, transaction);
        if (parent is null) throw new InvalidOperationException("لم يتم العثور على # الطلاب في شجرة الحسابات.");
        // The parent must have AccountType "A" (any case) and DMType 0; any other parent is
        // rejected before anything is written.
        if (!parent.AccountType.Equals("A", StringComparison.OrdinalIgnoreCase) || parent.DMType != 0)
            throw new InvalidOperationException("حساب # إجمالي، وليس حساباً فرعياً.");

        var accountCode = await GenerateChildAccountCodeAsync(connection, transaction, parent);
        var accountName = $"#: {fullNameAr.Trim()} - {studentCode}";
        // Clears isMain on the parent before adding its child; the child is inserted with isMain
        // 1, DMType 1 and AccountType 'B'.
        await using var setParentMain = connection.CreateCommand(
            "UPDATE htinstit SET isMain=NULL WHERE ID_HFS=@parentId AND ID_CMP=1", transaction);
        setParentMain.Parameters.AddWithValue("@parentId", parent.AccountID);
        await setParentMain.ExecuteNonQueryAsync();

        // The INSERT and SELECT LAST_INSERT_ID() run as one batch, so ExecuteScalarAsync returns
        // the new ID from the same connection.
        await using var insertAccount = connection.CreateCommand("""
            INSERT INTO htinstit(AC_CD,DMType,ID_CMP,htinstname,AccLevel,AccountType,ID_HFS,ID_YPTP,USER_NCRT,
            isMain,userEn,F_ENT_TYM,T_MD_TYM,ST_NO,F_TL,F_ADRS,F_CNP)
            VALUES(@code,1,1,@name,@level,'B',@parentId,@accountCatId,getCurrentUser(),1,'daqiqapp',CURRENT_TIMESTAMP,
            CURRENT_TIMESTAMP,@studentCode,@phone,@address,@contactPerson);
            SELECT LAST_INSERT_ID();
            """, transaction);
        insertAccount.Parameters.AddWithValue("@code", accountCode);
        // The child sits one level below the parent: a level-2 parent yields a level-3 account.
        insertAccount.Parameters.AddWithValue("@level", parent.AccLevel + 1);
        insertAccount.Parameters.AddWithValue("@name", accountName);
        insertAccount.Parameters.AddWithValue("@parentId", parent.AccountID);
        insertAccount.Parameters.AddWithValue("@accountCatId", parent.AccountCatID is null ? DBNull.Value : parent.AccountCatID);
        // ST_NO stores the student code with an "ST" prefix, e.g. code 000123 becomes "ST000123".
        insertAccount.Parameters.AddWithValue("@studentCode", $"ST{studentCode}");
        insertAccount.Parameters.AddWithValue("@phone", DbValue(phone));
        insertAccount.Parameters.AddWithValue("@address", DbValue(address));
        insertAccount.Parameters.AddWithValue("@contactPerson", DbValue(contactPerson));
        var id = Convert.ToInt32(await insertAccount.ExecuteScalarAsync());

        await using var updateStudent = connection.CreateCommand(
            "UPDATE S_T_UN SET ID_HFS=@accountId WHERE ID_STU=@studentId AND ID_CMP=1", transaction);
        updateStudent.Parameters.AddWithValue("@accountId", id);
        updateStudent.Parameters.AddWithValue("@studentId", studentId);
        await updateStudent.ExecuteNonQueryAsync();
        return new(id, accountCode);
    }

    /// <summary>
    /// Finds the first active level-2 account named الطلاب for the company, or null when there is
    /// none. ID_YPTP maps to a nullable category ID.
    /// </summary>
    private static async Task<AccountParent?> GetStudentAccountParentAsync(DbConnection connection, DbTransaction transaction)
    {
        await using var command = connection.CreateCommand(
            "SELECT ID,AC_CD,AccLevel,AccountType,DMType,ID_YPTP FROM htinstit WHERE ID_CMP=1 AND operstat IS NULL AND htinstname='الطلاب' AND AccLevel=2 LIMIT 1",
            transaction);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        return new AccountParent(
            DbRows.Int(reader, "ID"), DbRows.Text(reader, "AC_CD"), DbRows.Int(reader, "AccLevel"),
            DbRows.Text(reader, "AccountType"), DbRows.Int(reader, "DMType"),
            reader.IsDBNull(reader.GetOrdinal("ID_YPTP")) ? null : DbRows.Int(reader, "ID_YPTP"));
    }

    /// <summary>
    /// Counts active accounts whose code starts with the parent's code, excluding the parent
    /// itself, and adds one. The result becomes a four-digit suffix. Example: parent code "1201"
    /// with three such accounts gives "12010004". The count includes any deeper descendants sharing
    /// the prefix, and past 9999 it throws rather than widening the code.
    /// </summary>
    private static async Task<string> GenerateChildAccountCodeAsync(DbConnection connection, DbTransaction transaction, AccountParent parent)
    {
        await using var command = connection.CreateCommand(
            "SELECT COUNT(*)+1 FROM htinstit WHERE ID_CMP=1 AND operstat IS NULL AND AC_CD LIKE CONCAT(@pattern,'%') AND ID<>@parentId FOR UPDATE",
            transaction);
        command.Parameters.AddWithValue("@pattern", parent.AccountCode);
        command.Parameters.AddWithValue("@parentId", parent.AccountID);
        var next = Convert.ToInt32(await command.ExecuteScalarAsync());
        if (next > 9999) throw new InvalidOperationException("#الطلاب من اللقب تجاوز المساحة المحددة لرمز #.");
        return $"{parent.AccountCode}{next:0000}";
    }

    /// <summary>
    /// Builds the policy for display and fills Preview with the code the counter's stored NextValue
    /// would produce today. It only reads the counter and never advances it.
    /// </summary>
    public async Task<StudentNumberingPolicy> GetNumberingPolicyAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        var policy = await ReadNumberingPolicyAsync(connection);
        var sequenceKey = StudentSequenceKey(policy.ResetYearly, DateTime.Today);
        await using var command = connection.CreateCommand(
            "SELECT NextValue FROM AppSequence WHERE SequenceKey=@key");
        command.Parameters.AddWithValue("@key", sequenceKey);
        var value = await command.ExecuteScalarAsync();
        // A missing counter row previews as sequence 1.
        var next = value is null or DBNull ? 1 : Convert.ToInt64(value);
        return policy with { Preview = FormatStudentCode(policy.Template, next, DateTime.Today) };
    }

    /// <summary>
    /// Rejects a template unless it has exactly one sequence token and, once tokens are swapped for
    /// sample values, is 1 to 50 characters of letters, digits, '-', '_' or '/'. Example:
    /// "ST-{YEAR}-{SEQ:5}" previews as "ST-", a four-digit year, "-000001", and passes.
    /// "{SEQ}{SEQ}" fails the token count, and "{NAME}{SEQ}" fails on its leftover braces.
    /// </summary>
    public static void ValidateStudentNumberTemplate(string? template)
    {
        if (string.IsNullOrWhiteSpace(template)) throw new InvalidOperationException("# الطالب مطلوب.");
        var value = template.Trim();
        if (SequenceToken.Matches(value).Count != 1)
            throw new InvalidOperationException("#الطالب يجب أن تحتوي على عنصر تسلسل واحد.");

        // The check always uses a six-digit sample, whatever width the token requests, so length
        // is checked against that sample and not the real width.
        var preview = SequenceToken.Replace(value, "000001", 1);
        preview = System.Text.RegularExpressions.Regex.Replace(preview, @"\{(?:COMPANY|المؤسسة)\}", "MELROLIA", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        preview = System.Text.RegularExpressions.Regex.Replace(preview, @"\{(?:BRANCH|الفرع)\}", "BR", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Only the English {YEAR} form is accepted here, matching FormatStudentCode.
        preview = System.Text.RegularExpressions.Regex.Replace(preview, @"\{YEAR\}", "2026", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Any brace left after substitution means a token the formatter would not replace.
        if (preview.Contains('{') || preview.Contains('}'))
            throw new InvalidOperationException("#الطالب تحتوي على عناصر غير مدعومة.");
        if (preview.Length > 50 || preview.Length == 0)
            throw new InvalidOperationException("#الطالب تحتوي على طول غير مدعوم.");
        if (preview.Any(c => !char.IsLetterOrDigit(c) && c is not ('-' or '_' or '/')))
            throw new InvalidOperationException("#الطالب تحتوي على رموز غير مسموحة. استخدم الحروف والأرقام و- و_ و/ فقط.");
    }

    /// <summary>
    /// Loads the three numbering settings in one query into a case-insensitive map. It falls back
    /// to the default template when the stored one is blank, then validates it. An invalid stored
    /// template therefore throws here rather than producing bad codes later.
    /// </summary>
    private static async Task<StudentNumberingPolicy> ReadNumberingPolicyAsync(DbConnection connection, DbTransaction? transaction = null)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var command = connection.CreateCommand(
            "SELECT SettingKey,RawValue FROM AppSetting WHERE SettingKey IN (@template,@reset,@drafts)", transaction);
        command.Parameters.AddWithValue("@template", StudentNumberingPolicy.TemplateKey);
        command.Parameters.AddWithValue("@reset", StudentNumberingPolicy.ResetYearlyKey);
        command.Parameters.AddWithValue("@drafts", StudentNumberingPolicy.CreateDraftsKey);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) values[DbRows.Text(reader, "SettingKey")] = DbRows.Text(reader, "RawValue");
        var template = values.GetValueOrDefault(StudentNumberingPolicy.TemplateKey);
        template = string.IsNullOrWhiteSpace(template) ? StudentNumberingPolicy.DefaultTemplate : template.Trim();
        ValidateStudentNumberTemplate(template);
        return new StudentNumberingPolicy(
            template,
            AllowManual: values.TryGetValue(StudentNumberingPolicy.CreateDraftsKey, out var drafts) && drafts == "1",
            ResetYearly: !values.TryGetValue(StudentNumberingPolicy.ResetYearlyKey, out var yearly) || yearly == "1",
            Preview: "000001",
            TemplateHelp: StudentNumberingPolicy.DefaultTemplate);
    }

    /// <summary>
    /// Draws successive counter values and returns the first formatted code no other student holds,
    /// ignoring excludeStudentId's own row. Codes already taken, for example by manual entry, are
    /// skipped. It throws after 1000 taken candidates.
    /// </summary>
    private static async Task<string> GenerateUniqueStudentCodeAsync(
        DbConnection connection, DbTransaction transaction, StudentNumberingPolicy policy, int? excludeStudentId = null)
    {
        var sequenceKey = StudentSequenceKey(policy.ResetYearly, DateTime.Today);
        const int maxAttempts = 1000;
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var sequence = await AppSequence.NextLongAsync(connection, transaction, sequenceKey);
            var candidate = FormatStudentCode(policy.Template, sequence, DateTime.Today);
            // The availability check locks a matching row with FOR UPDATE inside the caller's
            // transaction.
            if (await IsStudentCodeAvailableAsync(connection, transaction, candidate, excludeStudentId)) return candidate;
        }
        throw new InvalidOperationException("تعذر العثور على رقم طالب غير مكرر بعد عدة محاولات.");
    }

    /// <summary>
    /// With yearly reset the key carries the four-digit year, so each year gets its own counter;
    /// otherwise one company-wide key is shared.
    /// </summary>
    private static string StudentSequenceKey(bool resetYearly, DateTime date) =>
        resetYearly ? $"StudentNumber:{date:yyyy}" : "StudentNumber:Company";

    /// <summary>
    /// Pads the sequence to the token's width, default 1, then substitutes company, branch and year
    /// placeholders and normalizes. Example: "{SEQ:4}" with 37 gives "0037". A longer value is not
    /// truncated, so 12345 stays "12345".
    /// </summary>
    private static string FormatStudentCode(string template, long sequence, DateTime date)
    {
        var match = SequenceToken.Match(template);
        var width = match.Groups[1].Success ? int.Parse(match.Groups[1].Value) : 1;
        var sequenceText = sequence.ToString($"D{width}", System.Globalization.CultureInfo.InvariantCulture);
        // Only the first sequence token is replaced, which the validator's exactly-one rule
        // guarantees is the only one.
        var value = SequenceToken.Replace(template, sequenceText, 1)
            .Replace("{COMPANY}", "MELROLIA", StringComparison.OrdinalIgnoreCase)
            .Replace("{المؤسسة}", "MELROLIA", StringComparison.OrdinalIgnoreCase)
            .Replace("{BRANCH}", "BR", StringComparison.OrdinalIgnoreCase)
            .Replace("{الفرع}", "BR", StringComparison.OrdinalIgnoreCase)
            .Replace("{YEAR}", date.ToString("yyyy"), StringComparison.OrdinalIgnoreCase);
        return NormalizeAndValidateStudentCode(value);
    }

    /// <summary>
    /// Trims and applies NFKC before checking, so compatibility forms such as full-width digits
    /// become plain digits, and the 1–50 length is measured after normalization.
    /// </summary>
    private static string NormalizeAndValidateStudentCode(string value)
    {
        var normalized = value.Trim().Normalize(System.Text.NormalizationForm.FormKC);
        if (normalized.Length is 0 or > 50) throw new InvalidOperationException("# الطالب يجب أن تكون بين 1 و50 حرفاً.");
        // char.IsLetterOrDigit accepts letters and digits from any script, including Arabic,
        // besides '-', '_' and '/'.
        if (normalized.Any(c => !char.IsLetterOrDigit(c) && c is not ('-' or '_' or '/')))
            throw new InvalidOperationException("#الطالب تحتوي على رموز غير مسموحة.");
        return normalized;
    }

    /// <summary>
    /// Throwing wrapper over IsStudentCodeAvailableAsync for codes entered by hand.
    /// </summary>
    private static async Task EnsureStudentCodeAvailableAsync(DbConnection connection, DbTransaction transaction, string code, int? excludeStudentId = null)
    {
        if (!await IsStudentCodeAvailableAsync(connection, transaction, code, excludeStudentId))
            throw new InvalidOperationException($"#{code} مستخدم بالفعل. أدخل رقماً آخر أو تحقق من الطالب الحالي.");
    }

    /// <summary>
    /// A code is available when no company row has it; with excludeStudentId set, that student's
    /// own row is ignored, so an edit can keep its current code.
    /// </summary>
    private static async Task<bool> IsStudentCodeAvailableAsync(DbConnection connection, DbTransaction transaction, string code, int? excludeStudentId)
    {
        await using var command = connection.CreateCommand(
            "SELECT 1 FROM S_T_UN WHERE StudentCode=@code AND ID_CMP=1 AND (@excludeId IS NULL OR ID_STU<>@excludeId) FOR UPDATE",
            transaction);
        command.Parameters.AddWithValue("@code", code);
        command.Parameters.AddWithValue("@excludeId", excludeStudentId ?? (object)DBNull.Value);
        return await command.ExecuteScalarAsync() is null;
    }

    /// <summary>
    /// Error 1062 is MySQL's duplicate-key error; the message must also name the student-code key
    /// or column, so other duplicates are not reported as code clashes.
    /// </summary>
    private static bool IsStudentCodeDuplicate(MySqlException ex) =>
        ex.Number == 1062 && (
            ex.Message.Contains("uq_student_code", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("StudentCode", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the lowest-ID active academic year flagged isMain '1', or null when none is flagged.
    /// </summary>
    private static async Task<int?> GetDefaultAcademicYearAsync(DbConnection connection, DbTransaction transaction)
    {
        await using var command = connection.CreateCommand(
            "SELECT ID_YRE FROM yearmnt WHERE ID_CMP=1 AND operstat IS NULL AND isMain='1' ORDER BY ID_YRE LIMIT 1",
            transaction);
        var value = await command.ExecuteScalarAsync();
        return value is null or DBNull ? null : Convert.ToInt32(value);
    }

    /// <summary>
    /// Lists a student's status movements newest first, breaking date ties by higher ID. A null
    /// NOTES column maps to null.
    /// </summary>
    public async Task<IReadOnlyList<StudentMovementRow>> GetStudentMovementsAsync(int studentId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT ID_STATS, F_STUS, STDATE, NOTES, SRC_TBL, SRC_ID, FK_YEAR, GRADE_ID, SEC_ID FROM S_T_STUS WHERE ID_STU=@studentId AND ID_CMP=1 ORDER BY STDATE DESC, ID_STATS DESC");
        cmd.Parameters.AddWithValue("@studentId", studentId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<StudentMovementRow>();
        while (await r.ReadAsync())
            list.Add(new StudentMovementRow(DbRows.Int(r, "ID_STATS"), DbRows.Text(r, "F_STUS"),
                DbRows.DateVal(r, "STDATE"), r.IsDBNull(r.GetOrdinal("NOTES")) ? null : DbRows.Text(r, "NOTES"),
                null, DbRows.Text(r, "GRADE_ID"), null, DbRows.Text(r, "SEC_ID"), null));
        return list;
    }

    /// <summary>
    /// Opens its own connection with no transaction and does not check affected rows, so an unknown
    /// student ID changes nothing without error.
    /// </summary>
    public async Task UpdateStudentPhotoPathAsync(int studentId, string photoPath)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var cmd = connection.CreateCommand(
            "UPDATE S_T_UN SET printpath=@path WHERE ID_STU=@studentId AND ID_CMP=1");
        cmd.Parameters.AddWithValue("@path", photoPath);
        cmd.Parameters.AddWithValue("@studentId", studentId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads "ID" and "name" columns into lookup items; the caller builds and disposes the command.
    /// </summary>
    private static async Task<IReadOnlyList<StudentLookupItem>> ReadLookupAsync(DbCommand command)
    {
        await using var reader = await command.ExecuteReaderAsync();
        var items = new List<StudentLookupItem>();
        while (await reader.ReadAsync()) items.Add(new(DbRows.Int(reader, "ID"), DbRows.Text(reader, "name")));
        return items;
    }

    /// <summary>
    /// Compared ordinally, so status values must match these constants exactly, including letter
    /// case.
    /// </summary>
    private static readonly HashSet<string> EditableStatuses = new(StringComparer.Ordinal)
    {
        StudentStatus.Active,
        StudentStatus.Draft,
        StudentStatus.PendingReview,
        StudentStatus.Enrolled,
        StudentStatus.Waiting
    };

    /// <summary>
    /// Adds every list-filter parameter to a command. Null code and phone terms become empty
    /// strings, so the length checks below treat them as absent.
    /// </summary>
    private static void AddSearchParameters(DbCommand cmd, string? q, string? normPhoneQ, string? normCodeQ, string[] searchTerms,
        int? yearId, int? gradeId, int? classId, int? sectionId, string? status, DateTime? enrolledFrom, DateTime? enrolledTo)
    {
        var query = new ListQuery(q, yearId, gradeId, classId, sectionId, status, enrolledFrom, enrolledTo);
        var shape = new ListSearchShape(searchTerms, normCodeQ ?? "", normPhoneQ ?? "");
        AppendListFilters(cmd, ref query, ref shape);
        // @searchnum, a contains-match, is added whenever a phone term exists, even when q is
        // blank; @searchphone is added only with a non-blank q.
        if (shape.normPhoneQ.Length > 0)
            cmd.Parameters.AddWithValue("@searchnum", "%" + shape.normPhoneQ + "%");
    }

    /// <summary>
    /// Binds search parameters only when q has text. The structured filters are always bound, with
    /// DBNull for each unset value, so the command always finds the same filter parameter names.
    /// </summary>
    private static void AppendListFilters(DbCommand cmd, ref ListQuery q, ref ListSearchShape s)
    {
        if (!string.IsNullOrWhiteSpace(q.q))
        {
            for (var i = 0; i < s.searchTerms.Length; i++)
                cmd.Parameters.AddWithValue($"@searchtok{i}", "%" + NormalizeSearchPhrase(s.searchTerms[i]) + "%");
            // The code and phone terms match as prefixes only, with a trailing wildcard.
            cmd.Parameters.AddWithValue("@searchcode", NormalizeSearchPhrase(s.normCodeQ) + "%");
            if (s.normPhoneQ.Length > 0)
                cmd.Parameters.AddWithValue("@searchphone", s.normPhoneQ + "%");
        }

        cmd.Parameters.AddWithValue("@yearId", q.yearId is null ? DBNull.Value : q.yearId);
        cmd.Parameters.AddWithValue("@gradeId", q.gradeId is null ? DBNull.Value : q.gradeId);
        cmd.Parameters.AddWithValue("@classId", q.classId is null ? DBNull.Value : q.classId);
        cmd.Parameters.AddWithValue("@sectionId", q.sectionId is null ? DBNull.Value : q.sectionId);
        cmd.Parameters.AddWithValue("@status", string.IsNullOrWhiteSpace(q.status) ? DBNull.Value : q.status);
        // Both date bounds drop their time part before binding.
        cmd.Parameters.AddWithValue("@enrolledFrom", q.enrolledFrom is null ? DBNull.Value : q.enrolledFrom.Value.Date);
        cmd.Parameters.AddWithValue("@enrolledTo", q.enrolledTo is null ? DBNull.Value : q.enrolledTo.Value.Date);
    }
    /// <summary>
    /// Folds alef with hamza above to bare alef and teh marbuta to heh, so spelling variants of
    /// Arabic names compare equal.
    /// </summary>
    internal static string NormalizeSearchPhrase(string s) => s.Replace("\u0623", "\u0627").Replace("%", "\u0627").Replace("\u0629", "\u0647");
}
