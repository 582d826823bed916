/*
 * Reads, checks and updates the inventory cost method, which is stored as a per-unit accounting
 * setting for the default unit. Reads find the setting by joining the unit mapping to the general
 * settings, and fall back to FIFO for anything not recognised. A change is first checked against
 * the allowed list, then refused if any stock ledger row exists for the unit, and only then
 * written. Each public entry point opens its own connection, except the overload that reuses a
 * caller's connection and transaction.
 */
using TeldaLio.Web.Data;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed class InventoryCostingPolicyService
{
    private readonly MelroliaConnectionFactory _db;

    public const string SettingKey = "School.Inventory.CostMethod";
    public const string Fifo = "FIFO";
    public const string WeightedAverage = "WeightedAverage";
    public const string LastPurchasePrice = "LastPurchasePrice";

    /// <summary>
    /// Membership checks use exact, case-sensitive comparison, so "fifo" is not accepted.
    /// </summary>
    public static readonly string[] AllowedMethods = new[] { Fifo, WeightedAverage, LastPurchasePrice };

    public InventoryCostingPolicyService(MelroliaConnectionFactory db) => _db = db;

    public async Task<string> GetCostMethodAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        return await GetCostMethodAsync(connection, null);
    }

    /// <summary>
    /// Lets callers read the method inside an open transaction, so the read sees the same data as
    /// their other statements.
    /// </summary>
    public async Task<string> GetCostMethodAsync(MySqlConnection connection, MySqlTransaction? transaction)
    {
        const string sql = """
SELECT gs.SettingValue
FROM AccountingGeneralSettings gs
INNER JOIN AccUnitGenSetting usv
  ON usv.UnitNo = gs.UnitNo
 AND usv.GSNO = gs.GSNO
WHERE usv.SettingKey = @key
  AND usv.UnitNo = @unitNo;
""";
        await using var cmd = new MySqlCommand(sql, connection, transaction);
        cmd.Parameters.AddWithValue("@key", SettingKey);
        cmd.Parameters.AddWithValue("@unitNo", UnitContext.DefaultUnit);
        // A missing row or a non-string value becomes null here.
        var raw = await cmd.ExecuteScalarAsync() as string;
        // For example, a stored "Average" or no row at all returns "FIFO".
        return raw is not null && AllowedMethods.Contains(raw) ? raw : Fifo;
    }

    public async Task<(bool Allowed, string ReasonAr, string ReasonEn)> CanChangeCostMethodAsync()
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var cmd = new MySqlCommand(
            "SELECT 1 FROM InvStockLedger WHERE UnitNo = @unitNo LIMIT 1;",
            connection);
        cmd.Parameters.AddWithValue("@unitNo", UnitContext.DefaultUnit);
        // A single ledger row for the unit is enough to block a change; an empty ledger allows it
        // with empty reasons.
        return await cmd.ExecuteScalarAsync() is null
            ? (true, string.Empty, string.Empty)
            : (false, ChangeBlockedReasonAr, ChangeBlockedReasonEn);
    }

    public async Task<string> ChangeCostMethodAsync(string newMethod, int userId)
    {
        // Null becomes empty and fails validation; " FIFO " is accepted as "FIFO".
        var trimmed = (newMethod ?? string.Empty).Trim();
        if (!AllowedMethods.Contains(trimmed))
            throw new InvalidOperationException("طريقة الكلفة غير معروفة.");

        // The ledger check runs on its own connection, before the update's connection is opened.
        var (allowed, reasonAr, _) = await CanChangeCostMethodAsync();
        if (!allowed) throw new InvalidOperationException(reasonAr);

        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        await using var cmd = new MySqlCommand(
            """
UPDATE AccountingGeneralSettings gs
INNER JOIN AccUnitGenSetting usv
  ON usv.UnitNo = gs.UnitNo
 AND usv.GSNO = gs.GSNO
SET gs.SettingValue = @v, gs.ModifiedBy = @uid, gs.Modifiedon = NOW()
WHERE usv.SettingKey = @key
  AND usv.UnitNo = @unitNo;
""",
            connection);
        cmd.Parameters.AddWithValue("@key", SettingKey);
        cmd.Parameters.AddWithValue("@v", trimmed);
        cmd.Parameters.AddWithValue("@unitNo", UnitContext.DefaultUnit);
        cmd.Parameters.AddWithValue("@uid", userId);
        // The update also records the modifying user and the server's current time.
        await cmd.ExecuteNonQueryAsync();
        // Returns the trimmed value that was written, not the caller's raw input.
        return trimmed;
    }

    /// <summary>
    /// ChangeCostMethodAsync throws the Arabic reason; the English one is only returned from
    /// CanChangeCostMethodAsync.
    /// </summary>
    private const string ChangeBlockedReasonAr =
        "لا يمكن تغيير طريقة حساب الكلفة بعد وجود حركات مخزنية. يمكن تغييرها فقط بعد إغلاق السنة المالية وفتح سنة جديدة وقبل تسجيل أول حركة مخزون.";
    private const string ChangeBlockedReasonEn =
        "Inventory costing method cannot be changed after stock movements exist. It can only be changed after closing the fiscal year and before the first stock movement in the new year.";
}
