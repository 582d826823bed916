/*
 * Issues and checks the QR tokens on staff cards, which are stored in the Staff table's QrToken
 * column. EnsureTokensAsync gives each existing staff member a 32-character token, or replaces it
 * when asked, and QrText builds the card text from the id and token. ResolveAsync reads scanned
 * text through ParseQr and returns the active, non-deleted staff row whose id and token both
 * match. When the caller allows it, ResolveAsync can instead look the row up by staff code.
 * UpdatePhotoPathAsync separately records a staff member's photo path.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>ردیف کارت پرسنلی؛ متن QR به شکل "DQ-STAFF:{StaffID}:{token}".</summary>
public sealed record StaffCardRow(int StaffID, string StaffCode, string FullName, string StaffType,
    string Status, int? UserID, string? QrToken, string? PhotoPath);

public sealed class StaffCardService
{
    public const string QrPrefix = "DQ-STAFF:";
    /// <summary>The staff status a card may punch with (compared ignoring case).</summary>
    public const string StatusActive = "Active";
    /// <summary>
    /// The first group captures the numeric StaffID and the second captures a token of 16–64
    /// letters, digits, '_' or '-'. IgnoreCase also lets a lowercase "dq-staff:" prefix match.
    /// </summary>
    private static readonly Regex QrPattern =
        new(@"^DQ-STAFF:(\d+):([a-zA-Z0-9_-]{16,64})$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly MelroliaConnectionFactory _db;
    public StaffCardService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// For example, staff 42 with token "ab…" gives "DQ-STAFF:42:ab…".
    /// </summary>
    public static string QrText(int staffId, string token) => $"{QrPrefix}{staffId}:{token}";

    /// <summary>استخراج (StaffID, Token) — فاصله‌های ابتدا و انتها حذف و بزرگی و کوچکی حروف نادیده گرفته می‌شود.</summary>
    public static (int StaffId, string Token)? ParseQr(string? code)
    {
        // A null input becomes the empty string, which fails the match and returns null.
        var m = QrPattern.Match((code ?? "").Trim());
        if (!m.Success) return null;
        // The token is lowercased so that a scan read in uppercase still equals the lowercase hex
        // that NewToken stores.
        return (int.Parse(m.Groups[1].Value), m.Groups[2].Value.ToLowerInvariant());
    }

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters, which is the only length
    /// EnsureTokensAsync keeps.
    /// </summary>
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>اطمینان از داشتن توکن فعال؛ rotate=true توکن جدید (ابطال قدیمی). StaffID→Token.</summary>
    public async Task<Dictionary<int, string>> EnsureTokensAsync(IEnumerable<int> staffIds, bool rotate)
    {
        // Ids are de-duplicated so that each staff member is read and updated at most once per
        // call.
        var ids = staffIds.Distinct().ToList();
        var result = new Dictionary<int, string>();
        if (ids.Count == 0) return result;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        foreach (var id in ids)
        {
            string? token = null;
            await using (var get = conn.CreateCommand(
                "SELECT QrToken FROM `Staff` WHERE `StaffID` = @id AND `IsDeleted` = 0"))
            {
                get.Parameters.AddWithValue("@id", id);
                var cur = await get.ExecuteScalarAsync();
                // A null scalar means no non-deleted row exists, so that id is left out of the
                // returned dictionary. DBNull means the row exists but has no token yet.
                if (cur is null) continue; // کارمند ناموجود
                token = cur is DBNull ? null : Convert.ToString(cur);
            }
            // Replacing the token makes any card printed with the old text stop resolving, because
            // ResolveAsync requires an exact token match.
            if (rotate || string.IsNullOrWhiteSpace(token) || token.Length != 32)
            {
                token = NewToken();
                await using var set = conn.CreateCommand("UPDATE `Staff` SET `QrToken` = @t WHERE `StaffID` = @id");
                set.Parameters.AddWithValue("@t", token);
                set.Parameters.AddWithValue("@id", id);
                await set.ExecuteNonQueryAsync();
            }
            result[id] = token;
        }
        return result;
    }

    /// <summary>کارمند فعال از روی متن خوانده‌شده. QR ⇒ حداقل طول؛ allowStaffCode (فقط کیوسک
    /// و دوربین signed-in) اجازهٔ کد پرسنلی را می‌دهد — دستگاه عمومی هرگز نه.</summary>
    public async Task<StaffCardRow?> ResolveAsync(string? code, bool allowStaffCode = false)
    {
        var text = (code ?? "").Trim();
        if (text.Length == 0) return null;
        var parsed = ParseQr(text);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        if (parsed is { } qr)
        {
            await using var cmd = conn.CreateCommand(
                "SELECT StaffID, StaffCode, FullName, StaffType, Status, UserID, QrToken, PhotoPath FROM `Staff` " +
                "WHERE `StaffID` = @id AND `QrToken` = @t AND `IsDeleted` = 0 AND `Status` = 'Active'");
            cmd.Parameters.AddWithValue("@id", qr.StaffId);
            cmd.Parameters.AddWithValue("@t", qr.Token);
            return await ReadRowAsync(cmd);
        }
        // Text that starts with the QR prefix but failed to parse is never retried as a staff
        // code. For example, "DQ-STAFF:12:short" returns null.
        if (allowStaffCode && !text.StartsWith(QrPrefix, StringComparison.OrdinalIgnoreCase))
        {
            await using var cmd = conn.CreateCommand(
                "SELECT StaffID, StaffCode, FullName, StaffType, Status, UserID, QrToken, PhotoPath FROM `Staff` " +
                "WHERE `StaffCode` = @c AND `IsDeleted` = 0 AND `Status` = 'Active'");
            cmd.Parameters.AddWithValue("@c", text);
            return await ReadRowAsync(cmd);
        }
        return null;
    }

    private static async Task<StaffCardRow?> ReadRowAsync(System.Data.Common.DbCommand cmd)
    {
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // The column positions here rely on the SELECT order used in both ResolveAsync queries.
        return new StaffCardRow(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3),
            r.GetString(4), r.IsDBNull(5) ? null : r.GetInt32(5),
            r.IsDBNull(6) ? null : r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7));
    }

    /// <summary>ثبت مسیر عکس کارمند؛ اگر ردیفی تغییر نکند خطا می‌دهد.</summary>
    public async Task UpdatePhotoPathAsync(int staffId, string photoPath)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand("UPDATE `Staff` SET `PhotoPath` = @p WHERE `StaffID` = @id");
        cmd.Parameters.AddWithValue("@p", photoPath);
        cmd.Parameters.AddWithValue("@id", staffId);
        // No rows affected means the StaffID does not exist, and that is reported as an exception
        // rather than ignored.
        if (await cmd.ExecuteNonQueryAsync() == 0)
            throw new InvalidOperationException("کارمند یافت نشد.");
    }
}
