/*
 * Stores a closed set of branding images in the settings_branding_file table, one row per key, and
 * serves them under URLs that carry a prefix of the SHA-256 content hash. SaveAsync validates the
 * upload, upserts the row and, for the "logo" key, writes the new URL into settings_session row 1
 * in the same transaction. RemoveAsync deletes the row and clears that URL the same way. Audit
 * entries are written only after commit. ListAsync and ListUrlsAsync read the table to map keys to
 * URLs.
 */
using System.Security.Cryptography;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.Settings;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed class BrandingAssetsService
{
    // Ключ ⇒ подпись в журнале и на странице. Список закрытый.
    public static readonly IReadOnlyDictionary<string, string> Keys =
        new Dictionary<string, string>
        {
            ["logo"] = "Логотип шапки",
            ["logo_admin"] = "Логотип админки",
            ["logo_admin_dark"] = "Логотип админки (тёмная)",
            ["logo_emblem"] = "Эмблема полнопробел",
            ["logo_emblem_platform"] = "Эмблема платформы (колонтитул)",
            ["favicon"] = "Иконка вкладки",
            ["login_illustration"] = "Иллюстрация входа",
        };

    /// <summary>
    /// 1 * 1024 * 1024 = 1,048,576 bytes. SaveAsync rejects with &gt;, so a file of exactly this
    /// size is accepted.
    /// </summary>
    public const int MaxBytes = 1 * 1024 * 1024;

    private readonly MelroliaConnectionFactory _db;
    private readonly AuditLogService _audit;

    public BrandingAssetsService(MelroliaConnectionFactory db, AuditLogService audit)
    {
        _db = db;
        _audit = audit;
    }

    public static bool IsKnown(string key)
    {
        // The null check short-circuits, so a null key yields false instead of reaching
        // ContainsKey, which throws on null.
        return key != null && Keys.ContainsKey(key);
    }

    // URL с хвостом хеша — «<ключ>-<12 hex>»: меняешь файл — меняется
    // URL и браузер тянет новый.
    public static string UrlOf(string key, string hash)
    {
        // The hash must have at least 12 characters. SaveAsync passes 64 lowercase hex characters,
        // so re-uploading identical bytes keeps the same URL.
        return $"/asset/brand/{key}-{hash[..12]}";
    }

    // Карта ключ⇒URL всех лежащих активов.
    public static async Task<Dictionary<string, string>> ListUrlsAsync(System.Data.Common.DbConnection conn)
    {
        var map = new Dictionary<string, string>();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT k, content_hash FROM settings_branding_file";
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            map[r.GetString(0)] = UrlOf(r.GetString(0), r.GetString(1));
        }

        return map;
    }

    /// <summary>
    /// Returns one entry per key in Keys. Rows for keys outside the closed list are dropped by the
    /// final projection.
    /// </summary>
    public async Task<IReadOnlyList<object>> ListAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT k, content_hash, mime, size_bytes, uploaded_at FROM settings_branding_file",
            conn);
        await using var r = await cmd.ExecuteReaderAsync();
        var saved = new Dictionary<string, object>();
        while (await r.ReadAsync())
        {
            saved[r.GetString(0)] = new
            {
                url = UrlOf(r.GetString(0), r.GetString(1)),
                mime = r.GetString(2),
                bytes = r.GetInt32(3),
                uploadedAt = r.GetDateTime(4),
            };
        }

        // A key with no stored row gets a null asset, so the page can list every slot whether or
        // not it has been uploaded.
        return Keys.Select(k => new
        {
            key = k.Key,
            label = k.Value,
            asset = saved.GetValueOrDefault(k.Key),
        }).ToList();
    }

    public async Task<(byte[] Bytes, string Mime)?> GetAsync(string key)
    {
        // An unknown key returns null without a query, the same result as a known key with no row.
        if (!IsKnown(key))
        {
            return null;
        }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT bytes, mime FROM settings_branding_file WHERE k=@k",
            conn);
        cmd.Parameters.AddWithValue("@k", key);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
        {
            return null;
        }

        return ((byte[])r["bytes"], r.GetString(1));
    }

    public async Task<string> SaveAsync(string key, byte[] bytes, int userId)
    {
        if (!IsKnown(key))
        {
            throw new ArgumentException("Неизвестный набор логотипов.");
        }

        // Empty files are rejected before the size and type checks, so DetectImageType never
        // receives an empty array.
        if (bytes.Length == 0)
        {
            throw new ArgumentException("Пустой файл.");
        }

        if (bytes.Length > MaxBytes)
        {
            throw new ArgumentException("Файл больше 1 Мбайт.");
        }

        // A null result from DetectImageType rejects the file. The detected value is what gets
        // stored as mime.
        var mime = InstitutionSettingsService.DetectImageType(bytes)
            ?? throw new ArgumentException("Нужны PNG, JPEG или WebP, не SVG.");
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var url = UrlOf(key, hash);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        // The upsert relies on k being a unique or primary key. Without one, ON DUPLICATE KEY
        // never fires and uploads would add rows instead of replacing them.
        await using (var cmd = new MySqlCommand(
            @"INSERT INTO settings_branding_file (k, bytes, mime, content_hash, size_bytes, updated_by_user_id)
              VALUES (@k,@b,@m,@h,@s,@u)
              ON DUPLICATE KEY UPDATE bytes=@b, mime=@m, content_hash=@h, size_bytes=@s, updated_by_user_id=@u",
            conn,
            tx))
        {
            cmd.Parameters.AddWithValue("@k", key);
            cmd.Parameters.AddWithValue("@b", bytes);
            cmd.Parameters.AddWithValue("@m", mime);
            cmd.Parameters.AddWithValue("@h", hash);
            cmd.Parameters.AddWithValue("@s", bytes.Length);
            cmd.Parameters.AddWithValue("@u", userId);
            await cmd.ExecuteNonQueryAsync();
        }

        // Only the header logo is mirrored into settings_session. Because this runs in the same
        // transaction, the file row and logo_url commit together or not at all.
        if (key == "logo")
        {
            await using var cmd = new MySqlCommand(
                "UPDATE settings_session SET logo_url=@u WHERE id=1",
                conn,
                tx);
            cmd.Parameters.AddWithValue("@u", url);
            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
        // Logging happens after commit, so a logging failure leaves the save in place. Size uses
        // integer division: 1500 bytes logs as 1кб, and anything under 1024 bytes logs as 0кб.
        await _audit.LogAsync(
            "branding.logo_set",
            "system",
            null,
            null,
            null,
            null,
            "system",
            $"{Keys[key]}: {bytes.Length / 1024}кб");
        return url;
    }

    public async Task RemoveAsync(string key)
    {
        if (!IsKnown(key))
        {
            throw new ArgumentException("Неизвестный набор логотипов.");
        }

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        await using (var cmd = new MySqlCommand(
            "DELETE FROM settings_branding_file WHERE k=@k",
            conn,
            tx))
        {
            cmd.Parameters.AddWithValue("@k", key);
            // Deleting a key that has no row affects zero rows without error, and the removal is
            // still audited.
            await cmd.ExecuteNonQueryAsync();
        }

        // Clearing logo_url inside the transaction keeps settings_session from pointing at a
        // deleted file.
        if (key == "logo")
        {
            await using var cmd = new MySqlCommand(
                "UPDATE settings_session SET logo_url=NULL WHERE id=1",
                conn,
                tx);
            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
        await _audit.LogAsync(
            "branding.logo_removed",
            "system",
            null,
            null,
            null,
            null,
            "system",
            Keys[key]);
    }
}
