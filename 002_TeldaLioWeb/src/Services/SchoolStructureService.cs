/*
 * Manages a school's structure: academic years (closing and reopening), grades, classes, sections
 * and stages, stored in a MySQL-style database (backtick names, `NOW()`, `LAST_INSERT_ID()`,
 * `<=>`). Every public method opens its own connection from the factory, runs named-parameter SQL
 * and maps each row by column name through `DbRows` into a list-item record. Create and update
 * methods first call a `Validate…` helper. For classes and sections they then run
 * `EnsureYearNotClosedAsync` checks, and after the write they re-read the row on the same open
 * connection through a `Get…ByIdAsync` helper. Closing or reopening a year is also written to the
 * audit log.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using static TeldaLio.Web.Data.DbParameterCollectionExtensions;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Services;

public sealed partial class SchoolStructureService
{
    /// <summary>
    /// Connection factory; each method asks it for a fresh connection and disposes that connection
    /// when it returns.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Receives the entry recorded when an academic year is closed or reopened.
    /// </summary>
    private readonly AuditLogService _auditLog;
    public SchoolStructureService(MelroliaConnectionFactory db, AuditLogService auditLog) { _db = db; _auditLog = auditLog; }
    // The pieces of this class name the one connection factory differently.
    private MelroliaConnectionFactory dbFactory => _db;
    private MelroliaConnectionFactory _connectionFactory => _db;

    /// <summary>
    /// Closes the year when `closed` is true and reopens it when false. Returns null when no year
    /// has this id, throws when the reason is too short or the year is already in the requested
    /// state, and otherwise returns the refreshed year after updating and auditing.
    /// </summary>
    public async Task<AcademicYearListItem?> SetAcademicYearClosedAsync(
        int id, bool closed, string reason, int userId)
    {
        // Checked before any connection is opened. Whitespace-only input fails the first test, and
        // "  ab " trims to 2 characters and fails the second.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
            throw new InvalidOperationException(closed
                ? "برای بستن سال تحصیلی باید علت را (دست‌کم ۳ نویسه) ثبت کنید."
                : "برای بازگشایی سال تحصیلی باید علت را (دست‌کم ۳ نویسه) ثبت کنید.");
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // `name` stays null when the lookup finds no row, which serves as the not-found signal
        // below.
        string? name = null; int? current = null;
        await using (var chk = connection.CreateCommand(
            "SELECT Name, IsClosed FROM `AcademicYears` WHERE `AcademicYearID` = @id LIMIT 1;"))
        {
            chk.Parameters.AddWithValue("@id", id);
            await using var r = await chk.ExecuteReaderAsync();
            // `Convert.ToInt32` turns the `IsClosed` value into a 0/1 int whatever numeric or
            // boolean type the reader returns.
            if (await r.ReadAsync()) { name = r.GetString(0); current = Convert.ToInt32(r.GetValue(1)); }
        }
        // An unknown id returns null before anything is written or logged.
        if (name is null) return null;
        // Any stored value other than 1 counts as open. Example: stored 1 with `closed` true, or
        // stored 0 with `closed` false, asks for no change and throws.
        if (((current ?? 0) == 1) == closed)
            throw new InvalidOperationException(closed
                ? $"سال تحصیلی «{name}» قبلاً بسته شده است."
                : $"سال تحصیلی «{name}» باز است و نیازی به بازگشایی ندارد.");

        // `@c` is used three times in this statement. When reopening, the `IF` expressions set
        // `ClosedAt` and `ClosedBy` to NULL so no closing stamp is left behind.
        await using (var cmd = connection.CreateCommand(@"
UPDATE `AcademicYears`
SET `IsClosed` = @c,
    `ClosedAt` = IF(@c = 1, NOW(), NULL),
    `ClosedBy` = IF(@c = 1, @u, NULL)
WHERE `AcademicYearID` = @id;"))
        {
            cmd.Parameters.AddWithValue("@c", closed ? 1 : 0);
            cmd.Parameters.AddWithValue("@u", userId);
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync();
        }
        // Runs only after the update. The audit text carries the trimmed reason and the year's
        // name as read before the change.
        await _auditLog.LogAsync(closed ? "AcademicYearClosed" : "AcademicYearReopened",
            "AcademicYear", id.ToString(), name, null, null, "SchoolStructure",
            $"{(closed ? "بستن" : "بازگشایی")} سال تحصیلی «{name}»؛ علت: {reason.Trim()}");
        // Re-reads on the still-open connection, so the caller sees the state just written.
        return await GetAcademicYearByIdAsync(connection, id);
    }

    /// <summary>
    /// Lists grades with their stage name, the number of classes per grade, and the number of
    /// enrollments reached through those classes. Both counts cover every academic year.
    /// </summary>
    public async Task<IReadOnlyList<GradeListItem>> GetGradesAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // `WHERE 1=1` lets the fragment from `InstitutionScope.StageSql("s")` be joined on
        // directly. "s" is this query's alias for `Stages`, so the fragment applies to stage rows.
        var sql = """
                SELECT g.`GradeID`, g.`StageID`, s.`Name` AS StageName, g.`Name`, g.`GradeTypeKey`,
                    g.`GradeLevelNo`, g.`IsGraduationGrade`, g.`SortOrder`, g.`Status`,
                    (SELECT COUNT(*) FROM `Classes` c WHERE c.`GradeID` = g.`GradeID`) AS ClassCount,
                    (SELECT COUNT(*) FROM `StudentEnrollments` e INNER JOIN `Classes` c ON c.`ClassID` = e.`ClassID` WHERE c.`GradeID` = g.`GradeID`) AS EnrollmentCount
                FROM `Grades` g
                INNER JOIN `Stages` s ON s.`StageID` = g.`StageID`
                WHERE 1=1
                """ + Institutions.InstitutionScope.StageSql("s") + """
                ORDER BY g.`SortOrder`, g.`GradeID`;
                """;

        await using var command = connection.CreateCommand(sql);
        await using var reader = await command.ExecuteReaderAsync();
        var grades = new List<GradeListItem>();
        while (await reader.ReadAsync())
        {
            // Values are read by column name, so the order of the SELECT list does not matter.
            // Only the argument order of the `GradeListItem` constructor does.
            grades.Add(new GradeListItem(
                DbRows.Int(reader, "GradeID"),
                DbRows.Int(reader, "StageID"),
                DbRows.Text(reader, "StageName"),
                DbRows.Text(reader, "GradeTypeKey"),
                DbRows.Text(reader, "Name"),
                DbRows.Int(reader, "SortOrder"),
                DbRows.Int(reader, "Status") == 1,
                DbRows.Int(reader, "ClassCount"),
                DbRows.Int(reader, "EnrollmentCount"),
                DbRows.Int(reader, "IsGraduationGrade") == 1));
        }

        return grades;
    }

    /// <summary>
    /// Validates, inserts, then returns the new grade as it reads back from the database.
    /// </summary>
    public async Task<GradeListItem?> CreateGradeAsync(SaveGradeRequest request, int userId)
    {
        ValidateGrade(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // The INSERT and `SELECT LAST_INSERT_ID()` go in one command. The INSERT yields no rows,
        // so `ExecuteScalarAsync` returns the id from the trailing SELECT on this same connection.
        await using var command = connection.CreateCommand("""
                INSERT INTO `Grades`
                (`StageID`, `Name`, `GradeTypeKey`, `GradeLevelNo`, `IsGraduationGrade`, `SortOrder`,
                 `Status`, `CreatedAt`, `CreatedBy`)
                VALUES
                (@StageID, @Name, @GradeTypeKey, @GradeLevelNo, @IsGraduationGrade, @SortOrder,
                 @Status, NOW(), @UserID);
                SELECT LAST_INSERT_ID();
                """);
        // The request fields are bound by `FillGradeParameters`. `@UserID` is added separately
        // because it comes from the caller, not the request.
        FillGradeParameters(command, request);
        command.Parameters.AddWithValue("@UserID", userId);
        // `LAST_INSERT_ID()` returns a wide integer, so it is converted to int here.
        var id = Convert.ToInt32(await command.ExecuteScalarAsync());
        return await GetGradeByIdAsync(connection, id);
    }

    /// <summary>
    /// Returns null when the UPDATE affects no row, for example an unknown id; otherwise it returns
    /// the re-read grade.
    /// </summary>
    public async Task<GradeListItem?> UpdateGradeAsync(int id, SaveGradeRequest request, int userId)
    {
        ValidateGrade(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        await using var command = connection.CreateCommand("""
                UPDATE `Grades`
                SET `StageID` = @StageID, `Name` = @Name, `GradeTypeKey` = @GradeTypeKey,
                    `GradeLevelNo` = @GradeLevelNo, `IsGraduationGrade` = @IsGraduationGrade,
                    `SortOrder` = @SortOrder, `Status` = @Status, `UpdatedAt` = NOW(), `UpdatedBy` = @UserID
                WHERE `GradeID` = @GradeID;
                """);
        // Parameters are matched by name, so binding them before `FillGradeParameters` is fine.
        command.Parameters.AddWithValue("@GradeID", id);
        command.Parameters.AddWithValue("@UserID", userId);
        FillGradeParameters(command, request);

        return await command.ExecuteNonQueryAsync() == 0 ? null : await GetGradeByIdAsync(connection, id);
    }

    /// <summary>
    /// Returns every class in `vw_ClassesComplete` with no filter. Inactive classes are included,
    /// with the last argument false.
    /// </summary>
    public async Task<IReadOnlyList<ClassLookupItem>> GetClassLookupAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        await using var command = connection.CreateCommand("""
                SELECT `ClassID`, `ClassCode`, `Name`, `AcademicYearName`, `GradeName`, `Status`
                FROM `vw_ClassesComplete`
                ORDER BY `SortOrder`, `Name`;
                """);
        await using var reader = await command.ExecuteReaderAsync();
        var classes = new List<ClassLookupItem>();
        while (await reader.ReadAsync())
        {
            classes.Add(new ClassLookupItem(
                DbRows.Int(reader, "ClassID"),
                DbRows.Text(reader, "ClassCode"),
                DbRows.Text(reader, "Name"),
                DbRows.Text(reader, "AcademicYearName"),
                DbRows.Text(reader, "GradeName"),
                DbRows.Int(reader, "Status") == 1));
        }

        return classes;
    }

    /// <summary>
    /// Both filters are optional. Example: gradeId null and academicYearId 5 returns classes of
    /// every grade in year 5, newest year name first.
    /// </summary>
    public async Task<IReadOnlyList<ClassListItem>> GetClassesAsync(int? gradeId = null, int? academicYearId = null)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        var sql = """
                SELECT `ClassID`, `AcademicYearID`, `AcademicYearName`, `GradeID`, `GradeName`, `ClassCode`, `Name`,
                       `Capacity`, `Status`, `SectionCount`, `StudentCount`
                FROM `vw_ClassesComplete`
                WHERE (@GradeID IS NULL OR `GradeID` = @GradeID)
                  AND (@AcademicYearID IS NULL OR `AcademicYearID` <=> @AcademicYearID)
                ORDER BY `AcademicYearName` DESC, `SortOrder`, `Name`;
                """;

        await using var command = connection.CreateCommand(sql);
        // A missing filter is sent as `DBNull.Value`, which makes `@… IS NULL` true in the SQL and
        // turns that condition off. `<=>` is MySQL's null-safe equality.
        command.Parameters.AddWithValue("@GradeID", gradeId is null ? DBNull.Value : gradeId);
        command.Parameters.AddWithValue("@AcademicYearID", academicYearId is null ? DBNull.Value : academicYearId);
        await using var reader = await command.ExecuteReaderAsync();
        var classes = new List<ClassListItem>();
        while (await reader.ReadAsync())
        {
            classes.Add(new ClassListItem(
                DbRows.Int(reader, "ClassID"),
                DbRows.Int(reader, "AcademicYearID"),
                DbRows.Text(reader, "AcademicYearName"),
                reader.IsDBNull(reader.GetOrdinal("GradeID")) ? null : DbRows.Int(reader, "GradeID"),
                DbRows.Text(reader, "GradeName"),
                DbRows.Text(reader, "ClassCode"),
                DbRows.Text(reader, "Name"),
                reader.IsDBNull(reader.GetOrdinal("Capacity")) ? null : DbRows.Int(reader, "Capacity"),
                DbRows.Int(reader, "Status") == 1,
                DbRows.Int(reader, "SectionCount"),
                DbRows.Int(reader, "StudentCount")));
        }

        return classes;
    }

    /// <summary>
    /// Refuses to add a class to a closed year. The check runs on the open connection before the
    /// INSERT.
    /// </summary>
    public async Task<ClassListItem?> CreateClassAsync(SaveClassRequest request, int userId)
    {
        ValidateClass(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await EnsureYearNotClosedAsync(connection, request.AcademicYearID);

        await using var command = connection.CreateCommand("""
                INSERT INTO `Classes`
                (`AcademicYearID`, `GradeID`, `ClassCode`, `Capacity`, `Name`, `CustomClassTypeID`, `SortOrder`, `StudentCount`, `RoomNumber`, `Status`, `CreatedAt`, `CreatedBy`)
                VALUES (@AcademicYearID, @GradeID, @ClassCode, @Capacity, @Name, @CustomClassTypeID, @SortOrder, @StudentCount, @RoomNumber, @Status, NOW(), @UserID);
                SELECT LAST_INSERT_ID();
                """);
        FillClassParameters(command, request);
        command.Parameters.AddWithValue("@UserID", userId);
        // Same batch pattern as `CreateGradeAsync`: the id comes from the trailing `SELECT
        // LAST_INSERT_ID()`.
        var id = Convert.ToInt32(await command.ExecuteScalarAsync());
        return await GetClassByIdAsync(connection, id);
    }

    public async Task<ClassListItem?> UpdateClassAsync(int id, SaveClassRequest request, int userId)
    {
        ValidateClass(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // Refuse both moving the class INTO a closed year and editing a class
        // that already sits in one (closed year = read-only archive).
        await using var currCmd = connection.CreateCommand(
            "SELECT AcademicYearID FROM `Classes` WHERE `ClassID` = @id LIMIT 1;");
        currCmd.Parameters.AddWithValue("@id", id);
        // A null result means no class has this id. The current-year check is then skipped, and if
        // the target year passes, the UPDATE affects no row and the method returns null.
        var curYr = await currCmd.ExecuteScalarAsync();
        if (curYr is not null && curYr != DBNull.Value)
            await EnsureYearNotClosedAsync(connection, Convert.ToInt32(curYr));
        await EnsureYearNotClosedAsync(connection, request.AcademicYearID);

        await using var command = connection.CreateCommand("""
                UPDATE `Classes`
                SET `AcademicYearID` = @AcademicYearID, `GradeID` = @GradeID, `Name` = @Name,
                    `ClassCode` = @ClassCode, `Capacity` = @Capacity,
                    `CustomClassTypeID` = @CustomClassTypeID, `SortOrder` = @SortOrder,
                    `StudentCount` = @StudentCount, `RoomNumber` = @RoomNumber,
                    `Status` = @Status, `UpdatedAt` = NOW(), `UpdatedBy` = @UserID
                WHERE `ClassID` = @ClassID;
                """);
        command.Parameters.AddWithValue("@ClassID", id);
        command.Parameters.AddWithValue("@UserID", userId);
        FillClassParameters(command, request);

        // Returns null when no row was updated, otherwise the class as re-read through
        // `GetClassByIdAsync`.
        return await command.ExecuteNonQueryAsync() == 0 ? null : await GetClassByIdAsync(connection, id);
    }

    /// <summary>
    /// Lists sections with filters that are each optional, plus their student and
    /// attendance-session counts.
    /// </summary>
    public async Task<IReadOnlyList<SectionListItem>> GetSectionsAsync(int? academicYearId = null, int? classId = null, int? gradeId = null)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();

        // This is fixed SQL text placed into the query below. Only the `@` parameters carry caller
        // values.
        var studentCountField = "(SELECT COUNT(*) FROM `StudentEnrollments` en WHERE en.`SectionID` = se.`SectionID`)";
        // `GradeName` uses the class's grade when it has one and falls back to the section's own
        // grade otherwise. The grade filter matches either one. Example: a section with GradeID 7
        // in a class with GradeID 3 is returned for gradeId 7 and for gradeId 3.
        var sql = $"""
                SELECT
                    se.`SectionID`, se.`ClassID`,
                    c.`Name` AS ClassName, ay.`Name` AS YearName,
                    COALESCE(g.`Name`, sg.`Name`) AS GradeName,
                    se.`SectionCode`, se.`Name`, se.`Capacity`, se.`Status`,
                    {studentCountField} AS StudentCount,
                    (SELECT COUNT(*) FROM `attendance_sessions` a WHERE a.`section_id` = se.`SectionID`) AS AttendanceSessionCount
                FROM `Sections` se
                INNER JOIN `Classes` c ON c.`ClassID` = se.`ClassID`
                LEFT JOIN `AcademicYears` ay ON ay.`AcademicYearID` = c.`AcademicYearID`
                LEFT JOIN `Grades` g ON g.`GradeID` = c.`GradeID`
                LEFT JOIN `Stages` st ON st.`StageID` = g.`StageID`
                LEFT JOIN `Grades` sg ON sg.`GradeID` = se.`GradeID`
                LEFT JOIN `Stages` sst ON sst.`StageID` = sg.`StageID`
                WHERE (@AcademicYearID IS NULL OR c.`AcademicYearID` <=> @AcademicYearID)
                  AND (@ClassID IS NULL OR se.`ClassID` = @ClassID)
                  AND (@GradeID IS NULL OR se.`GradeID` = @GradeID OR c.`GradeID` = @GradeID)
                ORDER BY ay.`Name` DESC, c.`Name`, se.`Name`;
                """;

        await using var command = connection.CreateCommand(sql);
        // As in `GetClassesAsync`, `DBNull.Value` disables a filter through its `IS NULL` test.
        command.Parameters.AddWithValue("@AcademicYearID", academicYearId is null ? DBNull.Value : academicYearId);
        command.Parameters.AddWithValue("@ClassID", classId is null ? DBNull.Value : classId);
        command.Parameters.AddWithValue("@GradeID", gradeId is null ? DBNull.Value : gradeId);
        await using var reader = await command.ExecuteReaderAsync();
        var sections = new List<SectionListItem>();
        while (await reader.ReadAsync())
        {
            sections.Add(new SectionListItem(
                DbRows.Int(reader, "SectionID"),
                DbRows.Int(reader, "ClassID"),
                DbRows.Text(reader, "ClassName"),
                DbRows.Text(reader, "YearName"),
                DbRows.Text(reader, "GradeName"),
                DbRows.Text(reader, "SectionCode"),
                DbRows.Text(reader, "Name"),
                reader.IsDBNull(reader.GetOrdinal("Capacity")) ? null : DbRows.Int(reader, "Capacity"),
                DbRows.Int(reader, "Status") == 1,
                DbRows.Int(reader, "StudentCount"),
                DbRows.Int(reader, "AttendanceSessionCount")));
        }

        return sections;
    }

    /// <summary>
    /// Creates a section after checking that the parent class's year is not closed. If the class is
    /// not found or has no year, no year check runs before the INSERT.
    /// </summary>
    public async Task<SectionListItem?> CreateSectionAsync(SaveSectionRequest request, int userId)
    {
        ValidateSection(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // The block disposes the lookup command before the INSERT command is created on the same
        // connection.
        await using (var yrCmd = connection.CreateCommand("SELECT c.AcademicYearID FROM `Classes` c WHERE c.`ClassID` = @id LIMIT 1;"))
        {
            yrCmd.Parameters.AddWithValue("@id", request.ClassID);
            var yrv = await yrCmd.ExecuteScalarAsync();
            if (yrv is not null && yrv != DBNull.Value) await EnsureYearNotClosedAsync(connection, Convert.ToInt32(yrv));
        }

        await using var command = connection.CreateCommand("""
                INSERT INTO `Sections`
                (`ClassID`, `SchoolID`, `SectionCode`, `Capacity`, `Name`, `RoomNumber`, `RoomCode`, `FloorNumber`, `GenderType`,
                 `Status`, `CreatedAt`, `CreatedBy`)
                VALUES
                (@ClassID, @SchoolID, @SectionCode, @Capacity, @Name, @RoomNumber, @RoomCode, @FloorNumber, @GenderType,
                 @Status, NOW(), @UserID);
                SELECT LAST_INSERT_ID();
                """);
        // `FillSectionParameters` binds the request fields, and `@UserID` is added separately for
        // `CreatedBy`.
        FillSectionParameters(command, request);
        command.Parameters.AddWithValue("@UserID", userId);
        var id = Convert.ToInt32(await command.ExecuteScalarAsync());
        return await GetSectionByIdAsync(connection, id);
    }

    /// <summary>
    /// Like `UpdateClassAsync`, this checks two years: the year of the section's current class and
    /// the year of the class it is being saved under. Either one being closed stops the edit.
    /// </summary>
    public async Task<SectionListItem?> UpdateSectionAsync(int id, SaveSectionRequest request, int userId)
    {
        ValidateSection(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // Reaches the section's current year through its class. An unknown section id skips this
        // check.
        await using (var yrCmd1 = connection.CreateCommand("SELECT c.AcademicYearID FROM `Sections` s INNER JOIN `Classes` c ON c.ClassID = s.ClassID WHERE s.`SectionID` = @id LIMIT 1;"))
        {
            yrCmd1.Parameters.AddWithValue("@id", id);
            var yrv = await yrCmd1.ExecuteScalarAsync();
            if (yrv is not null && yrv != DBNull.Value) await EnsureYearNotClosedAsync(connection, Convert.ToInt32(yrv));
        }
        // The target class comes from the request, so moving a section into a class of a closed
        // year is checked too.
        await using (var yrCmd2 = connection.CreateCommand("SELECT c.AcademicYearID FROM `Classes` c WHERE c.`ClassID` = @id LIMIT 1;"))
        {
            yrCmd2.Parameters.AddWithValue("@id", request.ClassID);
            var yrv = await yrCmd2.ExecuteScalarAsync();
            if (yrv is not null && yrv != DBNull.Value) await EnsureYearNotClosedAsync(connection, Convert.ToInt32(yrv));
        }

        await using var command = connection.CreateCommand("""
                UPDATE `Sections`
                SET `ClassID` = @ClassID, `SchoolID` = @SchoolID, `Name` = @Name, `RoomNumber` = @RoomNumber,
                    `SectionCode` = @SectionCode, `Capacity` = @Capacity,
                    `RoomCode` = @RoomCode, `FloorNumber` = @FloorNumber, `GenderType` = @GenderType,
                    `Status` = @Status, `UpdatedAt` = NOW(), `UpdatedBy` = @UserID
                WHERE `SectionID` = @SectionID;
                """);
        command.Parameters.AddWithValue("@SectionID", id);
        command.Parameters.AddWithValue("@UserID", userId);
        FillSectionParameters(command, request);

        // Returns null when no section row was updated, otherwise the section as re-read.
        return await command.ExecuteNonQueryAsync() == 0 ? null : await GetSectionByIdAsync(connection, id);
    }

    // ---------------------------------------------------------------- Stages
    public async Task<IReadOnlyList<StageListItem>> GetStagesAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        // Reads stages with `GradeCount` from `vw_StagesComplete`, limited by the same
        // institution-scope fragment used for grades and ordered by `SortOrder`.
        await using var command = connection.CreateCommand("""
                SELECT `StageID`, `StageCode`, `Name`, `SortOrder`, `IsForSchool`, `IsForInstitute`, `Status`, `GradeCount`
                FROM `vw_StagesComplete` s
                WHERE 1=1
                """ + Institutions.InstitutionScope.StageSql("s") + """
                ORDER BY `SortOrder`;
                """);
        await using var reader = await command.ExecuteReaderAsync();
        var stages = new List<StageListItem>();
        while (await reader.ReadAsync())
        {
            stages.Add(new StageListItem(
                DbRows.Int(reader, "StageID"),
                DbRows.Text(reader, "StageCode"),
                DbRows.Text(reader, "Name"),
                DbRows.Int(reader, "SortOrder"),
                DbRows.Int(reader, "IsForSchool") == 1,
                DbRows.Int(reader, "IsForInstitute") == 1,
                DbRows.Int(reader, "Status") == 1,
                DbRows.Int(reader, "GradeCount")));
        }
        return stages;
    }

    /// <summary>
    /// Validates, inserts the stage without creation stamps, and returns it as re-read by the new
    /// id.
    /// </summary>
    public async Task<StageListItem?> CreateStageAsync(SaveStageRequest request, int userId)
    {
        ValidateStage(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand("""
                INSERT INTO `Stages` (`Name`, `SortOrder`, `IsForSchool`, `IsForInstitute`, `StageCode`, `Status`)
                VALUES (@Name, @SortOrder, @IsForSchool, @IsForInstitute, @StageCode, @Status);
                SELECT LAST_INSERT_ID();
                """);
        FillStageParameters(command, request);
        command.Parameters.AddWithValue("@UserID", userId);
        // The id comes from the trailing `SELECT LAST_INSERT_ID()` in the same batch.
        var id = Convert.ToInt32(await command.ExecuteScalarAsync());
        return await GetStageByIdAsync(connection, id);
    }

    /// <summary>
    /// Overwrites every stage column set by `FillStageParameters`. Returns null when no row
    /// matched, otherwise the refreshed stage.
    /// </summary>
    public async Task<StageListItem?> UpdateStageAsync(int id, SaveStageRequest request, int userId)
    {
        ValidateStage(request);
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var command = connection.CreateCommand("""
                UPDATE `Stages`
                SET `Name` = @Name, `SortOrder` = @SortOrder,
                    `IsForSchool` = @IsForSchool, `IsForInstitute` = @IsForInstitute,
                    `StageCode` = @StageCode, `Status` = @Status
                WHERE `StageID` = @StageID;
                """);
        command.Parameters.AddWithValue("@StageID", id);
        command.Parameters.AddWithValue("@UserID", userId);
        FillStageParameters(command, request);
        return await command.ExecuteNonQueryAsync() == 0 ? null : await GetStageByIdAsync(connection, id);
    }
}
