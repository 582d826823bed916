/*
 * Keeps the device_staff roster (one row per staff member per reader, with its own employee number
 * and an SD_Sync state) and the device_remote_staff_user mirror of what each reader reports.
 * Operator actions such as EnrollAsync, RemoveAsync, MarkStaffChangedAsync and
 * QueueReplacementRepushAsync only move SD_Sync to 'new', 'mediaPending' or 'deleting'.
 * DrainPendingAsync later walks those rows, talks to the reader through an
 * IAttendanceDeviceAdapter, and then sets each row 'synced' or deletes it. RefreshFromDeviceAsync
 * reads the reader's user list back into the mirror, and the status queries join both tables.
 * Direct card, face and fingerprint operations go through WithEnrolledAsync, which pushes the user
 * first when the row is not synced; captures are also serialised per reader by a static gate.
 */
using System.Collections.Concurrent;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Pushes Staff rows to a reader and keeps the per-device mapping. A staff
/// member carries one row per device they are enrolled on, each with its own
/// employee-no; the sync state column records how far that person has got on
/// that reader.
/// </summary>
public sealed class DeviceEnrollmentService
{
    /// <summary>
    /// Source of every connection. Each public method opens its own, and helpers such as
    /// UpdateRowAsync and EnsureCardFreeAsync open another one beside the caller's.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Opens the adapter for a device id and records device-level errors.
    /// </summary>
    private readonly DeviceRegistryService _registry;
    private readonly StaffFileStore _files;

    public DeviceEnrollmentService(MelroliaConnectionFactory db, DeviceRegistryService registry,
        StaffFileStore? files = null)
    {
        _db = db;
        _registry = registry;
        // Without an injected store, a default StaffFileStore is built, so face files are still
        // read and written.
        _files = files ?? new StaffFileStore();
    }

    /// <summary>
    /// Marks an already-enrolled reader as recording everyone again. Use this when
    /// an operator has replaced the device and confirmed the credentials and
    /// connectivity. The reader itself is not asked for its inventory.
    /// </summary>
    public async Task<(int Staff, int Cards, int Faces, int FacesMissing,
        int FingerStaff)> QueueReplacementRepushAsync(int deviceId)
    {
        // EnsureDeviceAsync throws before any row changes when the device is unknown or its
        // D_Driver is below 1.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureDeviceAsync(conn, deviceId);

        var rows = new List<(int SdId, int StaffId, bool HasCard, bool HasPhoto,
            int FingerCount, string? Photo)>();
        // The rows are buffered into a list first because the same connection runs the updates
        // below, and it can run only one command at a time.
        await using (var q = conn.CreateCommand(
            "SELECT ds.SD_Id, ds.SD_Staff, s.STF_CardCode, s.STF_Photo, s.STF_FingerCount, s.PhotoPath "
            + "FROM device_staff ds JOIN staff s ON s.STF_Id=ds.SD_Staff WHERE ds.SD_Device=@d"))
        {
            q.Parameters.AddWithValue("@d", deviceId);
            await using var r = await q.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // HasCard needs a non-null, non-empty STF_CardCode. HasPhoto is set when STF_Photo
                // is non-zero or a PhotoPath exists, so it records that a face is expected, not
                // that one is on file.
                rows.Add((r.Int("SD_Id"), r.Int("SD_Staff"),
                    !r.IsDBNull(2) && r.Text("STF_CardCode").Length > 0,
                    r.Int("STF_Photo") != 0 || !r.IsDBNull(5), r.Int("STF_FingerCount"),
                    r.TextOrNull("PhotoPath")));
            }
        }

        // Every roster row of the device is first reset to 'new', with its synced time and error
        // cleared; the loop then moves each row on to 'mediaPending'.
        await ExecAsync(conn,
            "UPDATE device_staff SET SD_Sync='new', SD_SyncedAt=NULL, SD_SyncError=NULL WHERE SD_Device=@d",
            ("@d", deviceId));
        int cards = 0, faces = 0, facesMissing = 0, fingerStaff = 0;
        foreach (var row in rows)
        {
            // Whether a face can be re-pushed depends on a stored device face file, not on the
            // staff photo columns. Example: HasPhoto true but no file gives facesMissing 1 and
            // faces 0 for that row.
            bool hasFace = await _files.LoadDeviceFaceAsync(row.StaffId, row.Photo) is not null;
            if (row.HasPhoto && !hasFace) facesMissing++;
            if (hasFace) faces++;
            if (row.HasCard) cards++;
            if (row.FingerCount > 0) fingerStaff++;
            // The push flags are cleared so that DrainPendingAsync refills SD_PushCards and
            // SD_PushHasFace from what actually reaches the new reader.
            await ExecAsync(conn,
                "UPDATE device_staff SET SD_Sync='mediaPending', SD_SyncError=NULL, "
                + "SD_PushCards=0, SD_PushHasFace=NULL WHERE SD_Id=@id",
                ("@m", (row.HasCard ? 1 : 0) | (hasFace ? 2 : 0)), ("@id", row.SdId));
        }
        // The counts describe what the database and the file store expect; the reader is not
        // contacted here.
        return (rows.Count, cards, faces, facesMissing, fingerStaff);
    }

    /// <summary>
    /// What this device thinks it holds: one row per Staff enrolled on it,
    /// with its sync state and the reader's user record where one was read
    /// (null = nothing on the reader under that employee number).
    /// </summary>
    public async Task<List<StaffDeviceStatus>> GetStaffStatusAsync(int deviceId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Each roster row is joined to mirror records that are either linked to the same staff
        // member or unlinked but carry the same employee number. One roster row can therefore
        // yield several result rows, ordered by RSD_Id, and rows without a mirror match still
        // appear. The boolean sort key puts 'deleting' rows after all others, then sorts by name.
        await using var cmd = conn.CreateCommand(
            "SELECT ds.SD_Id, ds.SD_Staff, ds.SD_Sync, ds.SD_SyncError, ds.SD_SyncedAt, "
            + "  ds.SD_EmployeeNo, ds.RSD_UserType, ds.SD_PushCards, ds.SD_PushHasFace, ds.SD_CardNo, ds.SD_AttendanceCode, "
            + "  s.STF_FullName, st.TR_Name, s.STF_Finger, s.STF_Photo, s.StaffCode, s.StaffType, s.STF_Status, s.JobTitle, s.PhotoPath, "
            + "  rsu.RSD_Id, rsu.RSD_Employee, rsu.RSD_Name, rsu.RSD_HasFace, rsu.RSD_FingerCount, rsu.RSD_CardCount, "
            + "  rsu.RSD_Enabled, rsu.RSD_SeenAt, rsu.RSD_Status, rsu.RSD_Error "
            + "FROM device_staff ds "
            + "JOIN staff s ON s.STF_Id = ds.SD_Staff "
            + "JOIN roles st ON st.TR_Id = s.STF_Job "
            + "LEFT JOIN device_remote_staff_user rsu ON rsu.RSD_Device = ds.SD_Device "
            + "  AND (rsu.RSD_Staff = ds.SD_Staff OR rsu.RSD_Staff IS NULL AND rsu.RSD_Employee = ds.SD_EmployeeNo) "
            + "WHERE ds.SD_Device = @d "
            + "ORDER BY (ds.SD_Sync = 'deleting'), s.STF_FullName, rsu.RSD_Id");
        cmd.Parameters.AddWithValue("@d", deviceId);
        var list = new List<StaffDeviceStatus>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // The reader-side fields (face, finger and card counts, enabled) come from the joined
            // mirror record. The staff id repeats when several records match.
            list.Add(new StaffDeviceStatus(
                r.Int("SD_Staff"), r.Text("StaffCode"), r.Text("STF_FullName"),
                r.Text("StaffType"), r.Text("STF_Status"),
                r.TextOrNull("JobTitle"), r.TextOrNull("PhotoPath"),
                r.TextOrNull("SD_EmployeeNo"), r.TextOrNull("SD_Sync"), r.TextOrNull("SD_SyncError"),
                r.Date("SD_SyncedAt"), r.Int("RSD_HasFace") != 0,
                r.Int("RSD_FingerCount"), r.Int("RSD_CardCount"),
                r.TextOrNull("SD_CardNo"), r.Int("RSD_Enabled") != 0));
        }
        return list;
    }

    /// <summary>
    /// People this device reports under employee numbers that no roster row of
    /// this device claims.
    /// </summary>
    public async Task<List<DeviceOnlyUser>> GetDeviceOnlyUsersAsync(int deviceId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Only unlinked mirror records count, and only when no roster row of this device uses that
        // employee number, whatever that row's sync state.
        await using var cmd = conn.CreateCommand(
            "SELECT rsu.RSD_Employee, rsu.RSD_Name, rsu.RSD_HasFace, rsu.RSD_FingerCount, rsu.RSD_CardCount "
            + "FROM device_remote_staff_user rsu "
            + "WHERE rsu.RSD_Device = @d AND rsu.RSD_Staff IS NULL AND rsu.RSD_Employee NOT IN "
            + "  (SELECT SD_EmployeeNo FROM device_staff WHERE SD_Device = @d) "
            + "ORDER BY rsu.RSD_Employee");
        cmd.Parameters.AddWithValue("@d", deviceId);
        var list = new List<DeviceOnlyUser>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new DeviceOnlyUser(r.Text("RSD_Employee"), r.TextOrNull("RSD_Name"),
                r.Int("RSD_HasFace") != 0, r.Int("RSD_FingerCount"), r.Int("RSD_CardCount")));
        }
        return list;
    }

    /// <summary>
    /// Enrolls staff on this device (marks them 'new' for the push job).
    /// Staff who have left are skipped.
    /// Returns how many rows were queued.
    /// </summary>
    public async Task<int> EnrollAsync(int deviceId, IReadOnlyCollection<int> staffIds, int? userId)
    {
        // Throws before queuing anything when the device is unknown or inactive.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await EnsureDeviceAsync(conn, deviceId);

        int queued = 0;
        // Sequential awaits: one connection can only run one command at a time.
        foreach (var staffId in staffIds.Distinct())
        {
            string? status;
            // A missing staff row reads as a null status and is skipped like a staff member who
            // has left; such ids are not counted.
            await using (var staffCmd = conn.CreateCommand("SELECT STF_Status FROM staff WHERE STF_Id=@s"))
            {
                staffCmd.Parameters.AddWithValue("@s", staffId);
                status = await staffCmd.ExecuteScalarAsync() as string;
            }
            if (status is null || status == AttendanceWorkflowService.Left)
            {
                continue;
            }

            // An existing roster row is re-queued in place. It keeps its employee number and card,
            // but its error and push flags are cleared.
            await using (var cmd = conn.CreateCommand(
                "UPDATE device_staff SET SD_Sync = 'new', SD_SyncError = NULL, "
                + "  SD_PushCards = 0, SD_PushHasFace = NULL "
                + "WHERE SD_Device = @d AND SD_Staff = @s"))
            {
                cmd.Parameters.AddWithValue("@d", deviceId);
                cmd.Parameters.AddWithValue("@s", staffId);
                if (await cmd.ExecuteNonQueryAsync() > 0)
                {
                    queued++;
                    continue;
                }
            }

            // A new row takes the staff id as its employee number, or the
            // offset one when that number is already taken on this device.
            foreach (var emp in new[] { staffId.ToString(), (900000 + staffId).ToString() })
            {
                // INSERT IGNORE reports zero affected rows when the row is ignored, which sends
                // the loop on to the offset number. Example: staff 42 tries "42" and then
                // "900042"; if both are ignored, the id is not counted and no row is added.
                await using var ins = conn.CreateCommand(
                    "INSERT IGNORE INTO device_staff (SD_Device, SD_Staff, SD_EmployeeNo, SD_Sync, SD_User) "
                    + "VALUES (@d, @s, @e, 'new', @u)");
                ins.Parameters.AddWithValue("@d", deviceId);
                ins.Parameters.AddWithValue("@e", emp);
                ins.Parameters.AddWithValue("@s", staffId);
                ins.Parameters.AddWithValue("@u", userId);
                if (await ins.ExecuteNonQueryAsync() > 0)
                {
                    queued++;
                    break;
                }
            }
        }
        // Counts re-queued rows and newly inserted rows together.
        return queued;
    }

    /// <summary>
    /// Stops a Staff at this device: their rows are marked 'deleting' so the
    /// reader user is removed on the next pass.
    /// </summary>
    public async Task<int> RemoveAsync(int deviceId, IReadOnlyCollection<int> staffIds)
    {
        // An empty list returns 0 without opening a connection, which also keeps the IN list below
        // from being empty.
        if (staffIds.Count == 0)
        {
            return 0;
        }
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The int ids are joined straight into the IN list after duplicates are removed. Rows are
        // only marked here; DrainPendingAsync later deletes the reader user and the roster row.
        await using var cmd = conn.CreateCommand(
            "UPDATE device_staff SET SD_Sync='deleting', SD_SyncError=NULL "
            + "WHERE SD_Device=@d AND SD_Staff IN (" + string.Join(",", staffIds.Distinct()) + ")");
        cmd.Parameters.AddWithValue("@d", deviceId);
        // Returns the row count reported by the update, which can be lower than the number of ids
        // when some are not enrolled on this device.
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Called when a Staff's credential inputs change (finger captured,
    /// photo replaced): everywhere they are enrolled must re-push, or be
    /// removed when the staff member is being deleted.
    /// </summary>
    public static async Task MarkStaffChangedAsync(System.Data.Common.DbConnection conn,
        System.Data.Common.DbTransaction? tx, int staffId, bool deleting)
    {
        // Runs on the caller's connection and transaction, across every device. With deleting
        // false, each row of this staff member not already 'deleting' becomes 'new'. With deleting
        // true, each row becomes 'deleting', and rows already 'deleting' are touched only when
        // they carry an error, which is then cleared.
        await using var cmd = conn.CreateCommand(
            $"UPDATE device_staff SET SD_Sync = '{(deleting ? "deleting" : "new")}', SD_SyncError = NULL "
            + $"WHERE SD_Staff = @s AND (SD_Sync <> 'deleting'{(deleting ? " OR SD_SyncError IS NOT NULL" : "")})", tx);
        cmd.Parameters.AddWithValue("@s", staffId);
        await cmd.ExecuteNonQueryAsync();
    }

    // device_id -> gate for the capture in flight on that reader: while one
    // capture is out, a second one is refused.
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> CaptureGates = new();

    /// <summary>
    /// Writes the card (bit 1 of media) and the face (bit 2) for one roster row and records the
    /// outcome on that row by SD_Id. Timeout, Unreachable and ProtocolError failures are collected
    /// rather than thrown, so one failed medium does not stop the other; any other DeviceException
    /// propagates to the caller.
    /// </summary>
    private async Task RepushMediaAsync(System.Data.Common.DbConnection conn, IAttendanceDeviceAdapter adapter,
        int rowId, int staffId, string emp, int media, string cardNo, string photo, CancellationToken ct)
    {
        var errors = new List<string>();
        // Each flag stays null unless its write succeeded, so SD_PushCards and SD_PushHasFace read
        // null both for skipped media and for failed ones.
        int? cardCount = null, hasFace = null;
        // Bit 1 with an empty card code writes nothing and adds no error.
        if ((media & 1) != 0 && !string.IsNullOrEmpty(cardNo))
        {
            try { await adapter.SetCardAsync(emp, cardNo, ct); cardCount = 1; }
            catch (DeviceException ex) when (ex.Kind is DeviceErrorKind.Timeout
                or DeviceErrorKind.Unreachable or DeviceErrorKind.ProtocolError)
            { errors.Add("کارت: " + ex.Message); }
        }
        if ((media & 2) != 0)
        {
            var jpeg = await _files.LoadDeviceFaceAsync(staffId, photo);
            // Without a stored device face file there is nothing to upload, so the row gets a
            // fixed message instead of an upload attempt.
            if (jpeg is null)
            {
                errors.Add("عکس دستگاه نمونهٔ قبلی در فایل ماندگار نیست؛ باید از طریق پل کامپیوتر مدیر بازدید دوباره پخش شود.");
            }
            else
            {
                try { await adapter.UploadFaceAsync(emp, jpeg, ct); hasFace = 1; }
                catch (DeviceException ex) when (ex.Kind is DeviceErrorKind.Timeout
                    or DeviceErrorKind.Unreachable or DeviceErrorKind.ProtocolError)
                { errors.Add("عکس: " + ex.Message); }
            }
        }
        // Example: when both media fail, the card message and the photo message are joined by " |
        // ". When nothing fails, a NULL error is written, which clears any earlier one.
        string? err = errors.Count == 0 ? null : string.Join(" | ", errors);
        // The error is cut to its first 300 characters before it is stored.
        await ExecAsync(conn,
            "UPDATE device_staff SET SD_PushedAt=NOW(6), SD_SyncError=@e, SD_PushCards=@c, SD_PushHasFace=@h WHERE SD_Id=@id",
            ("@e", err is null ? null : err.Length > 300 ? err[..300] : err), ("@c", cardCount),
            ("@h", hasFace), ("@id", rowId));
    }

    /// <summary>
    /// The push job the device worker runs on each pass: roster rows marked 'new' are written to
    /// the reader as users (enabled while the staff member is working) with their card and face,
    /// 'mediaPending' rows (a replaced reader) get their user, card and face again, and 'deleting'
    /// rows are removed from the reader and from the roster. A row the reader refuses keeps its
    /// state with the error; an unreachable reader ends the pass. Returns how many rows still wait.
    /// </summary>
    public async Task<int> DrainPendingAsync(int deviceId, IAttendanceDeviceAdapter adapter, CancellationToken ct)
    {
        // The pending rows are read into a list first so that each row's reader calls and updates
        // can run on this connection afterwards.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync(ct);
        var rows = new List<(int Id, int StaffId, string Emp, string Sync, string? Card, string? Name, string? Status, string? Photo)>();
        // The staff join is LEFT so that roster rows whose staff record is gone still load. They
        // carry a null name, status and photo, and go to the delete branch.
        await using (var q = conn.CreateCommand(
            "SELECT ds.SD_Id, ds.SD_Staff, ds.SD_EmployeeNo, ds.SD_Sync, ds.SD_CardNo, s.STF_FullName, s.STF_Status, s.PhotoPath "
            + "FROM device_staff ds LEFT JOIN staff s ON s.STF_Id = ds.SD_Staff "
            + "WHERE ds.SD_Device = @d AND ds.SD_Sync IN ('new', 'mediaPending', 'deleting') ORDER BY ds.SD_Id"))
        {
            q.Parameters.AddWithValue("@d", deviceId);
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                rows.Add((r.Int("SD_Id"), r.Int("SD_Staff"), r.Text("SD_EmployeeNo"), r.Text("SD_Sync"), r.TextOrNull("SD_CardNo"),
                    r.TextOrNull("STF_FullName"), r.TextOrNull("STF_Status"), r.TextOrNull("PhotoPath")));
        }

        foreach (var row in rows)
        {
            try
            {
                // A row is removed from the reader when it is marked 'deleting', when its staff
                // record is missing, or when the staff member has left. The mirror record and the
                // roster row are deleted only after the reader call returns.
                if (row.Sync == "deleting" || row.Status is null || row.Status == AttendanceWorkflowService.Left)
                {
                    await adapter.DeleteUserAsync(row.Emp, ct);
                    await ExecAsync(conn, "DELETE FROM device_remote_staff_user WHERE RSD_Device=@d AND RSD_Employee=@e",
                        ("@d", deviceId), ("@e", row.Emp));
                    await ExecAsync(conn, "DELETE FROM device_staff WHERE SD_Id=@id", ("@id", row.Id));
                    continue;
                }
                // The user is enabled only while the staff status is Working, and the name falls
                // back to the employee number.
                if (row.Sync is "new" or "mediaPending")
                    await adapter.UpsertUserAsync(new DeviceUserSpec(row.Emp, row.Name ?? row.Emp,
                        row.Status == AttendanceWorkflowService.Working), ct);
                // The media bits follow RepushMediaAsync: 1 when a card code is recorded, 2 when a
                // device face file exists. Example: card "AB12" and no face file gives 1.
                var hasFace = await _files.LoadDeviceFaceAsync(row.StaffId, row.Photo) is not null;
                var media = (row.Card is null ? 0 : 1) | (hasFace ? 2 : 0);
                if (media != 0)
                    await RepushMediaAsync(conn, adapter, row.Id, row.StaffId, row.Emp, media, row.Card!, row.Photo!, ct);
                // The row becomes 'synced' even when RepushMediaAsync stored a media error, so
                // that message stays in SD_SyncError on a synced row.
                await ExecAsync(conn, "UPDATE device_staff SET SD_Sync='synced', SD_SyncedAt=NOW(6) WHERE SD_Id=@id", ("@id", row.Id));
            }
            catch (DeviceException ex) when (ex.Kind is not (DeviceErrorKind.Unreachable or DeviceErrorKind.AuthFailed or DeviceErrorKind.Locked))
            {
                // Other device errors leave the row in its pending state with the message (cut to
                // 300 characters), so the next pass retries it. Unreachable, AuthFailed and Locked
                // escape the filter and end the whole pass, leaving later rows untouched.
                await ExecAsync(conn, "UPDATE device_staff SET SD_SyncError=@e WHERE SD_Id=@id",
                    ("@e", ex.Message.Length > 300 ? ex.Message[..300] : ex.Message), ("@id", row.Id));
            }
        }

        // Counts every roster row of the device that is not 'synced', including rows that failed
        // this pass and rows in states this job does not select.
        await using var left = conn.CreateCommand("SELECT COUNT(*) FROM device_staff WHERE SD_Device=@d AND SD_Sync <> 'synced'");
        left.Parameters.AddWithValue("@d", deviceId);
        return Convert.ToInt32(await left.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// Reads the users the device holds and matches each record to the roster
    /// row its employee-no belongs to.
    /// </summary>
    public async Task<(int Read, int Missing, int DeviceOnly)> RefreshFromDeviceAsync(int deviceId, CancellationToken ct)
    {
        // Only the adapter from the registry's tuple is used, and it is disposed once the users
        // are applied.
        IAttendanceDeviceAdapter adapter = (await _registry.OpenAdapterAsync(deviceId)).Item1;
        using (adapter)
        {
            var users = await adapter.ListUsersAsync(ct);
            return await ApplyDeviceUsersAsync(deviceId, users);
        }
    }

    private async Task<(int Read, int Missing, int DeviceOnly)> ApplyDeviceUsersAsync(
        int deviceId, IReadOnlyList<DeviceUserInfo> users)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Keyed by the reader's own employee number.
        var known = new Dictionary<string, (int Id, int? StaffId, string Sync)>(StringComparer.OrdinalIgnoreCase);
        // The snapshot holds each mirror record's id, its staff link and its RSD_UserType value,
        // which the missing pass below compares with 'deleting', 'read' and 'deviceOnly'. Keys
        // compare case-insensitively, so a later record whose employee number differs only in case
        // replaces the earlier one.
        await using (var q = conn.CreateCommand(
            "SELECT rsu.RSD_Employee, rsu.RSD_Id, rsu.RSD_Staff, rsu.RSD_UserType "
            + "FROM device_remote_staff_user rsu WHERE rsu.RSD_Device = @d"))
        {
            q.Parameters.AddWithValue("@d", deviceId);
            await using var r = await q.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                known[r.Text("RSD_Employee")] =
                    (r.Int("RSD_Id"), r.IsDBNull(2) ? null : r.Int("RSD_Staff"), r.Text("RSD_UserType"));
            }
        }

        // Holds the employee numbers seen in this read; after the loop it is used to find mirror
        // records the reader no longer reports.
        var onDevice = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int deviceOnly = 0;
        foreach (var u in users)
        {
            onDevice.Add(u.EmployeeNo);
            // Example of the link rule: if two non-deleting roster rows share employee "42" on
            // this device, the count is 2, the subquery yields NULL and COALESCE leaves the record
            // unlinked. With exactly one such row, the record takes that row's staff id. An
            // existing link is never replaced.
            if (known.TryGetValue(u.EmployeeNo, out var row))
            {
                // Update the record's telemetry; link it to Staff only where the
                // employee-no resolves to exactly one non-deleting row.
                await ExecAsync(conn,
                    "UPDATE device_remote_staff_user rsu SET RSD_HasFace = @face, RSD_FingerCount = @fc, "
                    + "  RSD_CardCount = @cards, RSD_Enabled = @en, RSD_Name = @nm, RSD_Status = 'read', "
                    + "  RSD_Error = NULL, RSD_SeenAt = NOW(6), "
                    + "  RSD_Staff = COALESCE(rsu.RSD_Staff, ("
                    + "    SELECT CAST(MIN(ds.SD_Staff) AS SIGNED) FROM device_staff ds "
                    + "    WHERE ds.SD_Device = @d AND ds.SD_EmployeeNo = rsu.RSD_Employee"
                    + "      AND ds.SD_Sync <> 'deleting' "
                    + "      AND (SELECT COUNT(*) FROM device_staff ds2 WHERE ds2.SD_Device = @d "
                    + "           AND ds2.SD_EmployeeNo = rsu.RSD_Employee AND ds2.SD_Sync <> 'deleting') = 1)) "
                    + "WHERE rsu.RSD_Id = @id",
                    ("@face", u.FaceCount > 0 ? 1 : 0), ("@fc", u.FingerCount), ("@cards", u.CardCount),
                    ("@en", u.Enabled ? 1 : 0), ("@nm", u.Name), ("@id", row.Id), ("@d", deviceId));
                // row.StaffId is the link read before this update, so a record linked by the
                // statement above still counts as device-only for this read.
                if (row.StaffId is null)
                {
                    deviceOnly++;
                }
            }
            else
            {
                // Unknown employee number: a record only the device holds.
                await ExecAsync(conn,
                    "INSERT INTO device_remote_staff_user (RSD_Device, RSD_Staff, RSD_Employee, RSD_Name, RSD_HasFace, "
                    + "  RSD_FingerCount, RSD_CardCount, RSD_Enabled, RSD_Status, RSD_SeenAt) "
                    + "VALUES (@d, NULL, @e, @n, @face, @fc, @cards, @en, 'read', NOW(6))",
                    ("@d", deviceId), ("@e", u.EmployeeNo), ("@n", u.Name),
                    ("@face", u.FaceCount > 0 ? 1 : 0), ("@fc", u.FingerCount), ("@cards", u.CardCount),
                    ("@en", u.Enabled ? 1 : 0));
                // New records start unlinked and are counted as device-only; this path does not
                // try to link them to a roster row.
                deviceOnly++;
            }
        }

        // Only records from the snapshot are checked, so records inserted in this call are never
        // marked missing.
        int missing = 0;
        foreach (var (emp, row) in known)
        {
            if (onDevice.Contains(emp))
            {
                continue;
            }
            // A record with the value 'deleting' that the reader no longer reports is deleted. A
            // 'read' or 'deviceOnly' record is marked 'missing' and counted. Any other value is
            // left as it is.
            if (row.Sync == "deleting")
            {
                await ExecAsync(conn, "DELETE FROM device_remote_staff_user WHERE RSD_Id = @id", ("@id", row.Id));
            }
            else if (row.Sync is "read" or "deviceOnly")
            {
                await ExecAsync(conn,
                    "UPDATE device_remote_staff_user SET RSD_Status = 'missing', RSD_SeenAt = NOW(6) WHERE RSD_Id = @id",
                    ("@id", row.Id));
                missing++;
            }
        }

        // Read is the length of the reader's list, including repeated employee numbers.
        return (users.Count, missing, deviceOnly);
    }

    /// <summary>
    /// Uploads a face photo to the reader for this Staff and saves it as
    /// their device face.
    /// </summary>
    public async Task UploadFaceAsync(int deviceId, int staffId, byte[] jpeg, CancellationToken ct)
    {
        // The device upload happens first. The push flag and the saved face file are updated only
        // when it succeeds, and the file save comes last.
        await WithEnrolledAsync(deviceId, staffId, ct, async (adapter, emp) =>
        {
            await adapter.UploadFaceAsync(emp, jpeg, ct);
            await UpdateRowAsync(deviceId, staffId, "SD_PushHasFace = 1", null);
            await _files.SaveDeviceFaceAsync(staffId, jpeg);
        });
    }

    /// <summary>Writes a card code (null clears it) and records it on the roster row.</summary>
    public async Task SetCardAsync(int deviceId, int staffId, string? cardNo, CancellationToken ct)
    {
        // Normalising before the reader is contacted means an invalid code throws
        // ArgumentException without opening the adapter.
        cardNo = NormalizeCard(cardNo);
        await WithEnrolledAsync(deviceId, staffId, ct, async (adapter, emp) =>
        {
            if (cardNo is not null)
            {
                // Clearing the card (null) skips the duplicate check.
                await EnsureCardFreeAsync(deviceId, staffId, cardNo);
            }
            await adapter.SetCardAsync(emp, cardNo, ct);
            // SD_CardNo is written only after the reader accepted the code; a null clears the
            // column.
            await UpdateRowAsync(deviceId, staffId, "SD_CardNo = @v", cardNo);
        });
    }

    /// <summary>
    /// Starts a fingerprint capture on the reader and records the finger
    /// number on success. Only one capture runs per reader at a time.
    /// </summary>
    public async Task CaptureFingerAsync(int deviceId, int staffId, int fingerNo, CancellationToken ct)
    {
        // The gate covers the whole enrolled operation, including the roster lookup and any user
        // push, not just the capture call.
        await OneCaptureAsync(deviceId, () => WithEnrolledAsync(deviceId, staffId, ct,
            async (adapter, emp) =>
            {
                await adapter.CaptureFingerprintAsync(emp, fingerNo, ct);
                await UpdateRowAsync(deviceId, staffId, "SD_Fingerprint = 1", fingerNo);
            }));
    }

    /// <summary>Asks the reader to capture a face, then uploads it like a picked photo.</summary>
    public async Task<byte[]> CaptureFaceFromDeviceAsync(int deviceId, int staffId, CancellationToken ct)
    {
        // jpeg is assigned inside the callback. On any failure the exception propagates, so the
        // array is returned only after a successful capture.
        byte[] jpeg = [];
        await OneCaptureAsync(deviceId, () => WithEnrolledAsync(deviceId, staffId, ct, async (adapter, emp) =>
        {
            jpeg = await adapter.CaptureFaceAsync(ct);
            // The captured image is uploaded back to the same reader under the user's employee
            // number, then saved as the device face, as UploadFaceAsync does.
            await adapter.UploadFaceAsync(emp, jpeg, ct);
            await UpdateRowAsync(deviceId, staffId, "SD_PushHasFace = 1", null);
            await _files.SaveDeviceFaceAsync(staffId, jpeg);
        }));
        return jpeg;
    }

    /// <summary>
    /// Reads a card in front of the reader and writes it as the user's card,
    /// recording it on the roster row.
    /// </summary>
    public async Task<string> CaptureCardFromDeviceAsync(int deviceId, int staffId, CancellationToken ct)
    {
        // card is returned only after the reader has accepted it and the roster row was updated.
        string card = "";
        await OneCaptureAsync(deviceId, () => WithEnrolledAsync(deviceId, staffId, ct, async (adapter, emp) =>
        {
            var read = await adapter.CaptureCardAsync(ct);
            // A blank read gives null and throws a Rejected DeviceException. A read that is too
            // long or not made of ASCII letters and digits throws ArgumentException from
            // NormalizeCard instead.
            card = NormalizeCard(read)
                ?? throw new DeviceException(DeviceErrorKind.Rejected,
                    "کارت عضویت (فرمت ۱۲ بایتی) شماره‌ای به دستگاه نمی‌فرستد؛ "
                    + "برای ثبت این فاب باید روی آن ID بزنید و دوباره بخوانید.");
            await EnsureCardFreeAsync(deviceId, staffId, card);
            await adapter.SetCardAsync(emp, card, ct);
            await UpdateRowAsync(deviceId, staffId, "SD_CardNo = @v", card);
        }));
        return card;
    }

    /// <summary>
    /// Blank input becomes null, meaning no card. Otherwise the trimmed code must be at most 32
    /// ASCII letters or digits. Example: " AB12 " returns "AB12", while "12-34" throws
    /// ArgumentException.
    /// </summary>
    private static string? NormalizeCard(string? cardNo)
    {
        cardNo = string.IsNullOrWhiteSpace(cardNo) ? null : cardNo.Trim();
        if (cardNo is not null && cardNo.Length > 32 || cardNo is not null && !cardNo.All(char.IsAsciiLetterOrDigit))
        {
            throw new ArgumentException("شماره کارت باید کوتاه و شامل حروف و عدد لاتین باشد.");
        }
        return cardNo;
    }

    /// <summary>
    /// Throws InvalidOperationException naming the first other staff member on this device who
    /// holds the same card. The same card on other devices, or on this staff member's own row, is
    /// allowed.
    /// </summary>
    private async Task EnsureCardFreeAsync(int deviceId, int staffId, string cardNo)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "SELECT STF_FullName FROM device_staff JOIN staff ON staff.STF_Id=device_staff.SD_Staff "
            + "WHERE SD_Device=@d AND SD_CardNo=@c AND SD_Staff<>@s LIMIT 1");
        cmd.Parameters.AddWithValue("@d", deviceId);
        cmd.Parameters.AddWithValue("@c", cardNo);
        cmd.Parameters.AddWithValue("@s", staffId);
        if (await cmd.ExecuteScalarAsync() is string owner)
        {
            throw new InvalidOperationException($"کارت «{cardNo}» در این دستگاه از قبل با «{owner}» تعریف شده؛ ابتدا او را از این دستگاه بردارید یا کارت را کنار بگذارید.");
        }
    }

    /// <summary>
    /// The mutate-device-then-update-DB-row pattern every operation here shares.
    /// </summary>
    private async Task UpdateRowAsync(int deviceId, int staffId, string set, object? value = null)
    {
        // The SET fragment is concatenated into the SQL; every caller in this class passes a
        // literal fragment. @v is always bound and is used only by fragments that reference it.
        // The update runs on a fresh connection, outside any connection the caller holds.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await ExecAsync(conn, "UPDATE device_staff SET " + set + " WHERE SD_Device=@d AND SD_Staff=@s",
            ("@v", value), ("@d", deviceId), ("@s", staffId));
    }

    /// <summary>
    /// Throws InvalidOperationException when no device row has this id with a D_Driver of at least
    /// 1. It runs on the caller's open connection.
    /// </summary>
    private static async Task EnsureDeviceAsync(System.Data.Common.DbConnection conn, int deviceId)
    {
        await using var cmd = conn.CreateCommand("SELECT D_Id FROM devices WHERE D_Id = @d AND D_Driver >= 1");
        cmd.Parameters.AddWithValue("@d", deviceId);
        if (await cmd.ExecuteScalarAsync() is null)
        {
            throw new InvalidOperationException("دستگاه ثبت‌نشده است یا فعالیت دستگاه قطع است.");
        }
    }

    /// <summary>
    /// Runs one capture behind the device's single-slot gate; a second capture
    /// while one is in flight is refused.
    /// </summary>
    private static async Task OneCaptureAsync(int deviceId, Func<Task> op)
    {
        // A gate is created on first use for each device id. Because the dictionary is static, the
        // gates are shared by all instances in the process.
        var gate = CaptureGates.GetOrAdd(deviceId, _ => new SemaphoreSlim(1, 1));
        // A zero timeout makes WaitAsync return false at once instead of queuing, so a second
        // capture fails immediately with InvalidOperationException.
        if (!await gate.WaitAsync(0))
        {
            throw new InvalidOperationException("دستگاه در حال انجام یک ثبت دیگر است؛ پس از پایان آن دوباره امتحان کنید.");
        }
        try
        {
            await op();
        }
        finally
        {
            // Release runs in finally so that a failed or cancelled capture still frees the reader
            // for the next one.
            gate.Release();
        }
    }

    /// <summary>
    /// Resolves this staff member's roster row on this device, refuses staff who have left and rows
    /// being deleted, and makes sure the reader holds the user. It then runs op with the open
    /// adapter and the employee number. Each failed check throws InvalidOperationException before
    /// the reader is contacted.
    /// </summary>
    private async Task WithEnrolledAsync(int deviceId, int staffId, CancellationToken ct,
        Func<IAttendanceDeviceAdapter, string, Task> op)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync(ct);
        string? emp = null, sync = null;
        string? name = null, status = null;
        bool known = false;
        // The LEFT JOIN sets known when a mirror record with the same employee number exists;
        // known is then passed to UpsertUserAsync.
        await using (var q = conn.CreateCommand(
            "SELECT ds.SD_EmployeeNo, ds.SD_Sync, s.STF_FullName, s.STF_Status, rsu.RSD_Id "
            + "FROM device_staff ds JOIN staff s ON s.STF_Id = ds.SD_Staff "
            + "LEFT JOIN device_remote_staff_user rsu ON rsu.RSD_Device = ds.SD_Device "
            + "  AND rsu.RSD_Employee = ds.SD_EmployeeNo "
            + "WHERE ds.SD_Device = @d AND ds.SD_Staff = @s"))
        {
            q.Parameters.AddWithValue("@d", deviceId);
            q.Parameters.AddWithValue("@s", staffId);
            await using var r = await q.ExecuteReaderAsync(ct);
            // A missing roster row throws here, while a row with a null employee number goes on to
            // the enrol branch below.
            if (!await r.ReadAsync(ct))
            {
                throw new InvalidOperationException("این شخص در این دستگاه ثبت نشده است.");
            }
            emp = r.TextOrNull("SD_EmployeeNo");
            sync = r.TextOrNull("SD_Sync");
            name = r.Text("STF_FullName");
            status = r.Text("STF_Status");
            known = !r.IsDBNull(4);
        }
        if (status == AttendanceWorkflowService.Left)
        {
            throw new InvalidOperationException("این شخص کارکنان جاری نیست؛ ابتدا به فعالیت بازگردانیده شود.");
        }

        // No roster row yet: enroll them now.
        if (emp is null)
        {
            // EnrollAsync opens its own connection. The employee number is then re-read here, and
            // a missing one throws.
            await EnrollAsync(deviceId, new[] { staffId }, null);
            await using var q2 = conn.CreateCommand("SELECT SD_EmployeeNo FROM device_staff WHERE SD_Device=@d AND SD_Staff=@s");
            q2.Parameters.AddWithValue("@d", deviceId);
            q2.Parameters.AddWithValue("@s", staffId);
            emp = await q2.ExecuteScalarAsync(ct) as string ?? throw new InvalidOperationException("شماره شخص نامشخص است.");
            sync = "new";
        }
        if (sync == "deleting")
        {
            throw new InvalidOperationException("این شخص در حال حذف از دستگاه است؛ پس از تکمیل حذف دوباره اقدام کنید.");
        }

        // The adapter is disposed when the using block ends, after op has finished or thrown.
        IAttendanceDeviceAdapter adapter = (await _registry.OpenAdapterAsync(deviceId)).Item1;
        using (adapter)
        {
            try
            {
                // A row that is not synced yet may have no device record for
                // face or card commands to target — push the user first.
                if (sync != "synced")
                {
                    // The user is enabled only while the staff status is Working.
                    bool enabled = status == AttendanceWorkflowService.Working;
                    await adapter.UpsertUserAsync(new DeviceUserSpec(emp, name ?? emp, enabled, known), ct);
                    // The multi-table update marks the roster row synced. Where a mirror record
                    // with the same employee number exists, it also refreshes that record's name
                    // and enabled flag; otherwise only the roster row changes.
                    await ExecAsync(conn,
                        "UPDATE device_staff ds LEFT JOIN device_remote_staff_user rsu ON rsu.RSD_Device = ds.SD_Device "
                        + "  AND rsu.RSD_Employee = ds.SD_EmployeeNo "
                        + "SET ds.SD_Sync='synced', ds.SD_SyncedAt=NOW(6), ds.SD_SyncError=NULL, "
                        + "  rsu.RSD_Name=@nm, rsu.RSD_Enabled=@en "
                        + "WHERE ds.SD_Device=@d AND ds.SD_Staff=@s",
                        ("@nm", name), ("@en", enabled ? 1 : 0), ("@d", deviceId), ("@s", staffId));
                }
                // op runs only once the user has just been pushed to the reader or the row was
                // already synced.
                await op(adapter, emp);
            }
            catch (DeviceException ex) when (ex.BlocksCredentials)
            {
                // Errors that block credentials are recorded on the device with authBlocked set,
                // then rethrown unchanged.
                await _registry.SetErrorAsync(deviceId, ex.Message, authBlocked: true);
                throw;
            }
        }
    }

    /// <summary>
    /// Binds each name/value pair as given, including names the SQL does not use, and runs the
    /// statement for its side effect; the row count is discarded.
    /// </summary>
    private static async Task ExecAsync(System.Data.Common.DbConnection conn, string sql,
        params (string Name, object? Value)[] args)
    {
        await using var cmd = conn.CreateCommand(sql);
        foreach (var (name, value) in args)
        {
            cmd.Parameters.AddWithValue(name, value);
        }
        await cmd.ExecuteNonQueryAsync();
    }
}
