/*
 * Chooses a cost center ID in three steps: the explicit ID if it names an active center that is
 * neither a header nor the main center, then the user's accounting default if it is positive, then
 * the main center with the lowest ID. The static overload works on the caller's connection and
 * optional transaction. The instance methods open their own connection from the injected factory.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

public sealed class DefaultCostCenterResolver(MelroliaConnectionFactory db)
{
    public static async Task<int?> ResolveAsync(DbConnection conn, DbTransaction? tx, int? explicitCenterId, int userId)
    {
        // The pattern "is > 0" is false for null, so a missing or non-positive ID skips the
        // lookup. An ID that fails the check falls through to the default without raising an
        // error.
        if (explicitCenterId is > 0 && await IsUsableAsync(conn, tx, explicitCenterId.Value))
            return explicitCenterId;

        var def = await AccountingDefaultsService.ResolveAsync(conn, tx, userId);
        if (def.CostCenterID is > 0)
            return def.CostCenterID;

        return await GetHeadOfficeAsync(conn, tx);
    }

    public async Task<int?> ResolveAsync(int? explicitCenterId, int userId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        return await ResolveAsync(conn, null, explicitCenterId, userId);
    }

    public async Task<int?> GetForUserAsync(int userId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        var def = await AccountingDefaultsService.ResolveAsync(conn, null, userId);
        // Unlike ResolveAsync, no explicit ID is considered here, and any non-null default is
        // returned as it is, including zero.
        return def.CostCenterID ?? await GetHeadOfficeAsync(conn, null);
    }

    private static async Task<bool> IsUsableAsync(DbConnection conn, DbTransaction? tx, int centerId)
    {
        const string sql = """
			SELECT ID FROM tblCostCenters
			 WHERE ID=@CenterID
			   AND IsActive=1 AND IsHeader=0 AND IsMainCenter=0
			""";
        // When a transaction is given, the command is bound to it so the query runs inside the
        // caller's transaction.
        await using var cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue("@CenterID", centerId);
        return await cmd.ExecuteScalarAsync() is not null;
    }

    private static async Task<int?> GetHeadOfficeAsync(DbConnection conn, DbTransaction? tx)
    {
        const string sql = """
			SELECT ID FROM tblCostCenters
			 WHERE IsMainCenter=1
			 ORDER BY ID
			 LIMIT 1
			""";
        await using var cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        var raw = await cmd.ExecuteScalarAsync();
        // A missing row or a NULL gives null, so every path can end with null when no main center
        // exists.
        return raw is not null and not DBNull ? Convert.ToInt32(raw) : null;
    }
}
