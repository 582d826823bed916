/*
 * Decides whether a browser device may use the client panel, keeps device rows and their statuses
 * in the database, and lets an operator approve, block or delete devices. The license seat limit
 * drives every decision: a negative limit means unlimited, zero allows no remote device, and a
 * positive value caps approved devices. CheckAsync is the entry point on each visit and issues or
 * reuses the cookie token. The approve paths, including short-prefix lookup and pairing-ticket
 * redemption, all end in ApproveAsync, which re-checks the cap inside a transaction. Pairing
 * tickets live in a static in-memory dictionary shared by every instance of the class and are lost
 * on restart.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Licensing;

/// <summary>دستگاه‌های کاربر پنل.</summary>
public sealed class ClientDeviceService
{
    /// <summary>
    /// Creates a fresh connection for each public call; no connection is held between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Supplies the seat limit, the enforcement switch and the license status read by the check and
    /// pairing paths.
    /// </summary>
    private readonly LicenseService _license;

    /// <summary>
    /// Name of the cookie that carries the 64-character device token returned by CheckAsync and
    /// RedeemPairingTicketAsync.
    /// </summary>
    public const string CookieName = "melrolia_device";

    // کدهای موقت جفت‌سازی در حافظه نگه‌داری می‌شوند (اعتبار ۱۵ دقیقه).
    private static readonly ConcurrentDictionary<string, ActivePairingTicket> _pairingTickets =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>سقف دستگاه جدید ناشناخته از هر IP در ساعت.</summary>
    private const int MaxNewDevicesPerIpPerHour = 10;

    public ClientDeviceService(MelroliaConnectionFactory db, LicenseService license)
    {
        _db = db;
        _license = license;
    }

    /// <summary>
    /// پردازش ورود کاربر — بازگشت (وضعیت، توکن مقصود روی کوکی، پیام خطا). اگر توکن موجود نامعتبر باشد توکن جدید صادر می‌شود.
    /// </summary>
    public async Task<(DeviceGate Gate, string Token, string? Error)> CheckAsync(
        string? existingToken,
        bool isLoopback,
        string userAgent,
        string? ip)
    {
        // Read once per call, so the decisions below all use one consistent limit even if the
        // license changes during the call.
        var limit = _license.GetClientSeatLimit();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // An invalid or missing cookie value yields a brand-new random token rather than an error.
        var token = NormalizeToken(existingToken) ?? NewToken();

        // Only unknown remote visitors are counted against the per-IP limit; a visitor with a
        // well-formed token, or any loopback request, skips the check.
        if (NormalizeToken(existingToken) is null && !isLoopback)
        {
            await using (var gate = conn.CreateCommand(SqlText.CountUnknownDevicesByIp))
            {
                gate.Parameters.AddWithValue("@ip", Trim(ip, 64));
                // A null scalar counts as 0. When the rate limit is hit the token is empty, which
                // RedeemPairingTicketAsync treats as a failure.
                if (Convert.ToInt32(await gate.ExecuteScalarAsync() ?? 0) >= MaxNewDevicesPerIpPerHour)
                    return (DeviceGate.Blocked, string.Empty, SqlText.RateLimitMessage);
            }
        }

        // Runs for every visitor that gets past the rate limit, so the row for the token exists
        // before its status is read below. Loopback requests are stored as approved console
        // devices; remote ones start as pending.
        await using (var upsert = conn.CreateCommand(SqlText.UpsertDeviceReturnClientId))
        {
            upsert.Parameters.AddWithValue("@token", token);
            upsert.Parameters.AddWithValue("@kind", isLoopback ? SqlText.StatusApproved : SqlText.StatusPending);
            upsert.Parameters.AddWithValue("@ua", Trim(userAgent, 400));
            upsert.Parameters.AddWithValue("@ip", Trim(ip, 64));
            upsert.Parameters.AddWithValue("@console", isLoopback ? 1 : 0);
            await upsert.ExecuteNonQueryAsync();
        }

        if (isLoopback)
            return (DeviceGate.Allowed, token, null);

        // Unlimited client seats: remote devices are approved without a cap.
        if (limit < 0)
        {
            // With unlimited seats the remote device is approved at once and tagged with the
            // unlimited note instead of waiting for an operator.
            await ApproveByTokenAsync(conn, token, null, SqlText.NoteUnlimited);
            return (DeviceGate.Allowed, token, null);
        }

        // Seat limit can be 0 (no client logins allowed).
        if (limit == 0)
        {
            // Returns the token anyway so the cookie can still be set and the device shows up in
            // the list.
            return (DeviceGate.NoSeat, token, SqlText.NoClientSeatMessage);
        }

        await using (var statusCmd = conn.CreateCommand(SqlText.SelectDeviceStatusByToken))
        {
            statusCmd.Parameters.AddWithValue("@token", token);
            // A missing row or null status is treated as pending.
            var status = (await statusCmd.ExecuteScalarAsync())?.ToString() ?? SqlText.StatusPending;

            if (status == SqlText.StatusBlocked)
                return (DeviceGate.Blocked, token, SqlText.BlockedMessage);

            if (status == SqlText.StatusApproved)
                return (DeviceGate.Allowed, token, null);

            // Example with limit 3: two approved devices gives Pending (waiting for an operator);
            // three approved gives NoSeat with the capacity message.
            var approved = await CountAsync(conn, SqlText.StatusApproved);
            if (approved < limit)
                return (DeviceGate.Pending, token, SqlText.PendingMessage);

            return (
                DeviceGate.NoSeat,
                token,
                $"ظرفیت {limit} دستگاه کاربر تکمیل است؛ از داشبورد مدیر دستگاه قبلی را حذف یا ظرفیت را افزایش دهید.");
        }
    }

    /// <summary>
    /// Reads every device row in query order. Each nullable column is tested with IsDBNull before
    /// it is read, so absent values become null rather than throwing.
    /// </summary>
    public async Task<IReadOnlyList<ClientDevice>> ListAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(SqlText.ListDevicesAllFields);
        var list = new List<ClientDevice>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new ClientDevice(
                DbRows.Int(r, DbColumns.User.Id),
                DbRows.Text(r, DbColumns.User.Token),
                r.IsDBNull(r.GetOrdinal(DbColumns.User.DeviceName)) ? null : DbRows.Text(r, DbColumns.User.DeviceName),
                DbRows.Text(r, DbColumns.User.Status),
                r.IsDBNull(r.GetOrdinal(DbColumns.User.UserAgent)) ? null : DbRows.Text(r, DbColumns.User.UserAgent),
                r.IsDBNull(r.GetOrdinal(DbColumns.User.Ip)) ? null : DbRows.Text(r, DbColumns.User.Ip),
                DbRows.Int(r, DbColumns.User.IsConsole) == 1,
                DbRows.DateVal(r, DbColumns.User.CreatedAt),
                r.IsDBNull(r.GetOrdinal(DbColumns.User.LastSeenAt)) ? null : DbRows.DateVal(r, DbColumns.User.LastSeenAt),
                r.IsDBNull(r.GetOrdinal(DbColumns.User.ApprovedAt)) ? null : DbRows.DateVal(r, DbColumns.User.ApprovedAt),
                r.IsDBNull(r.GetOrdinal(DbColumns.User.Note)) ? null : DbRows.Text(r, DbColumns.User.Note)));
        }

        return list;
    }

    /// <summary>
    /// Runs three separate count queries outside any transaction, so the numbers may not come from
    /// one instant.
    /// </summary>
    public async Task<SeatStatus> GetSeatStatusAsync()
    {
        var limit = _license.GetClientSeatLimit();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var approved = await CountAsync(conn, SqlText.StatusApproved);
        var pending = await CountAsync(conn, SqlText.StatusPending);
        var blocked = await CountAsync(conn, SqlText.StatusBlocked);
        var isUnlimited = limit < 0;
        // Example: limit 5 with 7 approved gives 0 seats left, never a negative count; an
        // unlimited license reports -1.
        var left = isUnlimited ? -1 : Math.Max(0, limit - approved);
        return new SeatStatus(limit, approved, pending, blocked, left, isUnlimited);
    }

    /// <summary>تأیید دستگاه با شناسهٔ رکورد.</summary>
    public async Task ApproveAsync(int deviceId, string? deviceName, int userId)
    {
        var limit = _license.GetClientSeatLimit();
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The status read, the seat count and the update share one transaction, so the cap is
        // checked against the same state that gets updated.
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            await using (var q = conn.CreateCommand(SqlText.SelectDeviceStatusAndConsoleById, tx))
            {
                q.Parameters.AddWithValue("@id", deviceId);
                string status;
                bool isConsole;
                await using (var r = await q.ExecuteReaderAsync())
                {
                    // An unknown id throws here and the catch below rolls back.
                    if (!await r.ReadAsync())
                        throw new InvalidOperationException("دستگاه در پایگاه داده یافت نشد.");

                    status = DbRows.Text(r, DbColumns.User.Status);
                    isConsole = DbRows.Int(r, DbColumns.User.IsConsole) == 1;
                }

                // Re-approving an already approved device or approving a console device never
                // consumes a seat, so neither is checked against the cap. With a negative limit
                // both checks below are skipped.
                if (status != SqlText.StatusApproved && !isConsole)
                {
                    if (limit == 0)
                        throw new InvalidOperationException("ظرفیت دستگاه کاربر صفر است؛ ورود غیرمجاز است تا افزایش ظرفیت.");

                    if (limit > 0)
                    {
                        // Passing the transaction matters: a command on this connection without it
                        // would not take part in the transaction.
                        var approvedNow = await CountAsync(conn, SqlText.StatusApproved, tx);
                        if (approvedNow >= limit)
                            throw new InvalidOperationException(
                                $"ظرفیت {limit} دستگاه کاربر پر است — نخست دستگاه قبلی را حذف یا ظرفیت جدید را در تنظیمات ذخیره کنید.");
                    }
                }
            }

            await using (var upd = conn.CreateCommand(SqlText.UpdateDeviceApprove, tx))
            {
                // A blank or whitespace name is stored as DBNull; otherwise the trimmed name is
                // stored.
                upd.Parameters.AddWithValue("@name", string.IsNullOrWhiteSpace(deviceName) ? DBNull.Value : deviceName.Trim());
                upd.Parameters.AddWithValue("@uid", userId);
                upd.Parameters.AddWithValue("@id", deviceId);
                await upd.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
        }
        catch
        {
            // Any failure, including the capacity exceptions above, rolls back and rethrows the
            // original exception to the caller.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Looks up the console flag first so that a missing device and a console device each get their
    /// own error before anything is updated.
    /// </summary>
    public async Task BlockAsync(int deviceId, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var chk = conn.CreateCommand(SqlText.SelectDeviceFlagsIsConsole);
        chk.Parameters.AddWithValue("@id", deviceId);
        var flags = await chk.ExecuteScalarAsync();
        // ExecuteScalar returns null when no row matches and DBNull when the column is null; both
        // are reported as not found.
        if (flags is null || flags is DBNull)
            throw new InvalidOperationException("دستگاه در پایگاه داده یافت نشد.");
        if (Convert.ToInt32(flags) == 1)
            throw new InvalidOperationException("دستگاه کنسول دیالوگ قابل مسدودسازی دستگاه کاربر نیست.");

        await using var upd = conn.CreateCommand(SqlText.UpdateDeviceBlock);
        upd.Parameters.AddWithValue("@uid", userId);
        upd.Parameters.AddWithValue("@id", deviceId);
        await upd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Uses the same console-flag check as BlockAsync; console devices cannot be removed here.
    /// </summary>
    public async Task DeleteAsync(int deviceId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var chk = conn.CreateCommand(SqlText.SelectDeviceFlagsIsConsole);
        chk.Parameters.AddWithValue("@id", deviceId);
        var flags = await chk.ExecuteScalarAsync();
        if (flags is null || flags is DBNull)
            throw new InvalidOperationException("دستگاه در پایگاه داده یافت نشد.");
        if (Convert.ToInt32(flags) == 1)
            throw new InvalidOperationException("دستگاه کنسول دیالوگ را نمی‌توان حذف کرد.");

        await using var del = conn.CreateCommand(SqlText.DeleteDeviceById);
        del.Parameters.AddWithValue("@id", deviceId);
        await del.ExecuteNonQueryAsync();
    }

    /// <summary>تأیید از کاربر وب — مدیر می‌تواند توکن خام یا پیشوند کوتاهی که دستگاه نمایش داده را جایگذاری کند.</summary>
    public async Task ApproveByTokenAsync(string token, string? deviceName, int userId)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("شماره نصب یا توکن دستگاه وارد نشده است.");

        // Input is trimmed, stripped of a leading arrow marker, has the multiplication signs
        // replaced with X, and is upper-cased, so lowercase hex typed by an operator is accepted.
        var cleaned = CleanDeviceCodeInput(token);
        var fullToken = NormalizeToken(cleaned);
        // The prefix form is tried only when the input is not a full 64-character token.
        var shortPre = fullToken is null ? NormalizeShortPrefix(cleaned) : null;

        if (fullToken is null && shortPre is null)
            throw new InvalidOperationException(
                "شناسه دستگاه نامعتبر است: ۶۴ نویسهٔ توکن کامل یا حداقل ۸ نویسهٔ اول (همان شماره نصب کوتاهی که دستگاه در صفحه ورود نشان می‌دهد).");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        int id;
        if (fullToken is not null)
        {
            await using var q = conn.CreateCommand(SqlText.SelectDeviceIdByFullToken);
            q.Parameters.AddWithValue("@token", fullToken);
            var v = await q.ExecuteScalarAsync();
            if (v is null or DBNull)
                throw new InvalidOperationException("دستگاهی با این توکن در پایگاه داده نیست؛ دستگاه باید یک‌بار وارد شده باشد.");
            id = Convert.ToInt32(v);
        }
        else
        {
            await using var q = conn.CreateCommand(SqlText.SelectDeviceIdsByTokenPrefix);
            // Example: typing a1b2c3d4 becomes A1B2C3D4, which is not a full token but is a valid
            // 8-character prefix, and it is queried with the LIKE suffix appended.
            q.Parameters.AddWithValue("@pre", shortPre + SqlText.LikeSuffix);
            var matches = new List<int>();
            await using (var r = await q.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    matches.Add(DbRows.Int(r, DbColumns.User.Id));
                }
            }

            if (matches.Count == 0)
                throw new InvalidOperationException(
                    "هیچ دستگاهی با این پیشوند در پایگاه نیست — ۸ نویسهٔ اول همان کد کوتاهی را وارد کنید که زیر کادر ورود دستگاه نمایش دادید، یا توکن کامل ۶۴ نویسه را کپی کنید.");
            // An ambiguous prefix is refused instead of approving an arbitrary match.
            if (matches.Count > 1)
                throw new InvalidOperationException(
                    "بیش از یک دستگاه با این پیشوند کوتاه ثبت شده است — توکن کامل را (مثلاً از دیالوگ مسدود قدیمی) وارد کنید.");

            id = matches[0];
        }

        // Delegates to ApproveAsync so the seat cap and transaction rules apply exactly as for an
        // approval by id.
        await ApproveAsync(id, deviceName, userId);
    }

    /// <summary>
    /// داشبورد وب: ایجاد کد موقت کوتاه برای ورود سریع دستگاه کاربر.
    /// </summary>
    public async Task<PairingTicketInfo> CreatePairingTicketAsync(string? suggestedDeviceName, int userId)
    {
        // Clears expired or used tickets first so the static dictionary does not grow without
        // bound.
        PurgeExpiredTickets();
        if (_license.Enforced)
        {
            var st = _license.GetStatus();
            if (st.IsBlocked)
                throw new InvalidOperationException(st.Message ?? "مجوز فعال نیست؛ ابتدا مجوز را وارد کنید یا با پشتیبانی تماس بگیرید.");
        }

        // Checks seats when the ticket is created, but redemption still goes through ApproveAsync,
        // which checks the cap again.
        var seats = await GetSeatStatusAsync();
        if (!seats.IsUnlimited)
        {
            if (seats.SeatLimit == 0)
                throw new InvalidOperationException(
                    "ظرفیت دستگاه کاربر صفر است؛ ورود غیرمجاز است تا افزایش ظرفیت.");
            if (seats.SeatsLeft <= 0)
                throw new InvalidOperationException(
                    $"ظرفیت {seats.SeatLimit} دستگاه کاربر پر است — نخست دستگاه قبلی را از این صفحه حذف کنید.");
        }

        var code = GeneratePairingCode();
        var now = DateTime.UtcNow;
        // Tickets expire 15 minutes after creation in UTC; RedeemPairingTicketAsync compares
        // against DateTime.UtcNow.
        var expires = now.AddMinutes(15);
        var ticket = new ActivePairingTicket
        {
            Code = code,
            SuggestedDeviceName = string.IsNullOrWhiteSpace(suggestedDeviceName) ? null : suggestedDeviceName.Trim(),
            CreatedByUserId = userId,
            CreatedAtUtc = now,
            ExpiresAtUtc = expires,
            UsedFlag = 0
        };
        // Stored under the upper-case code; the dictionary's case-insensitive comparer also
        // matches lower-case lookups.
        _pairingTickets[code] = ticket;

        return new PairingTicketInfo(code, ticket.SuggestedDeviceName, userId, now, expires, seats.SeatLimit, seats.SeatsLeft);
    }

    /// <summary>ثبت دستگاه از کوکی مرورگر و اتصال فوری بدون نیاز به تأیید جداگانهٔ مدیر.</summary>
    public async Task<(string Token, string Message)> RedeemPairingTicketAsync(
        string rawTicketCode,
        string? existingToken,
        bool isLoopback,
        string userAgent,
        string? ip,
        string? customDeviceName = null)
    {
        PurgeExpiredTickets();
        if (_license.Enforced)
        {
            var st = _license.GetStatus();
            if (st.IsBlocked)
                throw new InvalidOperationException(st.Message ?? "مجوز فعال نیست؛ ابتدا مجوز را وارد کنید یا با پشتیبانی تماس بگیرید.");
        }

        // Accepts a bare code, a code with the dqk: prefix, or a string containing pair= followed
        // by the code.
        var code = CleanPairingTicketCode(rawTicketCode);
        if (string.IsNullOrWhiteSpace(code) || !_pairingTickets.TryGetValue(code, out var ticket))
            throw new InvalidOperationException("کلمه کوتاه یا کد ارتباط نامعتبر است؛ از داشبورد مدیر کد جدیدی بسازید یا لینک را دوباره باز کنید.");

        // Expired tickets that PurgeExpiredTickets has not yet removed are caught here and removed
        // on the spot.
        if (DateTime.UtcNow > ticket.ExpiresAtUtc)
        {
            _pairingTickets.TryRemove(code, out _);
            throw new InvalidOperationException("کلمه کوتاه منقضی شده (۱۵ دقیقه اعتبار دارد)؛ کد جدیدی از پنل بسازید.");
        }

        // Registers or refreshes the device through the normal check flow; only its token is used,
        // so Pending or NoSeat results still continue to approval below.
        var issuedToken = (await CheckAsync(existingToken, isLoopback, userAgent, ip)).Token;
        if (string.IsNullOrWhiteSpace(issuedToken))
            throw new InvalidOperationException("ثبت توکن دستگاه ناموفق بود.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        int deviceId;
        await using (var q = conn.CreateCommand(SqlText.SelectDeviceIdByFullToken))
        {
            q.Parameters.AddWithValue("@token", issuedToken);
            var v = await q.ExecuteScalarAsync();
            if (v is null or DBNull)
                throw new InvalidOperationException("شناسه دستگاه پس از ثبت یافت نشد.");

            deviceId = Convert.ToInt32(v);
        }

        // Claims the ticket atomically after the device id is known; if two redemptions race, only
        // the one that changes the flag from 0 to 1 proceeds.
        if (Interlocked.CompareExchange(ref ticket.UsedFlag, 1, 0) != 0)
            throw new InvalidOperationException("این کد پیش‌تر مصرف شده — لطفاً از داشبورد یک کد جدید بسازید.");

        try
        {
            var name = string.IsNullOrWhiteSpace(customDeviceName)
                ? ticket.SuggestedDeviceName ?? $"ورود سریع کاربر {DateTime.Now:yyyy-MM-dd HH:mm}"
                : customDeviceName.Trim();
            // Approval is credited to the operator who created the ticket, not to the visitor who
            // redeems it.
            await ApproveAsync(deviceId, name, ticket.CreatedByUserId);
            _pairingTickets.TryRemove(code, out _);
            return (issuedToken, "ورود سریع موفق بود؛ دستگاه تأیید و کوکی دستگاه به این مرورگر منتقل شد.");
        }
        catch
        {
            // On any failure, such as a full seat cap in ApproveAsync, the flag is reset to 0 so
            // the same code can be tried again before it expires.
            Interlocked.Exchange(ref ticket.UsedFlag, 0);
            throw;
        }
    }

    /// <summary>
    /// Used only by the unlimited-seat path in CheckAsync; it runs on the caller's open connection
    /// and binds only the token and the note.
    /// </summary>
    private static async Task ApproveByTokenAsync(DbConnection conn, string token, int? userId, string note)
    {
        await using var cmd = conn.CreateCommand(SqlText.UpdateDeviceApproveByCodeAndNote);
        cmd.Parameters.AddWithValue("@token", token);
        cmd.Parameters.AddWithValue("@note", note);
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task<int> CountAsync(DbConnection conn, string status, DbTransaction? tx = null)
    {
        // The transaction is attached only when given, so the count sees the uncommitted state of
        // an ApproveAsync transaction.
        await using var cmd = tx is not null
            ? conn.CreateCommand(SqlText.CountDevicesByStatus, tx)
            : conn.CreateCommand(SqlText.CountDevicesByStatus);
        cmd.Parameters.AddWithValue("@s", status);
        var o = await cmd.ExecuteScalarAsync();
        // A null scalar becomes 0.
        return Convert.ToInt32(o ?? 0);
    }

    /// <summary>
    /// 32 random bytes give 64 upper-case hex characters, the exact shape that NormalizeToken
    /// accepts.
    /// </summary>
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Returns the upper-cased token only when it is exactly 64 hex characters; anything else,
    /// including null or whitespace, returns null.
    /// </summary>
    private static string? NormalizeToken(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var t = raw.Trim().ToUpperInvariant();
        if (t.Length != 64) return null;
        foreach (var ch in t)
        {
            if (!char.IsAsciiHexDigitUpper(ch)) return null;
        }

        return t;
    }

    /// <summary>
    /// Does not validate; it only prepares the text for NormalizeToken and NormalizeShortPrefix.
    /// </summary>
    private static string CleanDeviceCodeInput(string raw)
    {
        var t = raw.Trim();
        if (t.StartsWith(SqlText.StrArrow, StringComparison.OrdinalIgnoreCase))
            t = t[SqlText.StrArrow.Length..].Trim();

        t = t.Replace("×", "X").Replace("✕", "X");

        return t.ToUpperInvariant();
    }

    /// <summary>فقط پیشوند هگز ۸ تا ۶۴ نویسه؛ در غیر این صورت نل.</summary>
    private static string? NormalizeShortPrefix(string cleaned)
    {
        // Expects input that CleanDeviceCodeInput has already upper-cased, so checking for
        // upper-case hex digits also covers lower-case input.
        if (string.IsNullOrWhiteSpace(cleaned)) return null;
        if (cleaned.Length < 8 || cleaned.Length > 64) return null;
        foreach (var ch in cleaned)
        {
            if (!char.IsAsciiHexDigitUpper(ch)) return null;
        }

        return cleaned;
    }

    /// <summary>
    /// Example: ...?pair=abcd2345&amp;y=1 gives ABCD2345. Null or blank input gives an empty
    /// string, which the caller rejects.
    /// </summary>
    private static string CleanPairingTicketCode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var t = raw.Trim();
        if (t.StartsWith("dqk:", StringComparison.OrdinalIgnoreCase))
            t = t["dqk:".Length..].Trim();

        var qIdx = t.IndexOf("pair=", StringComparison.OrdinalIgnoreCase);
        if (qIdx >= 0)
        {
            // Skips the five characters of pair= and keeps everything up to the next & if there is
            // one.
            t = t[(qIdx + 5)..];
            var amp = t.IndexOf('&');
            if (amp >= 0) t = t[..amp];
        }

        return t.Replace("×", "X").Replace("✕", "X").ToUpperInvariant();
    }

    private const string PairingAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private static string GeneratePairingCode()
    {
        Span<byte> raw = stackalloc byte[8];
        RandomNumberGenerator.Fill(raw);
        var chars = new char[8];
        for (var i = 0; i < 8; i++)
        {
            // Because 256 is divisible by 32, each byte modulo the alphabet length picks every
            // character with equal probability; 8 characters give 2^40 possible codes.
            chars[i] = PairingAlphabet[raw[i] % PairingAlphabet.Length];
        }

        return new string(chars);
    }

    private static void PurgeExpiredTickets()
    {
        var now = DateTime.UtcNow;
        // ConcurrentDictionary allows removal during enumeration, so the loop does not need a copy
        // of the entries.
        foreach (var kv in _pairingTickets)
        {
            if (kv.Value.ExpiresAtUtc < now || kv.Value.UsedFlag == 1)
                _pairingTickets.TryRemove(kv.Key, out _);
        }
    }

    /// <summary>
    /// Whitespace or null becomes DBNull so the column is stored empty; longer text is cut to max
    /// characters, for example a 500-character user agent keeps its first 400.
    /// </summary>
    private static object Trim(string? v, int max) =>
        string.IsNullOrWhiteSpace(v) ? DBNull.Value : (v.Length > max ? v[..max] : v);

    private sealed class ActivePairingTicket
    {
        public required string Code { get; init; }
        /// <summary>
        /// A public field rather than a property, because Interlocked needs a ref to it. 0 means
        /// free and 1 means claimed.
        /// </summary>
        public int UsedFlag;
        public string? SuggestedDeviceName { get; init; }
        public required int CreatedByUserId { get; init; }
        public required DateTime CreatedAtUtc { get; init; }
        public required DateTime ExpiresAtUtc { get; init; }
    }
}
