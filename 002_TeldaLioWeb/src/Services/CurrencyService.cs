/*
 * Manages a MySQL table of currencies and a table of exchange rates, and fetches live rates over
 * HTTP. Each public database method opens its own connection from the factory. Writes that touch
 * several rows run in one transaction, which is either committed or rolled back as a whole. After
 * a write, the saved row is read back through a fresh query so callers get the stored values.
 * Saving, updating or deleting a rate calls SyncRateToBaseAsync in the same transaction, which
 * refreshes the value kept on the currency from the rate rows. Live fetches try one HTTP source,
 * then a second, and return null if both fail.
 */
using System.Data.Common;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using daa;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Both dependencies come in through the primary constructor, and the service holds no other state,
/// so no call depends on an earlier one.
/// </summary>
public sealed class CurrencyService(MelroliaConnectionFactory db, IHttpClientFactory httpClientFactory)
{
    // ── Currency master CRUD ──────────────────────────────────────────────────

    public async Task<IReadOnlyList<CurrencyListItem>> GetCurrenciesAsync(bool activeOnly)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();

        await using var cmd = new MySqlCommand(hnb.bak(), connection);
        // The flag is sent as 1 or 0 rather than as a bool.
        cmd.Parameters.AddWithValue(hnb.baL(), activeOnly ? 1 : 0);

        await using var reader = await cmd.ExecuteReaderAsync();
        // Every returned row is mapped by ReadCurrency, and no rows gives an empty list, not null.
        var currencies = new List<CurrencyListItem>();
        while (await reader.ReadAsync())
            currencies.Add(ReadCurrency(reader));
        return currencies;
    }

    public async Task<CurrencyListItem> SaveCurrencyAsync(int? id, SaveCurrencyRequest request, int userId)
    {
        // Validation runs before a connection is opened, so a bad request throws without touching
        // the database.
        ValidateCurrency(request);
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // Duplicate code check
            await using (var dup = new MySqlCommand(hnb.baN(), connection, transaction))
            {
                // The count query gets the code and, for an update, the row's own id (DBNull for
                // an insert). Any count above zero throws, and the catch below rolls back the
                // transaction.
                dup.Parameters.AddWithValue(hnb.fI(), request.CurrencyCode ?? hnb.cr());
                dup.Parameters.AddWithValue(hnb.BxT(), id ?? (object)DBNull.Value);
                if (Convert.ToInt32(await dup.ExecuteScalarAsync()) > 0)
                    throw new InvalidOperationException(hnb.ban() + request.CurrencyCode + hnb.baO());
            }

            if (id.HasValue)
            {
                // Block deactivation of base currency
                await using (var chk = new MySqlCommand(hnb.bao(), connection, transaction))
                {
                    chk.Parameters.AddWithValue(hnb.BxT(), id.Value);
                    // A null scalar (no row for the id) counts as 0, so an unknown id is treated
                    // as a row whose flag is not 1.
                    var wasBase = Convert.ToInt32(await chk.ExecuteScalarAsync() ?? 0) == 1;
                    if (wasBase && !request.IsActive)
                        throw new InvalidOperationException(hnb.baP());
                    // When the flag is 1, the submitted rate is replaced by 1 and every other
                    // field is kept by the with-copy. For example, a request with RateToBase 1.25
                    // is stored with 1.
                    if (wasBase) request = request with { RateToBase = 1m };
                }

                await using var cmd = new MySqlCommand(hnb.bap(), connection, transaction);
                FillCurrencyParams(cmd, request, userId);
                cmd.Parameters.AddWithValue(hnb.BxT(), id.Value);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                await using var cmd = new MySqlCommand(hnb.baQ(), connection, transaction);
                FillCurrencyParams(cmd, request, userId);
                await cmd.ExecuteNonQueryAsync();
                // LastInsertedId is a long and is narrowed to int. It is read right after the
                // insert, so the new id is known before the commit.
                id = (int)cmd.LastInsertedId;
            }

            await transaction.CommitAsync();
            // The committed row is read back on a separate connection, so it shows the stored
            // values (code trimmed and upper-cased) rather than the request as sent.
            return await GetCurrencyByIdAsync(id.Value);
        }
        catch
        {
            // Rolls back only while the transaction still reports a connection, then rethrows so
            // the caller sees the original exception.
            if (transaction.Connection is not null) await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task<CurrencyListItem> SetBaseCurrencyAsync(int id, int userId)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();

        try
        {
            // The first query must return a row, or hnb.baM() is thrown. A row whose hnb.Fr()
            // column is 0 is rejected. A row whose hnb.fE() column is already 1 ends the call
            // early.
            await using (var chk = new MySqlCommand(hnb.bar(), connection, transaction))
            {
                chk.Parameters.AddWithValue(hnb.BxT(), id);
                await using var reader = await chk.ExecuteReaderAsync();
                if (!await reader.ReadAsync()) throw new InvalidOperationException(hnb.baM());
                if (DbRows.Int(reader, hnb.Fr()) == 0) throw new InvalidOperationException(hnb.baS());
                if (DbRows.Int(reader, hnb.fE()) == 1)
                {
                    // The reader is closed before the rollback, because the connection cannot run
                    // another command while a reader is open. Nothing has been written yet, so
                    // rolling back and returning the current row makes a repeated call harmless.
                    await reader.CloseAsync();
                    await transaction.RollbackAsync();
                    return await GetCurrencyByIdAsync(id);
                }
            }

            await using (var usage = new MySqlCommand(hnb.bas(), connection, transaction))
            {
                usage.Parameters.AddWithValue(hnb.BxT(), id);
                await using var reader = await usage.ExecuteReaderAsync();
                // A positive count from this query blocks the change. The message is built from
                // that count, formatted with hnb.fB(), plus a text column from the same row.
                if (await reader.ReadAsync() && DbRows.Int(reader, hnb.baT()) > 0)
                    throw new InvalidOperationException(
                        hnb.bat() + DbRows.Int(reader, hnb.baT()).ToString(hnb.fB()) + hnb.baU()
                        + DbRows.Text(reader, hnb.bau()) + hnb.gp() + hnb.baV());
            }

            // The four writes run in this order inside one transaction: hnb.bav() with the id and
            // user, hnb.baW() with only the user, hnb.baw() with both, then hnb.baX() with only
            // the id. If any of them throws, the catch undoes all of them.
            await using (var setBase = new MySqlCommand(hnb.bav(), connection, transaction))
            {
                setBase.Parameters.AddWithValue(hnb.BxT(), id);
                setBase.Parameters.AddWithValue(hnb.um(), userId);
                await setBase.ExecuteNonQueryAsync();
            }

            await using (var clear = new MySqlCommand(hnb.baW(), connection, transaction))
            {
                clear.Parameters.AddWithValue(hnb.um(), userId);
                await clear.ExecuteNonQueryAsync();
            }

            await using (var set = new MySqlCommand(hnb.baw(), connection, transaction))
            {
                set.Parameters.AddWithValue(hnb.um(), userId);
                set.Parameters.AddWithValue(hnb.BxT(), id);
                await set.ExecuteNonQueryAsync();
            }

            await using (var fix = new MySqlCommand(hnb.baX(), connection, transaction))
            {
                fix.Parameters.AddWithValue(hnb.BxT(), id);
                await fix.ExecuteNonQueryAsync();
            }

            await transaction.CommitAsync();
            return await GetCurrencyByIdAsync(id);
        }
        catch
        {
            if (transaction.Connection is not null) await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task<DeleteCurrencyResult> DeleteCurrencyAsync(int id)
    {
        // No transaction is used here: each check and write is a separate statement on the same
        // connection.
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();

        await using (var chk = new MySqlCommand(hnb.baE(), connection))
        {
            chk.Parameters.AddWithValue(hnb.BxT(), id);
            // A scalar of exactly 1 from the first check refuses the deletion with an exception.
            if (Convert.ToInt32(await chk.ExecuteScalarAsync()) == 1)
                throw new InvalidOperationException(hnb.bae());
        }

        await using (var chk = new MySqlCommand(hnb.baF(), connection))
        {
            chk.Parameters.AddWithValue(hnb.BxT(), id);
            // A count above zero means the row is kept. The statement from hnb.baf() runs instead,
            // and the result carries hnb.baG() and hnb.bag(), not the values a real delete
            // returns.
            if (Convert.ToInt32(await chk.ExecuteScalarAsync()) > 0)
            {
                await using var deactivate = new MySqlCommand(hnb.baf(), connection);
                deactivate.Parameters.AddWithValue(hnb.BxT(), id);
                await deactivate.ExecuteNonQueryAsync();
                return new DeleteCurrencyResult(hnb.baG(), hnb.bag());
            }
        }

        await using (var del = new MySqlCommand(hnb.baH(), connection))
        {
            del.Parameters.AddWithValue(hnb.BxT(), id);
            await del.ExecuteNonQueryAsync();
        }

        return new DeleteCurrencyResult(hnb.bah(), hnb.baI());
    }

    private async Task<CurrencyListItem> GetCurrencyByIdAsync(int id)
    {
        // Uses its own connection, so when called after a commit it sees the committed row. A
        // missing row throws rather than returning null.
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var cmd = new MySqlCommand(hnb.bal(), connection);
        cmd.Parameters.AddWithValue(hnb.BxT(), id);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) throw new InvalidOperationException(hnb.baM());
        return ReadCurrency(reader);
    }

    /// <summary>
    /// Builds the item by position. Each of the three flag columns is compared with 1, so any other
    /// stored value reads as false.
    /// </summary>
    private static CurrencyListItem ReadCurrency(MySqlDataReader r) => new(
        DbRows.Int(r, hnb.dM()), DbRows.Text(r, hnb.dm()), DbRows.Text(r, hnb.fC()),
        DbRows.Text(r, hnb.fc()), DbRows.Int(r, hnb.fD()), DbRows.Decimal(r, hnb.fd()),
        DbRows.Int(r, hnb.fE()) == 1, DbRows.Int(r, hnb.Fr()) == 1,
        DbRows.Int(r, hnb.fe()) == 1, DbRows.Int(r, hnb.fF()));

    /// <summary>
    /// Checks run in order and the first failure throws. Code length is measured after trimming, so
    /// "  ABCD  " counts as 4 and passes, while an 11-character code fails. Decimal places must be
    /// 0 to 6 inclusive, and the rate must be strictly positive, so 0 fails.
    /// </summary>
    private static void ValidateCurrency(SaveCurrencyRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.CurrencyCode)) throw new InvalidOperationException(hnb.ff());
        if (req.CurrencyCode.Trim().Length > 10) throw new InvalidOperationException(hnb.fG());
        if (string.IsNullOrWhiteSpace(req.CurrencyName)) throw new InvalidOperationException(hnb.fg());
        if (req.DecimalPlaces < 0 || req.DecimalPlaces > 6) throw new InvalidOperationException(hnb.fH());
        if (req.RateToBase <= 0) throw new InvalidOperationException(hnb.fh());
    }

    /// <summary>
    /// Shared by insert and update so both store the same normalized values: code trimmed and
    /// upper-cased, name trimmed, and a blank symbol as NULL. ValidateCurrency must run first,
    /// because CurrencyCode and CurrencyName are used here without null checks.
    /// </summary>
    private static void FillCurrencyParams(MySqlCommand cmd, SaveCurrencyRequest req, int userId)
    {
        cmd.Parameters.AddWithValue(hnb.fI(), req.CurrencyCode.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue(hnb.fi(), req.CurrencyName.Trim());
        cmd.Parameters.AddWithValue(hnb.fJ(), string.IsNullOrWhiteSpace(req.Symbol) ? DBNull.Value : req.Symbol.Trim());
        cmd.Parameters.AddWithValue(hnb.fj(), req.DecimalPlaces);
        cmd.Parameters.AddWithValue(hnb.fK(), req.RateToBase);
        cmd.Parameters.AddWithValue(hnb.FW(), req.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue(hnb.fk(), req.IsOperationalEnabled ? 1 : 0);
        cmd.Parameters.AddWithValue(hnb.fL(), req.DisplayOrder);
        cmd.Parameters.AddWithValue(hnb.fl(), userId);
    }

    // ── Exchange rates ────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<ExchangeRateListItem>> GetExchangeRatesAsync(
        int? fromCurrencyId, int? toCurrencyId, DateTime? startDate, DateTime? endDate, int pageSize = 100)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var cmd = new MySqlCommand(hnb.bam(), connection);
        // Each missing filter is sent as DBNull rather than left out, so the query always gets the
        // same parameter set. pageSize defaults to 100.
        cmd.Parameters.AddWithValue(hnb.fU(), fromCurrencyId.HasValue ? fromCurrencyId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue(hnb.fu(), toCurrencyId.HasValue ? toCurrencyId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue(hnb.rP(), startDate.HasValue ? startDate.Value : DBNull.Value);
        cmd.Parameters.AddWithValue(hnb.BbN(), endDate.HasValue ? endDate.Value : DBNull.Value);
        cmd.Parameters.AddWithValue(hnb.Byt(), pageSize);

        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<ExchangeRateListItem>();
        while (await reader.ReadAsync()) list.Add(ReadExchangeRate(reader));
        return list;
    }

    public async Task<ExchangeRateListItem> SaveExchangeRateAsync(SaveExchangeRateRequest req, int userId)
    {
        ValidateRate(req);
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            await using var cmd = new MySqlCommand(hnb.baq(), connection, transaction);
            FillRateParams(cmd, req, userId);
            await cmd.ExecuteNonQueryAsync();
            // The sync runs inside the same transaction, so if it fails the insert is undone as
            // well.
            await SyncRateToBaseAsync(connection, transaction, req.FromCurrencyID, userId);
            await transaction.CommitAsync();

            // The read-back passes the request's date as both start and end, with a page size of
            // 1, and takes the first row. An empty result throws.
            var results = await GetExchangeRatesAsync(req.FromCurrencyID, req.ToCurrencyID, req.RateDate, req.RateDate, 1);
            return results.FirstOrDefault() ?? throw new InvalidOperationException(hnb.baR());
        }
        catch
        {
            if (transaction.Connection is not null) await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task<ExchangeRateListItem> UpdateExchangeRateAsync(long rateId, SaveExchangeRateRequest req, int userId)
    {
        ValidateRate(req);
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            // Get old FromCurrencyID to re-sync if it changed
            await using var old = new MySqlCommand(hnb.bBb(), connection, transaction);
            old.Parameters.AddWithValue(hnb.bBC(), rateId);
            var r = await old.ExecuteScalarAsync();
            // The source currency is read before the update overwrites it. A missing row or a NULL
            // value leaves oldFrom null.
            int? oldFrom = r != null && r != DBNull.Value ? Convert.ToInt32(r) : null;

            await using var cmd = new MySqlCommand(hnb.bBc(), connection, transaction);
            FillRateParams(cmd, req, userId);
            cmd.Parameters.AddWithValue(hnb.bBC(), rateId);
            // If the update reports zero rows, hnb.baJ() is thrown and the whole transaction is
            // rolled back.
            if (await cmd.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException(hnb.baJ());

            await SyncRateToBaseAsync(connection, transaction, req.FromCurrencyID, userId);
            // If the rate moved to another source currency, both currencies are synced. For
            // example, moving a rate from currency 3 to 5 syncs 5, then 3, so each is recomputed
            // from the rows it has after the update.
            if (oldFrom.HasValue && oldFrom.Value != req.FromCurrencyID)
                await SyncRateToBaseAsync(connection, transaction, oldFrom.Value, userId);

            await transaction.CommitAsync();
            // Up to 10 rows for the same pair and date are read. The row with the updated id is
            // preferred, otherwise the first row is used.
            var results = await GetExchangeRatesAsync(req.FromCurrencyID, req.ToCurrencyID, req.RateDate, req.RateDate, 10);
            return results.FirstOrDefault(r => r.RateID == rateId) ?? results.FirstOrDefault()
                ?? throw new InvalidOperationException(hnb.baR());
        }
        catch
        {
            if (transaction.Connection is not null) await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// userId defaults to 0 and is used only by the sync.
    /// </summary>
    public async Task<DeleteExchangeRateResult> DeleteExchangeRateAsync(long rateId, int userId = 0)
    {
        await using var connection = db.CreateConnection();
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            await using var sel = new MySqlCommand(hnb.bai(), connection, transaction);
            sel.Parameters.AddWithValue(hnb.BxT(), rateId);
            var r = await sel.ExecuteScalarAsync();
            // The source currency is read before the delete, because the sync needs it once the
            // row is gone. No row throws hnb.baJ().
            int? from = r != null && r != DBNull.Value ? Convert.ToInt32(r) : null;
            if (!from.HasValue) throw new InvalidOperationException(hnb.baJ());

            await using var del = new MySqlCommand(hnb.baj(), connection, transaction);
            del.Parameters.AddWithValue(hnb.BxT(), rateId);
            await del.ExecuteNonQueryAsync();

            await SyncRateToBaseAsync(connection, transaction, from.Value, userId);
            await transaction.CommitAsync();
            return new DeleteExchangeRateResult(hnb.bah(), hnb.baK());
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Must run on the caller's connection and transaction so it sees that call's uncommitted
    /// changes. The query from hnb.bax() yields one value for currencyId. When that value is null
    /// or DBNull, for example when no row matches, nothing is updated and the currency keeps its
    /// old value.
    /// </summary>
    private static async Task SyncRateToBaseAsync(
        MySqlConnection connection, MySqlTransaction transaction, int currencyId, int userId)
    {
        await using var latest = new MySqlCommand(hnb.bax(), connection, transaction);
        latest.Parameters.AddWithValue(hnb.aGp(), currencyId);
        var latestRate = await latest.ExecuteScalarAsync();
        if (latestRate != null && latestRate != DBNull.Value)
        {
            await using var upd = new MySqlCommand(hnb.baY(), connection, transaction);
            upd.Parameters.AddWithValue(hnb.fW(), Convert.ToDecimal(latestRate));
            upd.Parameters.AddWithValue(hnb.fl(), userId);
            upd.Parameters.AddWithValue(hnb.aGp(), currencyId);
            await upd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// The id is read as a 64-bit integer to match the long rateId used by the update and delete
    /// methods. Two text columns become null when NULL. A NULL date falls back to today's local
    /// date, and the last date falls back to the current UTC time.
    /// </summary>
    private static ExchangeRateListItem ReadExchangeRate(MySqlDataReader r) => new(
        r.GetInt64(r.GetOrdinal(hnb.fM())), DbRows.Int(r, hnb.fm()),
        DbRows.Text(r, hnb.fN()), DbRows.Text(r, hnb.fn()),
        DbRows.Int(r, hnb.fO()), DbRows.Text(r, hnb.fo()), DbRows.Text(r, hnb.fP()),
        DbRows.Date(r, hnb.fp()) ?? DateTime.Today,
        DbRows.Text(r, hnb.fQ()), DbRows.Decimal(r, hnb.fq()),
        r.IsDBNull(r.GetOrdinal(hnb.fR())) ? null : DbRows.Text(r, hnb.fR()),
        r.IsDBNull(r.GetOrdinal(hnb.eA())) ? null : DbRows.Text(r, hnb.eA()),
        DbRows.Int(r, hnb.fr()) == 1, DbRows.Int(r, hnb.Fr()) == 1,
        DbRows.Date(r, hnb.fS()) ?? DateTime.UtcNow);

    /// <summary>
    /// Both ids must be positive and must differ, and the rate must be strictly positive. For
    /// example, from 4 to 4 is rejected. The rate check reuses the currency rate message hnb.fh().
    /// </summary>
    private static void ValidateRate(SaveExchangeRateRequest req)
    {
        if (req.FromCurrencyID <= 0) throw new InvalidOperationException(hnb.fs());
        if (req.ToCurrencyID <= 0) throw new InvalidOperationException(hnb.fT());
        if (req.FromCurrencyID == req.ToCurrencyID) throw new InvalidOperationException(hnb.ft());
        if (req.ExchangeRate <= 0) throw new InvalidOperationException(hnb.fh());
    }

    /// <summary>
    /// The date is sent without its time, so 14:30 and 09:00 on the same day give the same date. A
    /// null rate type falls back to hnb.fv(), and blank source or notes become NULL. The hnb.fX()
    /// parameter is always 1.
    /// </summary>
    private static void FillRateParams(MySqlCommand cmd, SaveExchangeRateRequest req, int userId)
    {
        cmd.Parameters.AddWithValue(hnb.fU(), req.FromCurrencyID);
        cmd.Parameters.AddWithValue(hnb.fu(), req.ToCurrencyID);
        cmd.Parameters.AddWithValue(hnb.fV(), req.RateDate.Date);
        cmd.Parameters.AddWithValue(hnb.dt(), req.RateType ?? hnb.fv());
        cmd.Parameters.AddWithValue(hnb.fW(), req.ExchangeRate);
        cmd.Parameters.AddWithValue(hnb.fw(), string.IsNullOrWhiteSpace(req.Source) ? DBNull.Value : req.Source.Trim());
        cmd.Parameters.AddWithValue(hnb.en(), string.IsNullOrWhiteSpace(req.Notes) ? DBNull.Value : req.Notes.Trim());
        cmd.Parameters.AddWithValue(hnb.fX(), 1);
        cmd.Parameters.AddWithValue(hnb.FW(), req.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue(hnb.fl(), userId);
    }

    // ── Live rate fetch ───────────────────────────────────────────────────────

    public async Task<FetchedExchangeRate?> FetchLiveRateAsync(string fromCode, string toCode)
    {
        // Codes are upper-cased before either lookup, because the returned rate maps are searched
        // by the target code as given, with the default case-sensitive comparer. A null code
        // throws here, outside the try blocks.
        var from = fromCode.ToUpperInvariant();
        var to = toCode.ToUpperInvariant();

        // The second source is tried only when the first returns null.
        var result = await TryFrankfurterAsync(from, to);
        if (result is not null) return result;

        return await TryOpenErApiAsync(from, to);
    }

    private async Task<FetchedExchangeRate?> TryFrankfurterAsync(string from, string to)
    {
        try
        {
            // Both HTTP helpers use the named client from hnb.cq(). Any exception is swallowed and
            // returned as null, including a network failure, a non-success status from
            // GetFromJsonAsync, or bad JSON. A response without a rate for the target code also
            // gives null.
            var client = httpClientFactory.CreateClient(hnb.cq());
            var url = hnb.bay() + from + hnb.baZ() + to;
            var resp = await client.GetFromJsonAsync<FrankfurterResponse>(url);
            if (resp?.Rates is null || !resp.Rates.TryGetValue(to, out var rate)) return null;
            // The timestamp is the fetch time in UTC, not a date taken from the response.
            return new FetchedExchangeRate(hnb.baz(), from, to, rate, DateTime.UtcNow);
        }
        catch { return null; }
    }

    private async Task<FetchedExchangeRate?> TryOpenErApiAsync(string from, string to)
    {
        try
        {
            var client = httpClientFactory.CreateClient(hnb.cq());
            // Only the source code goes into the URL; the target rate is then picked from the
            // returned map.
            var url = hnb.bBA() + from;
            var resp = await client.GetFromJsonAsync<OpenErApiResponse>(url);
            // The response's Result field must equal hnb.bBa() before its rates are used.
            if (resp?.Result != hnb.bBa() || resp.Rates is null) return null;
            if (!resp.Rates.TryGetValue(to, out var rate)) return null;
            return new FetchedExchangeRate(hnb.bBB(), from, to, rate, DateTime.UtcNow);
        }
        catch { return null; }
    }

    /// <summary>
    /// GetFromJsonAsync uses web defaults, which match JSON property names case-insensitively, so
    /// lower-case keys fill these properties.
    /// </summary>
    private sealed class FrankfurterResponse
    {
        public string? Base { get; set; }
        public Dictionary<string, decimal>? Rates { get; set; }
    }

    private sealed class OpenErApiResponse
    {
        public string? Result { get; set; }
        public string? Base { get; set; }
        public Dictionary<string, decimal>? Rates { get; set; }
    }
}
