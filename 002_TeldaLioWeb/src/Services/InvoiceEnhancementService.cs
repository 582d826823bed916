/*
 * Reads and writes invoice-related rows through MySQL commands, and each public method opens its
 * own connection from _db. Read methods map result rows into DTOs with the DbRows helpers. Write
 * methods first read a header row and throw InvalidOperationException when it is missing or fails
 * a check. Writes with several steps run in one transaction that rolls back and rethrows on any
 * exception. ConvertQuotationToSaleAsync hands its connection and transaction to InvoiceService,
 * so the new sale and the quotation update commit together.
 */
using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed class InvoiceEnhancementService
{
    /// <summary>
    /// Source of connections; each method disposes its connection on return, so no connection or
    /// reader is shared between calls.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Used only by ConvertQuotationToSaleAsync, which passes its own open connection and
    /// transaction into the save call.
    /// </summary>
    private readonly InvoiceService _invoices;

    public InvoiceEnhancementService(MelroliaConnectionFactory db, InvoiceService invoices)
    { _db = db; _invoices = invoices; }

    // ---------------- owner ----------------
    public async Task<(int InvoiceType, int? AddUserId)?> GetOwnerAsync(int invoiceId)
    {
        // Only the first row is read, and GetInt32 is called on the first column with no DBNull
        // check, so that column must hold a value.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(daa.hnb.bmr(), conn);
        cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // Null means no row; the creating user may be null.
        return (r.GetInt32(0), r.IsDBNull(1) ? null : r.GetInt32(1));
    }

    // ---------------- payment methods ----------------
    public async Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync()
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The query takes no parameters, and every row is mapped in reader order; no rows gives an
        // empty list, not null.
        await using var cmd = conn.CreateCommand(daa.hnb.bmS(), null);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<PaymentMethodDto>();
        // Only two columns are checked for DBNull and become null. Four int columns become
        // booleans by comparing with 1, so a stored 2 reads as false.
        while (await r.ReadAsync())
            list.Add(new PaymentMethodDto(
                DbRows.Int(r, daa.hnb.bms()),
                DbRows.Text(r, daa.hnb.bmT()),
                DbRows.Text(r, daa.hnb.bmt()),
                DbRows.Text(r, daa.hnb.bmU()),
                DbRows.Int(r, daa.hnb.bmu()),
                DbRows.Text(r, daa.hnb.bmV()),
                r.IsDBNull(r.GetOrdinal(daa.hnb.bmv())) ? null : DbRows.Text(r, daa.hnb.bmv()),
                r.IsDBNull(r.GetOrdinal(daa.hnb.bmW())) ? null : DbRows.Int(r, daa.hnb.bmW()),
                DbRows.Decimal(r, daa.hnb.bmw()),
                DbRows.Decimal(r, daa.hnb.bmX()),
                DbRows.Int(r, daa.hnb.bmx()) == 1,
                DbRows.Int(r, daa.hnb.bmY()) == 1,
                DbRows.Int(r, daa.hnb.bmy()) == 1,
                DbRows.Int(r, daa.hnb.bmZ()) == 1,
                DbRows.Int(r, daa.hnb.fF())));
        return list;
    }

    // ---------------- account panel ----------------
    public async Task<AccountPanelDto?> GetAccountPanelAsync(int accountId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The membership check runs first on the same connection; an account that fails it returns
        // null before any panel query runs.
        if (!await IsPartyAccountAsync(conn, accountId)) return null;

        // These values are placeholders so the variables are definitely assigned; the first
        // query's row overwrites all of them before they are used.
        string name = daa.hnb.cr(), mobile = daa.hnb.cr(),
               kind = daa.hnb.cr(), code = daa.hnb.JY();
        decimal credit = 0;
        // The block disposes this reader before the next command runs, because a MySQL connection
        // allows only one open reader at a time.
        await using (var cmd = conn.CreateCommand(daa.hnb.bmN(), null))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), accountId);
            await using var r = await cmd.ExecuteReaderAsync();
            // An account that passes the check but has no row here also returns null, so callers
            // cannot tell the two cases apart.
            if (!await r.ReadAsync()) return null;
            name = DbRows.Text(r, daa.hnb.Eu()); mobile = DbRows.Text(r, daa.hnb.EV());
            kind = DbRows.Text(r, daa.hnb.EX()); credit = DbRows.Decimal(r, daa.hnb.bfB());
            code = DbRows.Text(r, daa.hnb.dm());
        }

        var rows = new List<AccountPanelInvoice>();
        await using (var cmd = conn.CreateCommand(daa.hnb.bmn(), null))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), accountId);
            await using var r = await cmd.ExecuteReaderAsync();
            // Each row becomes one invoice entry in reader order; an account with no rows still
            // gets a panel with an empty list.
            while (await r.ReadAsync())
                rows.Add(new AccountPanelInvoice(
                    DbRows.Int(r, daa.hnb.bkF()), DbRows.Text(r, daa.hnb.bkf()),
                    DbRows.Text(r, daa.hnb.bmO()), DbRows.DateVal(r, daa.hnb.bkG()),
                    DbRows.Decimal(r, daa.hnb.sA()), DbRows.Decimal(r, daa.hnb.bmo())));
        }
        return new AccountPanelDto(accountId, name, mobile, kind, credit, code, rows);
    }

    /// <summary>
    /// Membership is decided in two ways: a direct lookup for the id, or else a walk up a chain of
    /// ids, where each step swaps the current id for the scalar a query returns for it, checked
    /// against a set from another query.
    /// </summary>
    private static async Task<bool> IsPartyAccountAsync(DbConnection conn, int accountId)
    {
        await using (var cmd = conn.CreateCommand(daa.hnb.bNc(), null))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), accountId);
            // ExecuteScalar yields null when the query returns no row, so any returned row counts
            // as a direct match.
            if (await cmd.ExecuteScalarAsync() is not null) return true;
        }

        // NULL values are skipped; an empty set can never match, so the walk is not attempted and
        // false is returned.
        var parties = new HashSet<int>();
        await using (var cmd2 = conn.CreateCommand(daa.hnb.bND(), null))
        await using (var r = await cmd2.ExecuteReaderAsync())
            while (await r.ReadAsync()) if (!r.IsDBNull(0)) parties.Add(Convert.ToInt32(r.GetValue(0)));
        if (parties.Count == 0) return false;

        int current = accountId;
        // At most 8 ids are checked. With the set {10} and a query mapping 50 to 30 and 30 to 10,
        // depth 0 checks 50, depth 1 checks 30, and depth 2 finds 10 and returns true. A longer
        // chain or a cycle ends in false rather than looping.
        for (int depth = 0; depth < 8; depth++)
        {
            if (parties.Contains(current)) return true;
            await using var cmd3 = conn.CreateCommand(daa.hnb.bNd(), null);
            cmd3.Parameters.AddWithValue(daa.hnb.BxT(), current);
            var v = await cmd3.ExecuteScalarAsync();
            // A null or DBNull scalar ends the chain without reaching the set.
            if (v is null || v == DBNull.Value) return false;
            current = Convert.ToInt32(v);
        }

        return false;
    }

    // ---------------- profit of an invoice ----------------
    public async Task<InvoiceProfitDto?> GetProfitAsync(int invoiceId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var lines = new List<InvoiceProfitLine>();
        await using (var cmd = conn.CreateCommand(daa.hnb.bmz(), null))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Each line's margin is computed on revenue and rounded to 2 places: revenue 200
                // and cost 150 give profit 50 and 25.00 percent. A revenue of zero or less gives 0
                // instead of dividing by zero, and a loss gives a negative percent.
                decimal rev = DbRows.Decimal(r, daa.hnb.bNA()), cost = DbRows.Decimal(r, daa.hnb.bNa());
                decimal p = rev - cost;
                decimal pct = rev > 0 ? Math.Round(p / rev * 100m, 2) : 0;
                lines.Add(new InvoiceProfitLine(DbRows.Text(r, daa.hnb.bka()), DbRows.Text(r, daa.hnb.QO()),
                    DbRows.Decimal(r, daa.hnb.bLC()), DbRows.Decimal(r, daa.hnb.bmJ()),
                    DbRows.Decimal(r, daa.hnb.bLJ()), rev, cost, p, pct));
            }
        }
        // An invoice with no lines returns null rather than zero totals.
        if (lines.Count == 0) return null;
        // Totals are summed from the line figures, and the percent is recomputed from those sums
        // rather than averaged. Lines of 200/150 and 100/100 give revenue 300, cost 250, profit 50
        // and 16.67 percent.
        decimal revenue = lines.Sum(l => l.LineRevenue), cogs = lines.Sum(l => l.LineCost);
        decimal profit = revenue - cogs;
        decimal percent = revenue > 0 ? Math.Round(profit / revenue * 100m, 2) : 0;
        return new InvoiceProfitDto(revenue, cogs, profit, percent, lines);
    }

    // ---------------- void ----------------
    public async Task VoidInvoiceAsync(int invoiceId, string reason, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // A missing or NULL scalar throws, and so does a value of 1, so the write below runs only
        // when the scalar is present and not 1.
        await using (var chk = conn.CreateCommand(daa.hnb.bnI(), null))
        {
            chk.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            var scalar = await chk.ExecuteScalarAsync();
            if (scalar is null || scalar == DBNull.Value) throw new InvalidOperationException(daa.hnb.bNm());
            if (Convert.ToInt32(scalar) == 1) throw new InvalidOperationException(daa.hnb.bni());
        }
        await using var cmd = conn.CreateCommand(daa.hnb.bnJ(), null);
        cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
        cmd.Parameters.AddWithValue(daa.hnb.Bdm(), (object?)reason ?? DBNull.Value);
        cmd.Parameters.AddWithValue(daa.hnb.XW(), userId);
        await cmd.ExecuteNonQueryAsync();
    }

    // ---------------- convert a quotation into a sale ----------------
    public async Task<int> ConvertQuotationToSaleAsync(int quotationId, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Every read and write below uses this transaction. The catch rolls it back and rethrows
        // on any failure, including the guard throws, so a partly done conversion is never
        // committed.
        await using var tx = await conn.BeginTransactionAsync();

        try
        {
            int? accId; int? centerId; int? cashBoxId; int? currencyId; int? storeId;
            decimal totalDiscount; decimal taxAmount; string quotationCode;

            await using (var cmd = new MySqlCommand(daa.hnb.bmD(), conn, tx))
            {
                cmd.Parameters.AddWithValue(daa.hnb.BxT(), quotationId);
                await using var r = await cmd.ExecuteReaderAsync();
                // The header checks run in order before anything is written: a missing row throws,
                // a value other than 4 in one column throws, and a value of 1 in another column
                // throws.
                if (!await r.ReadAsync()) throw new InvalidOperationException(daa.hnb.bmd());
                if (DbRows.Int(r, daa.hnb.bmE()) != 4)
                    throw new InvalidOperationException(daa.hnb.bme());
                if (DbRows.Int(r, daa.hnb.bmF()) == 1)
                    throw new InvalidOperationException(daa.hnb.bmf());
                // A NULL column leaves its id null, and that null goes into the sale request as it
                // is.
                accId = r.IsDBNull(r.GetOrdinal(daa.hnb.bmG())) ? null : DbRows.Int(r, daa.hnb.bmG());
                centerId = r.IsDBNull(r.GetOrdinal(daa.hnb.FP())) ? null : DbRows.Int(r, daa.hnb.FP());
                cashBoxId = r.IsDBNull(r.GetOrdinal(daa.hnb.bmg())) ? null : DbRows.Int(r, daa.hnb.bmg());
                currencyId = r.IsDBNull(r.GetOrdinal(daa.hnb.dM())) ? null : DbRows.Int(r, daa.hnb.dM());
                storeId = r.IsDBNull(r.GetOrdinal(daa.hnb.bLG())) ? null : DbRows.Int(r, daa.hnb.bLG());
                totalDiscount = DbRows.Decimal(r, daa.hnb.bmH());
                taxAmount = DbRows.Decimal(r, daa.hnb.bmh());
                quotationCode = DbRows.Text(r, daa.hnb.bkf());
            }

            // The header's store is used when it is set. Only a NULL triggers the default lookup,
            // and a missing default or one of zero or less throws.
            if (storeId is null) storeId = await DefaultStoreAsync(conn, tx);
            if (storeId is null || storeId <= 0) throw new InvalidOperationException(daa.hnb.bmI());

            var lines = new List<InvoiceLineRequest>();
            await using (var cmd = new MySqlCommand(daa.hnb.bmi(), conn, tx))
            {
                cmd.Parameters.AddWithValue(daa.hnb.BxT(), quotationId);
                await using var r = await cmd.ExecuteReaderAsync();
                // A line whose store column is NULL takes the resolved header store, so every line
                // request carries a store; the last two arguments are always null.
                while (await r.ReadAsync())
                    lines.Add(new InvoiceLineRequest(DbRows.Int(r, daa.hnb.Ql()),
                        r.IsDBNull(r.GetOrdinal(daa.hnb.bLG()))
                            ? storeId.Value : DbRows.Int(r, daa.hnb.bLG()),
                        DbRows.Decimal(r, daa.hnb.bLC()), DbRows.Decimal(r, daa.hnb.bmJ()),
                        DbRows.Decimal(r, daa.hnb.bmj()), r.IsDBNull(r.GetOrdinal(daa.hnb.eA()))
                            ? null : DbRows.Text(r, daa.hnb.eA()),
                        null, null));
            }
            // A quotation with no lines throws, which rolls back the transaction.
            if (lines.Count == 0) throw new InvalidOperationException(daa.hnb.bmK());

            // The sale is dated with local DateTime.Now rather than any quotation date. Its text
            // field is a fixed prefix plus the quotation code, and the quotation id is passed in
            // the request as well.
            var req = new SaveInvoiceRequest(InvoiceType.Sale, DateTime.Now, accId, storeId, currencyId,
                centerId, 1, cashBoxId, totalDiscount, taxAmount,
                daa.hnb.bmk() + quotationCode, lines, null, quotationId, null, null);
            // Because conn and tx are passed through, the saved sale is undone along with
            // everything else if the update below fails.
            var saved = await _invoices.SaveSaleInvoiceCoreAsync(conn, tx, req, userId, daa.hnb.aQA());

            await using (var cmd = new MySqlCommand(daa.hnb.bmL(), conn, tx))
            {
                cmd.Parameters.AddWithValue(daa.hnb.Bdm(), (daa.hnb.bml() + saved.InvoiceCode));
                cmd.Parameters.AddWithValue(daa.hnb.XW(), userId);
                cmd.Parameters.AddWithValue(daa.hnb.BxT(), quotationId);
                // Zero affected rows throws, and the rollback then removes the sale saved above as
                // well.
                if (await cmd.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException(daa.hnb.bmM());
            }
            await tx.CommitAsync();
            // The result is the new sale's id, not the quotation id.
            return saved.InvoiceID;
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// Looks up a store in two steps inside the caller's transaction. A scalar is accepted only if
    /// its text parses as an int above zero, and otherwise a list of ids is read.
    /// </summary>
    private static async Task<int?> DefaultStoreAsync(MySqlConnection conn, MySqlTransaction tx)
    {
        await using (var cmd = new MySqlCommand(daa.hnb.bmC(), conn, tx))
        {
            var scalar = await cmd.ExecuteScalarAsync();
            if (int.TryParse(scalar?.ToString(), out var id) && id > 0) return id;
        }
        await using var cmd2 = new MySqlCommand(daa.hnb.bmm(), conn, tx);
        var ids = new List<int>();
        await using var r = await cmd2.ExecuteReaderAsync();
        while (await r.ReadAsync()) ids.Add(r.GetInt32(0));
        // Exactly one id is returned as the default. None or several return null, which the caller
        // turns into an error.
        return ids.Count == 1 ? ids[0] : null;
    }

    // ---------------- purchase costs ----------------
    public async Task<IReadOnlyList<PurchaseCostDto>> GetPurchaseCostsAsync(int invoiceId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Each row maps to one DTO, and two columns that may be NULL stay null.
        await using var cmd = conn.CreateCommand(daa.hnb.bNB(), null);
        cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<PurchaseCostDto>();
        while (await r.ReadAsync())
            list.Add(new PurchaseCostDto(DbRows.Int(r, daa.hnb.bNb()), DbRows.Int(r, daa.hnb.bkF()),
                DbRows.Text(r, daa.hnb.Bay()), r.IsDBNull(r.GetOrdinal(daa.hnb.EU())) ? null : DbRows.Int(r, daa.hnb.EU()),
                r.IsDBNull(r.GetOrdinal(daa.hnb.EV())) ? null : DbRows.Text(r, daa.hnb.EV()),
                DbRows.Decimal(r, daa.hnb.BDZ()), DbRows.Text(r, daa.hnb.bNC())));
        return list;
    }

    public async Task SavePurchaseCostsAsync(int invoiceId, IReadOnlyList<SavePurchaseCostRequest> costs)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The header checks run only when there are costs to save; an empty list skips them and
        // goes straight to the transaction. A missing row throws, as does a third column of 1, a
        // first column other than 1, or a second column other than 5.
        if (costs.Count > 0)
        {
            await using var chk = conn.CreateCommand(daa.hnb.bna(), null);
            chk.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            // The reader is closed before the transaction begins, since the connection can hold
            // only one open reader.
            await using (var r = await chk.ExecuteReaderAsync())
            {
                if (!await r.ReadAsync()) throw new InvalidOperationException(daa.hnb.bNm());
                int st = Convert.ToInt32(r.GetValue(0)), tt = Convert.ToInt32(r.GetValue(1));
                if (Convert.ToInt32(r.GetValue(2)) == 1) throw new InvalidOperationException(daa.hnb.bNN());
                if (st != 1) throw new InvalidOperationException(daa.hnb.bnB());
                if (tt != 5) throw new InvalidOperationException(daa.hnb.bnb());
            }
        }

        // The invoice-keyed command runs first and the commands for each cost run after it, all in
        // one transaction, so a failure on any cost rolls back the whole set.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            await using (var chk = conn.CreateCommand(daa.hnb.bnC(), null))
            {
                chk.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
                // The command was created with null, so its Transaction is set here;
                // MySqlConnector rejects a command on a connection with an active transaction
                // unless the command carries that transaction.
                chk.Transaction = tx; await chk.ExecuteNonQueryAsync();
            }

            foreach (var c in costs)
            {
                await using var cmd = conn.CreateCommand(daa.hnb.bnc(), null);
                cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
                cmd.Parameters.AddWithValue(daa.hnb.Bbj(), c.Description);
                // AccountID is optional and goes in as DBNull when null; the other values are
                // passed as given.
                cmd.Parameters.AddWithValue(daa.hnb.IH(), (object?)c.AccountID ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.rU(), c.Amount);
                cmd.Parameters.AddWithValue(daa.hnb.XW(), c.DistributeBy);
                cmd.Transaction = tx;
                await cmd.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    // ---------------- installments ----------------
    public async Task<IReadOnlyList<InstallmentDto>> GetInstallmentsAsync(int invoiceId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand(daa.hnb.bmP(), null);
        cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<InstallmentDto>();
        while (await r.ReadAsync())
            list.Add(new InstallmentDto(DbRows.Int(r, daa.hnb.bmp()), DbRows.Int(r, daa.hnb.bkF()),
                DbRows.Int(r, daa.hnb.bmQ()), DbRows.DateVal(r, daa.hnb.bix()),
                DbRows.Decimal(r, daa.hnb.BDZ()), DbRows.Int(r, daa.hnb.bmq()) == 1,
                r.IsDBNull(r.GetOrdinal(daa.hnb.bmR())) ? null : DbRows.DateVal(r, daa.hnb.bmR()),
                r.IsDBNull(r.GetOrdinal(daa.hnb.eA())) ? null : DbRows.Text(r, daa.hnb.eA())));
        return list;
    }

    public async Task SaveInstallmentsAsync(int invoiceId, IReadOnlyList<SaveInstallmentRequest> installments)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The checks run only for a non-empty list, so an empty list reaches the transaction
        // without needing a header row.
        if (installments.Count > 0)
        {
            decimal remaining; int isVoid;
            await using (var chk = conn.CreateCommand(daa.hnb.bNM(), null))
            {
                chk.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
                await using var r = await chk.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException(daa.hnb.bNm());
                remaining = Convert.ToDecimal(r.GetValue(0)); isVoid = Convert.ToInt32(r.GetValue(1));
            }
            if (isVoid == 1) throw new InvalidOperationException(daa.hnb.bNN());
            // Each amount must be above zero and must fit the base currency's decimal places. The
            // first amount that fails throws a message built from that count of places.
            int decimals = await BaseCurrency.DecimalsAsync(conn, null);
            if (installments.Any(i => i.Amount <= 0 || !BaseCurrency.FitsDecimals(i.Amount, decimals)))
                throw new InvalidOperationException(BaseCurrency.DecimalsMessage(daa.hnb.bNn(), decimals));
            decimal total = installments.Sum(i => i.Amount);
            // The sum may exceed the remaining amount only by 0.0000001. With 100 remaining, 60
            // plus 40.00000005 passes, while 60 plus 41 throws and reports both figures.
            if (total > remaining + 0.0000001m)
                throw new InvalidOperationException($"{daa.hnb.bNO()}{total.ToString(daa.hnb.fB())}{daa.hnb.bNo()}{remaining.ToString(daa.hnb.fB())}{daa.hnb.ic()}");
        }

        // The invoice-keyed command and one command per installment share this transaction, so the
        // set is saved whole or not at all.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            await using (var chk = conn.CreateCommand(daa.hnb.bNP(), null))
            {
                chk.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
                chk.Transaction = tx; await chk.ExecuteNonQueryAsync();
            }
            foreach (var i in installments)
            {
                await using var cmd = conn.CreateCommand(daa.hnb.bNp(), null);
                cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
                cmd.Parameters.AddWithValue(daa.hnb.uc(), i.InstallNo);
                // .Date removes the time of day, so 3 May 14:30 is stored as 3 May 00:00.
                cmd.Parameters.AddWithValue(daa.hnb.bNQ(), i.DueDate.Date);
                cmd.Parameters.AddWithValue(daa.hnb.rU(), i.Amount);
                cmd.Parameters.AddWithValue(daa.hnb.en(), (object?)i.Notes ?? DBNull.Value);
                cmd.Transaction = tx;
                await cmd.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    // ---------------- payment splits ----------------
    // Replaces an invoice's split across payment methods. The split must add up to the
    // invoice's paid amount; each split's fee nets out of the amount credited.
    public async Task SavePaymentSplitsAsync(int invoiceId, IReadOnlyList<SavePaymentSplitRequest> splits)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Unlike the other save methods, the header read here runs inside the transaction as well
        // as the writes.
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            decimal paid; int isVoid; bool isPos;
            await using (var head = conn.CreateCommand(daa.hnb.bNq(), tx))
            {
                head.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
                await using var r = await head.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException(daa.hnb.bNm());
                // A non-NULL third column marks the invoice as POS, and such invoices are refused
                // below.
                paid = Convert.ToDecimal(r.GetValue(0)); isVoid = Convert.ToInt32(r.GetValue(1)); isPos = !r.IsDBNull(2);
            }
            if (isVoid == 1) throw new InvalidOperationException(daa.hnb.bNR());
            if (isPos) throw new InvalidOperationException(daa.hnb.bNr());

            // The sum is rounded to 7 places and must match the paid amount within 0.0000001, so
            // an empty list passes only when paid is 0. Paid 150 with splits of 100 and 50 passes,
            // while 100 and 49.99 throws.
            decimal total = Math.Round(splits.Sum(x => x.Amount), 7);
            if (Math.Abs(total - paid) > 0.0000001m)
                throw new InvalidOperationException($"{daa.hnb.bNS()}{total.ToString(daa.hnb.gq())}{daa.hnb.bNs()}{paid.ToString(daa.hnb.gq())}{daa.hnb.mf()}" + daa.hnb.bNT());

            // The payment method ids from this query decide which splits are treated as cash
            // below.
            var drawerMethods = new HashSet<int>();
            await using (var head = conn.CreateCommand(daa.hnb.bNt(), tx))
            await using (var r = await head.ExecuteReaderAsync())
                while (await r.ReadAsync()) drawerMethods.Add(Convert.ToInt32(r.GetValue(0)));

            // This command runs before the loop, so a split that fails its check later throws, and
            // the rollback undoes this command as well.
            await using (var head = conn.CreateCommand(daa.hnb.bNU(), null))
            {
                head.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
                head.Transaction = tx; await head.ExecuteNonQueryAsync();
            }

            foreach (var s in splits)
            {
                // Every split needs a cash box id above zero; the first one without it aborts the
                // whole save.
                if (s.CashBoxID is null or <= 0) throw new InvalidOperationException(daa.hnb.bNu());
                bool isCash = drawerMethods.Contains(s.PaymentMethodID);
                await using var cmd = conn.CreateCommand(daa.hnb.bNV(), null);
                cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
                // A cash method sends 1, one of two text values and the current local time; any
                // other method sends 0, the other text value and DBNull.
                cmd.Parameters.AddWithValue(daa.hnb.bNv(), (isCash ? 1 : 0));
                cmd.Parameters.AddWithValue(daa.hnb.du(), isCash ? daa.hnb.bNw() : daa.hnb.bNW());
                cmd.Parameters.AddWithValue(daa.hnb.bNX(), isCash ? DateTime.Now : DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.bNx(), s.PaymentMethodID);
                cmd.Parameters.AddWithValue(daa.hnb.bNY(), (object?)s.CashBoxID ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.IH(), s.SettlementAccountID);
                cmd.Parameters.AddWithValue(daa.hnb.rU(), s.Amount);
                cmd.Parameters.AddWithValue(daa.hnb.Bbq(), s.FeeAmount);
                // The net amount is the amount minus its fee: a split of 100 with a fee of 2.5
                // sends 97.5.
                cmd.Parameters.AddWithValue(daa.hnb.bNy(), (s.Amount - s.FeeAmount));
                cmd.Parameters.AddWithValue(daa.hnb.KA(), s.MethodKind);
                cmd.Parameters.AddWithValue(daa.hnb.hG(), (object?)s.ReferenceNo ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.bNZ(), (object?)s.TerminalNo ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.bNz(), (object?)s.ChequeNo ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.bnA(), (object?)s.ChequeDueDate ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.en(), (object?)s.Notes ?? DBNull.Value);
                cmd.Transaction = tx; await cmd.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    // ---------------- sale-terms editor (shipping / tax / discount / mode) ----------------
    public async Task UpdateInvoiceExtrasAsync(int invoiceId, UpdateInvoiceExtrasRequest req)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // A missing row throws, and so does a second column of 1. A SaleMode that is given must
        // equal the stored mode, so this call can confirm the mode but never change it.
        await using (var chk = conn.CreateCommand(daa.hnb.bnD(), null))
        {
            chk.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
            await using var r = await chk.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException(daa.hnb.bNm());
            int st = Convert.ToInt32(r.GetValue(0)); bool v = Convert.ToInt32(r.GetValue(1)) == 1;
            decimal staged = Convert.ToDecimal(r.GetValue(2));
            if (v) throw new InvalidOperationException(daa.hnb.bNN());
            if (req.SaleMode is { } m && m != st) throw new InvalidOperationException(daa.hnb.bnd());
            // When the stored mode is neither 4 nor 5, ShippingFee must equal the stored value:
            // with 10 stored, a request of 10 passes and 12 throws.
            if (st is not (4 or 5) && req.ShippingFee != staged)
                throw new InvalidOperationException(daa.hnb.bnE());
        }

        // Only one command is written here, so no transaction is opened; a null SaleMode is sent
        // as DBNull.
        await using var cmd = conn.CreateCommand(daa.hnb.bne(), null);
        cmd.Parameters.AddWithValue(daa.hnb.BxT(), invoiceId);
        cmd.Parameters.AddWithValue(daa.hnb.bNJ(), req.ShippingFee);
        cmd.Parameters.AddWithValue(daa.hnb.bnF(), (object?)req.ShippingAccID ?? DBNull.Value);
        cmd.Parameters.AddWithValue(daa.hnb.bnf(), (object?)req.TaxAccID ?? DBNull.Value);
        cmd.Parameters.AddWithValue(daa.hnb.bNj(), (object?)req.ExternalRef ?? DBNull.Value);
        // A null DiscountType or TaxType is replaced by the same default value.
        cmd.Parameters.AddWithValue(daa.hnb.bnG(), req.DiscountType ?? daa.hnb.bng());
        cmd.Parameters.AddWithValue(daa.hnb.bnH(), req.DiscountRate);
        cmd.Parameters.AddWithValue(daa.hnb.bnh(), req.TaxType ?? daa.hnb.bng());
        cmd.Parameters.AddWithValue(daa.hnb.bDJ(), req.TaxRate);
        cmd.Parameters.AddWithValue(daa.hnb.pB(), (object?)req.SaleMode ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    // ---------------- saving a sale as a draft ----------------
    // Saves the header and its lines in one transaction, numbered from the draft counter.
    public async Task<(int Id, string Code)> SaveDraftInvoiceAsync(SaveDraftInvoiceRequest req, int userId)
    {
        // The request is checked before any connection opens: SaleMode must be 4 or 5, InvoiceType
        // must be 1 or 2, and Lines must be non-null and non-empty.
        if (req.SaleMode is not (4 or 5)) throw new InvalidOperationException(daa.hnb.bNE());
        if (req.InvoiceType is not (1 or 2)) throw new InvalidOperationException(daa.hnb.bNe());
        if (req.Lines is not { Count: > 0 }) throw new InvalidOperationException(daa.hnb.bNF());

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            int fyId;
            await using (var fyCmd = conn.CreateCommand(daa.hnb.bNf(), null))
            {
                fyCmd.Transaction = tx;
                var fy = await fyCmd.ExecuteScalarAsync();
                // A missing or NULL scalar falls back to 1.
                fyId = fy is null or DBNull ? 1 : Convert.ToInt32(fy);
            }

            // The numbering call gets the same connection and transaction, and the number it
            // returns is stored on the header row.
            var (nextNum, code, serialNumber) =
                await InvoiceNumberingService.NextDraftNumberAsync(conn, tx, req.SaleMode, req.InvoiceDate);

            // The header total is the sum of the line totals, minus TotalDiscount, plus tax and
            // shipping. Lines of 2×10−1=19 and 1×5−0=5 give 24, and 24 − 4 + 2 + 3 = 25.
            decimal totalAmount = req.Lines.Sum(l => l.Quantity * l.UnitPrice - l.Discount)
                - req.TotalDiscount + req.TaxAmount + req.ShippingFee;

            int invId;
            await using (var cmd = conn.CreateCommand(daa.hnb.bNG(), null))
            {
                cmd.Parameters.AddWithValue(daa.hnb.hG(), nextNum);
                cmd.Parameters.AddWithValue(daa.hnb.fI(), code);
                cmd.Parameters.AddWithValue(daa.hnb.bNg(), serialNumber);
                cmd.Parameters.AddWithValue(daa.hnb.bNH(), req.InvoiceType);
                cmd.Parameters.AddWithValue(daa.hnb.Xs(), req.SaleMode);
                cmd.Parameters.AddWithValue(daa.hnb.fV(), req.InvoiceDate.Date);
                // A null CurrencyID is stored as 1.
                cmd.Parameters.AddWithValue(daa.hnb.bNh(), (req.CurrencyID ?? 1));
                cmd.Parameters.AddWithValue(daa.hnb.IH(), (object?)req.AccID ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.hK(), (object?)req.CenterID ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.Ll(), (object?)req.CashBoxID ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.bNI(), totalAmount);
                cmd.Parameters.AddWithValue(daa.hnb.bNi(), req.TotalDiscount);
                cmd.Parameters.AddWithValue(daa.hnb.bDj(), req.TaxAmount);
                cmd.Parameters.AddWithValue(daa.hnb.bNJ(), req.ShippingFee);
                cmd.Parameters.AddWithValue(daa.hnb.bNj(), (object?)req.ExternalRef ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.en(), (object?)req.Notes ?? DBNull.Value);
                cmd.Parameters.AddWithValue(daa.hnb.BZI(), fyId);
                cmd.Parameters.AddWithValue(daa.hnb.fl(), userId);
                cmd.Transaction = tx;
                // The header insert's scalar result is taken as the new invoice id, and every line
                // below references it.
                invId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            }

            // Line numbers start at 1 and follow the request's list order.
            int lineNo = 1;
            foreach (var l in req.Lines)
            {
                decimal lineTotal = l.Quantity * l.UnitPrice - l.Discount;
                await using var lineCmd = conn.CreateCommand(daa.hnb.bNK(), null);
                lineCmd.Parameters.AddWithValue(daa.hnb.bNk(), invId);
                lineCmd.Parameters.AddWithValue(daa.hnb.bNL(), l.ItemUnitID);
                lineCmd.Parameters.AddWithValue(daa.hnb.blY(), l.Quantity);
                lineCmd.Parameters.AddWithValue(daa.hnb.Bbo(), l.UnitPrice);
                lineCmd.Parameters.AddWithValue(daa.hnb.bNi(), l.Discount);
                lineCmd.Parameters.AddWithValue(daa.hnb.bNI(), lineTotal);
                // A line's own StoreID wins, then the request's StoreID, and DBNull is sent when
                // both are null.
                lineCmd.Parameters.AddWithValue(daa.hnb.Op(), (object?)(l.StoreID ?? req.StoreID) ?? DBNull.Value);
                lineCmd.Parameters.AddWithValue(daa.hnb.bNl(), lineNo++);
                lineCmd.Parameters.AddWithValue(daa.hnb.en(), (object?)l.Notes ?? DBNull.Value);
                lineCmd.Transaction = tx;
                await lineCmd.ExecuteNonQueryAsync();
            }

            await tx.CommitAsync();
            // The id and the code from the numbering call are returned only after the commit
            // succeeds.
            return (invId, code);
        }
        catch { await tx.RollbackAsync(); throw; }
    }
}
