/*
 * Manages the school bus fleet, each bus's routes and their ordered stops, and the assignments
 * that put a student on a route for the morning leg, the afternoon leg or both. Every public
 * method opens its own connection. Most multi-step writes run in one transaction, and the private
 * helpers share it by receiving the same connection and transaction. Saving or moving an
 * assignment goes through RouteInfoAsync, then ValidateActiveAsync (direction, stop, duplicate
 * leg, and bus capacity through EnsureCapacityAsync and BusLoadAsync), then UpsertActiveAsync.
 * Reads filter by academic year, and a row with no year counts only when the requested year is the
 * current one. Where a transaction is used, the audit entry is written after commit, so a
 * committed change stays even if logging then throws.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Services.School;

/// <summary>
/// Bus/route/stop fleet and shared passenger-assignment engine.
/// - Morning leg = pickup ("توصيل"). Afternoon leg = dropoff ("تجكة").
/// - Saving a bus or route stamps no year; assignments are stamped with AcademicYearID.
/// - A student holds at most one active assignment per leg in a year, across
///   routes; a repeat on the same route updates the existing row.
/// </summary>
public sealed class TransportationService
{
    /// <summary>
    /// Source of new database connections; each public method opens and disposes its own.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Audit sink; LogAsync is always called after the change has been written, never inside an
    /// open transaction.
    /// </summary>
    private readonly AuditLogService _audit;

    public const string GuardianContactsForm = "Transportation.GuardianContacts";

    public TransportationService(MelroliaConnectionFactory db, AuditLogService audit)
    {
        _db = db;
        _audit = audit;
    }

    /// <summary>
    /// Normalizes a direction to one of three values. Only the exact lowercase strings "morning"
    /// and "afternoon" pass through; null, empty, "Morning" or any other text becomes "both", so an
    /// unknown value widens to both legs rather than failing.
    /// </summary>
    private static string NormDir(string? d) =>
        d == "morning" || d == "afternoon" ? d : "both";

    /// <summary>
    /// Maps a normalized direction to the legs it occupies. Any value other than the two single-leg
    /// strings covers both legs, so stored values outside the three also fall back to (true, true).
    /// </summary>
    private static (bool M, bool A) Legs(string dir) => dir switch
    {
        "morning" => (true, false),
        "afternoon" => (false, true),
        _ => (true, true),
    };

    /// <summary>
    /// Arabic leg label, used only inside error messages; the fallback label stands for both legs.
    /// </summary>
    private static string DirAr(string dir) => dir switch
    {
        "morning" => "التوصيل",
        "afternoon" => "التجكة",
        _ => "الطريقين",
    };

    /// <summary>(students on morning leg, students on afternoon leg) for the given year.</summary>
    private static async Task<(int M, int A)> BusLoadAsync(DbConnection conn, DbTransaction tx,
        int busId, int yearId, int? currentYear, int? excludeAssignmentId = null, int? excludeRouteId = null)
    {
        // Counts riders per leg in one pass. In MySQL each IN test yields 1 or 0, so SUM counts
        // matching rows and a "both" rider adds to both totals; for example, rows morning, both,
        // both give (M 3, A 2). COALESCE turns the NULL sum of an empty set into 0. Rows whose
        // student row is missing count in every year; other rows count when stamped with the year,
        // or when unstamped while that year is the current one.
        await using var cmd = conn.CreateCommand(@"
            SELECT COALESCE(SUM(pa.Direction IN ('morning','both')),0),
                   COALESCE(SUM(pa.Direction IN ('afternoon','both')),0)
            FROM tbl_PassengerAssignment pa
            JOIN tbl_SchoolTransportationRoute r ON r.RouteID=pa.RouteID
            LEFT JOIN tbl_SchoolStudent s ON s.StudentID=pa.StudentID
            WHERE r.BusID=@bus AND pa.IsActive=1
              AND (s.StudentID IS NULL OR pa.AcademicYearID=@yr
                   OR pa.AcademicYearID IS NULL AND @cy IS NOT NULL AND @yr=@cy)
              AND (@xa=0 OR pa.AssignmentID<>@xa) AND (@xr=0 OR r.RouteID<>@xr)", tx);
        cmd.Parameters.AddWithValue("@bus", busId);
        cmd.Parameters.AddWithValue("@yr", yearId);
        // With no current year @cy is NULL, so unstamped assignments never count toward the load.
        cmd.Parameters.AddWithValue("@cy", (object?)currentYear ?? DBNull.Value);
        // Zero means no exclusion, because the SQL tests @xa=0 and @xr=0 first, so null for either
        // keeps every row. A real id drops the assignment being edited or the route being moved,
        // so that row is not counted against itself.
        cmd.Parameters.AddWithValue("@xa", excludeAssignmentId ?? 0);
        cmd.Parameters.AddWithValue("@xr", excludeRouteId ?? 0);
        await using var r = await cmd.ExecuteReaderAsync();
        // An aggregate query without GROUP BY returns exactly one row, so the result of ReadAsync
        // is not checked.
        await r.ReadAsync();
        return (Convert.ToInt32(r.GetValue(0)), Convert.ToInt32(r.GetValue(1)));
    }

    /// <summary>Throws naming the bus when the new/moved riders would exceed capacity.</summary>
    private static async Task EnsureCapacityAsync(DbConnection conn, DbTransaction tx, int busId,
        int yearId, int? currentYear, int addM, int addA, int? excludeAssignmentId = null, int? excludeRouteId = null)
    {
        int cap;
        string code;
        await using (var c = conn.CreateCommand(
                   "SELECT Capacity, BusCode FROM tbl_SchoolBus WHERE BusID=@b", tx))
        {
            c.Parameters.AddWithValue("@b", busId);
            await using var r = await c.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException("الحافلة غير موجودة.");
            // A NULL capacity is treated as 0, which makes any positive addition fail.
            cap = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0));
            code = r.GetString(1);
        }
        // Load is read in the same transaction with the caller's exclusions, so a rider being
        // edited or a route being moved is not counted twice.
        var l = await BusLoadAsync(conn, tx, busId, yearId, currentYear,
            excludeAssignmentId, excludeRouteId);
        // Each leg is checked on its own against the full capacity, and only when something is
        // added to it. Example: capacity 40 and morning load 39. An addM of 1 gives 40 and passes.
        // An addM of 2 gives 41 and throws, with the bus code, 39 and 40 in the message.
        if (addM > 0 && l.M + addM > cap)
            throw new InvalidOperationException($"الحافلة {code} ممتلئة في فترة التوصيل ({l.M} من {cap} مقاعد). لا يمكن إضافة {addM}.");
        if (addA > 0 && l.A + addA > cap)
            throw new InvalidOperationException($"الحافلة {code} ممتلئة في فترة التجكة ({l.A} من {cap} مقاعد). لا يمكن إضافة {addA}.");
    }

    /// <summary>Resolves the academic year an assignment is stamped with: the
    /// requested one, else the school's current year (throws if there are none).</summary>
    private static async Task<int> RequireYearAsync(DbConnection conn, DbTransaction tx, int? requested)
    {
        // Only a positive id is treated as a request; null, 0 or a negative value falls through to
        // the current year.
        if (requested is > 0)
        {
            await using var c = conn.CreateCommand(
                "SELECT COUNT(*) FROM tbl_SchoolAcademicYear WHERE AcademicYearID=@y", tx);
            c.Parameters.AddWithValue("@y", requested.Value);
            // An id that names no year row is rejected rather than stamped onto the assignment.
            if (Convert.ToInt32(await c.ExecuteScalarAsync()) == 0)
                throw new InvalidOperationException("السنة الدراسية غير موجودة.");
            return requested.Value;
        }
        // CurrentAsync runs on the caller's transaction. A null result means no current year is
        // set, and the whole operation stops there.
        return await AcademicYearResolver.CurrentAsync(conn, tx)
            ?? throw new InvalidOperationException("لا توجد سنة دراسية حالية محددة.");
    }

    // ================= Buses =================

    public async Task<List<BusRow>> GetBusesAsync(bool? active = null, int? yearId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The current year is read on this connection without a transaction; it decides below
        // whether unstamped rows count.
        var current = await AcademicYearResolver.CurrentAsync(conn);
        // When neither a year nor a current year exists, @y is NULL and every year comparison is
        // unknown. All four counts then come out 0, while the buses themselves are still listed.
        int? y = yearId ?? current;
        // Four correlated subqueries run per bus. The per-leg loads count active assignments whose
        // direction covers that leg, and RouteCount counts the bus's routes that match the year.
        // AssignedStudents counts active assignment rows on any leg, so a "both" rider adds 1
        // there but 1 to each leg load. The active filter is appended only when requested.
        await using var cmd = conn.CreateCommand(@"
            SELECT b.*, d.FullName AS DriverStaffName,
                   (SELECT COUNT(*) FROM tbl_PassengerAssignment x
                     JOIN tbl_SchoolTransportationRoute rr ON rr.RouteID=x.RouteID
                     WHERE rr.BusID=b.BusID AND x.IsActive=1
                       AND (x.Direction IN ('morning','both'))
                       AND (x.AcademicYearID=@y OR x.AcademicYearID IS NULL AND @cy IS NOT NULL AND @y=@cy)) AS MorningLoad,
                   (SELECT COUNT(*) FROM tbl_PassengerAssignment x
                     JOIN tbl_SchoolTransportationRoute rr ON rr.RouteID=x.RouteID
                     WHERE rr.BusID=b.BusID AND x.IsActive=1
                       AND (x.Direction IN ('afternoon','both'))
                       AND (x.AcademicYearID=@y OR x.AcademicYearID IS NULL AND @cy IS NOT NULL AND @y=@cy)) AS AfternoonLoad,
                   (SELECT COUNT(*) FROM tbl_SchoolTransportationRoute rr WHERE rr.BusID=b.BusID
                     AND (rr.AcademicYearID=@y OR rr.AcademicYearID IS NULL AND @cy IS NOT NULL AND @y=@cy)) AS RouteCount,
                   (SELECT COUNT(*) FROM tbl_PassengerAssignment x
                     JOIN tbl_SchoolTransportationRoute rr ON rr.RouteID=x.RouteID
                     WHERE rr.BusID=b.BusID AND x.IsActive=1
                       AND (x.AcademicYearID=@y OR x.AcademicYearID IS NULL AND @cy IS NOT NULL AND @y=@cy)) AS AssignedStudents
            FROM tbl_SchoolBus b
            LEFT JOIN tbl_Staff d ON d.StaffID=b.DriverStaffID
            WHERE 1=1" + (active.HasValue ? " AND b.IsActive=@a" : "") + " ORDER BY b.BusCode");
        cmd.Parameters.AddWithValue("@cy", (object?)current ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@y", (object?)y ?? DBNull.Value);
        // @a is bound only when its clause was appended; true binds 1 and false binds 0.
        if (active.HasValue) cmd.Parameters.AddWithValue("@a", active.Value ? 1 : 0);
        var list = new List<BusRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        // Nullable columns are checked before they are read; a NULL capacity becomes 0, matching
        // EnsureCapacityAsync.
        while (await r.ReadAsync())
            list.Add(new BusRow(
                DbRows.Int(r, "BusID"), DbRows.Text(r, "BusCode"), DbRows.Text(r, "PlateNumber"),
                r.IsDBNull(r.GetOrdinal("DriverName")) ? null : DbRows.Text(r, "DriverName"),
                r.IsDBNull(r.GetOrdinal("DriverPhone")) ? null : DbRows.Text(r, "DriverPhone"),
                r.IsDBNull(r.GetOrdinal("Capacity")) ? 0 : DbRows.Int(r, "Capacity"),
                r.IsDBNull(r.GetOrdinal("BusModel")) ? null : DbRows.Text(r, "BusModel"),
                r.IsDBNull(r.GetOrdinal("BusYear")) ? null : DbRows.Int(r, "BusYear"),
                DbRows.Int(r, "IsActive") == 1,
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
                DbRows.Int(r, "RouteCount"), DbRows.Int(r, "AssignedStudents"),
                DbRows.Int(r, "MorningLoad"), DbRows.Int(r, "AfternoonLoad")));
        return list;
    }

    public async Task<int> SaveBusAsync(SaveBusRequest req)
    {
        // Code and plate are trimmed before both validation and storage, so "  B1 " and "B1" count
        // as the same code in the duplicate check.
        var code = (req.BusCode ?? "").Trim();
        var plate = (req.PlateNumber ?? "").Trim();
        if (code.Length == 0 || plate.Length == 0)
            throw new InvalidOperationException("رقم الحافلة ورقم اللوحة مطلوبان.");
        // Capacity must be from 1 to 100 inclusive.
        if (req.Capacity < 1 || req.Capacity > 100)
            throw new InvalidOperationException("السعة بين 1 و 100.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // A ReadCommitted transaction covers the duplicate check, the load check and the write. On
        // any throw the transaction is disposed uncommitted and nothing is written.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        await using (var dup = conn.CreateCommand(
                   "SELECT COUNT(*) FROM tbl_SchoolBus WHERE BusCode=@c AND BusID<>@x", tx))
        {
            dup.Parameters.AddWithValue("@c", code);
            // Excluding the bus's own BusID lets an edit keep its own code. An insert passes 0, so
            // every existing bus with a positive id is compared.
            dup.Parameters.AddWithValue("@x", req.BusID ?? 0);
            if (Convert.ToInt32(await dup.ExecuteScalarAsync()) > 0)
                throw new InvalidOperationException($"يوجد حافلة بالرقم {code} مسبقاً.");
        }

        int id;
        // A positive BusID means edit; null, 0 or a negative value means insert.
        if (req.BusID is > 0)
        {
            await using (var ex = conn.CreateCommand("SELECT COUNT(*) FROM tbl_SchoolBus WHERE BusID=@id", tx))
            {
                ex.Parameters.AddWithValue("@id", req.BusID);
                if (await ex.ExecuteScalarAsync() == null) throw new InvalidOperationException("الحافلة غير موجودة.");
            }
            // shrinking capacity below current load must fail clearly
            var cy = await AcademicYearResolver.CurrentAsync(conn, tx);
            // These checks run only when a current year is set. With none, capacity and the active
            // flag change without any load check.
            if (cy != null)
            {
                var l = await BusLoadAsync(conn, tx, req.BusID.Value, cy.Value, cy);
                // Capacity applies to each leg separately, so the binding bound is the larger leg.
                // Example: morning 30 and afternoon 25 give a load of 30; a capacity of 28 is
                // rejected, while 30 is allowed.
                var load = Math.Max(l.M, l.A);
                if (req.Capacity < load)
                    throw new InvalidOperationException(
                        $"لا يمكن جعل السعة {req.Capacity} لأن عليها {load} راكباً حالياً.");
                // A bus can be switched off only when no active rider in the current year is on
                // either leg.
                if (!req.IsActive && (l.M > 0 || l.A > 0))
                    throw new InvalidOperationException(
                        $"لا يمكن تعطيل الحافلة وعليها {Math.Max(l.M, l.A)} راكباً نشطاً — انقلهم أولاً.");
            }
            await using var cmd = conn.CreateCommand(@"
                UPDATE tbl_SchoolBus SET BusCode=@c, PlateNumber=@p, DriverName=@dn, DriverPhone=@dp,
                    Capacity=@cap, BusModel=@m, BusYear=@by, IsActive=@a, Notes=@n
                WHERE BusID=@id", tx);
            cmd.Parameters.AddWithValue("@id", req.BusID);
            // The shared helper binds the names that both the UPDATE and the INSERT use; @id is
            // bound separately because only the UPDATE has it.
            AddBusParams(cmd, req, code, plate);
            await cmd.ExecuteNonQueryAsync();
            id = req.BusID.Value;
        }
        else
        {
            // The insert and SELECT LAST_INSERT_ID() run as one batch on this connection, so the
            // scalar returned is the id of the row just inserted.
            await using var cmd = conn.CreateCommand(@"
                INSERT INTO tbl_SchoolBus (BusCode,PlateNumber,DriverName,DriverPhone,Capacity,BusModel,BusYear,
                    IsActive,Notes)
                VALUES (@c,@p,@dn,@dp,@cap,@m,@by,@a,@n);
                SELECT LAST_INSERT_ID();", tx);
            AddBusParams(cmd, req, code, plate);
            var v = await cmd.ExecuteScalarAsync();
            id = Convert.ToInt32(v);
        }
        await tx.CommitAsync();
        // Logged after commit. The action depends on whether a positive BusID was supplied, and
        // the whole request is recorded as the new values.
        await _audit.LogAsync(req.BusID is > 0 ? AuditActions.UpdateBus : AuditActions.CreateBus,
            "Transportation", id.ToString(), code, newValues: req);
        return id;
    }

    /// <summary>
    /// Binds the nine column values shared by update and insert. Driver name and phone are trimmed,
    /// while model, year and notes are stored as given. A null becomes DBNull so the column is set
    /// to NULL, and IsActive is stored as 1 or 0.
    /// </summary>
    private static void AddBusParams(DbCommand cmd, SaveBusRequest req, string code, string plate)
    {
        cmd.Parameters.AddWithValue("@c", code);
        cmd.Parameters.AddWithValue("@p", plate);
        cmd.Parameters.AddWithValue("@dn", (object?)req.DriverName?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dp", (object?)req.DriverPhone?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cap", req.Capacity);
        cmd.Parameters.AddWithValue("@m", (object?)req.BusModel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)req.BusYear ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@a", req.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@n", (object?)req.Notes ?? DBNull.Value);
    }

    /// <summary>Hard delete only (no academic data).</summary>
    public async Task DeleteBusAsync(int busId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Runs without a transaction. The code is read first only so the audit entry can still
        // name the bus after the row is gone; it is null when the id is unknown.
        string? code;
        await using (var g = conn.CreateCommand("SELECT BusCode FROM tbl_SchoolBus WHERE BusID=@b"))
        {
            g.Parameters.AddWithValue("@b", busId);
            code = (await g.ExecuteScalarAsync())?.ToString();
        }
        // Any active assignment, or any assignment stamped with a year even if it has ended,
        // blocks deletion; only ended, unstamped rows on the bus's routes do not. Example: one
        // ended assignment from a stamped year gives n = 1, and the delete is refused.
        await using (var cmd = conn.CreateCommand(@"
            SELECT COUNT(*) FROM tbl_PassengerAssignment pa
            JOIN tbl_SchoolTransportationRoute r ON r.RouteID=pa.RouteID
            WHERE r.BusID=@b AND (pa.IsActive=1 OR pa.AcademicYearID IS NOT NULL)"))
        {
            cmd.Parameters.AddWithValue("@b", busId);
            var n = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            if (n > 0)
                throw new InvalidOperationException(
                    $"لا يمكن حذف الحافلة لأن عليها {n} راكباً/سجلاً. عطّل الحافلة بدلاً من ذلك.");
        }
        await using var c = conn.CreateCommand("DELETE FROM tbl_SchoolBus WHERE BusID=@b");
        c.Parameters.AddWithValue("@b", busId);
        // Zero affected rows means there is no such bus, and in that case no audit entry is
        // written.
        if (await c.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("الحافلة غير موجودة.");
        await _audit.LogAsync(AuditActions.DeleteBus, "Transportation", busId.ToString(), code);
    }

    // ================= Routes =================

    public async Task<List<RouteRow>> GetRoutesAsync(
        int? busId = null, bool? active = null, int? yearId = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var current = await AcademicYearResolver.CurrentAsync(conn);
        // The year rule is the same as for buses. With no year at all, @y is NULL and no route is
        // returned; an unstamped route appears only when the year asked for is the current one.
        int? y = yearId ?? current;
        // Optional filters are collected as SQL fragments, and their parameters are bound below
        // under the same conditions, so each placeholder exists exactly when its clause does.
        var where = new List<string>();
        if (busId.HasValue) where.Add("r.BusID=@bus");
        if (active.HasValue) where.Add("r.IsActive=@act");
        // Routes are filtered by year, but the load counts below include every active assignment
        // on the route, whatever its year. StopCount counts all stops on the route.
        await using var cmd = conn.CreateCommand(@"
            SELECT r.*, b.BusCode, b.PlateNumber, b.Capacity, b.IsActive AS BusActive,
                   b.IsArchived AS BusArchived,
                   (SELECT COUNT(*) FROM tbl_PassengerAssignment x WHERE x.RouteID=r.RouteID AND x.IsActive=1
                     AND (x.Direction IN ('morning','both'))) AS MorningLoad,
                   (SELECT COUNT(*) FROM tbl_PassengerAssignment x WHERE x.RouteID=r.RouteID AND x.IsActive=1
                     AND (x.Direction IN ('afternoon','both'))) AS AfternoonLoad,
                   (SELECT COUNT(*) FROM tbl_SchoolTransportationStop s WHERE s.RouteID=r.RouteID) AS StopCount,
                   (SELECT COUNT(*) FROM tbl_PassengerAssignment x WHERE x.RouteID=r.RouteID AND x.IsActive=1) AS AssignedStudents
            FROM tbl_SchoolTransportationRoute r
            JOIN tbl_SchoolBus b ON b.BusID=r.BusID
            WHERE (r.AcademicYearID=@y OR r.AcademicYearID IS NULL AND @cy IS NOT NULL AND @y=@cy)"
            + (where.Count > 0 ? " AND " + string.Join(" AND ", where) : "")
            + " ORDER BY r.Name");
        cmd.Parameters.AddWithValue("@cy", (object?)current ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@y", (object?)y ?? DBNull.Value);
        if (busId.HasValue) cmd.Parameters.AddWithValue("@bus", busId);
        if (active.HasValue) cmd.Parameters.AddWithValue("@act", active.Value ? 1 : 0);
        var list = new List<RouteRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new RouteRow(
                DbRows.Int(r, "RouteID"), DbRows.Int(r, "BusID"), DbRows.Text(r, "BusCode"),
                DbRows.Text(r, "Name"), DbRows.Text(r, "Direction"),
                r.IsDBNull(r.GetOrdinal("TripDepartureTime")) ? null : DbRows.Text(r, "TripDepartureTime"),
                r.IsDBNull(r.GetOrdinal("TripArrivalTime")) ? null : DbRows.Text(r, "TripArrivalTime"),
                DbRows.Decimal(r, "Fee"), DbRows.Int(r, "IsActive") == 1,
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
                DbRows.Int(r, "StopCount"), DbRows.Int(r, "AssignedStudents"),
                DbRows.Int(r, "Capacity"), DbRows.Int(r, "MorningLoad"), DbRows.Int(r, "AfternoonLoad"),
                DbRows.Int(r, "BusActive") == 1,
                DbRows.Text(r, "PlateNumber")));
        return list;
    }

    public async Task<int> SaveRouteAsync(SaveRouteRequest req)
    {
        var name = (req.RouteName ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException("اسم الخط مطلوب.");
        // A fee of 0 is allowed; only negative fees are refused.
        if (req.MonthlyFee < 0) throw new InvalidOperationException("مبلغ الخط لا يمكن أن يكون سالباً.");
        // Direction is normalized before any check, so an unknown value is validated and stored as
        // "both".
        var dir = NormDir(req.Direction);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        bool busActive;
        await using (var bx = conn.CreateCommand("SELECT IsActive, IsArchived FROM tbl_SchoolBus WHERE BusID=@b", tx))
        {
            bx.Parameters.AddWithValue("@b", req.BusID);
            // ExecuteScalar returns the first column of the first row, which here is IsActive. A
            // missing bus gives null and throws.
            var ba = await bx.ExecuteScalarAsync();
            if (ba == null || ba is DBNull) throw new InvalidOperationException("الحافلة غير موجودة.");
            busActive = Convert.ToInt32(ba) == 1;
        }

        int id;
        // A positive RouteID edits an existing route; otherwise a new route is inserted.
        if (req.RouteID is > 0)
        {
            // On edit, a bus change must keep the route's riders within the target bus's capacity.
            int oldBus;
            await using (var ex = conn.CreateCommand("SELECT BusID, Direction FROM tbl_SchoolTransportationRoute WHERE RouteID=@id", tx))
            {
                ex.Parameters.AddWithValue("@id", req.RouteID);
                await using var r = await ex.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("الخط غير موجود.");
                oldBus = Convert.ToInt32(r.GetValue(0));
                _ = r.GetString(1);
            }
            // A route may stay on its current bus even when that bus is inactive; only moving the
            // route onto an inactive bus is refused.
            if (oldBus != req.BusID && !busActive)
                throw new InvalidOperationException("لا يمكن نقل الخط إلى حافلة غير نشطة.");

            var cy = await AcademicYearResolver.CurrentAsync(conn, tx);
            int riderM = 0, riderA = 0;
            // Counts this route's active riders per leg for the current year, unstamped rows
            // included. With no current year, @cy IS NULL is true and every active rider counts.
            await using (var ld = conn.CreateCommand(@"
                SELECT COALESCE(SUM(Direction IN ('morning','both')),0),
                       COALESCE(SUM(Direction IN ('afternoon','both')),0)
                FROM tbl_PassengerAssignment
                WHERE RouteID=@id AND IsActive=1
                  AND (@cy IS NULL OR AcademicYearID=@cy OR AcademicYearID IS NULL)", tx))
            {
                ld.Parameters.AddWithValue("@id", req.RouteID);
                ld.Parameters.AddWithValue("@cy", (object?)cy ?? DBNull.Value);
                await using var r = await ld.ExecuteReaderAsync();
                await r.ReadAsync();
                riderM = Convert.ToInt32(r.GetValue(0));
                riderA = Convert.ToInt32(r.GetValue(1));
            }
            var legs = Legs(dir);
            // Narrowing the direction cannot leave riders on a leg the route no longer serves.
            // Example: setting the route to "morning" while it has 3 active afternoon riders gives
            // riderA 3 with legs.A false, so the save throws.
            if (riderM > 0 && !legs.M || riderA > 0 && !legs.A)
                throw new InvalidOperationException("على الخط ركاب خارج اتجاه " + DirAr(dir) + "؛ انقلهم أولاً.");
            if (!req.IsActive && (riderM > 0 || riderA > 0))
                throw new InvalidOperationException(
                    $"لا يمكن تعطيل الخط وعليه {Math.Max(riderM, riderA)} راكباً نشطاً — انقلهم أولاً.");
            // Capacity is checked only when the bus changes, a current year exists and the route
            // has riders. The route's full per-leg load is added to the target bus's load, with
            // this route excluded from that load.
            if (oldBus != req.BusID && cy != null && (riderM > 0 || riderA > 0))
                await EnsureCapacityAsync(conn, tx, req.BusID, cy.Value, cy, riderM, riderA,
                    excludeRouteId: req.RouteID);

            // The UPDATE does not set AcademicYearID, so the route keeps whatever year it already
            // had.
            await using var cmd = conn.CreateCommand(@"
                UPDATE tbl_SchoolTransportationRoute SET BusID=@b, Name=@n,
                    TripDepartureTime=@d, TripArrivalTime=@a, Direction=@dir, Fee=@f, IsActive=@act,
                    Notes=@no WHERE RouteID=@id", tx);
            cmd.Parameters.AddWithValue("@id", req.RouteID);
            AddRouteParams(cmd, req, name, dir);
            await cmd.ExecuteNonQueryAsync();
            id = req.RouteID.Value;
        }
        else
        {
            // A new route can only be created on an active bus.
            if (!busActive) throw new InvalidOperationException("الحافلة غير نشطة.");
            await using var cmd = conn.CreateCommand(@"
                INSERT INTO tbl_SchoolTransportationRoute (BusID,Name,TripDepartureTime,TripArrivalTime,Direction,
                    Fee,IsActive,Notes)
                VALUES (@b,@n,@d,@a,@dir,@f,@act,@no);
                SELECT LAST_INSERT_ID();", tx);
            AddRouteParams(cmd, req, name, dir);
            id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }
        await tx.CommitAsync();
        await _audit.LogAsync(req.RouteID is > 0 ? AuditActions.UpdateRoute : AuditActions.CreateRoute,
            "Transportation", id.ToString(), name, newValues: req);
        return id;
    }

    /// <summary>
    /// Blank or whitespace-only times are stored as NULL; other times are passed as typed, without
    /// trimming. The fee goes into Fee, which RouteInfo later supplies as the default monthly fee
    /// for assignments.
    /// </summary>
    private static void AddRouteParams(DbCommand cmd, SaveRouteRequest req, string name, string dir)
    {
        cmd.Parameters.AddWithValue("@b", req.BusID);
        cmd.Parameters.AddWithValue("@n", name);
        cmd.Parameters.AddWithValue("@dir", dir);
        cmd.Parameters.AddWithValue("@d", string.IsNullOrWhiteSpace(req.DepartureTime) ? DBNull.Value : req.DepartureTime);
        cmd.Parameters.AddWithValue("@a", string.IsNullOrWhiteSpace(req.ArrivalTime) ? DBNull.Value : req.ArrivalTime);
        cmd.Parameters.AddWithValue("@f", req.MonthlyFee);
        cmd.Parameters.AddWithValue("@act", req.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@no", (object?)req.Notes ?? DBNull.Value);
    }

    public async Task DeleteRouteAsync(int routeId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // A transaction at the provider's default isolation lets the stop deletion be undone if
        // the route delete then finds no row.
        await using var tx = await conn.BeginTransactionAsync();
        string? name;
        await using (var g = conn.CreateCommand("SELECT Name FROM tbl_SchoolTransportationRoute WHERE RouteID=@r", tx))
        {
            g.Parameters.AddWithValue("@r", routeId);
            name = (await g.ExecuteScalarAsync())?.ToString();
        }
        // Applies the same blocking rule as bus deletion, limited to this route's assignments.
        await using (var cmd = conn.CreateCommand(@"
            SELECT COUNT(*) FROM tbl_PassengerAssignment
            WHERE RouteID=@r AND (IsActive=1 OR AcademicYearID IS NOT NULL)", tx))
        {
            cmd.Parameters.AddWithValue("@r", routeId);
            var n = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            if (n > 0)
                throw new InvalidOperationException(
                    $"لا يمكن حذف الخط لأن عليه {n} راكباً/سجلاً. انقلهم أو عطّل الخط بدلاً من ذلك.");
        }
        // Stops are deleted first because they reference the route; deleting the route first would
        // leave stop rows pointing at a missing RouteID.
        await using (var c = conn.CreateCommand("DELETE FROM tbl_SchoolTransportationStop WHERE RouteID=@r", tx))
        { c.Parameters.AddWithValue("@r", routeId); await c.ExecuteNonQueryAsync(); }
        await using var d = conn.CreateCommand("DELETE FROM tbl_SchoolTransportationRoute WHERE RouteID=@r", tx);
        d.Parameters.AddWithValue("@r", routeId);
        // Throwing here disposes the transaction uncommitted, which rolls back the stop deletion
        // above.
        if (await d.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("الخط غير موجود.");
        await tx.CommitAsync();
        await _audit.LogAsync(AuditActions.DeleteRoute, "Transportation", routeId.ToString(), name);
    }

    // ================= Stops =================

    public async Task<List<StopRow>> GetStopsAsync(int routeId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // StopOrder may repeat across stops, so StopID breaks ties and keeps the order stable.
        await using var cmd = conn.CreateCommand(
            "SELECT * FROM tbl_SchoolTransportationStop WHERE RouteID=@r ORDER BY StopOrder, StopID");
        cmd.Parameters.AddWithValue("@r", routeId);
        var list = new List<StopRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new StopRow(
                DbRows.Int(r, "StopID"), DbRows.Int(r, "RouteID"), DbRows.Text(r, "StopName"),
                DbRows.Int(r, "StopOrder"),
                r.IsDBNull(r.GetOrdinal("Neighborhood")) ? null : DbRows.Text(r, "Neighborhood"),
                r.IsDBNull(r.GetOrdinal("EstimatedTime")) ? null : DbRows.Text(r, "EstimatedTime")));
        return list;
    }

    public async Task<int> SaveStopAsync(SaveStopRequest req)
    {
        var name = (req.StopName ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException("اسم الموقع مطلوب.");
        // Orders start at 1; nothing here checks that two stops on a route use different orders.
        if (req.StopOrder < 1) throw new InvalidOperationException("ترتيب الموقع يجب أن يكون 1 أو أكثر.");

        // Runs without a transaction, so the route check and the write are separate statements.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The requested route must exist before a stop is written for it.
        await using (var rc = conn.CreateCommand(
                   "SELECT COUNT(*) FROM tbl_SchoolTransportationRoute WHERE RouteID=@r"))
        {
            rc.Parameters.AddWithValue("@r", req.RouteID);
            if (Convert.ToInt32(await rc.ExecuteScalarAsync()) == 0)
                throw new InvalidOperationException("الخط غير موجود.");
        }
        int id;
        if (req.StopID is > 0)
        {
            // The update sets name, order, neighborhood and time but not RouteID, so an existing
            // stop stays on the route it already has.
            await using var cmd = conn.CreateCommand(@"
                UPDATE tbl_SchoolTransportationStop SET StopName=@n, StopOrder=@o, Neighborhood=@nb,
                    EstimatedTime=@t WHERE StopID=@id");
            cmd.Parameters.AddWithValue("@id", req.StopID);
            AddStopParams(cmd, req, name);
            // Zero affected rows is reported as a missing stop.
            if (await cmd.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("الموقع غير موجود.");
            id = req.StopID.Value;
        }
        else
        {
            await using var cmd = conn.CreateCommand(@"
                INSERT INTO tbl_SchoolTransportationStop (RouteID,StopName,StopOrder,Neighborhood,EstimatedTime)
                VALUES (@r,@n,@o,@nb,@t); SELECT LAST_INSERT_ID();");
            AddStopParams(cmd, req, name);
            id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }
        return id;
    }

    /// <summary>
    /// Neighborhood is trimmed and becomes NULL only when null. A blank estimated time becomes
    /// NULL, and a non-blank one is stored as given.
    /// </summary>
    private static void AddStopParams(DbCommand cmd, SaveStopRequest req, string name)
    {
        cmd.Parameters.AddWithValue("@r", req.RouteID);
        cmd.Parameters.AddWithValue("@n", name);
        cmd.Parameters.AddWithValue("@o", req.StopOrder);
        cmd.Parameters.AddWithValue("@nb", (object?)req.Neighborhood?.Trim() ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@t", string.IsNullOrWhiteSpace(req.EstimatedTime) ? DBNull.Value : req.EstimatedTime);
    }

    public async Task DeleteStopAsync(int stopId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        // Active or year-stamped assignments that use this stop block the delete.
        await using (var c = conn.CreateCommand(
            "SELECT COUNT(*) FROM tbl_PassengerAssignment WHERE StopID=@s AND (IsActive=1 OR AcademicYearID IS NOT NULL)", tx))
        {
            c.Parameters.AddWithValue("@s", stopId);
            var n = Convert.ToInt32(await c.ExecuteScalarAsync());
            if (n > 0)
                throw new InvalidOperationException(
                    $"لا يمكن حذف الموقع لأن عليه {n} راكباً/سجلاً. اجعل الراكبين نقاطه أدنى (دون موقع) قبل الحذف.");
        }
        // Any references left at this point belong to ended, unstamped assignments. They are
        // removed first so the stop row can be deleted after them.
        await using (var c = conn.CreateCommand(
            "DELETE FROM tbl_PassengerAssignment WHERE StopID=@s AND IsActive=0 AND AcademicYearID IS NULL", tx))
        { c.Parameters.AddWithValue("@s", stopId); await c.ExecuteNonQueryAsync(); }
        // There is no existence check. An unknown StopID affects no row, the method returns
        // without error, and no audit entry is written for stops.
        await using (var c = conn.CreateCommand("DELETE FROM tbl_SchoolTransportationStop WHERE StopID=@s", tx))
        { c.Parameters.AddWithValue("@s", stopId); await c.ExecuteNonQueryAsync(); }
        await tx.CommitAsync();
    }

    // ================= Passenger assignments =================

    public async Task<List<AssignmentRow>> GetAssignmentsAsync(
        int? routeId = null, int? busId = null, int? yearId = null,
        string status = "active", string? q = null,
        int? classId = null, string? direction = null)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var current = await AcademicYearResolver.CurrentAsync(conn);
        int? y = yearId ?? current;
        // The year clause is always present. The other filters are appended as they are checked,
        // and their parameters are bound below under the same conditions.
        var where = new List<string> { "(pa.AcademicYearID=@y OR pa.AcademicYearID IS NULL AND @cy IS NOT NULL AND @y=@cy)" };
        if (routeId.HasValue) where.Add("pa.RouteID=@rt");
        if (busId.HasValue) where.Add("b.BusID=@bus");
        if (classId.HasValue) where.Add("s.CurrentClassID=@cls");
        // Status "active" keeps active rows, "ended" keeps inactive rows, and any other value
        // applies no status filter.
        if (status == "active") where.Add("pa.IsActive=1");
        else if (status == "ended") where.Add("pa.IsActive=0");
        // A single-leg filter also returns "both" riders, since they ride that leg; any other
        // direction value adds no filter.
        if (direction is "morning" or "afternoon") where.Add(
            "(pa.Direction='both' OR pa.Direction=@dir)");
        // Free text is matched against student name, student number, the transport reference when
        // present, guardian name and guardian phones, using the same @q pattern in each LIKE.
        if (!string.IsNullOrWhiteSpace(q)) where.Add(
            "(s.FullNameArabic LIKE @q OR s.StudentNumber LIKE @q OR (pa.TransportReferenceNo IS NOT NULL AND pa.TransportReferenceNo LIKE @q) OR g.FullName LIKE @q OR COALESCE(g.SecondaryPhone,g.PrimaryPhone) LIKE @q OR COALESCE(g.WhatsAppPhone,g.SecondaryPhone,g.PrimaryPhone) LIKE @q)");
        // Phone takes WhatsApp first, then secondary, then primary; NULLIF turns empty strings
        // into NULL so COALESCE skips them.
        await using var cmd = conn.CreateCommand(@"
            SELECT pa.*, s.FullNameArabic AS StudentName, s.StudentNumber, cl.ClassName,
              r.Name AS RouteName, b.BusID, b.BusCode, b.PlateNumber, g.FullName AS GuardianName,
              COALESCE(NULLIF(g.WhatsAppPhone,''), NULLIF(g.SecondaryPhone,''), NULLIF(g.PrimaryPhone,'')) AS Phone,
              st.StopName, ec.FullName AS EndedByName,
              s.BirthDate, s.Gender, s.IsActive AS StudentActive, s.ConsentStatus AS StudentConsent
            FROM tbl_PassengerAssignment pa
            JOIN tbl_SchoolStudent s ON s.StudentID=pa.StudentID
            LEFT JOIN tbl_SchoolClass cl ON cl.ClassID=s.CurrentClassID
            JOIN tbl_SchoolTransportationRoute r ON r.RouteID=pa.RouteID
            JOIN tbl_SchoolBus b ON b.BusID=r.BusID
            LEFT JOIN tbl_SchoolGuardian g ON g.GuardianID=s.PrimaryGuardianID
            LEFT JOIN tbl_SchoolTransportationStop st ON st.StopID=pa.StopID
            LEFT JOIN tbl_User ec ON ec.UserID=pa.EndedByUserID
            WHERE " + string.Join(" AND ", where) + " ORDER BY s.FullNameArabic");
        cmd.Parameters.AddWithValue("@cy", (object?)current ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@y", (object?)y ?? DBNull.Value);
        if (routeId.HasValue) cmd.Parameters.AddWithValue("@rt", routeId);
        if (busId.HasValue) cmd.Parameters.AddWithValue("@bus", busId);
        if (classId.HasValue) cmd.Parameters.AddWithValue("@cls", classId);
        if (direction is "morning" or "afternoon") cmd.Parameters.AddWithValue("@dir", direction);
        // The term is trimmed and wrapped in % for a contains match. Example: " 123 " becomes
        // "%123%", which matches any student number containing 123.
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("@q", "%" + q.Trim() + "%");
        var list = new List<AssignmentRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new AssignmentRow(
                DbRows.Int(r, "AssignmentID"), DbRows.Int(r, "StudentID"),
                DbRows.Text(r, "StudentNumber"), DbRows.Text(r, "StudentName"),
                r.IsDBNull(r.GetOrdinal("ClassName")) ? null : DbRows.Text(r, "ClassName"), null,
                DbRows.Int(r, "RouteID"), DbRows.Text(r, "RouteName"), DbRows.Text(r, "BusCode"),
                r.IsDBNull(r.GetOrdinal("StopID")) ? null : DbRows.Int(r, "StopID"),
                r.IsDBNull(r.GetOrdinal("StopName")) ? null : DbRows.Text(r, "StopName"),
                DbRows.Text(r, "Direction"),
                DbRows.Decimal(r, "MonthlyFee"), DbRows.Int(r, "IsActive") == 1,
                r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes"),
                r.IsDBNull(r.GetOrdinal("AcademicYearID")) ? null : DbRows.Int(r, "AcademicYearID"),
                DbRows.Int(r, "BusID"),
                r.IsDBNull(r.GetOrdinal("EndedAt")) ? null : r.GetDateTime(r.GetOrdinal("EndedAt")),
                r.IsDBNull(r.GetOrdinal("EndedReason")) ? null : DbRows.Text(r, "EndedReason")));
        return list;
    }

    /// <summary>Route + its bus in one read.</summary>
    private static async Task<RouteInfo> RouteInfoAsync(DbConnection conn, DbTransaction? tx, int routeId)
    {
        // Columns are read by position, so their order must match the RouteInfo constructor: bus
        // id, route direction, route active, bus active, fee, route name, bus code. The
        // transaction may be null.
        await using var cmd = conn.CreateCommand(@"
            SELECT r.BusID, r.Direction, r.IsActive, b.IsActive, r.Fee, r.Name, b.BusCode
            FROM tbl_SchoolTransportationRoute r
            JOIN tbl_SchoolBus b ON b.BusID=r.BusID
            WHERE r.RouteID=@id", tx);
        cmd.Parameters.AddWithValue("@id", routeId);
        await using var rd = await cmd.ExecuteReaderAsync();
        // A missing route throws, which ends the caller's operation; inside a transaction, that
        // leads to a rollback on dispose.
        if (!await rd.ReadAsync()) throw new InvalidOperationException("الخط غير موجود.");
        return new RouteInfo(Convert.ToInt32(rd.GetValue(0)), rd.GetString(1),
            Convert.ToInt32(rd.GetValue(2)) == 1, Convert.ToInt32(rd.GetValue(3)) == 1,
            rd.GetDecimal(4), rd.GetString(5), rd.GetString(6));
    }

    /// <summary>Active checks shared by save/move: route and bus active, direction
    /// covered by the route, stop belongs to the route, no other active assignment
    /// on the same leg, and the bus keeps capacity for the rider in that leg during
    /// the target year.</summary>
    private static async Task ValidateActiveAsync(DbConnection conn, DbTransaction tx, int studentId, int routeId,
        RouteInfo route, int? stopId, string dir, int yearId, int? cy, int? excludeAssignmentId)
    {
        // Both the route and its bus must be active before anything else is checked.
        if (!route.IsActive || !route.BusActive)
            throw new InvalidOperationException("خط «" + route.Name + "» أو حافلته غير نشط.");
        // The rider's legs must be a subset of the route's legs. Example: a "both" rider on a
        // "morning" route gives legs.A true and ra false, so it is refused; a "morning" rider on a
        // "both" route passes.
        var legs = Legs(dir);
        var (rm, ra) = Legs(route.Direction);
        if (legs.M && !rm || legs.A && !ra)
            throw new InvalidOperationException(
                $"خط «{route.Name}» اتجاهه {DirAr(route.Direction)} فقط، لا يصلح للراكب على {DirAr(dir)}.");
        // A stop is optional. Null or a non-positive id skips this check, and the callers then
        // store NULL.
        if (stopId is > 0)
        {
            await using var s = conn.CreateCommand(
                "SELECT COUNT(*) FROM tbl_SchoolTransportationStop WHERE StopID=@s AND RouteID=@r", tx);
            s.Parameters.AddWithValue("@s", stopId);
            s.Parameters.AddWithValue("@r", routeId);
            if (Convert.ToInt32(await s.ExecuteScalarAsync()) == 0)
                throw new InvalidOperationException("الموقع المختار لا يتبع هذا الخط.");
        }
        // Finds one other active assignment of this student that shares a leg: a "both" request
        // clashes with any direction, and a single leg clashes with "both" or the same leg. With
        // no current year every year matches; otherwise the row's year must equal the target year,
        // or be unstamped while the target is current. @xa excludes the row being edited.
        await using (var dup = conn.CreateCommand(@"
            SELECT r2.Name, pa.Direction FROM tbl_PassengerAssignment pa
            JOIN tbl_SchoolTransportationRoute r2 ON r2.RouteID=pa.RouteID
            WHERE pa.StudentID=@st AND pa.IsActive=1
              AND (@cy IS NULL OR pa.AcademicYearID=@yr OR pa.AcademicYearID IS NULL AND @yr=@cy)
              AND pa.AssignmentID<>@xa AND (@dir='both' OR pa.Direction IN ('both',@dir)) LIMIT 1", tx))
        {
            dup.Parameters.AddWithValue("@st", studentId);
            dup.Parameters.AddWithValue("@cy", cy ?? (object)DBNull.Value);
            dup.Parameters.AddWithValue("@yr", yearId);
            // 0 excludes nothing when the assignment is new.
            dup.Parameters.AddWithValue("@xa", excludeAssignmentId ?? 0);
            dup.Parameters.AddWithValue("@dir", dir);
            await using var rd = await dup.ExecuteReaderAsync();
            if (await rd.ReadAsync())
                throw new InvalidOperationException(
                    $"الطالب مسجل أصلاً في «{rd.GetString(0)}» على فترة {DirAr(rd.GetString(1))} — دون تعارض.");
        }
        // The rider takes one seat on each leg it uses, and its own row is excluded so an edit in
        // place is not counted twice. Example: capacity 20 and an afternoon load of 20 that
        // includes this rider leave 19 after exclusion; adding 1 gives 20, which passes.
        await EnsureCapacityAsync(conn, tx, route.BusID, yearId, cy, legs.M ? 1 : 0, legs.A ? 1 : 0,
            excludeAssignmentId);
    }

    public async Task<int> SaveAssignmentAsync(SaveAssignmentRequest req, int userId)
    {
        if (req.StudentID <= 0) throw new InvalidOperationException("اختر الطالب.");
        if (req.RouteID <= 0) throw new InvalidOperationException("اختر الخط.");
        // MonthlyFee is optional, and null later falls back to the route fee; only a negative
        // value is refused.
        if (req.MonthlyFee is < 0) throw new InvalidOperationException("المبلغ الشهري لا يمكن أن يكون سالباً.");
        var dir = NormDir(req.Direction);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        // The current year is read once inside the transaction and passed to every check, so they
        // all use the same year.
        var cy = await AcademicYearResolver.CurrentAsync(conn, tx);

        int id;
        int year;
        RouteInfo route;
        // A positive AssignmentID edits an existing row; otherwise a new assignment is created for
        // the student.
        if (req.AssignmentID is > 0)
        {
            // update (edit rider); a route change goes through move
            int oldRoute; int student; int? oldYear; bool oldActive;
            await using (var o = conn.CreateCommand(@"
                SELECT pa.RouteID, pa.StudentID, pa.AcademicYearID, pa.IsActive
                FROM tbl_PassengerAssignment pa WHERE pa.AssignmentID=@x", tx))
            {
                o.Parameters.AddWithValue("@x", req.AssignmentID);
                await using var rd = await o.ExecuteReaderAsync();
                if (!await rd.ReadAsync()) throw new InvalidOperationException("القيد غير موجود.");
                oldRoute = Convert.ToInt32(rd.GetValue(0));
                student = Convert.ToInt32(rd.GetValue(1));
                oldYear = rd.IsDBNull(2) ? null : Convert.ToInt32(rd.GetValue(2));
                oldActive = Convert.ToInt32(rd.GetValue(3)) == 1;
            }
            // The student on an assignment is fixed and cannot be changed by an edit.
            if (student != req.StudentID) throw new InvalidOperationException("لا يمكن تغيير الطالب في هذا القيد.");
            // An ended record cannot change its route through this path.
            if (oldRoute != req.RouteID && !oldActive)
                throw new InvalidOperationException("غيّر الخط عبر «نقل» فقط للسجلات المنتهية.");
            // A route change on an active record is handed off: this transaction is rolled back,
            // and MoveAssignmentAsync opens its own, ending this record and creating or updating
            // one on the new route. Only route, stop, direction and fee carry over; the IsActive,
            // notes and year from this request are not applied there.
            if (oldRoute != req.RouteID)
            {
                // needs both year and capacity validation against NEW route -> move
                await tx.RollbackAsync();
                return await MoveAssignmentAsync(req.AssignmentID!.Value, new MoveAssignmentRequest(
                    req.RouteID, req.StopID, dir, req.MonthlyFee, null), userId);
            }
            // The year is chosen in this order: requested, then the record's own stamp, then the
            // current year through RequireYearAsync. An unstamped record therefore gets stamped
            // when it is saved.
            year = await RequireYearAsync(conn, tx, req.AcademicYearID ?? oldYear);
            route = await RouteInfoAsync(conn, tx, req.RouteID);
            // The checks run only when the record stays or becomes active; saving it as inactive
            // skips the direction, stop, duplicate and capacity checks.
            if (req.IsActive)
                await ValidateActiveAsync(conn, tx, student, req.RouteID, route, req.StopID, dir, year, cy, req.AssignmentID);
            await using var cmd = conn.CreateCommand(@"
                UPDATE tbl_PassengerAssignment SET RouteID=@r, StopID=@s, AcademicYearID=@yr,
                    Direction=@dir, MonthlyFee=@f, IsActive=@a, Notes=@n, UpdatedByUserID=@u
                WHERE AssignmentID=@x", tx);
            cmd.Parameters.AddWithValue("@x", req.AssignmentID);
            cmd.Parameters.AddWithValue("@r", req.RouteID);
            // A stop that is null or non-positive is stored as NULL.
            cmd.Parameters.AddWithValue("@s", req.StopID is > 0 ? req.StopID : DBNull.Value);
            cmd.Parameters.AddWithValue("@yr", year);
            cmd.Parameters.AddWithValue("@dir", dir);
            // A missing fee takes the route's fee.
            cmd.Parameters.AddWithValue("@f", req.MonthlyFee ?? route.Fee);
            cmd.Parameters.AddWithValue("@a", req.IsActive ? 1 : 0);
            cmd.Parameters.AddWithValue("@u", userId);
            cmd.Parameters.AddWithValue("@n", (object?)req.Notes ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
            id = req.AssignmentID.Value;
        }
        else
        {
            // Reads the stage through the student's current class. A missing student, or one with
            // no current class, yields NULL and is reported as not found. Any stage other than
            // Stages.Primary, compared case-insensitively, is refused.
            await using (var ex = conn.CreateCommand(
                "SELECT ec.StageID FROM tbl_SchoolStudent s LEFT JOIN tbl_SchoolClass ec ON ec.ClassID=s.CurrentClassID WHERE s.StudentID=@s", tx))
            {
                ex.Parameters.AddWithValue("@s", req.StudentID);
                var stageValue = await ex.ExecuteScalarAsync();
                if (stageValue == null || stageValue is DBNull) throw new InvalidOperationException("الطالب غير موجود.");
                if (!string.Equals(stageValue.ToString(), Stages.Primary, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("خدمة النقل متاحة للطلاب الابتدائيين فقط.");
            }
            // A new assignment takes the requested year or, failing that, the current one.
            year = await RequireYearAsync(conn, tx, req.AcademicYearID);
            route = await RouteInfoAsync(conn, tx, req.RouteID);
            // A null exclusion means every existing active assignment of the student is considered
            // for clashes and load.
            await ValidateActiveAsync(conn, tx, req.StudentID, req.RouteID, route, req.StopID, dir, year, cy, null);
            id = await UpsertActiveAsync(conn, tx, req.StudentID, req.RouteID, req.StopID, year, dir,
                req.MonthlyFee ?? route.Fee, req.Notes, userId);
        }
        // The readable reference is read inside the transaction before commit, so it reflects the
        // row just written.
        var reference = await AssignmentRefAsync(conn, tx, id);
        await tx.CommitAsync();
        await _audit.LogAsync(req.AssignmentID is > 0 ? AuditActions.UpdateAssignment : AuditActions.CreateAssignment,
            "Transportation", id.ToString(), reference, newValues: req);
        return id;
    }

    /// <summary>Updates the student's active assignment on the route for the year
    /// (stop, direction, fee, notes) if one exists, otherwise inserts a new one.</summary>
    private static async Task<int> UpsertActiveAsync(DbConnection conn, DbTransaction tx, int studentId, int routeId,
        int? stopId, int year, string dir, decimal fee, string? notes, int userId)
    {
        // Looks only for an active row on this route stamped with exactly this year. Unstamped
        // rows are not matched, so they lead to an insert.
        await using (var find = conn.CreateCommand(@"
            SELECT AssignmentID FROM tbl_PassengerAssignment
            WHERE StudentID=@st AND RouteID=@r AND AcademicYearID=@yr AND IsActive=1 LIMIT 1", tx))
        {
            find.Parameters.AddWithValue("@st", studentId);
            find.Parameters.AddWithValue("@r", routeId);
            find.Parameters.AddWithValue("@yr", year);
            var existing = await find.ExecuteScalarAsync();
            if (existing != null && existing is not DBNull)
            {
                var existingId = Convert.ToInt32(existing);
                // The found row keeps its id, year, start time and active flag; its stop,
                // direction, fee, notes and updater are overwritten.
                await using var upd = conn.CreateCommand(@"
                    UPDATE tbl_PassengerAssignment SET StopID=@s, Direction=@dir, MonthlyFee=@f,
                        Notes=@n, UpdatedByUserID=@u
                    WHERE AssignmentID=@x", tx);
                upd.Parameters.AddWithValue("@x", existingId);
                upd.Parameters.AddWithValue("@s", stopId is > 0 ? stopId : DBNull.Value);
                upd.Parameters.AddWithValue("@dir", dir);
                upd.Parameters.AddWithValue("@f", fee);
                upd.Parameters.AddWithValue("@n", (object?)notes ?? DBNull.Value);
                upd.Parameters.AddWithValue("@u", userId);
                await upd.ExecuteNonQueryAsync();
                return existingId;
            }
        }
        // A new row starts active, is stamped with the year, takes StartedAt from the database
        // clock and records the creating user.
        await using var ins = conn.CreateCommand(@"
            INSERT INTO tbl_PassengerAssignment (StudentID,RouteID,StopID,AcademicYearID,Direction,MonthlyFee,
                IsActive,Notes,CreatedByUserID,StartedAt)
            VALUES (@st,@r,@s,@yr,@dir,@f,1,@n,@u,NOW());
            SELECT LAST_INSERT_ID();", tx);
        ins.Parameters.AddWithValue("@st", studentId);
        ins.Parameters.AddWithValue("@r", routeId);
        ins.Parameters.AddWithValue("@s", stopId is > 0 ? stopId : DBNull.Value);
        ins.Parameters.AddWithValue("@yr", year);
        ins.Parameters.AddWithValue("@dir", dir);
        ins.Parameters.AddWithValue("@f", fee);
        ins.Parameters.AddWithValue("@n", (object?)notes ?? DBNull.Value);
        ins.Parameters.AddWithValue("@u", userId);
        return Convert.ToInt32(await ins.ExecuteScalarAsync());
    }

    /// <summary>Ends an active assignment and opens (or updates) one on another route,
    /// keeping the student, year and notes.</summary>
    public async Task<int> MoveAssignmentAsync(int assignmentId, MoveAssignmentRequest req, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        // The current year is read in this transaction and serves as the fallback year for an
        // unstamped record.
        var cy = await AcademicYearResolver.CurrentAsync(conn, tx);

        int student, oldRoute;
        int? year;
        string oldDir, oldRouteName;
        decimal oldFee;
        string? notes;
        await using (var o = conn.CreateCommand(@"
            SELECT pa.StudentID, pa.RouteID, pa.AcademicYearID, pa.Direction, r.Name, pa.MonthlyFee,
                   pa.Notes, pa.IsActive
            FROM tbl_PassengerAssignment pa
            JOIN tbl_SchoolTransportationRoute r ON r.RouteID=pa.RouteID
            WHERE pa.AssignmentID=@x", tx))
        {
            o.Parameters.AddWithValue("@x", assignmentId);
            await using var rd = await o.ExecuteReaderAsync();
            if (!await rd.ReadAsync()) throw new InvalidOperationException("القيد غير موجود.");
            // Only an active record can be moved; an ended one is refused before anything changes.
            if (Convert.ToInt32(rd.GetValue(7)) != 1)
                throw new InvalidOperationException("لا يمكن نقل قيد منتهٍ.");
            student = Convert.ToInt32(rd.GetValue(0));
            oldRoute = Convert.ToInt32(rd.GetValue(1));
            year = rd.IsDBNull(2) ? null : Convert.ToInt32(rd.GetValue(2));
            oldDir = rd.GetString(3);
            oldRouteName = rd.GetString(4);
            oldFee = rd.GetDecimal(5);
            notes = rd.IsDBNull(6) ? null : rd.GetString(6);
        }
        // Moving onto the route the record is already on is refused.
        if (req.RouteID == oldRoute)
            throw new InvalidOperationException("الطالب على هذا الخط أصلاً.");

        // A stamped record keeps its year, and an unstamped one moves into the current year; with
        // neither, the move fails.
        var y = await RequireYearAsync(conn, tx, year ?? cy);
        var route = await RouteInfoAsync(conn, tx, req.RouteID);
        // Direction defaults to the old one and is normalized either way.
        var dir = NormDir(req.Direction ?? oldDir);

        // The old record is ended before validation so its seat and leg are freed. If validation
        // then throws, the uncommitted transaction is rolled back on dispose and the old record
        // stays active.
        await using (var end = conn.CreateCommand(@"
            UPDATE tbl_PassengerAssignment SET IsActive=0, EndedAt=NOW(), EndedByUserID=@u, TransferReason=@why
            WHERE AssignmentID=@x", tx))
        {
            end.Parameters.AddWithValue("@x", assignmentId);
            end.Parameters.AddWithValue("@u", userId);
            // The transfer reason names the target route, adds the caller's trimmed reason when
            // one is given, and is cut to 200 characters.
            end.Parameters.AddWithValue("@why", Trunc(string.IsNullOrWhiteSpace(req.Reason)
                ? "نقل إلى خط «" + route.Name + "»"
                : "نقل إلى «" + route.Name + "»: " + req.Reason.Trim()));
            await end.ExecuteNonQueryAsync();
        }

        // assignmentId is also excluded, so the ended row never clashes with its replacement or
        // counts toward the bus load.
        await ValidateActiveAsync(conn, tx, student, req.RouteID, route, req.StopID, dir, y, cy, assignmentId);
        // Notes carry over from the old record; the fee is the one in the request or else the new
        // route's fee.
        var newId = await UpsertActiveAsync(conn, tx, student, req.RouteID, req.StopID, y, dir,
            req.MonthlyFee ?? route.Fee, notes, userId);
        var reference = await AssignmentRefAsync(conn, tx, newId);
        await tx.CommitAsync();
        // The audit entry is keyed by the new id. It records the old assignment, route, direction
        // and fee as old values, and the new route, direction and stop as new values.
        await _audit.LogAsync(AuditActions.MoveAssignment, "Transportation", newId.ToString(), reference,
            new { AssignmentID = assignmentId, RouteID = oldRoute, RouteName = oldRouteName, Direction = oldDir, MonthlyFee = oldFee },
            new { req.RouteID, RouteName = route.Name, Direction = dir, req.StopID });
        return newId;
    }

    public async Task EndAssignmentAsync(int assignmentId, string? reason, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Runs without a transaction. The IsActive=1 condition turns a second end into a no-op
        // that reports failure, instead of overwriting the first end time and reason.
        await using var cmd = conn.CreateCommand(@"
            UPDATE tbl_PassengerAssignment SET IsActive=0, EndedAt=NOW(), EndedByUserID=@u, EndedReason=@why
            WHERE AssignmentID=@x AND IsActive=1");
        cmd.Parameters.AddWithValue("@x", assignmentId);
        cmd.Parameters.AddWithValue("@u", userId);
        // A blank reason falls back to a default text; any other reason is trimmed and cut to 200
        // characters.
        cmd.Parameters.AddWithValue("@why", Trunc(string.IsNullOrWhiteSpace(reason) ? "إنهاء الاشتراك" : reason.Trim()));
        if (await cmd.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException("القيد غير موجود أو منتهٍ.");
        // The reference is read after the update; ending keeps the row in place, so it still
        // resolves.
        await _audit.LogAsync(AuditActions.EndAssignment, "Transportation", assignmentId.ToString(),
            await AssignmentRefAsync(conn, null, assignmentId), notes: reason);
    }

    /// <summary>
    /// Keeps the first 200 UTF-16 characters. Example: a 250-character reason becomes its first
    /// 200, and shorter text is returned unchanged.
    /// </summary>
    private static string Trunc(string s) => s.Length > 200 ? s.Substring(0, 200) : s;

    /// <summary>
    /// Builds the label for audit entries from the student name, a dash and the route name; an
    /// unknown id gives null. Works with or without a transaction.
    /// </summary>
    private static async Task<string?> AssignmentRefAsync(DbConnection conn, DbTransaction? tx, int assignmentId)
    {
        await using var cmd = conn.CreateCommand(@"
            SELECT CONCAT(s.FullNameArabic, ' — ', r.Name)
            FROM tbl_PassengerAssignment pa
            JOIN tbl_SchoolStudent s ON s.StudentID=pa.StudentID
            JOIN tbl_SchoolTransportationRoute r ON r.RouteID=pa.RouteID
            WHERE pa.AssignmentID=@x", tx);
        cmd.Parameters.AddWithValue("@x", assignmentId);
        return (await cmd.ExecuteScalarAsync())?.ToString();
    }

    // ================= Driver sheet =================

    public async Task<DriverSheet> GetDriverSheetAsync(int? busId, int? routeId, string? direction, int? yearId,
        int? stopId, int? classId, bool includePhones)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var current = await AcademicYearResolver.CurrentAsync(conn);
        int? y = yearId ?? current;
        var yearName = "";
        // The year name is looked up only when a year is known; otherwise, or when the id has no
        // row, it stays empty.
        if (y.HasValue)
        {
            await using var yc = conn.CreateCommand(
                "SELECT Name FROM tbl_SchoolAcademicYear WHERE AcademicYearID=@y");
            yc.Parameters.AddWithValue("@y", y);
            yearName = (await yc.ExecuteScalarAsync())?.ToString() ?? "";
        }

        // Only active assignments on active routes appear; this filter does not test the bus's
        // active flag.
        var where = new List<string>
        {
            "pa.IsActive=1 AND r.IsActive=1",
            "(pa.AcademicYearID=@y OR pa.AcademicYearID IS NULL AND @cy IS NOT NULL AND @y=@cy)",
        };
        if (busId.HasValue) where.Add("r.BusID=@bus");
        if (routeId.HasValue) where.Add("pa.RouteID=@rt");
        if (stopId.HasValue) where.Add("pa.StopID=@s");
        if (classId.HasValue) where.Add("s.CurrentClassID=@cls");
        // A single-leg filter includes "both" riders; any other value shows every leg.
        if (direction is "morning" or "afternoon") where.Add(
            "(pa.Direction='both' OR pa.Direction=@dir)");
        // Riders with no stop get order 9999, so they sort after every real stop. Sorting by route
        // name and then RouteID keeps each route's rows together even when two routes share a
        // name, and the grouping loop below relies on that.
        await using var cmd = conn.CreateCommand(@"
            SELECT r.RouteID, r.Name AS RouteName, r.Direction AS RouteDirection,
                   r.TripDepartureTime, r.TripArrivalTime,
                   b.BusID, b.BusCode, b.PlateNumber, b.DriverName, b.DriverPhone,
                   COALESCE(b.Capacity,0) AS Capacity,
                   COALESCE(st.StopOrder,9999) AS StopOrder, st.StopName, st.Neighborhood, st.EstimatedTime,
                   s.FullNameArabic AS StudentName, s.StudentNumber, cl.ClassName, g.FullName AS GuardianName,
                   pa.Direction, pa.Notes AS AssignmentNotes,
                   COALESCE(NULLIF(g.WhatsAppPhone,''), NULLIF(g.SecondaryPhone,''), NULLIF(g.PrimaryPhone,'')) AS Phone
            FROM tbl_PassengerAssignment pa
            JOIN tbl_SchoolStudent s ON s.StudentID=pa.StudentID
            LEFT JOIN tbl_SchoolClass cl ON cl.ClassID=s.CurrentClassID
            JOIN tbl_SchoolTransportationRoute r ON r.RouteID=pa.RouteID
            JOIN tbl_SchoolBus b ON b.BusID=r.BusID
            LEFT JOIN tbl_SchoolGuardian g ON g.GuardianID=s.PrimaryGuardianID
            LEFT JOIN tbl_SchoolTransportationStop st ON st.StopID=pa.StopID
            WHERE " + string.Join(" AND ", where)
            + " ORDER BY r.Name, r.RouteID, StopOrder, s.FullNameArabic");
        cmd.Parameters.AddWithValue("@cy", (object?)current ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@y", (object?)y ?? DBNull.Value);
        if (busId.HasValue) cmd.Parameters.AddWithValue("@bus", busId);
        if (routeId.HasValue) cmd.Parameters.AddWithValue("@rt", routeId);
        if (stopId.HasValue) cmd.Parameters.AddWithValue("@s", stopId);
        if (classId.HasValue) cmd.Parameters.AddWithValue("@cls", classId);
        if (direction is "morning" or "afternoon") cmd.Parameters.AddWithValue("@dir", direction);

        // Groups rows as they stream in: rows accumulate for the current route, and when RouteID
        // changes, the previous group is emitted with its rows and a new list is started.
        var groups = new List<DriverSheetGroup>();
        var rows = new List<DriverSheetRow>();
        DriverSheetGroup? group = null;
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                var rid = DbRows.Int(r, "RouteID");
                if (group == null || group.RouteID != rid)
                {
                    // The record is copied with its collected rows, because the group itself was
                    // built with an empty array.
                    if (group != null) groups.Add(group with { Rows = rows });
                    rows = new List<DriverSheetRow>();
                    group = new DriverSheetGroup(rid, DbRows.Text(r, "RouteName"), DbRows.Text(r, "RouteDirection"),
                        r.IsDBNull(r.GetOrdinal("TripDepartureTime")) ? null : DbRows.Text(r, "TripDepartureTime"),
                        r.IsDBNull(r.GetOrdinal("TripArrivalTime")) ? null : DbRows.Text(r, "TripArrivalTime"),
                        DbRows.Int(r, "BusID"), DbRows.Text(r, "BusCode"), DbRows.Text(r, "PlateNumber"),
                        r.IsDBNull(r.GetOrdinal("DriverName")) ? null : DbRows.Text(r, "DriverName"),
                        r.IsDBNull(r.GetOrdinal("DriverPhone")) ? null : DbRows.Text(r, "DriverPhone"),
                        DbRows.Int(r, "Capacity"), Array.Empty<DriverSheetRow>());
                }
                rows.Add(new DriverSheetRow(
                    DbRows.Int(r, "StopOrder"),
                    r.IsDBNull(r.GetOrdinal("StopName")) ? null : DbRows.Text(r, "StopName"),
                    r.IsDBNull(r.GetOrdinal("Neighborhood")) ? null : DbRows.Text(r, "Neighborhood"),
                    r.IsDBNull(r.GetOrdinal("EstimatedTime")) ? null : DbRows.Text(r, "EstimatedTime"),
                    DbRows.Text(r, "StudentNumber"), DbRows.Text(r, "StudentName"),
                    r.IsDBNull(r.GetOrdinal("ClassName")) ? null : DbRows.Text(r, "ClassName"), null,
                    DbRows.Text(r, "Direction"),
                    r.IsDBNull(r.GetOrdinal("GuardianName")) ? null : DbRows.Text(r, "GuardianName"),
                    includePhones && !r.IsDBNull(r.GetOrdinal("Phone")) ? DbRows.Text(r, "Phone") : null));
            }
        }
        // The last group is emitted here because the loop only flushes on a change; with no rows,
        // no groups are returned.
        if (group != null) groups.Add(group with { Rows = rows });
        return new DriverSheet(yearName, includePhones, groups);
    }

    /// <summary>
    /// Holds the route and bus fields read by RouteInfoAsync, in its column order.
    /// </summary>
    private sealed record RouteInfo(int BusID, string Direction, bool IsActive, bool BusActive,
        decimal Fee, string Name, string BusCode);
}
