using MySqlConnector;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

/// <summary>
/// Reverses a confirmed invoice without deleting it.
/// Inverts stock via opposite warehouse_transactions (the original rows are
/// never edited). If the invoice had posted ledger lines, a mirrored
/// reg_head + reg_line set voids the money effect; if it had none, only
/// the stock inverts.
///
/// Safety rails:
///   * whole operation in one transaction,
///   * refuses when its fiscal year is closed,
///   * refuses when another document depends on the invoice — void those
///     first, then the original,
///   * refuses when this invoice's own settlement postings remain in the ledger,
///   * refuses when the invoice's shift is no longer open,
///   * refuses when stock this invoice brought in has since left the shelf
///     below what the void would take back out.
/// </summary>
public sealed class InvoiceVoidService
{
    private readonly MelroliaConnectionFactory _db;
    public const string VoidDocType = "INVOICE_VOID";
    private const int VoidRegHeadType = 77;

    public InvoiceVoidService(MelroliaConnectionFactory db)
    {
        _db = db;
    }

    /// <param name="invoiceId">The invoice being voided.</param>
    /// <param name="reason">Reason typed by the user (≥3 chars).</param>
    /// <param name="userId">The active user, stamped on the void.</param>
    /// <returns>Ids / codes of the voided invoice and of the mirroring ledger head.</returns>
    public async Task<VoidResult> VoidAsync(int invoiceId, string reason, int userId)
    {
        // A null reason becomes an empty string before trimming. The length rule therefore applies
        // to the trimmed text, and whitespace alone fails it.
        var why = (reason ?? daa.hnb.cr()).Trim();
        if (why.Length < 3)
            throw new InvalidOperationException(daa.hnb.bqs());

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Every read and write below runs on this one connection and transaction, so the whole
        // void commits or rolls back as a unit.
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            // ---- 1. Load + validate the invoice ----
            await using var cmd = new MySqlCommand(
                daa.hnb.bqT(),
                conn, tx);
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);

            int invoiceType;
            DateTime invoiceDate;
            string invoiceCode;
            int fiscalYearId;
            int? centerId;
            long? shiftId;
            await using (var r = await cmd.ExecuteReaderAsync())
            {
                if (!await r.ReadAsync())
                    throw new InvalidOperationException(daa.hnb.bNm());
                // A flag value of 1 on the loaded row refuses the void before any rail or write
                // runs.
                if (DbRows.Int(r, daa.hnb.bmF()) == 1)
                    throw new InvalidOperationException(daa.hnb.bni());
                invoiceType  = DbRows.Int(r, daa.hnb.bkd());
                invoiceDate  = DbRows.DateVal(r, daa.hnb.bkG());
                invoiceCode  = DbRows.Text(r, daa.hnb.bkf());
                fiscalYearId = DbRows.Int(r, daa.hnb.hT());
                centerId     = r.IsDBNull(r.GetOrdinal(daa.hnb.FP())) ? null : DbRows.Int(r, daa.hnb.FP());
                shiftId      = r.IsDBNull(r.GetOrdinal(daa.hnb.Qu())) ? null : DbRows.Long(r, daa.hnb.Qu());
            }

            // ---- 2. Rails ----
            await EnsureYearOpenAsync(conn, tx, invoiceDate);
            await EnsureNoDependentsAsync(conn, tx, invoiceId);
            await EnsureShiftOpenAsync(conn, tx, shiftId);
            // Stock coverage is checked after the other rails and before any write, so a refusal
            // here leaves nothing to roll back beyond the locks already taken.
            await EnsureStockCoverageAsync(conn, tx, invoiceId);

            // ---- 3. Reverse the ledger (if any posted lines exist) ----
            var (regHeadId, regHeadCode) = await ReverseLedgerAsync(conn, tx, invoiceId, invoiceCode, invoiceDate, fiscalYearId, centerId, userId, why);

            // ---- 4. Invert every inventory line as an INVOICE_VOID movement ----
            var movedLines = await ReverseStockAsync(conn, tx, invoiceId, invoiceDate, userId);

            // ---- 5. Release every serial this invoice introduced ----
            await ReleaseSerialsAsync(conn, tx, invoiceId, invoiceType, userId);

            // ---- 6. Stamp the original as void ----
            await using (var stamp = new MySqlCommand(
                daa.hnb.bqt(),
                conn, tx))
            {
                stamp.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
                stamp.Parameters.AddWithValue(daa.hnb.Bdm(), why);
                stamp.Parameters.AddWithValue(daa.hnb.XW(), userId);
                await stamp.ExecuteNonQueryAsync();
            }

            // ---- 7. Follow-up update for this invoice only ----
            await using (var restore = new MySqlCommand(
                daa.hnb.bqU(),
                conn, tx))
            {
                restore.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
                await restore.ExecuteNonQueryAsync();
            }

            // The commit happens only after all seven steps succeed. Any exception reaches the
            // catch, which rolls back and rethrows the original error.
            await tx.CommitAsync();

            return new VoidResult(
                InvoiceID: invoiceId,
                InvoiceCode: invoiceCode,
                ReverseEntryID: regHeadId,
                ReverseEntryCode: regHeadCode,
                ReversedStockLines: movedLines,
                Message: regHeadId > 0
                    ? daa.hnb.bqu() + invoiceCode + daa.hnb.bqV() + regHeadCode + daa.hnb.iF()
                    : daa.hnb.bqu() + invoiceCode + daa.hnb.iF());
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>Refuses the void when the fiscal-year check on the invoice date finds a match.</summary>
    private static async Task EnsureYearOpenAsync(MySqlConnection conn, MySqlTransaction tx, DateTime date)
    {
        await using var cmd = new MySqlCommand(
            daa.hnb.bqi(),
            conn, tx);
        cmd.Parameters.AddWithValue(daa.hnb.bhT(), date.Date);
        // A null scalar counts as zero matches, so the void is refused only when the query returns
        // a positive count.
        if (Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0) > 0)
            throw new InvalidOperationException(daa.hnb.bqJ());
    }

    /// <summary>Another document depending on the invoice must be voided first,
    /// and the invoice's own settlement postings must be gone.</summary>
    private static async Task EnsureNoDependentsAsync(MySqlConnection conn, MySqlTransaction tx, int invoiceId)
    {
        await using (var cmd = new MySqlCommand(
            daa.hnb.bqB(),
            conn, tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            if (Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0) > 0)
                throw new InvalidOperationException(daa.hnb.bqb());
        }

        // The invoice's own settlement postings: the first one found blocks the void.
        await using var settle = new MySqlCommand(
            daa.hnb.bqC(),
            conn, tx);
        settle.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
        // A non-empty code means a settlement posting still exists. That code is echoed in the
        // error so the user knows which document to void first.
        var settledByCode = await settle.ExecuteScalarAsync() as string;
        if (!string.IsNullOrEmpty(settledByCode))
            throw new InvalidOperationException(daa.hnb.bqc() + settledByCode + daa.hnb.bqD());
    }

    /// <summary>The invoice's shift, when it has one, must still be open.</summary>
    private static async Task EnsureShiftOpenAsync(MySqlConnection conn, MySqlTransaction tx, long? shiftId)
    {
        // An invoice without a recorded shift skips the shift check entirely and is never blocked
        // by it.
        if (shiftId == null)                      // no shift recorded: nothing to check
            return;
        await using var cmd = new MySqlCommand(
            daa.hnb.bqd(),
            conn, tx);
        cmd.Parameters.AddWithValue(daa.hnb.aGq(), shiftId.Value);
        // A missing shift row reads as an empty status, which fails the comparison below and so
        // refuses the void.
        var status = (await cmd.ExecuteScalarAsync())?.ToString() ?? daa.hnb.cr();
        if (!string.Equals(status, daa.hnb.bqE(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(daa.hnb.bqe() + shiftId + daa.hnb.bqF() + daa.hnb.bqf());
    }

    /// <summary>Stock this invoice brought in must still be on the shelf for the void to take it back out.</summary>
    private static async Task EnsureStockCoverageAsync(MySqlConnection conn, MySqlTransaction tx, int invoiceId)
    {
        var inRows = new List<(int ItemId, int WhId, decimal Qty, string Code)>();
        await using (var cmd = new MySqlCommand(
            daa.hnb.bqG(),
            conn, tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                inRows.Add((DbRows.Int(r, daa.hnb.Ql()), DbRows.Int(r, daa.hnb.bLG()),
                            DbRows.Decimal(r, daa.hnb.bLs()), DbRows.Text(r, daa.hnb.Qm())));
        }
        // When nothing came in, there is nothing to take back out, so no item locks are taken.
        if (inRows.Count == 0)
            return;

        // Item rows are locked before availability is read, so no concurrent movement can drain
        // the shelf between this check and the reversing rows written later in the same
        // transaction.
        await StockMovementGuard.LockItemsAsync(conn, tx, inRows.Select(x => x.ItemId));
        foreach (var row in inRows)
        {
            var available = await StockMovementGuard.AvailableQtyAsync(conn, tx, row.ItemId, row.WhId);
            // A small negative tolerance absorbs decimal rounding noise, so a shelf holding
            // exactly the quantity the void takes back out still passes. Only a real shortfall,
            // such as 4.9999 on hand against 5 coming in, blocks the void.
            if (available - inRows.Where(x => x.ItemId == row.ItemId && x.WhId == row.WhId).Sum(x => x.Qty) < -0.0000001m)
                throw new InvalidOperationException(daa.hnb.bqg() + row.Code +
                    daa.hnb.bqH() + available.ToString(daa.hnb.bkZ()) + daa.hnb.Db() +
                    daa.hnb.bqh() + row.Qty.ToString(daa.hnb.bkZ()) + daa.hnb.bqI());
        }
    }

    /// <summary>Releases the serial rows this invoice introduced: a void event
    /// is logged first, then the rows themselves are removed.</summary>
    private static async Task ReleaseSerialsAsync(MySqlConnection conn, MySqlTransaction tx, int invoiceId, int invoiceType, int userId)
    {
        // The void event is logged before the serial rows are removed, because the event is
        // written while those rows still exist.
        await using (var evt = new MySqlCommand(
            daa.hnb.bqj(),
            conn, tx))
        {
            evt.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            evt.Parameters.AddWithValue(daa.hnb.bMb(), (long)invoiceType);
            evt.Parameters.AddWithValue(daa.hnb.KE(), userId);
            await evt.ExecuteNonQueryAsync();
        }

        await using (var cmd = new MySqlCommand(
            daa.hnb.bqK(),
            conn, tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Mirrors every ledger line of the original source posting with debit /
    /// credit swapped; no-op when the invoice never posted any.
    /// Stamps the new mirroring head with the source's own base currency.
    /// </summary>
    private static async Task<(int RegHeadId, string RegHeadCode)> ReverseLedgerAsync(
        MySqlConnection conn, MySqlTransaction tx,
        int invoiceId, string invoiceCode, DateTime invoiceDate,
        int fiscalYearId, int? centerId, int userId, string reason)
    {
        // Only the invoice's own posting type is reversed; other documents may
        // post against the same source id.
        var sourceDocType = await SourceDocTypeOfAsync(invoiceId, conn, tx);

        var lines = new List<(int AccountId, decimal Credit, decimal Debit, string Narr, int? CenterId)>();
        int baseCurrencyId = 1;                       // overwritten by the source lines read below
        await using (var cmd = new MySqlCommand(
            daa.hnb.bqk(),
            conn, tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            cmd.Parameters.AddWithValue(daa.hnb.bCl(), sourceDocType);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var b = DbRows.Int(r, daa.hnb.ho());
                // Each source line overwrites the currency, so the mirrored head takes the last
                // line's base currency. A non-positive value falls back to 1.
                baseCurrencyId = b > 0 ? b : 1;
                lines.Add((
                    DbRows.Int(r, daa.hnb.hW()),
                    DbRows.Decimal(r, daa.hnb.hx()),
                    DbRows.Decimal(r, daa.hnb.hY()),
                    r.IsDBNull(r.GetOrdinal(daa.hnb.hw())) ? daa.hnb.cr() : DbRows.Text(r, daa.hnb.hw()),
                    r.IsDBNull(r.GetOrdinal(daa.hnb.hz())) ? null : DbRows.Int(r, daa.hnb.hz())));
            }
        }
        // When the invoice never posted ledger lines, no head is created. Id 0 tells the caller to
        // build the stock-only message.
        if (lines.Count == 0)
            return (0, daa.hnb.cr());

        var regHeadRef = await AppSequence.NextLongAsync(conn, tx, daa.hnb.BxW());
        // The code sequence is keyed on the current month, not the invoice's month, which matches
        // the head being dated now.
        var regHeadCode = await AppSequence.NextMonthlyCodeAsync(conn, tx, daa.hnb.hC(), DateTime.Now);
        var centre = await DefaultCostCenterResolver.ResolveAsync(conn, tx, centerId, userId);

        int regHeadId;
        await using (var cmd = new MySqlCommand(
            daa.hnb.bqL() + VoidRegHeadType + daa.hnb.bql() + daa.hnb.FO() + daa.hnb.bqM(),
            conn, tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.hG(), regHeadRef);
            cmd.Parameters.AddWithValue(daa.hnb.fI(), regHeadCode);
            cmd.Parameters.AddWithValue(daa.hnb.BYw(), DateTime.Now);
            cmd.Parameters.AddWithValue(daa.hnb.en(), daa.hnb.bqm() + invoiceCode + daa.hnb.gr() + reason);
            cmd.Parameters.AddWithValue(daa.hnb.BZV(), baseCurrencyId);
            cmd.Parameters.AddWithValue(daa.hnb.hK(), (object?)centre ?? DBNull.Value);
            cmd.Parameters.AddWithValue(daa.hnb.fl(), userId);
            // The mirroring head is dated now, not on the invoice date, so its fiscal year is
            // resolved from the current date.
            cmd.Parameters.AddWithValue(daa.hnb.BYS(), await FiscalYearOfAsync(conn, tx, DateTime.Now, fiscalYearId));
            cmd.Parameters.AddWithValue(daa.hnb.bqN(), invoiceId);
            var scalar = await cmd.ExecuteScalarAsync();
            regHeadId = Convert.ToInt32(scalar);
        }

        var no = 1;
        foreach (var line in lines)
        {
            await using var cmd = new MySqlCommand(
                daa.hnb.bqn(), conn, tx);
            cmd.Parameters.AddWithValue(daa.hnb.BMx(), regHeadId);
            cmd.Parameters.AddWithValue(daa.hnb.Ka(), line.AccountId);
            cmd.Parameters.AddWithValue(daa.hnb.en(), daa.hnb.bqO() + line.Narr);
            cmd.Parameters.AddWithValue(daa.hnb.BZV(), baseCurrencyId);
            // Debit and credit are swapped on purpose. The original credit goes into the debit
            // slot, so every account nets to zero against the source posting.
            cmd.Parameters.AddWithValue(daa.hnb.BYa(), line.Debit);  // mirrored
            cmd.Parameters.AddWithValue(daa.hnb.BYB(), line.Credit);
            cmd.Parameters.AddWithValue(daa.hnb.uc(), no++);
            // A line's own cost centre wins. Only lines that had none fall back to the resolved
            // default centre, and a null centre is stored as a database null.
            cmd.Parameters.AddWithValue(daa.hnb.Bxx(), (object?)(line.CenterId ?? centre) ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        return (regHeadId, regHeadCode);
    }

    /// <summary>
    /// Inverts every inventory line as an INVOICE_VOID warehouse_transactions
    /// row, then links the invoice's paired transfer legs. Returns the number of
    /// rows moved.
    /// </summary>
    private static async Task<int> ReverseStockAsync(
        MySqlConnection conn, MySqlTransaction tx,
        int invoiceId, DateTime invoiceDate, int userId)
    {
        var rows = new List<(int ItemId, int WhId, decimal Qty, decimal Price,
                             int InOut, int GridRow, long OriginalTxId, (int? OthWh, int? CenterId) Extra)>();
        await using (var cmd = new MySqlCommand(
            daa.hnb.bqo(),
            conn, tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                rows.Add((
                    DbRows.Int(r, daa.hnb.Ql()),
                    DbRows.Int(r, daa.hnb.bLG()),
                    DbRows.Decimal(r, daa.hnb.bLC()),
                    DbRows.Decimal(r, daa.hnb.QR()),
                    DbRows.Int(r, daa.hnb.blL()),
                    DbRows.Int(r, daa.hnb.blM()),
                    DbRows.Long(r, daa.hnb.blm()),
                    (r.IsDBNull(r.GetOrdinal(daa.hnb.bqP())) ? null : DbRows.Int(r, daa.hnb.bqP()),
                     r.IsDBNull(r.GetOrdinal(daa.hnb.FP())) ? null : DbRows.Int(r, daa.hnb.FP()))));
            }
        }

        foreach (var row in rows)
        {
            await using var cmd = new MySqlCommand(
                daa.hnb.bqp(),
                conn, tx);
            cmd.Parameters.AddWithValue(daa.hnb.bLQ(), row.ItemId);
            cmd.Parameters.AddWithValue(daa.hnb.bLq(), row.WhId);
            cmd.Parameters.AddWithValue(daa.hnb.blY(), row.Qty);
            cmd.Parameters.AddWithValue(daa.hnb.bly(), row.Price);
            // The line value is recomputed from the stored quantity and price and rounded to 7
            // places. For example, 3 × 2.3333333 gives 6.9999999.
            cmd.Parameters.AddWithValue(daa.hnb.bNI(), Math.Round(row.Qty * row.Price, 7));
            // The direction is flipped so the new row cancels the original. An in-row (1) becomes
            // an out-row (0). Any other value becomes 1.
            cmd.Parameters.AddWithValue(daa.hnb.dt(), row.InOut == 1 ? 0 : 1);  // flip
            cmd.Parameters.AddWithValue(daa.hnb.bqQ(), row.GridRow);
            cmd.Parameters.AddWithValue(daa.hnb.bPK(), invoiceId);
            cmd.Parameters.AddWithValue(daa.hnb.bqq(), (object?)row.Extra.OthWh ?? DBNull.Value);
            // The original warehouse transaction id is carried on the reversing row, so each void
            // movement can be traced back to the row it cancels.
            cmd.Parameters.AddWithValue(daa.hnb.bMb(), row.OriginalTxId);
            cmd.Parameters.AddWithValue(daa.hnb.BYw(), DateTime.Now);
            cmd.Parameters.AddWithValue(daa.hnb.en(), daa.hnb.bqR());
            cmd.Parameters.AddWithValue(daa.hnb.KE(), userId);
            cmd.Parameters.AddWithValue(daa.hnb.Bxx(), (object?)row.Extra.CenterId ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync();
        }

        // Paired transfer legs: operates only on this invoice's own void rows.
        await using (var pair = new MySqlCommand(
            daa.hnb.bqr(),
            conn, tx))
        {
            pair.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            pair.Parameters.AddWithValue(daa.hnb.KE(), userId);
            await pair.ExecuteNonQueryAsync();
        }

        // The count is of source rows read, one reversing row per source row, including when it is
        // zero.
        return rows.Count;
    }

    /// <summary>The reg_head doc type of the invoice's own posting, derived from
    /// its invoice type. A void must reverse only that posting.</summary>
    private static async Task<string> SourceDocTypeOfAsync(int invoiceId, MySqlConnection conn, MySqlTransaction tx)
    {
        await using var cmd = new MySqlCommand(
            daa.hnb.bqS(),
            conn, tx);
        cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
        var raw = await cmd.ExecuteScalarAsync();
        // A missing or null invoice type is treated as a sale when choosing which posting to
        // reverse.
        var type = raw == null || raw is DBNull ? (int)InvoiceType.Sale : Convert.ToInt32(raw);
        return InvoiceTypeMeta.SourceDocType((InvoiceType)type);
    }

    /// <summary>Shared fiscal-year resolver: open year covering the given date.</summary>
    private static Task<int> FiscalYearOfAsync(MySqlConnection conn, MySqlTransaction tx, DateTime date, int fallback)
        => FiscalYearScope.ResolveOpenAsync(conn, tx, date, daa.hnb.pf());
}
