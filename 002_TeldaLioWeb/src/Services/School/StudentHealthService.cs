/*
 * Reads and writes per-student health data in MySQL: one health profile per student, clinic visits
 * and vaccinations, plus a list of vaccine doses due soon. Each public method opens its own
 * connection from the injected factory, runs parameterized SQL and maps rows through the DbRows
 * helpers into records or anonymous objects. Save methods check dates, ranges and the archive
 * status of the student before writing. They then choose between UPDATE and INSERT by whether the
 * request carries a positive id. Dates come back from reads as formatted strings rather than date
 * types.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Filters;
using MySqlConnector;
using System.Globalization;
using System.Data.Common;

namespace TeldaLio.Web.Services.School;

// ════════════════════════════════════════════════════════════════════════════
//  Student Health Module
//  Tables: la_student_health, la_clinic_visits, la_vaccinations
// ════════════════════════════════════════════════════════════════════════════

public sealed class StudentHealthService
{
    /// <summary>
    /// The factory shared by all methods; no connection is held between calls, so each method
    /// creates, opens and disposes its own.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    public StudentHealthService(MelroliaConnectionFactory db) => _db = db;

    // ── Health Profile ──────────────────────────────────
    public async Task<StudentHealthProfile?> GetProfileAsync(int studentId)
    {
        // The query starts from students and LEFT JOINs the health row. A missing student gives no
        // row and a null result. A student with no health record still gives a row with NULL
        // health columns.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("""
            SELECT h.HealthID, s.StudentID, s.FirstName, s.LastName, s.StudentCode,
                h.BloodType, h.Allergies, h.ChronicConditions, h.Medications,
                h.Disabilities, h.EmergencyContact, h.EmergencyPhone,
                h.DoctorName, h.DoctorPhone, h.InsuranceNumber, h.Notes, h.UpdatedDate
            FROM students s
            LEFT JOIN la_student_health h ON h.StudentID = s.StudentID
            WHERE s.StudentID = @id
            """);
        cmd.Parameters.AddWithValue("@id", studentId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // A NULL HealthID means the student exists but has no saved profile. The record is then
        // filled with a null id, "?" as blood type (the same default SaveProfileAsync writes) and
        // nulls for every other health field.
        var found = !r.IsDBNull(r.GetOrdinal("HealthID"));
        return new StudentHealthProfile(
            found ? DbRows.Int(r, "HealthID") : null,
            studentId,
            DbRows.Text(r, "FirstName"), DbRows.Text(r, "StudentCode"),
            found ? DbRows.Text(r, "BloodType") : "?",
            found && !r.IsDBNull(r.GetOrdinal("Allergies")) ? DbRows.Text(r, "Allergies") : null,
            found && !r.IsDBNull(r.GetOrdinal("ChronicConditions")) ? DbRows.Text(r, "ChronicConditions") : null,
            found && !r.IsDBNull(r.GetOrdinal("Medications")) ? DbRows.Text(r, "Medications") : null,
            found && !r.IsDBNull(r.GetOrdinal("Disabilities")) ? DbRows.Text(r, "Disabilities") : null,
            found && !r.IsDBNull(r.GetOrdinal("EmergencyContact")) ? DbRows.Text(r, "EmergencyContact") : null,
            found && !r.IsDBNull(r.GetOrdinal("EmergencyPhone")) ? DbRows.Text(r, "EmergencyPhone") : null,
            found && !r.IsDBNull(r.GetOrdinal("DoctorName")) ? DbRows.Text(r, "DoctorName") : null,
            found && !r.IsDBNull(r.GetOrdinal("DoctorPhone")) ? DbRows.Text(r, "DoctorPhone") : null,
            found && !r.IsDBNull(r.GetOrdinal("InsuranceNumber")) ? DbRows.Text(r, "InsuranceNumber") : null,
            found && !r.IsDBNull(r.GetOrdinal("Notes")) ? DbRows.Text(r, "Notes") : null,
            found ? DbRows.DateVal(r, "UpdatedDate").ToString("yyyy-MM-dd HH:mm") : null);
    }

    /// <summary>
    /// Does an insert-or-update in one statement. The UPDATE branch runs only when the INSERT
    /// collides with a unique key in la_student_health. The stamp NOW() is set on both paths.
    /// </summary>
    public async Task SaveProfileAsync(SaveHealthProfileRequest req)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("""
            INSERT INTO la_student_health
                (StudentID, BloodType, Allergies, ChronicConditions, Medications,
                 Disabilities, EmergencyContact, EmergencyPhone, DoctorName,
                 DoctorPhone, InsuranceNumber, Notes, UpdatedDate)
            VALUES (@sid,@bt,@al,@cc,@med,@dis,@ec,@ep,@dn,@dp,@ins,@notes,NOW())
            ON DUPLICATE KEY UPDATE
                BloodType=VALUES(BloodType), Allergies=VALUES(Allergies),
                ChronicConditions=VALUES(ChronicConditions), Medications=VALUES(Medications),
                Disabilities=VALUES(Disabilities), EmergencyContact=VALUES(EmergencyContact),
                EmergencyPhone=VALUES(EmergencyPhone), DoctorName=VALUES(DoctorName),
                DoctorPhone=VALUES(DoctorPhone), InsuranceNumber=VALUES(InsuranceNumber),
                Notes=VALUES(Notes), UpdatedDate=NOW()
            """);
        cmd.Parameters.AddWithValue("@sid", req.StudentID);
        // A null blood type is stored as "?", matching the placeholder GetProfileAsync shows when
        // no profile exists.
        cmd.Parameters.AddWithValue("@bt", req.BloodType ?? "?");
        // Optional fields are sent as DBNull so the column holds SQL NULL, which GetProfileAsync
        // maps back to null.
        cmd.Parameters.AddWithValue("@al", (object?)req.Allergies ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cc", (object?)req.ChronicConditions ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@med", (object?)req.Medications ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dis", (object?)req.Disabilities ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ec", (object?)req.EmergencyContact ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ep", (object?)req.EmergencyPhone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dn", (object?)req.DoctorName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dp", (object?)req.DoctorPhone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ins", (object?)req.InsuranceNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@notes", (object?)req.Notes ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    // ── Clinic Visits ───────────────────────────────────
    public async Task<List<HealthVisitRow>> GetVisitsAsync(
        int? studentId = null, string? dateFrom = null, string? dateTo = null, int page = 1)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Only fixed condition strings go into the WHERE text; the values themselves are bound as
        // parameters below, under the same tests, so each placeholder has a value.
        var where = new List<string>();
        if (studentId.HasValue) where.Add("v.StudentID = @sid");
        if (dateFrom != null) where.Add("v.VisitDate >= @df");
        if (dateTo != null) where.Add("v.VisitDate <= @dt");
        var whereClause = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";

        // Pages hold 100 rows. The offset is (page - 1) * 100, so page 1 gives OFFSET 0 and page 3
        // gives OFFSET 200. Ties on VisitDate are ordered by CreatedDate, newest first.
        await using var cmd = conn.CreateCommand($"""
            SELECT v.VisitID, v.StudentID,
                COALESCE(s.FirstName,'') AS FirstName,
                COALESCE(s.LastName,'') AS LastName, s.StudentCode,
                v.VisitDate, v.Complaint, v.Diagnosis, v.Treatment,
                v.Temperature, v.BloodPressure,
                v.SentHome, v.ParentNotified, v.RecordedBy, v.Notes, v.CreatedDate
            FROM la_clinic_visits v
            JOIN students s ON s.StudentID = v.StudentID
            {whereClause}
            ORDER BY v.VisitDate DESC, v.CreatedDate DESC
            LIMIT 100 OFFSET {(page - 1) * 100}
            """);
        if (studentId.HasValue) cmd.Parameters.AddWithValue("@sid", studentId);
        // The date bounds are passed as strings, so MySQL does the conversion when comparing with
        // VisitDate.
        if (dateFrom != null) cmd.Parameters.AddWithValue("@df", dateFrom);
        if (dateTo != null) cmd.Parameters.AddWithValue("@dt", dateTo);

        var list = new List<HealthVisitRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new HealthVisitRow(
                DbRows.Int(r, "VisitID"), DbRows.Int(r, "StudentID"),
                studentId.HasValue ? null : DbRows.Text(r, "FirstName"),
                studentId.HasValue ? null : DbRows.Text(r, "StudentCode"),
                DateOnly.FromDateTime(DbRows.DateVal(r, "VisitDate")).ToString("yyyy-MM-dd"),
                r.IsDBNull(r.GetOrdinal("Complaint")) ? null : DbRows.Text(r, "Complaint"),
                r.IsDBNull(r.GetOrdinal("Diagnosis")) ? null : DbRows.Text(r, "Diagnosis"),
                r.IsDBNull(r.GetOrdinal("Treatment")) ? null : DbRows.Text(r, "Treatment"),
                r.IsDBNull(r.GetOrdinal("Temperature")) ? null : DbRows.Decimal(r, "Temperature"),
                r.IsDBNull(r.GetOrdinal("BloodPressure")) ? null : DbRows.Text(r, "BloodPressure"),
                DbRows.Int(r, "SentHome") == 1,
                DbRows.Int(r, "ParentNotified") == 1,
                r.IsDBNull(r.GetOrdinal("RecordedBy")) ? null : DbRows.Text(r, "RecordedBy"),
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
                DbRows.DateVal(r, "CreatedDate").ToString("yyyy-MM-dd HH:mm")));
        return list;
    }

    /// <summary>
    /// Trims the input and accepts only the three listed patterns. The two single-letter ones allow
    /// one-digit month and day, with dashes or slashes. Null becomes an empty string and fails
    /// parsing. Failures and future dates throw InvalidOperationException with the label placed at
    /// the start of the message. The time part is dropped before returning.
    /// </summary>
    static DateTime ParseHealthDate(string? v, string label, bool allowFuture = false)
    {
        if (!DateTime.TryParseExact((v ?? "").Trim(), new[] { "yyyy-MM-dd", "yyyy-M-d", "yyyy/M/d" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            throw new InvalidOperationException(label + " نامعتبر است");
        // The future check compares with DateTime.Today, the server's local date, so today itself
        // passes.
        if (!allowFuture && d.Date > DateTime.Today) throw new InvalidOperationException(label + " نمی‌تواند در آینده باشد");
        return d.Date;
    }

    public async Task<int> SaveVisitAsync(SaveVisitRequest req)
    {
        // Used only as a check; the parsed value is discarded and the raw string is bound in Bind.
        ParseHealthDate(req.VisitDate, "تاریخ مراجعه");
        // A null temperature matches neither pattern and passes; only a given value outside 30 to
        // 45 is rejected.
        if (req.Temperature is < 30 or > 45) throw new InvalidOperationException("دمای بدن نامعتبر است");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The archive check runs only for new visits; edits to an existing visit skip it.
        if (req.VisitID is null or <= 0) await StudentArchiveGuard.EnsureNotArchivedAsync(conn, null, req.StudentID, "ثبت مراجعه بهداشت");
        // A positive VisitID selects the update path. The method returns that id whether or not
        // any row matched.
        if (req.VisitID > 0)
        {
            await using var cmd = conn.CreateCommand("""
                UPDATE la_clinic_visits SET VisitDate=@vd, Complaint=@c, Diagnosis=@d,
                    Treatment=@t, Temperature=@temp, BloodPressure=@bp,
                    SentHome=@sh, ParentNotified=@pn, RecordedBy=@rb, Notes=@notes
                WHERE VisitID=@id
                """);
            // Bind also adds @sid, which this UPDATE does not reference, so an edit never moves a
            // visit to another student.
            Bind(cmd, req);
            cmd.Parameters.AddWithValue("@id", req.VisitID);
            await cmd.ExecuteNonQueryAsync();
            return req.VisitID.Value;
        }

        // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection, so
        // ExecuteScalar returns the id generated by this insert.
        await using var insert = conn.CreateCommand("""
            INSERT INTO la_clinic_visits
                (StudentID, VisitDate, Complaint, Diagnosis, Treatment,
                 Temperature, BloodPressure, SentHome, ParentNotified, RecordedBy, Notes)
            VALUES (@sid,@vd,@c,@d,@t,@temp,@bp,@sh,@pn,@rb,@notes);
            SELECT LAST_INSERT_ID();
            """);
        Bind(insert, req);
        return Convert.ToInt32(await insert.ExecuteScalarAsync());
    }

    /// <summary>
    /// Shared by the UPDATE and INSERT statements in SaveVisitAsync so both bind the same names and
    /// null handling.
    /// </summary>
    static void Bind(DbCommand cmd, SaveVisitRequest req)
    {
        cmd.Parameters.AddWithValue("@sid", req.StudentID);
        cmd.Parameters.AddWithValue("@vd", req.VisitDate);
        cmd.Parameters.AddWithValue("@c", (object?)req.Complaint ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@d", (object?)req.Diagnosis ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@t", (object?)req.Treatment ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@temp", (object?)req.Temperature ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bp", (object?)req.BloodPressure ?? DBNull.Value);
        // Booleans are written as 1/0 to match the == 1 test in GetVisitsAsync.
        cmd.Parameters.AddWithValue("@sh", req.SentHome ? 1 : 0);
        cmd.Parameters.AddWithValue("@pn", req.ParentNotified ? 1 : 0);
        cmd.Parameters.AddWithValue("@rb", (object?)req.RecordedBy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@notes", (object?)req.Notes ?? DBNull.Value);
    }

    /// <summary>
    /// Deletes by id with no existence check; an unknown id affects no rows and raises nothing.
    /// </summary>
    public async Task DeleteVisitAsync(int visitId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("DELETE FROM la_clinic_visits WHERE VisitID=@id");
        cmd.Parameters.AddWithValue("@id", visitId);
        await cmd.ExecuteNonQueryAsync();
    }

    // ── Vaccinations ────────────────────────────────────
    public async Task<List<VaccinationRow>> GetVaccinationsAsync(int? studentId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Same pattern as GetVisitsAsync but with no paging, so every matching vaccination is
        // returned, newest VaccDate first.
        string where = studentId.HasValue ? "WHERE v.StudentID = @sid" : "";
        await using var cmd = conn.CreateCommand($"""
            SELECT v.VaccID, v.StudentID,
                COALESCE(s.FirstName,'') AS FirstName,
                COALESCE(s.LastName,'') AS LastName,
                v.VaccineName, v.VaccDate, v.DoseNumber,
                v.GivenBy, v.NextDoseDate, v.Notes, v.CreatedDate
            FROM la_vaccinations v
            JOIN students s ON s.StudentID = v.StudentID
            {where}
            ORDER BY v.VaccDate DESC
            """);
        if (studentId.HasValue) cmd.Parameters.AddWithValue("@sid", studentId);

        var list = new List<VaccinationRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new VaccinationRow(
                DbRows.Int(r, "VaccID"), DbRows.Int(r, "StudentID"),
                studentId.HasValue ? null : DbRows.Text(r, "FirstName"),
                DbRows.Text(r, "VaccineName"),
                DateOnly.FromDateTime(DbRows.DateVal(r, "VaccDate")).ToString("yyyy-MM-dd"),
                DbRows.Int(r, "DoseNumber"),
                r.IsDBNull(r.GetOrdinal("GivenBy")) ? null : DbRows.Text(r, "GivenBy"),
                r.IsDBNull(r.GetOrdinal("NextDoseDate")) ? null : DateOnly.FromDateTime(DbRows.DateVal(r, "NextDoseDate")).ToString("yyyy-MM-dd"),
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes")));
        return list;
    }

    public async Task<int> SaveVaccinationAsync(SaveVaccRequest req)
    {
        // The parsed date is kept here, unlike in SaveVisitAsync, because the next-dose check
        // compares against it.
        var vaccDate = ParseHealthDate(req.VaccDate, "تاریخ واکسیناسیون");
        // The next dose may lie in the future but must fall strictly after the vaccination date;
        // the same day is rejected. A blank value skips the check entirely.
        if (!string.IsNullOrWhiteSpace(req.NextDoseDate) && ParseHealthDate(req.NextDoseDate, "تاریخ نوبت بعدی", true) <= vaccDate)
            throw new InvalidOperationException("تاریخ نوبت بعدی باید بعد از تاریخ واکسیناسیون باشد");
        // DoseNumber must be between 1 and 20 inclusive.
        if (req.DoseNumber is < 1 or > 20)
            throw new InvalidOperationException("شماره دوز معتبر نیست");
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // As with visits, only new vaccinations are checked against the student's archive status.
        if (req.VaccID is null or <= 0) await StudentArchiveGuard.EnsureNotArchivedAsync(conn, null, req.StudentID, "ثبت واکسیناسیون بهداشت");
        // A positive VaccID selects the update, and that id is returned whether or not any row
        // matched.
        if (req.VaccID > 0)
        {
            await using var cmd = conn.CreateCommand(@"UPDATE la_vaccinations SET VaccineName=@vn, VaccDate=@vd, DoseNumber=@dn,
                    GivenBy=@gb, NextDoseDate=@nd, Notes=@notes WHERE VaccID=@id");
            BindVacc(cmd, req);
            cmd.Parameters.AddWithValue("@id", req.VaccID);
            await cmd.ExecuteNonQueryAsync();
            return req.VaccID.Value;
        }
        // LAST_INSERT_ID() in the same batch returns the new VaccID.
        await using var insert = conn.CreateCommand(@"INSERT INTO la_vaccinations
                (StudentID, VaccineName, VaccDate, DoseNumber, GivenBy, NextDoseDate, Notes)
            VALUES (@sid,@vn,@vd,@dn,@gb,@nd,@notes);
            SELECT LAST_INSERT_ID();");
        BindVacc(insert, req);
        return Convert.ToInt32(await insert.ExecuteScalarAsync());
    }

    static void BindVacc(DbCommand cmd, SaveVaccRequest req)
    {
        cmd.Parameters.AddWithValue("@sid", req.StudentID);
        cmd.Parameters.AddWithValue("@vn", req.VaccineName);
        cmd.Parameters.AddWithValue("@vd", req.VaccDate);
        cmd.Parameters.AddWithValue("@dn", req.DoseNumber);
        cmd.Parameters.AddWithValue("@gb", (object?)req.GivenBy ?? DBNull.Value);
        // A blank or whitespace-only NextDoseDate passes validation above and is sent as NULL.
        cmd.Parameters.AddWithValue("@nd", string.IsNullOrWhiteSpace(req.NextDoseDate) ? DBNull.Value : req.NextDoseDate);
        cmd.Parameters.AddWithValue("@notes", (object?)req.Notes ?? DBNull.Value);
    }

    /// <summary>
    /// Deletes by id; an unknown id affects no rows and raises nothing.
    /// </summary>
    public async Task DeleteVaccinationAsync(int vaccId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("DELETE FROM la_vaccinations WHERE VaccID=@id");
        cmd.Parameters.AddWithValue("@id", vaccId);
        await cmd.ExecuteNonQueryAsync();
    }

    // ── Upcoming Vaccination Doses ──────────────────────
    public async Task<List<object>> GetUpcomingDosesAsync(int days = 30)
    {
        // Lists doses due from today through today plus days, inclusive at both ends. With the
        // default of 30, a dose due today has DaysLeft 0 and one due in 30 days is still included.
        // A negative days value gives an empty window.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The full name is built in SQL as first and last name joined by a space, aliased
        // LastName, and exposed as StudentName below. A student without a matching grade gets an
        // empty ClassName.
        await using var cmd = conn.CreateCommand("""
            SELECT v.VaccID, CONCAT(COALESCE(s.FirstName,''),' ',COALESCE(s.LastName,'')) AS LastName,
                COALESCE(g.ClassName,'') AS ClassName,
                v.VaccineName, v.DoseNumber,
                DATE_FORMAT(v.NextDoseDate, '%Y-%m-%d') AS NextDoseDate,
                TIMESTAMPDIFF(DAY, CURDATE(), v.NextDoseDate) AS DaysLeft
            FROM la_vaccinations v
            JOIN students s ON s.StudentID = v.StudentID
            LEFT JOIN grades g ON g.GradeID = s.GradeID
            WHERE v.NextDoseDate IS NOT NULL
                AND v.NextDoseDate >= CURDATE()
                AND v.NextDoseDate <= DATE_ADD(CURDATE(), INTERVAL @vd DAY)
            ORDER BY v.NextDoseDate
            """);
        cmd.Parameters.AddWithValue("@vd", days);
        var list = new List<object>();
        await using var r = await cmd.ExecuteReaderAsync();
        // Rows become anonymous objects, so callers see only the property names given here;
        // NextDoseDate is already formatted by DATE_FORMAT.
        while (await r.ReadAsync())
            list.Add(new { VaccID = DbRows.Int(r, "VaccID"), StudentName = DbRows.Text(r, "LastName"),
                ClassName = DbRows.Text(r, "ClassName"), VaccineName = DbRows.Text(r, "VaccineName"),
                DoseNumber = DbRows.Int(r, "DoseNumber"), NextDoseDate = DbRows.Text(r, "NextDoseDate"), DaysLeft = DbRows.Int(r, "DaysLeft") });
        return list;
    }
}
