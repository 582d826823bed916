using MySqlConnector;

namespace TeldaLio.Web.Data;

/// <summary>
/// مرجع قاعدهٔ حسابداری. منبع حقیقت: جدول postingrules.
/// این رزولور فقط آن را می‌خواند؛ هیچ کد کسب‌وکاری نباید مستقیم به accounts.fixedCode وابسته باشد.
/// </summary>
public static class PostingRuleResolver
{
    /// <summary>
    /// Throws InvalidOperationException when the rule row is missing, has neither an account id nor
    /// a fixed code, or its fixed code matches no account; callers such as ResolveAccountIdAny rely
    /// on that exception type.
    /// </summary>
    public static async Task<int> ResolveAccountIdAsync(
        MySqlConnection conn, MySqlTransaction tx, string ruleKey)
    {
        await using var cmd = new MySqlCommand(@"
SELECT accountId, accountFixedCode
FROM postingrules
WHERE ruleKey=@k
LIMIT 1;", conn, tx);
        cmd.Parameters.AddWithValue("@k", ruleKey);

        await using var rd = await cmd.ExecuteReaderAsync();
        if (!await rd.ReadAsync())
            throw new InvalidOperationException($"قاعدهٔ ارزش‌گذاری «{ruleKey}» در جدول postingrules تعریف نشده است.");

        // A direct accountId wins; accountFixedCode is consulted only when accountId is NULL.
        if (!rd.IsDBNull(0))
            return rd.GetInt32(0);

        // Null, empty and whitespace-only codes are all treated as "no account".
        string? fixedCode = rd.IsDBNull(1) ? null : rd.GetString(1);
        await rd.CloseAsync();
        if (string.IsNullOrWhiteSpace(fixedCode))
            throw new InvalidOperationException($"قاعدهٔ ارزش‌گذاری «{ruleKey}» هیچ حسابی ندارد.");

        // fixedCode یک اشاره‌گر است؛ منبع حقیقت، id همان ردیف accounts می‌ماند.
        await using var f = new MySqlCommand("SELECT id FROM accounts WHERE fixedCode=@c LIMIT 1", conn, tx);
        f.Parameters.AddWithValue("@c", fixedCode);
        var v = await f.ExecuteScalarAsync();
        if (v is null || v is DBNull)
            throw new InvalidOperationException($"حساب «{fixedCode}» برای قاعدهٔ «{ruleKey}» در دفتر پیدا نشد.");

        return Convert.ToInt32(v);
    }

    /// <summary>
    /// چند قاعده را به ترتیب اولویت امتحان می‌کند و اولین موجودش را برمی‌گرداند.
    /// </summary>
    public static async Task<int> ResolveAccountIdAnyAsync(
        MySqlConnection conn, MySqlTransaction tx, params string[] ruleKeysInPriorityOrder)
    {
        // Keeps only the latest failure, so the thrown error describes the lowest-priority key
        // tried.
        InvalidOperationException? last = null;
        foreach (var key in ruleKeysInPriorityOrder)
        {
            // Only InvalidOperationException falls through to the next key; any other error stops
            // the search immediately.
            try { return await ResolveAccountIdAsync(conn, tx, key); }
            catch (InvalidOperationException ex) { last = ex; }
        }
        // An empty key list throws the generic message because no attempt ever set last.
        throw last ?? new InvalidOperationException("هیچ قاعدهٔ ارزش‌گذاری تعریف نشده است.");
    }
}
