using System.Globalization;
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Resolves the organization's base currency and the decimal places money is stored with.
/// Resolving the id fails loudly when none is configured rather than substituting an id.
/// </summary>
public static class BaseCurrency
{
    /// <summary>The label printed after amounts in messages (the Iraqi dinar).</summary>
    public const string Symbol = "IQD";
    /// <summary>Code reported when no base currency setting is found.</summary>
    public const string Code = "IQD";

    /// <summary>
    /// Throws when the setting is absent or names an unknown currency code, because the join then
    /// yields no row.
    /// </summary>
    public static async Task<int> ResolveIdAsync(DbConnection conn, DbTransaction? tx = null)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT c.CurrencyID FROM tblSettings s JOIN tblCurrency c ON c.CurrencyCode = s.SettingValue"
            + " WHERE s.SettingKey = 'BaseCurrencyCode' LIMIT 1", tx);
        var value = await cmd.ExecuteScalarAsync();
        if (value == null || value == DBNull.Value)
            throw new InvalidOperationException("تنظیم ارز پایه در دستگاه پیکربندی نشده است.");
        return Convert.ToInt32(value);
    }

    /// <summary>Decimal places the organization's base currency stores money in (2 when no base
    /// currency is configured), clamped to 0–6.</summary>
    public static async Task<int> DecimalsAsync(DbConnection conn, DbTransaction? tx = null)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT c.DecimalPlaces FROM tblSettings s JOIN tblCurrency c ON c.CurrencyCode = s.SettingValue"
            + " WHERE s.SettingKey = 'BaseCurrencyCode' LIMIT 1", tx);
        var value = await cmd.ExecuteScalarAsync();
        // Values from the currency table are clamped to 0–6, so a stored 8 gives 6 and a negative
        // value gives 0.
        return value == null || value == DBNull.Value ? 2 : Math.Clamp(Convert.ToInt32(value), 0, 6);
    }

    /// <summary>Decimal places of a currency (2 when the id does not resolve), clamped to 0–6.</summary>
    public static async Task<int> CurrencyDecimalsAsync(
        DbConnection conn, int currencyId, DbTransaction? tx = null)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT DecimalPlaces FROM tblCurrency WHERE CurrencyID = @CurrencyId", tx);
        // The parameter is built by hand, not with AddWithValue as elsewhere; this behaves the
        // same.
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = "@CurrencyId";
        parameter.Value = currencyId;
        cmd.Parameters.Add(parameter);
        var value = await cmd.ExecuteScalarAsync();
        return value == null || value == DBNull.Value ? 2 : Math.Clamp(Convert.ToInt32(value), 0, 6);
    }

    /// <summary>Persian message for an amount with more decimal places than the currency allows.</summary>
    public static string DecimalsMessage(string what, int decimals) =>
        decimals == 0
            ? what + " و ارز پایه سازمان هر دو بدون اعشارند؛ این دو باید هم‌سطح پذیرفته شوند."
            : $"{what} و مبالغ ارز پایه هر دو باید حداکثر {decimals} رقم اعشار داشته باشند.";

    /// <summary>
    /// Invariant culture keeps the group and decimal separators the same on every server, e.g.
    /// 1234.5 with 2 gives "1,234.50".
    /// </summary>
    public static string Format(decimal amount, int decimals) =>
        amount.ToString("N" + Math.Clamp(decimals, 0, 6), CultureInfo.InvariantCulture);

    /// <summary>Whether an amount has no more decimal places than <paramref name="decimals"/>.</summary>
    public static bool FitsDecimals(decimal amount, int decimals) =>
        amount == decimal.Round(amount, decimals);
}
