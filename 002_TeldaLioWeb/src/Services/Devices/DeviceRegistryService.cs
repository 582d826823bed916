/*
 * Keeps the register of attendance devices in the sch_devices table and turns a stored device into
 * a hardware adapter. Every async public method opens its own connection from the factory; the
 * private GetAsync and EnsureEndpointFreeAsync take the caller's open connection so lookups and
 * checks share it. CreateAsync and UpdateAsync run the request through Validate, which trims and
 * range-checks input, and then through Bind, which sets the parameters both statements share.
 * Passwords are encrypted by the secret protector before they are written and decrypted only in
 * LoadConnectionAsync. The remaining methods record runtime state: device identity, last-seen
 * time, errors, the auth-blocked flag and the event cursor.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Devices.Hikvision;

namespace TeldaLio.Web.Services.Devices;

/// <summary>ثبت دستگاه‌های حضور و غیاب (جدول <c>sch_devices</c>) + ساخت کلاینت سخت‌افزار.</summary>
public sealed partial class DeviceRegistryService
{
    /// <summary>
    /// Connection source; every operation creates and disposes its own connection from it.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Encrypts device passwords on write and decrypts them in LoadConnectionAsync.
    /// </summary>
    private readonly DeviceSecretProtector _secrets;

    /// <summary>
    /// Shared column list with no WHERE clause, so GetAsync appends its own filter; Read looks
    /// columns up by name, so it does not depend on the order here.
    /// </summary>
    private const string SelectSql = """
SELECT DeviceID, DeviceName, Location, Vendor, Host, Port, UseHttps, UserName, PasswordEnc, Model, SerialNo,
       Firmware, MacAddress, IsEnabled, AutoSyncClock, PollMinutes, AcceptMinors, LastSeenAt, LastEventTime,
       LastSyncAt, LastError, LastErrorAt, AuthBlocked, Notes, CreatedAt, ModifiedAt
FROM sch_devices
""";

    public DeviceRegistryService(MelroliaConnectionFactory db, DeviceSecretProtector secrets)
    {
        _db = db;
        _secrets = secrets;
    }

    /// <summary>آدرس: نام میزبان ساده یا IP — بدون فاصله.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9](?:[A-Za-z0-9.\-]{0,98}[A-Za-z0-9])?$")]
    private static partial System.Text.RegularExpressions.Regex HostPattern();

    public static bool IsValidHost(string? host) => !string.IsNullOrWhiteSpace(host) && HostPattern().IsMatch(host.Trim());

    public async Task<List<DeviceRow>> ListAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(SelectSql);
        var list = new List<DeviceRow>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Read(r));
        return list;
    }

    public async Task<DeviceRow?> GetAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        return await GetAsync(conn, id);
    }

    /// <summary>
    /// Shared by GetAsync(int), UpdateAsync and LoadConnectionAsync on an already open connection;
    /// returns null when no row has this id.
    /// </summary>
    private static async Task<DeviceRow?> GetAsync(DbConnection conn, int id)
    {
        await using var cmd = conn.CreateCommand(SelectSql + " WHERE DeviceID=@id");
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Read(r) : null;
    }

    public async Task<int> CreateAsync(SaveDeviceRequest req, int userId)
    {
        var v = Validate(req, requirePassword: true);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Checks the trimmed host, the same text that gets stored, against every existing device.
        await EnsureEndpointFreeAsync(conn, v.Host, req.Port, null);
        await using var cmd = conn.CreateCommand("""
INSERT INTO sch_devices
    (DeviceName, Location, Vendor, Host, Port, UseHttps, UserName, PasswordEnc, IsEnabled, AutoSyncClock,
     PollMinutes, AcceptMinors, Notes, CreatedBy, CreatedAt, ModifiedBy, ModifiedAt)
VALUES
    (@name, @location, 'Hikvision', @host, @port, @https, @user, @pass, @en, @clock, @poll, @accept, @notes,
     @by, NOW(), @by, NOW());
SELECT LAST_INSERT_ID();
""");
        Bind(cmd, req, v);
        // The null-forgiving operator holds because Validate with requirePassword true rejects a
        // null or empty password.
        cmd.Parameters.AddWithValue("@pass", _secrets.Protect(req.Password!));
        cmd.Parameters.AddWithValue("@by", userId);
        var id = await cmd.ExecuteScalarAsync();
        // The type LAST_INSERT_ID returns depends on the provider, so it is converted to int here.
        return Convert.ToInt32(id);
    }

    public async Task UpdateAsync(int id, SaveDeviceRequest req, int userId)
    {
        var v = Validate(req, requirePassword: false);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Throws before any write when the id does not exist, and the old row feeds the change
        // checks below.
        var old = await GetAsync(conn, id) ?? throw new InvalidOperationException("دستگاه یافت نشد.");
        // Passing this device's id excludes it from the check, so saving without changing the
        // address does not clash with itself.
        await EnsureEndpointFreeAsync(conn, v.Host, req.Port, id);

        // آدرس یا اعتبارنامه عوض شد → هویت قبلی (مدل/سریال…) دیگر تضمینی نیست.
        var endpointChanged = !old.Host.Equals(v.Host, StringComparison.OrdinalIgnoreCase) || old.Port != req.Port;
        // An empty or null password in an update means "keep the stored one", so PasswordEnc is
        // only overwritten when a new one is supplied.
        var passwordChanged = !string.IsNullOrEmpty(req.Password);
        // Only fixed SQL fragments are concatenated; all values go through parameters. A new
        // password or a user name differing by ordinal comparison clears AuthBlocked and the last
        // error. Host is compared ignoring case, so changing "CAM1" to "cam1" on the same port
        // keeps Model, SerialNo, Firmware and MacAddress.
        await using var cmd = conn.CreateCommand(
            "UPDATE sch_devices SET DeviceName=@name, Location=@location, Vendor='Hikvision', Host=@host, Port=@port, " +
            "UseHttps=@https, UserName=@user" +
            (passwordChanged ? ", PasswordEnc=@pass" : "") +
            ((passwordChanged || !old.UserName.Equals(v.UserName, StringComparison.Ordinal))
                ? ", AuthBlocked=0, LastError=NULL, LastErrorAt=NULL"
                : "") +
            (endpointChanged ? ", Model=NULL, SerialNo=NULL, Firmware=NULL, MacAddress=NULL" : "") +
            ", IsEnabled=@en, AutoSyncClock=@clock, PollMinutes=@poll, AcceptMinors=@accept, Notes=@notes, " +
            "ModifiedBy=@by, ModifiedAt=NOW() WHERE DeviceID=@id");
        Bind(cmd, req, v);
        if (passwordChanged)
            cmd.Parameters.AddWithValue("@pass", _secrets.Protect(req.Password!));
        cmd.Parameters.AddWithValue("@by", userId);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("DELETE FROM sch_devices WHERE DeviceID=@id");
        cmd.Parameters.AddWithValue("@id", id);
        // Zero affected rows means no device had this id, reported as not found.
        if (await cmd.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException("دستگاه یافت نشد.");
    }

    /// <summary>
    /// Overwrites the four identity columns. The affected-row count is not checked, so an unknown
    /// id changes nothing and raises no error.
    /// </summary>
    public async Task SaveIdentityAsync(int id, DeviceIdentity identity)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "UPDATE sch_devices SET Model=@model, SerialNo=@serial, Firmware=@fw, MacAddress=@mac WHERE DeviceID=@id");
        cmd.Parameters.AddWithValue("@model", identity.Model);
        cmd.Parameters.AddWithValue("@serial", identity.SerialNo);
        cmd.Parameters.AddWithValue("@fw", identity.Firmware);
        cmd.Parameters.AddWithValue("@mac", identity.MacAddress);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task TouchAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Uses the database clock, not the application server's.
        await using var cmd = conn.CreateCommand("UPDATE sch_devices SET LastSeenAt=NOW() WHERE DeviceID=@id");
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Records the latest error. AuthBlocked is only ever set to 1 here; UpdateAsync, on a
    /// credential change, and ResetIdentityAsync are what clear it.
    /// </summary>
    public async Task SetErrorAsync(int id, string message, bool authBlocked)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "UPDATE sch_devices SET LastError=@err, LastErrorAt=NOW()" + (authBlocked ? ", AuthBlocked=1" : "") +
            " WHERE DeviceID=@id");
        // Caps the stored text at 500 characters; a 620-character message keeps its first 500.
        cmd.Parameters.AddWithValue("@err", message.Length > 500 ? message[..500] : message);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>پاک‌سازی علامت خطا و هویت دستگاه (مثلاً بعد از تعویض دستگاه فیزیکی پشت همان آدرس).</summary>
    public async Task ResetIdentityAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "UPDATE sch_devices SET Model=NULL, SerialNo=NULL, Firmware=NULL, MacAddress=NULL, AuthBlocked=0, " +
            "LastError=NULL, LastErrorAt=NULL WHERE DeviceID=@id");
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task RewindAsync(int id, DateTime from)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(
            "UPDATE sch_devices SET LastEventTime=@t WHERE DeviceID=@id");
        // Only the date part is stored, so a time of 14:30 becomes midnight of the same day.
        cmd.Parameters.AddWithValue("@t", from.Date);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>اطلاعات اتصال + ردیف دستگاه برای ساخت کلاینت.</summary>
    public async Task<(DeviceConnection? Cn, DeviceRow? Row, string? Error)> LoadConnectionAsync(int id)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        string? enc;
        // PasswordEnc is read separately because DeviceRow carries only whether a password is set,
        // not its encrypted value.
        await using (var cmd = conn.CreateCommand("SELECT PasswordEnc FROM sch_devices WHERE DeviceID=@id"))
        {
            cmd.Parameters.AddWithValue("@id", id);
            // The "as string" cast yields null both for a NULL column and for a missing row.
            enc = (await cmd.ExecuteScalarAsync()) as string;
        }

        var row = await GetAsync(conn, id);
        // A missing device returns no row at all, while an unreadable password below still returns
        // the row, so callers can tell the two cases apart without catching exceptions.
        if (row is null)
            return (null, null, "دستگاه یافت نشد.");
        var password = _secrets.TryUnprotect(enc);
        if (password is null)
            return (null, row, "گذرواژهٔ دستگاه نخوانا است — آن را دوباره ثبت کنید.");
        return (new DeviceConnection(row.DeviceID, row.Vendor, row.Host, row.Port, row.UseHttps, row.UserName, password),
                row, null);
    }

    /// <summary>عامل دستگاه متناظر با نوع ثبت‌شده.</summary>
    public async Task<(IAttendanceDeviceAdapter Adapter, DeviceRow Row)> OpenAdapterAsync(int id)
    {
        // Converts LoadConnectionAsync's error tuple into an exception.
        var (cn, row, error) = await LoadConnectionAsync(id);
        if (cn is null || row is null)
            throw new InvalidOperationException(error ?? "دستگاه یافت نشد.");
        // Checked before an adapter is built, so a device flagged by SetErrorAsync gets no adapter
        // until the flag is cleared.
        if (row.AuthBlocked)
            throw new InvalidOperationException("اعتبارنامهٔ دستگاه مردود است — آن را در بخش «دستگاه‌ها» به‌روزرسانی کنید.");
        return (CreateAdapter(cn), row);
    }

    /// <summary>
    /// The vendor string must match exactly and case-sensitively; "Hikvision" is the only vendor
    /// with an adapter.
    /// </summary>
    public static IAttendanceDeviceAdapter CreateAdapter(DeviceConnection cn) => cn.Vendor switch
    {
        "Hikvision" => new HikvisionIsapiAdapter(cn),
        _ => throw new InvalidOperationException("نوع دستگاه «" + cn.Vendor + "» پشتیبانی نمی‌شود."),
    };

    /// <summary>
    /// Checks run in order and the first failure throws ArgumentException: name 1 to 100 characters
    /// after trimming, host pattern, port 1 to 65535, user name 1 to 64 characters (one message for
    /// both ends), password at most 64 characters and never trimmed, polling interval 1 to 60
    /// minutes.
    /// </summary>
    private static Valid Validate(SaveDeviceRequest req, bool requirePassword)
    {
        var name = (req.DeviceName ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("نام دستگاه الزامی است.");
        if (name.Length > 100) throw new ArgumentException("نام دستگاه بیش از حد طولانی است.");

        var host = (req.Host ?? "").Trim();
        if (!HostPattern().IsMatch(host)) throw new ArgumentException("آدرس دستگاه نامعتبر است.");
        if (req.Port is < 1 or > 65535) throw new ArgumentException("شمارهٔ پورت نامعتبر است.");

        var user = (req.UserName ?? "").Trim();
        if (user.Length == 0 || user.Length > 64) throw new ArgumentException("نام کاربری دستگاه الزامی است.");
        if (requirePassword && string.IsNullOrEmpty(req.Password))
            throw new ArgumentException("گذرواژهٔ دستگاه الزامی است.");
        // Applied even when the password is optional, so an update cannot pass an over-long one.
        if (req.Password is { Length: > 64 }) throw new ArgumentException("گذرواژهٔ دستگاه بیش از حد طولانی است.");
        if (req.PollMinutes is < 1 or > 60) throw new ArgumentException("بازهٔ دریافت باید بین ۱ تا ۶۰ دقیقه باشد.");

        // Blank input stores NULL; otherwise the codes from ParseAccepted are sorted and joined
        // with commas, so entries typed in any order give the same stored string.
        string? accept = string.IsNullOrWhiteSpace(req.AcceptMinors)
            ? null
            : string.Join(",", HikvisionEventCodes.ParseAccepted(req.AcceptMinors).Order());
        return new Valid(name, host, user, req.PollMinutes, accept);
    }

    private static void Bind(DbCommand cmd, SaveDeviceRequest req, Valid v)
    {
        cmd.Parameters.AddWithValue("@name", v.Name);
        cmd.Parameters.AddWithValue("@location", string.IsNullOrWhiteSpace(req.Location) ? null : req.Location.Trim());
        cmd.Parameters.AddWithValue("@host", v.Host);
        cmd.Parameters.AddWithValue("@port", req.Port);
        // "!= false" treats null as true, so an omitted UseHttps, IsEnabled or AutoSyncClock is
        // stored as 1.
        cmd.Parameters.AddWithValue("@https", req.UseHttps != false ? 1 : 0);
        cmd.Parameters.AddWithValue("@user", v.UserName);
        cmd.Parameters.AddWithValue("@en", req.IsEnabled != false ? 1 : 0);
        cmd.Parameters.AddWithValue("@clock", req.AutoSyncClock != false ? 1 : 0);
        cmd.Parameters.AddWithValue("@poll", v.Poll);
        cmd.Parameters.AddWithValue("@accept", v.Accept);
        cmd.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim());
    }

    /// <summary>جلوگیری از دو دستگاه پشت یک آدرس (هم‌پوشانی سرویس‌ها).</summary>
    private static async Task EnsureEndpointFreeAsync(DbConnection conn, string host, int port, int? exceptId)
    {
        // A null exceptId becomes 0, which excludes no device when no row has id 0. Host equality
        // follows the column's collation, and LIMIT 1 reports just one clashing device name.
        await using var cmd = conn.CreateCommand(
            "SELECT DeviceName FROM sch_devices WHERE Host=@host AND Port=@port AND DeviceID<>@except LIMIT 1");
        cmd.Parameters.AddWithValue("@host", host);
        cmd.Parameters.AddWithValue("@port", port);
        cmd.Parameters.AddWithValue("@except", exceptId ?? 0);
        if (await cmd.ExecuteScalarAsync() is string other)
            throw new InvalidOperationException($"آدرس {host}:{port} قبلاً برای دستگاه «{other}» ثبت شده است.");
    }

    /// <summary>
    /// PasswordEnc is reduced to whether it is non-NULL. CreatedAt is read with DateVal as a
    /// required value; the other timestamps are read with Date.
    /// </summary>
    private static DeviceRow Read(DbDataReader r)
    {
        return new DeviceRow(
            DbRows.Int(r, "DeviceID"), DbRows.Text(r, "DeviceName"), DbRows.TextOrNull(r, "Location"),
            DbRows.Text(r, "Vendor"), DbRows.Text(r, "Host"), DbRows.Int(r, "Port"), Bool(r, "UseHttps"),
            DbRows.Text(r, "UserName"), !r.IsDBNull(r.GetOrdinal("PasswordEnc")), DbRows.TextOrNull(r, "Model"),
            DbRows.TextOrNull(r, "SerialNo"), DbRows.TextOrNull(r, "Firmware"), DbRows.TextOrNull(r, "MacAddress"),
            Bool(r, "IsEnabled"), Bool(r, "AutoSyncClock"), DbRows.Int(r, "PollMinutes"),
            DbRows.TextOrNull(r, "AcceptMinors"), DbRows.Date(r, "LastSeenAt"), DbRows.Date(r, "LastEventTime"),
            DbRows.Date(r, "LastSyncAt"), DbRows.TextOrNull(r, "LastError"), DbRows.Date(r, "LastErrorAt"),
            Bool(r, "AuthBlocked"), DbRows.TextOrNull(r, "Notes"), DbRows.DateVal(r, "CreatedAt"),
            DbRows.Date(r, "ModifiedAt"));
    }

    private static bool Bool(DbDataReader r, string name)
    {
        var i = r.GetOrdinal(name);
        // NULL reads as false and any non-zero value as true, so 0/1 integer columns and boolean
        // columns both work.
        return !r.IsDBNull(i) && Convert.ToInt32(r.GetValue(i)) != 0;
    }

    /// <summary>
    /// Carries the trimmed, checked values from Validate to Bind and the endpoint check.
    /// </summary>
    private sealed record Valid(string Name, string Host, string UserName, int Poll, string? Accept);
}
