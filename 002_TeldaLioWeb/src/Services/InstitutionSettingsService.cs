/*
 * Reads and writes institution-wide configuration kept in MySQL: the current profile, a key/value
 * table of school settings, the extended company record and the school level. Most methods open a
 * fresh connection from the factory, so a reread after a write sees only committed data. Saving a
 * setting passes key-prefix and guarded-key checks, then a value check driven by the setting
 * catalog, then an upsert inside a transaction and a reread of the stored row. Changing the
 * institution type or the school level is gated by permissions, by a count of live invoices and
 * students, and by a backup taken before the write. A separate helper recognises PNG, JPEG and
 * WebP buffers by their leading bytes.
 */
using System.Data;
using System.Text;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Institutions;
using TeldaLio.Web.Services.Settings;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class InstitutionSettingsService(MelroliaConnectionFactory db, PermissionService permissions, AuditLogService audit, BackupService backup)
{
    /// <summary>
    /// Keys hidden from the generic settings list and refused by the generic save path; each has
    /// its own screen or flow. The listing query binds exactly two placeholders from this array, so
    /// adding a key here also needs another placeholder in that SQL.
    /// </summary>
    private static readonly string[] GuardedKeys =
    [
        "local_academic_calendar_locked",
        "student_number_starts_at_visible_number"
    ];

    /// <summary>
    /// Runs the two reads one after the other, each on its own connection, and pairs the results;
    /// the profile may be null when no profile row exists.
    /// </summary>
    public async Task<InstitutionSettingsSummary> GetSummaryAsync(string? group)
    {
        var profile = await GetProfileAsync();
        var settings = await GetSchoolSettingsAsync(group);
        return new InstitutionSettingsSummary(profile, settings);
    }

    /// <summary>
    /// Builds the profile from the lowest-numbered CurrentProfileData row, or returns null when the
    /// table is empty.
    /// </summary>
    public async Task<InstitutionProfile?> GetProfileAsync()
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        // A stored type with no matching InstitutionTypeProfiles row falls back to 'other' and
        // keeps its own LogoType. Completed counts CompanyInfo rows flagged as installed, and the
        // C# side treats only a count of exactly 1 as complete: two flagged rows give false.
        await using var command = new MySqlCommand(
            """
            SELECT
                cp.CurrentProfileID,
                cp.CompanyName,
                cp.Country,
                cp.Currency,
                cp.Language,
                cp.Address, cp.Phone, cp.Email, cp.BaseCurrencyID,
                CASE
                    WHEN tp.ProfileKey IS NULL THEN 'other'
                    WHEN cp.InstitutionType = tp.ProfileKey THEN cp.InstitutionType
                    WHEN cp.InstitutionType = 'school' AND tp.ProfileKey = 'private_school' THEN 'private_school'
                    ELSE 'other'
                END AS EffectiveInstitutionType,
                CASE
                    WHEN tp.ProfileKey IS NULL THEN cp.LogoType
                    WHEN cp.InstitutionType = tp.ProfileKey THEN cp.LogoType
                    ELSE tp.DefaultLogoType
                END AS EffectiveLogoType,
                (SELECT COUNT(*) FROM CompanyInfo ci WHERE ci.InstallationCompleted = 1) AS Completed
            FROM CurrentProfileData cp
            LEFT JOIN InstitutionTypeProfiles tp ON tp.ProfileKey = cp.InstitutionType
            ORDER BY cp.CurrentProfileID
            LIMIT 1
            """,
            connection);

        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        // The activity label comes from the registry using the effective type and logo type; a
        // null label becomes an empty string. A NULL BaseCurrencyID stays null rather than being
        // read as a number.
        return new InstitutionProfile(
            DbRows.Int(reader, "CurrentProfileID"),
            DbRows.Text(reader, "CompanyName"),
            DbRows.Text(reader, "Address"),
            DbRows.Text(reader, "Phone"),
            DbRows.Text(reader, "Email"),
            InstitutionProfileRegistry.ActivityLabel(DbRows.Text(reader, "EffectiveInstitutionType"), DbRows.Text(reader, "EffectiveLogoType"), true)
                ?? "",
            DbRows.Text(reader, "Currency"),
            reader.IsDBNull(reader.GetOrdinal("BaseCurrencyID")) ? null : DbRows.Int(reader, "BaseCurrencyID"),
            DbRows.Int(reader, "Completed") == 1);
    }

    /// <summary>
    /// A null or whitespace group binds DBNull, which makes the first WHERE test true and returns
    /// every group. Otherwise the match ignores case and treats a NULL group as an empty string: "
    /// Finance " is trimmed to "Finance" and matches a stored "finance". Rows sort by group, with
    /// NULL groups first as empty strings, then by key.
    /// </summary>
    public async Task<IReadOnlyList<SchoolSettingListItem>> GetSchoolSettingsAsync(string? group)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var command = new MySqlCommand(
            $"""
            SELECT SettingID, SettingKey, SettingValue, SettingGroup, Description, IsSystem
            FROM SchoolSettings
            WHERE (@group IS NULL OR LOWER(COALESCE(SettingGroup, '')) = LOWER(@group))
              AND SettingKey NOT IN (@guard0, @guard1)
            ORDER BY COALESCE(SettingGroup, ''), SettingKey
            """,
            connection);
        command.Parameters.AddWithValue("@group", string.IsNullOrWhiteSpace(group) ? DBNull.Value : group.Trim());
        // Bind the guarded keys so the list never shows settings that the generic save would
        // reject.
        command.Parameters.AddWithValue("@guard0", GuardedKeys[0]);
        command.Parameters.AddWithValue("@guard1", GuardedKeys[1]);

        await using var reader = await command.ExecuteReaderAsync();
        var settings = new List<SchoolSettingListItem>();
        while (await reader.ReadAsync())
        {
            settings.Add(ReadSchoolSetting(reader));
        }

        return settings;
    }

    /// <summary>
    /// The order is fixed: the key checks run before any connection is opened, the value check runs
    /// on the open connection but outside the transaction, and only then does the upsert start. Any
    /// validation failure throws before anything is written.
    /// </summary>
    public async Task<SchoolSettingListItem> SaveSchoolSettingAsync(SaveSchoolSettingRequest request, int userId)
    {
        Validate(request);

        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        // A null value is checked as an empty string, so a boolean setting with no value fails
        // here, while number, year and date kinds accept it as "not set".
        await ValidateValueAsync(connection, request.SettingKey.Trim(), request.SettingValue?.Trim() ?? "");

        // Reject evidence-root values the system can never write
        // under, BEFORE upserting the poisoned setting (see ValidateRoot).
        if (string.Equals(request.SettingKey.Trim(), "AttachmentRootPath", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(request.SettingValue))
        {
            StudentArchiveService.ValidateRoot(request.SettingValue.Trim());
        }

        // The upsert runs inside a transaction on this connection; the reread after commit uses a
        // separate connection and so sees the committed row.
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // SettingKey must be unique for ON DUPLICATE KEY to turn a second save of the same key
            // into an update. On update, value, group, description and IsSystem are all
            // overwritten with the request's values, including NULLs.
            await using var command = new MySqlCommand(
                """
                INSERT INTO SchoolSettings (SettingKey, SettingValue, SettingGroup, Description, IsSystem)
                VALUES (@key, @value, @group, @description, @isSystem)
                ON DUPLICATE KEY UPDATE
                    SettingValue = VALUES(SettingValue),
                    SettingGroup = VALUES(SettingGroup),
                    Description = VALUES(Description),
                    IsSystem = VALUES(IsSystem)
                """,
                connection,
                transaction);
            FillParameters(command, request);
            command.Parameters.AddWithValue("@userId", userId);
            await command.ExecuteNonQueryAsync();
            await transaction.CommitAsync();
            // Returns the row as stored, with catalog names and editor info, rather than echoing
            // the request back.
            return await GetSchoolSettingByKeyAsync(request.SettingKey);
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Looks up by the trimmed key and throws when the row is not found, which the caller treats as
    /// a failed save.
    /// </summary>
    private async Task<SchoolSettingListItem> GetSchoolSettingByKeyAsync(string settingKey)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var command = new MySqlCommand(
            """
            SELECT SettingID, SettingKey, SettingValue, SettingGroup, Description, IsSystem
            FROM SchoolSettings
            WHERE SettingKey = @key
            LIMIT 1
            """,
            connection);
        command.Parameters.AddWithValue("@key", settingKey.Trim());
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            throw new InvalidOperationException("تعذر حفظ الإعداد.");
        }

        return ReadSchoolSetting(reader);
    }

    /// <summary>
    /// Combines the stored row with catalog metadata looked up by key (display name, description,
    /// editor kind and options) and by group (group label). The catalog description is derived from
    /// the key and the stored Description column.
    /// </summary>
    private static SchoolSettingListItem ReadSchoolSetting(MySqlDataReader reader)
    {
        var key = DbRows.Text(reader, "SettingKey");
        var group = DbRows.Text(reader, "SettingGroup");
        var editor = SettingCatalog.EditorOf(key);
        return new SchoolSettingListItem(
            DbRows.Int(reader, "SettingID"),
            key,
            DbRows.Text(reader, "SettingValue"),
            group,
            SettingCatalog.DescriptionOf(key, DbRows.Text(reader, "Description")),
            DbRows.Int(reader, "IsSystem") == 1,
            SettingCatalog.NameOf(key),
            SettingCatalog.GroupOf(group),
            editor.Kind,
            editor.Options);
    }

    /// <summary>
    /// Allows only keys that start, ignoring case, with local_, print_, whatsapp or default_. The
    /// length limit is checked after the prefix test, and the guarded-key test comes last, so a
    /// guarded key gets its own specific message.
    /// </summary>
    private static void Validate(SaveSchoolSettingRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.SettingKey))
        {
            throw new InvalidOperationException("مفتاح الإعداد مطلوب.");
        }

        var key = request.SettingKey.Trim();
        if (key.StartsWith("local_", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("print_", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("whatsapp", StringComparison.OrdinalIgnoreCase)
            || key.StartsWith("default_", StringComparison.OrdinalIgnoreCase))
        {
            // مقبول
        }
        else
        {
            throw new InvalidOperationException("هذا الإعداد محمي أو خارج آلية الحفظ آمنة.");
        }

        // Limit of 120 characters after trimming; a key of 121 characters is refused.
        if (request.SettingKey.Trim().Length > 120)
        {
            throw new InvalidOperationException("مفتاح الإعداد أطول من الحد المسموح.");
        }

        // Both guarded keys begin with local_, so they pass the prefix test and are stopped only
        // here; the calendar lock key gets a message pointing to its own screen.
        if (GuardedKeys.Contains(key, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(string.Equals(key, "local_academic_calendar_locked", StringComparison.OrdinalIgnoreCase)
                ? "قفل الروزنامة الأكاديمية يُدار من شاشة «الفترات الأكاديمية والمالية»."
                : "هذا الإعداد يؤثر على بنية بيانات الطلاب ويحتاج تدفقًا خاصًا.");
        }
    }

    /// <summary>
    /// Checks the trimmed value against the editor kind that the catalog gives for the key. A kind
    /// not handled below passes without checks. Database lookups reuse the caller's open
    /// connection.
    /// </summary>
    private static async Task ValidateValueAsync(MySqlConnection conn, string key, string value)
    {
        // The student number template has its own validator and skips the catalog kinds entirely.
        if (string.Equals(key, "student_number_template", StringComparison.OrdinalIgnoreCase))
        {
            StudentService.ValidateStudentNumberTemplate(value);
            return;
        }

        var editor = SettingCatalog.EditorOf(key);
        var kind = editor.Kind;
        var options = editor.Options;
        var name = SettingCatalog.NameOf(key);
        switch (kind)
        {
            // Exactly "1" or "0"; an empty value, "true" or "01" is refused.
            case "boolean":
                if (value is not ("1" or "0"))
                {
                    throw new InvalidOperationException(name + ": يجب أن تكون القيمة 1 أو 0.");
                }
                break;
            // Empty means "not set" and is allowed. Parsing uses the invariant culture with Number
            // style, so "1,250.5" is read as 1250.5 and passes, "-3" parses but is refused as
            // negative, and "abc" fails to parse.
            case "number":
                if (value.Length > 0)
                {
                    if (!decimal.TryParse(value, System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out var num))
                    {
                        throw new InvalidOperationException(name + ": يجب أن تكون القيمة رقمًا صحيحًا.");
                    }
                    if (num < 0)
                    {
                        throw new InvalidOperationException(name + ": يجب ألا تكون القيمة سالبة.");
                    }
                }
                break;
            case "select":
                // With no options defined, any value is accepted; otherwise the value must equal
                // one option, ignoring case, so "Yes" passes against an option "yes".
                if (options is not null && !options.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(name + ": القيمة غير مسموح بها.");
                }
                break;
            // These three kinds store a numeric ID. An empty value is allowed; otherwise the value
            // must be a positive integer that matches an existing non-deleted row in the table for
            // that kind. For example "0" and "x" are refused at once, while "7" fails only if ID 7
            // is missing or deleted.
            case "academicYear":
            case "fiscalYear":
            case "date":
                // قيمة فارغة تعني "غير محدد".
                if (value.Length > 0)
                {
                    if (int.TryParse(value, out var yr) && yr > 0)
                    {
                        string sql = kind switch
                        {
                            "academicYear" => "SELECT 1 FROM AcademicYears WHERE Deleted=0 AND AcademicYearID=@id LIMIT 1",
                            "fiscalYear"   => "SELECT 1 FROM FiscalYears WHERE Deleted=0 AND FiscalYearID=@id LIMIT 1",
                            _              => "SELECT 1 FROM HijriMonths WHERE HijriMonthID=@id AND Deleted=0 LIMIT 1",
                        };
                        await using var cmd = new MySqlCommand(sql, conn);
                        cmd.Parameters.AddWithValue("@id", yr);
                        // ExecuteScalarAsync returns null when no row matches, which means the ID
                        // does not exist or the row is deleted.
                        if (await cmd.ExecuteScalarAsync() is null)
                        {
                            string codeLabel = kind switch
                            {
                                "academicYear" => "الفترة الأكاديمية",
                                "fiscalYear"   => "الفترة المالية",
                                _              => "الشهر الهجري",
                            };
                            throw new InvalidOperationException(name + ": لا يوجد " + codeLabel + " بهذا الرمز.");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException(name + ": القيمة غير مسموح بها.");
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Empty or whitespace value, group and description are stored as NULL rather than as empty
    /// strings. IsSystem becomes 0 only when the request explicitly says false; both null and true
    /// store 1.
    /// </summary>
    private static void FillParameters(MySqlCommand command, SaveSchoolSettingRequest request)
    {
        command.Parameters.AddWithValue("@key", request.SettingKey.Trim());
        command.Parameters.AddWithValue("@value", string.IsNullOrWhiteSpace(request.SettingValue) ? DBNull.Value : request.SettingValue.Trim());
        command.Parameters.AddWithValue("@group", string.IsNullOrWhiteSpace(request.SettingGroup) ? DBNull.Value : request.SettingGroup.Trim());
        command.Parameters.AddWithValue("@description", string.IsNullOrWhiteSpace(request.DescriptionAr) ? DBNull.Value : request.DescriptionAr.Trim());
        command.Parameters.AddWithValue("@isSystem", request.IsSystem == false ? 0 : 1);
    }

    /// <summary>
    /// Reads the lowest-numbered CompanyInfo row, or returns null when the table is empty. Nullable
    /// columns become null through IsDBNull checks, while CompanyName, AddressAr, Phone, Email and
    /// InstitutionType are read directly.
    /// </summary>
    public async Task<ExtendedCompanyInfo?> GetExtendedCompanyInfoAsync()
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var command = new MySqlCommand(
            """
            SELECT CompanyID, CompanyName, CompanyNameEn, AddressAr, Phone, Email, Website,
                   TaxNumber, DirectorName, FinanceOfficerName,
                   DefaultAcademicYearID, DefaultFiscalYearID, BaseCurrencyID,
                   DefaultLanguage, PrintHeaderAr, PrintHeaderEn, PrintFooterAr, PrintFooterEn,
                   Facebook, Instagram, Telegram, WhatsApp, TikTok, YouTube, FooterQrValue,
                   CommercialRegistrationNumber, LogoUrl, InstitutionType, SchoolCustomLabel, LogoType, LogoFileName, LogoMimeType, LogoContent
            FROM CompanyInfo
            ORDER BY CompanyID
            LIMIT 1
            """,
            connection);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        // The arguments are positional and must keep the record's parameter order; for example
        // LogoUrl comes before InstitutionType here, unlike in the SELECT list.
        return new ExtendedCompanyInfo(
            DbRows.Int(reader, "CompanyID"),
            DbRows.Text(reader, "CompanyName"),
            reader.IsDBNull(reader.GetOrdinal("CompanyNameEn")) ? null : DbRows.Text(reader, "CompanyNameEn"),
            DbRows.Text(reader, "AddressAr"),
            DbRows.Text(reader, "Phone"),
            DbRows.Text(reader, "Email"),
            reader.IsDBNull(reader.GetOrdinal("Website")) ? null : DbRows.Text(reader, "Website"),
            reader.IsDBNull(reader.GetOrdinal("TaxNumber")) ? null : DbRows.Text(reader, "TaxNumber"),
            reader.IsDBNull(reader.GetOrdinal("DirectorName")) ? null : DbRows.Text(reader, "DirectorName"),
            reader.IsDBNull(reader.GetOrdinal("FinanceOfficerName")) ? null : DbRows.Text(reader, "FinanceOfficerName"),
            reader.IsDBNull(reader.GetOrdinal("DefaultAcademicYearID")) ? null : DbRows.Int(reader, "DefaultAcademicYearID"),
            reader.IsDBNull(reader.GetOrdinal("DefaultFiscalYearID")) ? null : DbRows.Int(reader, "DefaultFiscalYearID"),
            reader.IsDBNull(reader.GetOrdinal("BaseCurrencyID")) ? null : DbRows.Int(reader, "BaseCurrencyID"),
            reader.IsDBNull(reader.GetOrdinal("DefaultLanguage")) ? null : DbRows.Text(reader, "DefaultLanguage"),
            reader.IsDBNull(reader.GetOrdinal("PrintHeaderAr")) ? null : DbRows.Text(reader, "PrintHeaderAr"),
            reader.IsDBNull(reader.GetOrdinal("PrintHeaderEn")) ? null : DbRows.Text(reader, "PrintHeaderEn"),
            reader.IsDBNull(reader.GetOrdinal("PrintFooterAr")) ? null : DbRows.Text(reader, "PrintFooterAr"),
            reader.IsDBNull(reader.GetOrdinal("PrintFooterEn")) ? null : DbRows.Text(reader, "PrintFooterEn"),
            reader.IsDBNull(reader.GetOrdinal("LogoUrl")) ? null : DbRows.Text(reader, "LogoUrl"),
            DbRows.Text(reader, "InstitutionType"),
            reader.IsDBNull(reader.GetOrdinal("Facebook")) ? null : DbRows.Text(reader, "Facebook"),
            reader.IsDBNull(reader.GetOrdinal("Instagram")) ? null : DbRows.Text(reader, "Instagram"),
            reader.IsDBNull(reader.GetOrdinal("Telegram")) ? null : DbRows.Text(reader, "Telegram"),
            reader.IsDBNull(reader.GetOrdinal("WhatsApp")) ? null : DbRows.Text(reader, "WhatsApp"),
            reader.IsDBNull(reader.GetOrdinal("TikTok")) ? null : DbRows.Text(reader, "TikTok"),
            reader.IsDBNull(reader.GetOrdinal("YouTube")) ? null : DbRows.Text(reader, "YouTube"),
            reader.IsDBNull(reader.GetOrdinal("FooterQrValue")) ? null : DbRows.Text(reader, "FooterQrValue"));
    }

    /// <summary>
    /// فحص خفيف للعمليات المثبتة. لا يُحمّل كل الجداول التشغيلية؛
    /// أي صف في SalesInvoices/PurchaseInvoices/Students يكفي لإيقاف تغيير النمط.
    /// </summary>
    public async Task<bool> HasOperationsAsync()
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        // Adds up the live rows of three tables in a single round trip. A NULL Deleted flag counts
        // as live because of COALESCE.
        await using var cmd = new MySqlCommand(
            """
            SELECT
                (SELECT COUNT(*) FROM SalesInvoices    WHERE COALESCE(Deleted, 0) = 0)
              + (SELECT COUNT(*) FROM PurchaseInvoices WHERE COALESCE(Deleted, 0) = 0)
              + (SELECT COUNT(*) FROM Students         WHERE COALESCE(Deleted, 0) = 0)
            """,
            connection);
        var raw = await cmd.ExecuteScalarAsync();
        // The sum can come back as a non-Int64 numeric type, so Convert.ToInt64 is used; any total
        // above zero means operations exist.
        return Convert.ToInt64(raw ?? 0L) > 0;
    }

    /// <summary>
    /// When the setting row is missing the scalar is null, and the level is whatever Normalize
    /// returns for null.
    /// </summary>
    public async Task<string> GetSchoolLevelAsync()
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT SettingValue FROM SchoolSettings WHERE SettingKey = @k LIMIT 1",
            connection);
        cmd.Parameters.AddWithValue("@k", SchoolLevels.SettingKey);
        var raw = await cmd.ExecuteScalarAsync();
        return SchoolLevels.Normalize(raw?.ToString());
    }

    /// <summary>
    /// تغيير مستوى المدرسة (ابتدائي ↔ متوسط ↔ ثانوي). يُطبّق التغيير
    /// في SchoolSettings فورًا، ويتطلب صلاحية School/ApproveHistoricalProcessing.
    /// عند وجود عمليات مثبتة يتطلب مدير النظام ويُنشئ نسخة احتياطية قبل التغيير.
    /// </summary>
    public async Task<string> ChangeSchoolLevelAsync(string level, int userId)
    {
        // The order is fixed: validate the level, return early when nothing changes, require the
        // school institution type, check the permission, and, only when operations exist, require
        // a system admin and a backup. Only then is the value written.
        if (!SchoolLevels.IsKnown(level))
        {
            throw new InvalidOperationException("مستوى المدرسة غير معروف.");
        }
        var newLevel = SchoolLevels.Normalize(level);

        var current = await GetSchoolLevelAsync();
        // Compares normalised values, so a request for the current level returns before any
        // permission check or backup.
        if (current == newLevel)
        {
            return current; // لا تغيير فعلي
        }
        var extended = await GetExtendedCompanyInfoAsync();
        // Uses the institution type from CompanyInfo, normalised, rather than the effective type
        // from the profile query.
        if (InstitutionProfileRegistry.Normalize(extended?.InstitutionType) != InstitutionProfileRegistry.School)
        {
            throw new InvalidOperationException("تغيير مستوى المدرسة مسموح فقط في نمط «مدرسة». المؤسسات المثبتة لا تعدّل المستوى.");
        }

        // صلاحية + موافقة صريحة قبل أي تعديل مجمّد.
        if (!await permissions.HasPermissionAsync(userId, "School", "ApproveHistoricalProcessing"))
        {
            throw new UnauthorizedAccessException("تغيير مستوى المدرسة بعد وجود عمليات مثبتة يتطلب صلاحية School/ApproveHistoricalProcessing.");
        }

        // Once live invoices or students exist, the caller must also be a system admin, and a
        // backup must succeed first. A failed backup is wrapped with its message and stops the
        // change.
        if (await HasOperationsAsync())
        {
            await permissions.EnsureSystemAdminAsync(userId, "تغيير مستوى المدرسة بعد وجود عمليات مثبتة");
            try
            {
                await backup.CreateBackupAsync(
                    $"pre-level-change-{current}->{newLevel}");
            }
            catch (Exception ex)
            {
                // شرط ثابت: لا تغيير بدون نسخة احتياطية.
                throw new InvalidOperationException(
                    "تعذر التغيير لأن النسخة الاحتياطية السابقة للمستوى فشلت: " + ex.Message);
            }
        }

        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        // The upsert changes only SettingValue on an existing row; the group and IsSystem given
        // here apply only when the row is first inserted.
        await using var cmd = new MySqlCommand(
            """
            INSERT INTO SchoolSettings (SettingKey, SettingValue, SettingGroup, IsSystem)
            VALUES (@k, @v, 'school_profile', 1)
            ON DUPLICATE KEY UPDATE SettingValue = VALUES(SettingValue)
            """,
            connection);
        cmd.Parameters.AddWithValue("@k", SchoolLevels.SettingKey);
        cmd.Parameters.AddWithValue("@v", newLevel);
        cmd.Parameters.AddWithValue("@userId", userId);
        await cmd.ExecuteNonQueryAsync();
        return newLevel;
    }

    /// <summary>
    /// Keys compare without regard to case, so two codes that differ only in case share one entry,
    /// and the later row read wins.
    /// </summary>
    public async Task<Dictionary<string, string>> GetGradeNamesByCodeAsync()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var cmd = new MySqlCommand("SELECT GradeCode, GradeNameAr FROM Grades", connection);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            map[r.GetString(0)] = r.GetString(1);
        }
        return map;
    }

    /// <summary>
    /// The order is fixed: require a name, work out the target type, run the permission checks,
    /// take a backup when the type changes, update the row, audit the type change, then reread. A
    /// blank requested type keeps the current one.
    /// </summary>
    public async Task<ExtendedCompanyInfo> SaveExtendedCompanyInfoAsync(SaveCompanyInfoRequest req, int userId)
    {
        if (string.IsNullOrWhiteSpace(req.CompanyName))
        {
            throw new InvalidOperationException("اسم المنشأة مطلوب.");
        }

        var current = await GetExtendedCompanyInfoAsync();
        var currentType = InstitutionProfileRegistry.Normalize(current?.InstitutionType);
        var targetType = string.IsNullOrWhiteSpace(req.InstitutionType)
            ? currentType
            : RequireKnownInstitutionType(req.InstitutionType);
        // Critical gate. Changing the institution type after any
        // operation exists retroactively changes which data is real, so it
        // requires an explicit permission and a pre-change backup.
        var changing = currentType != targetType;
        // The short-circuit skips the operations count entirely when the type is not changing.
        var hasOps = changing && await HasOperationsAsync();
        // With operations present, the system-admin check runs before the permission check, so a
        // non-admin fails on that check first.
        if (hasOps)
        {
            await permissions.EnsureSystemAdminAsync(userId, "تغيير نمط المنشأة بعد وجود عمليات مثبتة");
        }

        if (changing && !await permissions.HasPermissionAsync(userId, "School", "ApproveHistoricalProcessing"))
        {
            throw new UnauthorizedAccessException("تغيير نمط المنشأة يتطلب صلاحية School/ApproveHistoricalProcessing.");
        }

        string? preChangeBackup = null;
        string? preChangeBackupError = null;
        // A backup is attempted on every type change. Its failure is fatal only when operations
        // exist; otherwise the error text is kept and reported in the audit entry.
        if (changing)
        {
            // Back up even before the first operation. A setup-only
            // institution still needs an undo point if the operator changes
            // their mind; only with operations is a failed backup fatal.
            try
            {
                preChangeBackup = await backup.CreateBackupAsync(
                    $"pre-type-change-{currentType}->{targetType}");
            }
            catch (Exception ex)
            {
                preChangeBackupError = ex.Message;
                if (hasOps)
                {
                    throw new InvalidOperationException(
                        "تعذر التغيير لأن النسخة الاحتياطية السابقة فشلت: " + ex.Message);
                }
            }
        }

        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        // Updates the row with CompanyID 1 and writes every listed column each time, so a field
        // omitted from the request is cleared. Logo columns are not in the SET list and keep their
        // stored values.
        await using var cmd = new MySqlCommand(
            """
            UPDATE CompanyInfo
            SET CompanyName = @companyName,
                CompanyNameEn = @companyNameEn,
                AddressAr = @address,
                Phone = @phone,
                Email = @email,
                Website = @website,
                TaxNumber = @taxNumber,
                DirectorName = @director,
                FinanceOfficerName = @finance,
                DefaultAcademicYearID = @defAcad,
                DefaultFiscalYearID = @defFiscal,
                BaseCurrencyID = @baseCurrency,
                DefaultLanguage = @lang,
                PrintHeaderAr = @header,
                PrintHeaderEn = @headerEn,
                PrintFooterAr = @footer,
                PrintFooterEn = @footerEn,
                Facebook = @facebook,
                Instagram = @instagram,
                Telegram = @telegram,
                WhatsApp = @whatsapp,
                TikTok = @tiktok,
                YouTube = @youtube,
                FooterQrValue = @footerQr,
                InstitutionType = @institutionType
                -- Date حُذف من هنا: كان يُحدَّث ضمنيًا على ON UPDATE CURRENT_TIMESTAMP بغير قصد.
            WHERE CompanyID = 1
            """,
            connection);
        cmd.Parameters.AddWithValue("@companyName", req.CompanyName.Trim());
        cmd.Parameters.AddWithValue("@companyNameEn", string.IsNullOrWhiteSpace(req.CompanyNameEn) ? DBNull.Value : req.CompanyNameEn.Trim());
        cmd.Parameters.AddWithValue("@address", string.IsNullOrWhiteSpace(req.Address) ? DBNull.Value : req.Address.Trim());
        cmd.Parameters.AddWithValue("@phone", string.IsNullOrWhiteSpace(req.Phone) ? DBNull.Value : req.Phone.Trim());
        cmd.Parameters.AddWithValue("@email", string.IsNullOrWhiteSpace(req.Email) ? DBNull.Value : req.Email.Trim());
        cmd.Parameters.AddWithValue("@website", string.IsNullOrWhiteSpace(req.Website) ? DBNull.Value : req.Website.Trim());
        cmd.Parameters.AddWithValue("@taxNumber", string.IsNullOrWhiteSpace(req.TaxNumber) ? DBNull.Value : req.TaxNumber.Trim());
        cmd.Parameters.AddWithValue("@director", string.IsNullOrWhiteSpace(req.DirectorName) ? DBNull.Value : req.DirectorName.Trim());
        cmd.Parameters.AddWithValue("@finance", string.IsNullOrWhiteSpace(req.FinancialOfficerName) ? DBNull.Value : req.FinancialOfficerName.Trim());
        cmd.Parameters.AddWithValue("@defAcad", req.DefaultAcademicYearID.HasValue ? req.DefaultAcademicYearID.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@defFiscal", req.DefaultFiscalYearID.HasValue ? req.DefaultFiscalYearID.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@baseCurrency", req.BaseCurrencyID.HasValue ? req.BaseCurrencyID.Value : DBNull.Value);
        // A blank language is stored as the fixed default code instead of NULL.
        cmd.Parameters.AddWithValue("@lang", string.IsNullOrWhiteSpace(req.DefaultLanguage) ? "ar-LY" : req.DefaultLanguage.Trim());
        cmd.Parameters.AddWithValue("@header", string.IsNullOrWhiteSpace(req.PrintHeaderAr) ? DBNull.Value : req.PrintHeaderAr.Trim());
        cmd.Parameters.AddWithValue("@headerEn", string.IsNullOrWhiteSpace(req.PrintHeaderEn) ? DBNull.Value : req.PrintHeaderEn.Trim());
        cmd.Parameters.AddWithValue("@footer", string.IsNullOrWhiteSpace(req.PrintFooterAr) ? DBNull.Value : req.PrintFooterAr.Trim());
        cmd.Parameters.AddWithValue("@footerEn", string.IsNullOrWhiteSpace(req.PrintFooterEn) ? DBNull.Value : req.PrintFooterEn.Trim());
        // The social and QR fields map only null to NULL: a whitespace value trims to an empty
        // string and is stored as "" rather than NULL, unlike the fields above.
        cmd.Parameters.AddWithValue("@facebook", (object?)req.Facebook?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@instagram", (object?)req.Instagram?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@telegram", (object?)req.Telegram?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@whatsapp", (object?)req.WhatsApp?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@tiktok", (object?)req.TikTok?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@youtube", (object?)req.YouTube?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@footerQr", (object?)req.FooterQrValue?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@institutionType", targetType);
        await cmd.ExecuteNonQueryAsync();

        // The audit entry is written only for a type change and only after the update has run,
        // with labels for the old and new types. Its note includes either the backup result or the
        // backup error.
        if (changing)
        {
            var fromLabel = InstitutionProfileRegistry.Get(currentType).TitleAr;
            var toLabel = InstitutionProfileRegistry.Get(targetType).TitleAr;
            var backupNote = preChangeBackup is null
                ? $" (النسخة الاحتياطية الاحترازية تعذّرت: {preChangeBackupError}; مسموحة لأن المنشأة لا تحتوي عمليات مالية/محاسبية بعد؛ بدونها يبقى التراجع/الاستعادة غير متاح)"
                : $" (نسخة قبل التغيير: {preChangeBackup})";
            await audit.LogAsync(
                "settings.institution_type_changed",
                "Settings",
                current?.CompanyID.ToString(),
                null,
                new { From = currentType, FromLabel = fromLabel },
                new { To = targetType, ToLabel = toLabel },
                "تغيير نمط المنشأة",
                $"تم تغيير نمط المنشأة من «{fromLabel}» إلى «{toLabel}».{backupNote}");
        }
        // Rereads from the database so the caller gets stored values; a missing row throws.
        return await GetExtendedCompanyInfoAsync() ?? throw new InvalidOperationException("تعذر قراءة المنشأة.");
    }

    /// <summary>
    /// Returns a MIME type when the buffer starts with a known image signature, checked in the
    /// order PNG, JPEG, WebP, and returns null otherwise. Each test needs a length strictly greater
    /// than its guard, so an 8-byte buffer never matches as PNG even though only four bytes are
    /// compared.
    /// </summary>
    public static string? DetectImageType(ReadOnlySpan<byte> b)
    {
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
        {
            return "image/png";
        }
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
        {
            return "image/jpeg";
        }
        // WebP needs two matches: the four bytes at the start and four more at offsets 8 to 11.
        // The guard asks for more than 12 bytes.
        if (b.Length > 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 &&
            b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50)
        {
            return "image/webp";
        }

        return null;
    }
}
