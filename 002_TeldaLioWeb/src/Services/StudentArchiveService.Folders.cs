/*
 * Keeps a per-student document archive on disk under an admin-set root folder, with each file
 * tracked by an ArchiveFile row in the database. Rows in the setting table hold the root path, a
 * global auto-archive switch and per-student opt-outs. Several public methods open their own
 * connection and hand it to a static overload that reuses it. EnsureFolderAsync builds the
 * student's folder path from their latest enrollment, creates the Arabic sub-folders, and moves
 * legacy English-named category folders into them while updating the matching rows.
 * SaveDocumentAsync calls it before writing a file and inserting its row. MarkCancelledAsync adds
 * marker files and rows for a source document, and ResolveAsync maps a row id back to a file under
 * the root.
 */
using System.Text.RegularExpressions;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// The primary constructor captures the connection factory. Each instance method that touches the
/// database creates and disposes its own connection, so no connection is shared between calls.
/// </summary>
public sealed class StudentArchiveService(MelroliaConnectionFactory db)
{
    /// <summary>
    /// Key names of rows in the setting table. GetRootAsync and the auto-archive checks read them.
    /// </summary>
    public const string RootSettingKey = "School.ArchiveRoot";
    public const string AutoArchiveSettingKey = "School.ArchiveAutoEnabled";

    /// <summary>Arabic archive sub-folder names per document type (source of truth).</summary>
    public static readonly string[] ArabicSubFolders =
        ["الطلبة", "المعلم", "الموظفين", "الإداريين", "القرارات", "مستندات عامة"];

    /// <summary>Document categories for ArchiveFile (storage_category) + ingestion folders.</summary>
    public static readonly string[] Categories =
        ["admission", "pass", "decision", "teacher", "staff", "health", "termination",
         "special_needs", "personal_documents",
         "الطلبة", "المعلم", "القرارات", "الموظفين", "الإداريين", "مستندات عامة"];

    /// <summary>Legacy English → Arabic category mapping (defensive fallback).</summary>
    public static string GetArabicCategory(string? category) => (category ?? "").Trim() switch
    {
        "decision" or "القرارات" => "القرارات",
        "teacher" or "المعلم" or "المعلمين" => "المعلم",
        "admission" or "الطلبة" or "طلبة" => "الطلبة",
        "staff" or "الموظفين" => "الموظفين",
        "pass" or "الإداريين" or "administrative" => "الإداريين",
        "termination" or "مستندات عامة" => "مستندات عامة",
        "health" => "الموظفين",
        "special_needs" => "مستندات عامة",
        "personal_documents" => "مستندات عامة",
        _ => "مستندات عامة"
    };

    /// <summary>
    /// Accepted values for SaveDocumentAsync's kind argument. voice_recording and fingerprint_photo
    /// also add a suffix to the saved file name.
    /// </summary>
    public static readonly string[] Kinds =
        ["document", "voice_recording", "fingerprint_photo", "image"];

    /// <summary>
    /// Compared after SaveDocumentAsync lower-cases the incoming extension, so "SCAN.PDF" passes as
    /// ".pdf".
    /// </summary>
    private static readonly string[] AllowedExtensions =
        [".jpg", ".jpeg", ".png", ".pdf", ".webp"];
    /// <summary>
    /// One result of ReadFolderContextAsync: the student's code and name, the folder path last
    /// stored for them, and the year, stage, grade and section of their latest enrollment, which
    /// RelativePathFor turns into path segments.
    /// </summary>
    private sealed record FolderContext(
        string Code, string Name, string? StoredRelativePath,
        string AcademicYear, string? Stage, string? Grade, string? Section);

    /// <summary>Admin-configured root folder for the whole archive (null when not set).</summary>
    public async Task<string?> GetRootAsync()
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        return await GetRootAsync(conn);
    }

    /// <summary>
    /// Returns the trimmed value, or null when the row is missing or blank. Callers therefore need
    /// only a null check to know the archive has no root yet.
    /// </summary>
    private static async Task<string?> GetRootAsync(System.Data.Common.DbConnection conn)
    {
        await using var cmd = conn.CreateCommand("SELECT value FROM setting WHERE key_name=@k LIMIT 1", null);
        cmd.Parameters.AddWithValue("@k", RootSettingKey);
        var v = (await cmd.ExecuteScalarAsync())?.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>Whether new documents are automatically archived (default ON when unset).</summary>
    public async Task<bool> IsAutoArchiveEnabledAsync()
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        return await IsAutoArchiveEnabledAsync(conn);
    }

    /// <summary>
    /// Unlike the per-student flag, a missing or blank value counts as enabled here.
    /// </summary>
    public static async Task<bool> IsAutoArchiveEnabledAsync(System.Data.Common.DbConnection conn)
    {
        await using var cmd = conn.CreateCommand("SELECT value FROM setting WHERE key_name=@k LIMIT 1", null);
        cmd.Parameters.AddWithValue("@k", AutoArchiveSettingKey);
        var v = (await cmd.ExecuteScalarAsync())?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(v)) return true; // default enabled
        // Only "1" and three casings of "true" mean on, so values such as "yes", "0" or "tRuE"
        // read as disabled.
        return v == "1" || v == "true" || v == "True" || v == "TRUE";
    }

    /// <summary>Per-student toggle: does the student's folder auto-update?</summary>
    public static string StudentArchiveDisabledKey(int studentId) => $"Archive.StudentDisabled.{studentId}";

    public async Task<bool> IsStudentArchiveDisabledAsync(int studentId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        return await IsStudentArchiveDisabledAsync(conn, studentId);
    }

    /// <summary>
    /// A missing row means not disabled, and the same four spellings count as true. For example,
    /// student 42 is looked up under the key "Archive.StudentDisabled.42".
    /// </summary>
    public static async Task<bool> IsStudentArchiveDisabledAsync(
        System.Data.Common.DbConnection conn, int studentId)
    {
        await using var cmd = conn.CreateCommand("SELECT value FROM setting WHERE key_name=@k LIMIT 1", null);
        cmd.Parameters.AddWithValue("@k", StudentArchiveDisabledKey(studentId));
        var v = (await cmd.ExecuteScalarAsync())?.ToString()?.Trim();
        return v == "1" || v == "true" || v == "True" || v == "TRUE";
    }

    /// <summary>
    /// Disabling upserts the student's key with '1'. Re-enabling deletes the row rather than
    /// storing a false value, which IsStudentArchiveDisabledAsync reads as not disabled. Repeating
    /// either branch has no further effect.
    /// </summary>
    public async Task SetStudentArchiveDisabledAsync(int studentId, bool disabled)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        var key = StudentArchiveDisabledKey(studentId);
        if (disabled)
        {
            await using var cmd = conn.CreateCommand(
                "INSERT INTO setting (key_name,value) VALUES (@k,'1') ON DUPLICATE KEY UPDATE value='1'", null);
            cmd.Parameters.AddWithValue("@k", key);
            await cmd.ExecuteNonQueryAsync();
        }
        else
        {
            await using var cmd = conn.CreateCommand("DELETE FROM setting WHERE key_name=@k", null);
            cmd.Parameters.AddWithValue("@k", key);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Effective: global ON AND this student not excluded. OFF on either side →
    /// keep the existing folder untouched (NO update/move).
    /// </summary>
    public async Task<bool> IsAutoArchiveEnabledForStudentAsync(int studentId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // The global switch is checked first, and the per-student lookup is skipped when it is
        // off. Both queries share this one connection.
        if (!await IsAutoArchiveEnabledAsync(conn)) return false;
        return !await IsStudentArchiveDisabledAsync(conn, studentId);
    }

    /// <summary>
    /// With no root set, it returns a not-configured status without touching the file system.
    /// Otherwise it probes the root without creating it, so a missing folder reports as not
    /// writable with a will-be-created message.
    /// </summary>
    public async Task<ArchiveStatus> GetStatusAsync()
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        var root = await GetRootAsync(conn);
        var autoOn = await IsAutoArchiveEnabledAsync(conn);
        if (root is null) return new ArchiveStatus(false, null, false, false, "لم يُضبط المجلّد بعد", autoOn);

        var (writable, message) = ProbeRoot(root, create: false);
        return new ArchiveStatus(true, root, Directory.Exists(root), writable, message, autoOn);
    }

    /// <summary>Validate a user-entered root path; throws InvalidOperationException on failure.</summary>
    public static void ValidateRoot(string root)
    {
        // Rejects relative paths and paths with invalid characters before probing. This probe may
        // create the folder, so validating a new root also creates it on disk.
        if (!Path.IsPathRooted(root) || root.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            throw new InvalidOperationException("مسار غير صالح.");
        var (ok, message) = ProbeRoot(root, create: true);
        if (!ok) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Tests writability by writing and then deleting a temp file in the root. With create false, a
    /// missing folder fails early instead of being made. Any exception becomes a (false, message)
    /// result rather than propagating.
    /// </summary>
    private static (bool Ok, string Message) ProbeRoot(string root, bool create)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                if (!create) return (false, "المجلّد غير موجود حالياً (سيُنشأ تلقائياً عند أول حفظ/رفع).");
                Directory.CreateDirectory(root);
            }
            // The GUID in the name keeps concurrent probes from colliding with each other or with
            // an existing file.
            var probe = Path.Combine(root, ".__write_probe_" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return (true, "المجلّد متاح ويمكن الكتابة فيه.");
        }
        catch (Exception ex)
        {
            return (false, Friendly(ex));
        }
    }

    /// <summary>
    /// Switch arms are tested in order. DirectoryNotFoundException and PathTooLongException derive
    /// from IOException, so they must come before the general IOException arm to get their own
    /// messages.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "لا توجد صلاحية كتابة في هذا المجلّد.",
        DirectoryNotFoundException => "المسار غير موجود أو لا يمكن الوصول إليه (قد يكون التخزين الشبكي غير متصل).",
        PathTooLongException => "المسار طويل جداً.",
        IOException io => "خطأ في الوصول إلى المسار: " + io.Message,
        _ => "تعذّر التحقق من المسار: " + ex.Message
    };

    /// <summary>Windows-safe segment: strips invalid folder chars and collapses whitespace.</summary>
    public static string SanitizeSegment(string? s, int max = 60)
    {
        // Drops control characters and the nine characters Windows forbids in names, collapses
        // whitespace runs, and trims dots and spaces. It then cuts to max and trims again.
        // Example: "  Grade  5/A. " becomes "Grade 5A". An empty result becomes a dash
        // placeholder, so a path segment is never empty.
        var sb = new System.Text.StringBuilder();
        foreach (var ch in (s ?? "").Trim())
            if (ch >= 32 && "\\/:*?\"<>|".IndexOf(ch) < 0) sb.Append(ch);
        var clean = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().Trim('.', ' ');
        if (clean.Length > max) clean = clean[..max].Trim('.', ' ');
        return clean.Length == 0 ? "—" : clean;
    }

    /// <summary>
    /// Produces "code - name" with the code capped at 40 characters and the name at 60. The final
    /// trim strips hyphens and spaces at the ends, so code "123" and name "Ali-" give "123 - Ali".
    /// </summary>
    public static string FolderNameFor(string code, string name) =>
        (SanitizeSegment(code, 40) + " - " + SanitizeSegment(name, 60)).Trim('-', ' ');

    private static async Task<FolderContext?> ReadFolderContextAsync(System.Data.Common.DbConnection conn, int studentId)
    {
        // Picks the most recent enrollment by enrolled_on. The left joins keep a student with no
        // enrollment, whose year, stage, grade and section are then read from null columns.
        // Returns null only when no student row matches the id.
        await using var cmd = conn.CreateCommand(
            "SELECT s.national_id, s.name, s.archive_folder_relative_path, " +
            "acy.name AS academic_year, cg.stage, cg.grade, cg.section " +
            "FROM student s " +
            "LEFT JOIN enrollment e ON e.student_id=s.id " +
            "LEFT JOIN grade g ON g.id=e.grade_id " +
            "LEFT JOIN academic_year acy ON acy.id=g.academic_year_id " +
            "LEFT JOIN course_grade cg ON cg.grade_id=e.grade_id " +
            "WHERE s.id=@sid ORDER BY e.enrolled_on DESC LIMIT 1", null);
        cmd.Parameters.AddWithValue("@sid", studentId);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        // The stored path stays null when its column is null, so EnsureFolderAsync treats it as
        // differing from any computed path.
        return new FolderContext(
            DbRows.Text(reader, "national_id"),
            DbRows.Text(reader, "name"),
            reader.IsDBNull(reader.GetOrdinal("archive_folder_relative_path")) ? null : DbRows.Text(reader, "archive_folder_relative_path"),
            DbRows.Text(reader, "academic_year"),
            DbRows.Text(reader, "stage"),
            DbRows.Text(reader, "grade"),
            DbRows.Text(reader, "section"));
    }

    /// <summary>
    /// Lays out year/stage/grade/section/"code - name", with each segment sanitized. A student
    /// whose latest enrollment changes therefore gets a different path.
    /// </summary>
    private static string RelativePathFor(FolderContext context) => Path.Combine(
        SanitizeSegment(context.AcademicYear, 60),
        SanitizeSegment(context.Stage, 60),
        SanitizeSegment(context.Grade, 60),
        SanitizeSegment(context.Section, 60),
        FolderNameFor(context.Code, context.Name));

    private static bool IsUnderRoot(string root, string fullPath)
    {
        // GetFullPath resolves relative segments first. Appending a separator to the root stops a
        // sibling such as "D:\Archive2" from matching the root "D:\Archive". The comparison
        // ignores case.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(fullPath).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reports where the student's folder is or would be, without creating anything. The early
    /// returns report auto-archive as on and the student as not disabled. When the student has
    /// opted out, that message takes priority over the exists/will-be-created message.
    /// </summary>
    public async Task<StudentArchiveFolderInfo> GetStudentFolderInfoAsync(int studentId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        var root = await GetRootAsync(conn);
        if (root is null)
            return new StudentArchiveFolderInfo(false, null, null, null, false, false, "لم يُضبط مجلّد الحفظ المركزي", true, false);
        var context = await ReadFolderContextAsync(conn, studentId);
        if (context is null)
            return new StudentArchiveFolderInfo(true, root, null, null, false, false, "لم يُعثر على الطالب", true, false);
        var relative = RelativePathFor(context);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // If the combined path resolves outside the root, no relative or full path is reported.
        if (!IsUnderRoot(root, full))
            return new StudentArchiveFolderInfo(true, root, null, null, false, false, "مسار الطالب الحالي خارج مجلّد الحفظ", true, false);
        var writable = ProbeRoot(root, create: false).Ok;
        var autoEnabled = await IsAutoArchiveEnabledAsync(conn);
        var studentDisabled = await IsStudentArchiveDisabledAsync(conn, studentId);
        return new StudentArchiveFolderInfo(
            true, root, relative, full, Directory.Exists(full), writable,
            studentDisabled ? "الأرشفة التلقائية معطّلة لهذا الطالب" : Directory.Exists(full) ? "المجلّد موجود" : "سيُنشأ عند الأرشفة",
            autoEnabled, studentDisabled);
    }

    /// <summary>
    /// Reports the outcome as a status string instead of throwing. FolderUnavailable means no root
    /// is set. FolderMissing covers an unknown student, an out-of-root path or any exception.
    /// Otherwise the status is FolderReused or FolderCreated, depending on whether the student
    /// folder existed before this call. Folder creation is idempotent, so repeated calls are
    /// harmless.
    /// </summary>
    public async Task<ArchiveFolderResult> EnsureFolderAsync(int studentId)
    {
        try
        {
            await using var conn = db.CreateConnection();
            await conn.OpenAsync();

            var root = await GetRootAsync(conn);
            if (root is null)
                return new ArchiveFolderResult("FolderUnavailable", null, "لم يُضبط مجلّد الحفظ المركزي");

            var context = await ReadFolderContextAsync(conn, studentId);
            if (context is null)
                return new ArchiveFolderResult("FolderMissing", null, "لم يُعثر على الطالب");

            var relative = RelativePathFor(context);
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (!IsUnderRoot(root, full))
                return new ArchiveFolderResult("FolderMissing", null, "مسار الطالب الحالي خارج مجلّد الحفظ");

            var existed = Directory.Exists(full);
            // Also creates any missing year, stage, grade and section parents, and does nothing
            // when the folder already exists.
            Directory.CreateDirectory(full);
            
            // Create the 6 Arabic sub-folders
            foreach (var subFolder in ArabicSubFolders)
            {
                var subFolderPath = Path.Combine(full, subFolder);
                Directory.CreateDirectory(subFolderPath);
            }

            // Migrate files from old English categories into Arabic categories
            foreach (var category in new[] { "admission", "pass", "decision", "teacher", "staff", "health", "termination", "special_needs", "personal_documents" })
            {
                // Several legacy names map to the same Arabic folder; for example, staff and
                // health both land in one, so files from both end up together.
                var oldDir = Path.Combine(full, category);
                if (!Directory.Exists(oldDir)) continue;

                var arabCat = GetArabicCategory(category);
                var arabDir = Path.Combine(full, arabCat);
                Directory.CreateDirectory(arabDir);

                // A failure within one category is logged and the loop continues. Files already
                // moved stay moved, and the remaining categories are still processed.
                try
                {
                    foreach (var file in Directory.GetFiles(oldDir))
                    {
                        var fileName = Path.GetFileName(file);
                        var dest = Path.Combine(arabDir, fileName);

                        // Move file (on a name collision, leave both the file and its DB row in place)
                        if (File.Exists(dest))
                            continue;
                        File.Move(file, dest);

                        // Update ArchiveFile DB row to the new folder path
                        var newRelPath = Path.Combine(relative, arabCat, fileName).Replace('\\', '/');
                        await using var updateCmd = conn.CreateCommand(
                            "UPDATE ArchiveFile SET storage_category = @newCat, " +
                            "relative_path = @newPath WHERE student_id = @sid AND file_name = @fname " +
                            "AND (storage_category = @oldCat OR relative_path LIKE @oldPath)", null);
                        updateCmd.Parameters.AddWithValue("@newCat", arabCat);
                        updateCmd.Parameters.AddWithValue("@newPath", newRelPath);
                        updateCmd.Parameters.AddWithValue("@sid", studentId);
                        updateCmd.Parameters.AddWithValue("@fname", fileName);
                        updateCmd.Parameters.AddWithValue("@oldCat", category);
                        updateCmd.Parameters.AddWithValue("@oldPath", "%/" + category + "/" + fileName);
                        await updateCmd.ExecuteNonQueryAsync();
                    }

                    // Delete the now-empty old folder
                    if (Directory.GetFileSystemEntries(oldDir).Length == 0)
                        Directory.Delete(oldDir);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[ArchiveFolder] migration failed for {category}: {ex.Message}");
                }
            }

            // The computed path is written back only when it differs from the stored one, ignoring
            // case. After a successful call, the student row names the folder that was just
            // ensured.
            if (!string.Equals(context.StoredRelativePath, relative, StringComparison.OrdinalIgnoreCase))
            {
                await using var update = conn.CreateCommand(
                    "UPDATE student SET archive_folder_relative_path=@p WHERE id=@sid", null);
                update.Parameters.AddWithValue("@p", relative);
                update.Parameters.AddWithValue("@sid", studentId);
                await update.ExecuteNonQueryAsync();
            }

            var status = existed ? "FolderReused" : "FolderCreated";
            return new ArchiveFolderResult(status, relative, existed ? "تم استخدام المجلّد الحالي" : "تم إنشاء مجلّد الطالب: " + relative);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[ArchiveFolder] studentId={studentId} {ex}");
            return new ArchiveFolderResult("FolderMissing", null, Friendly(ex));
        }
    }

    /// <summary>
    /// Checks category and kind before touching the disk. It then ensures the student folder, which
    /// may migrate legacy files, writes the stream into the Arabic category folder under a free
    /// name, and inserts and returns the ArchiveFile row.
    /// </summary>
    public async Task<ArchiveFileItem> SaveDocumentAsync(
        int studentId, string category, string kind, string fileName,
        Stream content, string? sourceDocType, long? sourceDocId, int userId, string? notes = null)
    {
        // Category may be any English or Arabic entry in Categories. Both forms are stored under
        // the Arabic name that GetArabicCategory returns.
        if (!Categories.Contains(category)) throw new InvalidOperationException("فئة غير معروفة.");
        if (!Kinds.Contains(kind)) throw new InvalidOperationException("نوع مستند غير معروف.");

        var folder = await EnsureFolderAsync(studentId);
        // Only these two statuses stop the save. FolderCreated and FolderReused both continue.
        if (folder.Status == "FolderUnavailable")
            throw new InvalidOperationException("مجلّد أرشيف الطالب غير متاح.");
        if (folder.Status == "FolderMissing")
            throw new InvalidOperationException(folder.Message);

        var arabCat = GetArabicCategory(category);

        // The root is read again on a fresh connection. The null-forgiving operators rely on
        // EnsureFolderAsync having just found a root and returned a relative path.
        var dir = Path.Combine((await GetRootAsync())!, folder.RelativePath!, arabCat);

        Directory.CreateDirectory(dir);

        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (!AllowedExtensions.Contains(ext)) throw new InvalidOperationException("نوع الملف غير مسموح (jpg, png, pdf, webp فقط).");
        // The base name is sanitized to 80 characters and tagged by kind, and a counter starting
        // at 2 resolves clashes. Example: "report.PDF" as voice_recording, with report_voice.pdf
        // already present, is saved as report_voice_2.pdf.
        var baseName = SanitizeSegment(Path.GetFileNameWithoutExtension(fileName), 80);
        if (kind == "voice_recording") baseName += "_voice";
        if (kind == "fingerprint_photo") baseName += "_fingerprint";
        var finalName = baseName + ext;
        var n = 2;
        while (File.Exists(Path.Combine(dir, finalName)))
            finalName = $"{baseName}_{n++}{ext}";
        var destPath = Path.Combine(dir, finalName);

        long size;
        // CreateNew throws instead of overwriting if another writer created the same name after
        // the existence check. The size is taken from the stream length after the copy.
        await using (var fs = new FileStream(destPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            await content.CopyToAsync(fs);
            size = fs.Length;
        }

        // Stored with forward slashes, matching the paths written during migration, and relative
        // to the root.
        var relativePath = Path.Combine(folder.RelativePath!, arabCat, finalName).Replace('\\', '/');

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // The INSERT and LAST_INSERT_ID run as one batch on the same connection. The only result
        // set is the SELECT, so the scalar is the new row's id.
        await using var cmd = conn.CreateCommand(
            "INSERT INTO ArchiveFile (student_id, storage_category, document_type, file_name, relative_path, " +
            "source_doc_type, source_doc_id, file_size, notes, created_by_user_id, created_at) " +
            "VALUES (@sid, @cat, @kind, @fname, @rel, @sdt, @sdid, @sz, @n, @u, NOW()); SELECT LAST_INSERT_ID();", null);
        cmd.Parameters.AddWithValue("@sid", studentId);
        cmd.Parameters.AddWithValue("@cat", arabCat);
        cmd.Parameters.AddWithValue("@kind", kind);
        cmd.Parameters.AddWithValue("@fname", finalName);
        cmd.Parameters.AddWithValue("@rel", relativePath);
        cmd.Parameters.AddWithValue("@sdt", sourceDocType ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@sdid", sourceDocId.HasValue ? sourceDocId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@sz", size);
        cmd.Parameters.AddWithValue("@n", notes ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@u", userId);
        var id = Convert.ToInt32(await cmd.ExecuteScalarAsync());

        // The row's created_at comes from NOW() in SQL, while the returned item uses the local
        // clock. cancel_reason is null for a new file.
        return new ArchiveFileItem(id, studentId, arabCat, kind, finalName, relativePath, sourceDocType, sourceDocId, size, notes, DateTime.Now, null);
    }

    /// <summary>
    /// For each not-yet-cancelled row of the given source document, writes a text marker beside the
    /// file and inserts a new ArchiveFile row for that marker with the reason. The original rows
    /// are not changed here. Returns the number of rows inserted, or 0 if anything outside the
    /// marker write throws.
    /// </summary>
    public async Task<int> MarkCancelledAsync(string sourceDocType, long sourceDocId, string reason, int userId)
    {
        try
        {
            await using var conn = db.CreateConnection();
            await conn.OpenAsync();

            var root = await GetRootAsync(conn);
            var affectedFiles = new List<(int StudentId, string FileName, string RelativePath)>();

            await using var selectCmd = conn.CreateCommand(
                "SELECT student_id, file_name, relative_path FROM ArchiveFile WHERE source_doc_type = @type AND source_doc_id = @id AND is_cancelled = 0", null);
            selectCmd.Parameters.AddWithValue("@type", sourceDocType);
            selectCmd.Parameters.AddWithValue("@id", sourceDocId);
            // Rows are buffered into a list and the reader disposed before the inserts. With
            // MySQL, an open reader prevents further commands on the same connection.
            await using (var reader = await selectCmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                    affectedFiles.Add((DbRows.Int(reader, "student_id"), DbRows.Text(reader, "file_name"), DbRows.Text(reader, "relative_path")));
            }

            var inserted = 0;
            foreach (var (studentId, fileName, relativePath) in affectedFiles)
            {
                // The marker sits beside the file with a suffix added: ".../a.pdf" gets
                // ".../a.pdf.cancelled.txt", and its file name is derived from this path.
                var markerPath = relativePath + ".cancelled.txt";
                // Without a root, only the database row is added. A failed marker write is logged,
                // and the row is still inserted.
                if (root != null)
                {
                    try
                    {
                        var fullPath = Path.Combine(root, markerPath.Replace('/', Path.DirectorySeparatorChar));
                        await File.WriteAllTextAsync(fullPath,
                            $"ملغى\nالتاريخ: {DateTime.Now:yyyy-MM-dd}\nالسبب: {reason}\nالمستند الأصلي: {fileName}\n",
                            System.Text.Encoding.UTF8);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[ArchiveService] cancellation marker failed: " + ex.Message);
                    }
                }

                await using var cmd = conn.CreateCommand(
                    "INSERT INTO ArchiveFile (student_id, file_name, relative_path, source_doc_type, source_doc_id, " +
                    "file_size, cancel_reason, created_by_user_id, created_at) " +
                    "VALUES (@sid, @fname, @rel, @type, @id, 0, @n, @u, NOW())", null);
                cmd.Parameters.AddWithValue("@sid", studentId);
                cmd.Parameters.AddWithValue("@fname", Path.GetFileName(markerPath));
                cmd.Parameters.AddWithValue("@rel", markerPath);
                cmd.Parameters.AddWithValue("@type", sourceDocType);
                cmd.Parameters.AddWithValue("@id", sourceDocId);
                cmd.Parameters.AddWithValue("@n", reason ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@u", userId);
                await cmd.ExecuteNonQueryAsync();
                inserted++;
            }

            return inserted;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[ArchiveService] MarkCancelled failed for {sourceDocType}/{sourceDocId}: {ex}");
            return 0;
        }
    }

    /// <summary>
    /// Returns every row for the student, newest first, including cancellation marker rows.
    /// Nullable source, notes and cancel_reason columns are checked first and come back as null.
    /// </summary>
    public async Task<IReadOnlyList<ArchiveFileItem>> ListAsync(int studentId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT id, student_id, storage_category, document_type, file_name, relative_path, " +
            "source_doc_type, source_doc_id, file_size, notes, created_at, cancel_reason " +
            "FROM ArchiveFile WHERE student_id=@sid ORDER BY created_at DESC", null);
        cmd.Parameters.AddWithValue("@sid", studentId);
        var list = new List<ArchiveFileItem>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new ArchiveFileItem(
                DbRows.Int(r, "id"), DbRows.Int(r, "student_id"), DbRows.Text(r, "storage_category"),
                DbRows.Text(r, "document_type"), DbRows.Text(r, "file_name"), DbRows.Text(r, "relative_path"),
                r.IsDBNull(r.GetOrdinal("source_doc_type")) ? null : DbRows.Text(r, "source_doc_type"),
                r.IsDBNull(r.GetOrdinal("source_doc_id")) ? null : Convert.ToInt64(r["source_doc_id"]),
                Convert.ToInt64(r["file_size"]),
                r.IsDBNull(r.GetOrdinal("notes")) ? null : DbRows.Text(r, "notes"),
                Convert.ToDateTime(r["created_at"]),
                r.IsDBNull(r.GetOrdinal("cancel_reason")) ? null : DbRows.Text(r, "cancel_reason")));
        }
        return list;
    }

    /// <summary>
    /// Maps a row id to an existing file under the root, plus a MIME type taken from its extension.
    /// Returns null if the root is unset, the row is missing, or no candidate file exists inside
    /// the root.
    /// </summary>
    public async Task<(string FullPath, string ContentType, string Name, int StudentId)?> ResolveAsync(int fileId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        var root = await GetRootAsync(conn);
        if (root is null) return null;
        await using var cmd = conn.CreateCommand(
            "SELECT student_id, storage_category, relative_path, file_name FROM ArchiveFile WHERE id=@id", null);
        cmd.Parameters.AddWithValue("@id", fileId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        var studentId = DbRows.Int(r, "student_id");  
        var rel = DbRows.Text(r, "relative_path").Replace('/', Path.DirectorySeparatorChar);
        var fileName = DbRows.Text(r, "file_name");
        var full = Path.GetFullPath(Path.Combine(root, rel));
        // When the stored file is gone, it tries the mapped Arabic folder beside the stored one,
        // then the same folder under the student's current computed path.
        if (!File.Exists(full))
        {
            // The stored path may still point at a legacy category folder; look in the mapped folder.
            var category = r.IsDBNull(r.GetOrdinal("storage_category")) ? "" : DbRows.Text(r, "storage_category");
            var arabCat = GetArabicCategory(category);
            // Going two levels up from the stored file gives the student folder; for example,
            // ".../123 - Ali/staff/a.pdf" gives ".../123 - Ali".
            var studentDir = Path.GetDirectoryName(Path.GetDirectoryName(full));
            if (!string.IsNullOrWhiteSpace(studentDir))
            {
                var candidate = Path.Combine(studentDir, arabCat, fileName);
                if (File.Exists(candidate)) full = candidate;
            }
            if (!File.Exists(full))
            {
                // Covers a student whose latest enrollment changed, so the computed folder differs
                // from the one in the stored path. This opens a second connection.
                var info = await GetStudentFolderInfoAsync(studentId);
                if (!string.IsNullOrWhiteSpace(info.FullPath))
                {
                    var candidate = Path.Combine(info.FullPath, arabCat, fileName);
                    if (File.Exists(candidate)) full = candidate;
                }
            }
        }
        // The containment check applies to whichever candidate was finally chosen, so a stored
        // path that resolves outside the root yields null.
        if (!IsUnderRoot(root, full) || !File.Exists(full)) return null;
        var ext = Path.GetExtension(full).ToLowerInvariant();
        // Extensions other than pdf, png, jpg and jpeg, including webp, fall back to
        // application/octet-stream.
        var mime = ext switch { ".pdf" => "application/pdf", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", _ => "application/octet-stream" };
        return (full, mime, fileName, studentId);
    }
}
