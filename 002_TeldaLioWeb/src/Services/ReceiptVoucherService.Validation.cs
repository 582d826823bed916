/*
 * Checks receipt requests and their allocations before a receipt is saved, and supplies the
 * database helpers the receipt service uses on a caller's connection and transaction. Validate
 * checks the request alone, without database access. The async validators then compare installment
 * and invoice allocations with stored balances, ownership, status and the base currency's decimal
 * places. The remaining helpers look up single IDs, insert one debit/credit line, run a one-ID
 * statement and map a list row, with derived paid figures.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using daa;
using System.Data;
using System.Data.Common;

namespace TeldaLio.Web.Services;

public sealed partial class ReceiptVoucherService
{
    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so the caller sees only one
    /// message. Nothing here touches the database.
    /// </summary>
    private static void Validate(CreateReceiptRequest req)
    {
        // Student, currency and exchange rate must all be positive; a zero or negative value fails
        // before any limit check.
        if (req.StudentID <= 0) throw new InvalidOperationException(hnb.Wl());
        if (req.CurrencyID <= 0) throw new InvalidOperationException(hnb.WM());
        if (req.ExchangeRate <= 0m) throw new InvalidOperationException(hnb.fh());
        // سقف تبدیل همسان سرور
        if (MoneyLimits.ExceedsRate(req.ExchangeRate)) throw new InvalidOperationException(MoneyLimits.RateMessage());
        // سقف مبلغ روی همهٔ مسیرها
        if (MoneyLimits.ExceedsAmount(req.Amount ?? 0)
            || MoneyLimits.ExceedsAmount(req.UseCredit)
            || ((req.Allocations ?? Array.Empty<ReceiptAllocationRequest>()).Any(a => MoneyLimits.ExceedsAmount(a.Amount))
            || (req.InvoiceAllocations ?? Array.Empty<ReceiptInvoiceAllocationRequest>()).Any(a => MoneyLimits.ExceedsAmount(a.Amount))))
            throw new InvalidOperationException(MoneyLimits.AmountMessage(hnb.Wm()));
        // Compares against the server's local date. Any time on today is accepted, and only later
        // dates are rejected.
        if (req.ReceiptDate.Date > DateTime.Today) throw new InvalidOperationException(hnb.WN());
        bool hasInv = (req.InvoiceAllocations?.Count ?? 0) > 0;
        // A receipt needs at least one source of allocation: auto-allocation, installment
        // allocations or invoice allocations.
        if (!req.AutoAllocate && (req.Allocations == null || req.Allocations.Count == 0) && !hasInv)
            throw new InvalidOperationException(hnb.Wn());
        foreach (ReceiptInvoiceAllocationRequest a in req.InvoiceAllocations ?? Array.Empty<ReceiptInvoiceAllocationRequest>())
            if (a.Amount <= 0m) throw new InvalidOperationException($"{hnb.WO()}{a.InvoiceID}{hnb.Wo()}");
        // Each invoice may appear once; two lines for the same InvoiceID are rejected even if
        // their total would fit.
        if ((req.InvoiceAllocations ?? Array.Empty<ReceiptInvoiceAllocationRequest>()).GroupBy(a => a.InvoiceID).Any(g => g.Count() > 1))
            throw new InvalidOperationException(hnb.WP());
        if (req.AutoAllocate)
        {
            // Auto-allocation needs something to spread. For example, a null Amount with UseCredit
            // 0 gives 0 and is rejected.
            if ((req.Amount ?? 0m) + req.UseCredit <= 0m)
                throw new InvalidOperationException(hnb.Wp());
        }
        foreach (ReceiptAllocationRequest a in req.Allocations ?? Array.Empty<ReceiptAllocationRequest>())
            if (a.Amount <= 0m) throw new InvalidOperationException($"{hnb.WQ()}{a.InstallmentID}{hnb.Wo()}");
        // As with invoices, each installment may appear only once among the allocations.
        if ((req.Allocations ?? Array.Empty<ReceiptAllocationRequest>()).GroupBy(a => a.InstallmentID).Any(g => g.Count() > 1))
            throw new InvalidOperationException(hnb.Wq());
    }

    /// <summary>
    /// Passes when the cash amount and every allocation fit the base currency's decimal places.
    /// When planned is true, only the cash is checked on this fast path.
    /// </summary>
    private static async Task EnsureCurrencyUnitsAsync(DbConnection conn, DbTransaction tx, IReadOnlyList<ReceiptAllocationRequest> allocations,
        decimal cashBC, bool planned)
    {
        int decimals = await BaseCurrency.DecimalsAsync(conn, tx);
        bool cashFits = BaseCurrency.FitsDecimals(cashBC, decimals);
        if (cashFits && (planned || allocations.All(a => BaseCurrency.FitsDecimals(a.Amount, decimals))))
            return;
        // With no allocations, nothing can excuse a cash amount that does not fit, so this throws
        // immediately.
        if (allocations.Count == 0)
            throw new InvalidOperationException(decimals == 0
                ? hnb.Cfq()
                : $"{hnb.CfQ()}{decimals}{hnb.FM()}");

        // The IN list is built only from integer installment IDs, deduplicated.
        string inClause = string.Join(hnb.EB(), allocations.Select(a => a.InstallmentID).Distinct());
        // Holds the decimal the query returns for each installment ID (column 0 is the key, column
        // 1 the value).
        var rem = new Dictionary<int, decimal>();
        await using (DbCommand c = conn.CreateCommand($"{hnb.CfR()}{inClause}{hnb.fb()}", tx))
        await using (DbDataReader r = await c.ExecuteReaderAsync())
            while (await r.ReadAsync())
                rem[r.GetInt32(0)] = r.GetDecimal(1);

        // An allocation that does not fit the decimal places is still accepted if it matches the
        // stored value for its installment within 0.001. Cash that does not fit is accepted if it
        // equals the allocation total within 0.001.
        bool allRespectPlans = allocations.All(a => BaseCurrency.FitsDecimals(a.Amount, decimals)
            || Math.Abs(a.Amount - rem.GetValueOrDefault(a.InstallmentID)) < 0.001m);
        decimal sum = allocations.Sum(a => a.Amount);
        if (allRespectPlans && (cashFits || Math.Abs(cashBC - sum) < 0.001m))
            return;
        throw new InvalidOperationException(decimals == 0
            ? hnb.Cfq()
            : $"{hnb.CfQ()}{decimals}{hnb.FM()}");
    }

    public async Task<IReadOnlyList<OpenInvoiceForReceipt>> GetOpenInvoicesAsync(int studentId)
    {
        await using DbConnection conn = db.CreateConnection();
        await conn.OpenAsync();
        // Uses no transaction and no row locks, so the result is a read-only snapshot.
        return await OpenInvoicesCoreAsync(conn, null, studentId, lockRows: false);
    }

    /// <summary>
    /// Runs inside the caller's transaction and locks the student's open invoices, so their
    /// remaining balances cannot change before the receipt is written.
    /// </summary>
    private static async Task ValidateInvoiceAllocationsAsync(DbConnection conn, DbTransaction tx, int studentId,
        IReadOnlyList<ReceiptInvoiceAllocationRequest> allocs)
    {
        int md = await BaseCurrency.DecimalsAsync(conn, tx);
        List<OpenInvoiceForReceipt> open = await OpenInvoicesCoreAsync(conn, tx, studentId, lockRows: true);
        // ToDictionary throws if the open-invoice list ever holds the same InvoiceID twice.
        var map = open.ToDictionary(x => x.InvoiceID);
        int curr = await BaseCurrency.DecimalsAsync(conn, tx);
        foreach (ReceiptInvoiceAllocationRequest a in allocs)
        {
            // An invoice that is not among this student's open invoices is rejected, whether it
            // belongs to another student or is already closed.
            if (!map.TryGetValue(a.InvoiceID, out OpenInvoiceForReceipt? inv))
                throw new InvalidOperationException($"{hnb.CgE()}{a.InvoiceID}{hnb.Cge()}");
            if (!BaseCurrency.FitsDecimals(a.Amount, curr))
                throw new InvalidOperationException(hnb.CgF());
            // A tolerance of 0.001 absorbs rounding. For example, remaining 100 accepts 100.0005
            // but rejects 100.002.
            if (a.Amount > inv.Remaining + 0.001m)
                throw new InvalidOperationException($"{hnb.Cgf()}{inv.InvoiceCode}{hnb.fa()}{BaseCurrency.Format(a.Amount, md)}{hnb.CgG()}{BaseCurrency.Format(inv.Remaining, md)}{hnb.ic()}");
        }
    }

    private static async Task ValidateAllocationsAsync(DbConnection conn, DbTransaction tx, int studentId,
        IReadOnlyList<ReceiptAllocationRequest> allocations)
    {
        int md = await BaseCurrency.DecimalsAsync(conn, tx);
        // IDs are sorted and deduplicated. An empty allocation list gives an empty string and
        // returns without querying.
        string ids = string.Join(hnb.EB(), allocations.Select(a => a.InstallmentID).Distinct().OrderBy(id => id));
        if (string.IsNullOrEmpty(ids)) return;
        await using DbCommand cmd = conn.CreateCommand(hnb.CGz() + ids + hnb.CgA(), tx);
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        var map = new Dictionary<int, (int StudentID, decimal Remaining, string Status)>();
        while (await r.ReadAsync())
            map[DbRows.Int(r, hnb.bmp())] = (DbRows.Int(r, hnb.Ws()), DbRows.Decimal(r, hnb.biY()), DbRows.Text(r, hnb.Qz()));
        // The reader is closed as soon as the rows are read, which frees the connection before the
        // checks below.
        await r.CloseAsync();
        foreach (ReceiptAllocationRequest a in allocations)
        {
            // Each allocation must exist, belong to this student and have neither of the two
            // rejected status values. Its amount may exceed the stored remaining balance by at
            // most 0.001.
            if (!map.TryGetValue(a.InstallmentID, out var info))
                throw new InvalidOperationException($"{hnb.Cga()}{a.InstallmentID}{hnb.bFM()}");
            if (info.StudentID != studentId)
                throw new InvalidOperationException($"{hnb.Cga()}{a.InstallmentID}{hnb.CgB()}");
            if (info.Status == hnb.acc()) throw new InvalidOperationException($"{hnb.Cga()}{a.InstallmentID}{hnb.Cgb()}");
            if (info.Status == hnb.EA()) throw new InvalidOperationException($"{hnb.Cga()}{a.InstallmentID}{hnb.CgC()}");
            if (a.Amount > info.Remaining + 0.001m)
                throw new InvalidOperationException($"{hnb.Cgc()}{BaseCurrency.Format(a.Amount, md)}{hnb.CgD()}{BaseCurrency.Format(info.Remaining, md)}{hnb.Cgd()}{a.InstallmentID}{hnb.iF()}");
        }
    }

    /// <summary>
    /// Base-currency debit and credit are always written. Foreign amounts, notes and center become
    /// database NULL when not supplied. One column always gets a fixed value.
    /// </summary>
    private static async Task InsertRegLineAsync(DbConnection conn, DbTransaction tx, int regHeadId, int accId,
        decimal drBC, decimal crBC, decimal? drFC, decimal? crFC, int currId, int baseCurrId, decimal rate, int lineNo, string? notes,
        int? centerId = null)
    {
        await using DbCommand cmd = conn.CreateCommand(
            hnb.CGC(), tx);
        cmd.Parameters.AddWithValue(hnb.hK(), (object?)centerId ?? DBNull.Value);
        cmd.Parameters.AddWithValue(hnb.BYA(), regHeadId);
        cmd.Parameters.AddWithValue(hnb.IH(), accId);
        cmd.Parameters.AddWithValue(hnb.en(), (object?)notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue(hnb.Ih(), currId);
        cmd.Parameters.AddWithValue(hnb.BxX(), baseCurrId);
        cmd.Parameters.AddWithValue(hnb.fW(), rate);
        cmd.Parameters.AddWithValue(hnb.BYa(), drBC);
        cmd.Parameters.AddWithValue(hnb.BYB(), crBC);
        cmd.Parameters.AddWithValue(hnb.BYb(), drFC.HasValue ? drFC.Value : DBNull.Value);
        cmd.Parameters.AddWithValue(hnb.BYC(), crFC.HasValue ? crFC.Value : DBNull.Value);
        cmd.Parameters.AddWithValue(hnb.BYc(), hnb.CFQ());
        cmd.Parameters.AddWithValue(hnb.uc(), lineNo);
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task<int?> GetFiscalYearIdAsync(DbConnection conn, DbTransaction tx, DateTime date)
    {
        await using DbCommand cmd = conn.CreateCommand(
            hnb.CfY(), tx);
        cmd.Parameters.AddWithValue(hnb.fV(), date.Date);
        object? v = await cmd.ExecuteScalarAsync();
        // Returns null when the query yields no row or a NULL value.
        return v == null || v == DBNull.Value ? null : Convert.ToInt32(v);
    }

    private static async Task<int?> GetStudentAccountIdAsync(DbConnection conn, DbTransaction tx, int studentId)
    {
        await using DbCommand cmd = conn.CreateCommand(
            hnb.CGB(), tx);
        cmd.Parameters.AddWithValue(hnb.BxT(), studentId);
        object? v = await cmd.ExecuteScalarAsync();
        return v == null || v == DBNull.Value ? null : Convert.ToInt32(v);
    }

    private static async Task<int> GetBaseCurrencyIdAsync(DbConnection conn, DbTransaction tx)
    {
        await using DbCommand cmd = conn.CreateCommand(
            hnb.bYH(), tx);
        object? v = await cmd.ExecuteScalarAsync();
        // Falls back to currency ID 1 when the query returns no row or a NULL value.
        return v == null || v == DBNull.Value ? 1 : Convert.ToInt32(v);
    }

    /// <summary>
    /// Runs any statement that takes a single integer parameter, under the same parameter name used
    /// by the student lookup.
    /// </summary>
    private static async Task ExecInt(DbConnection conn, DbTransaction tx, string sql, int id)
    {
        await using DbCommand cmd = conn.CreateCommand(sql, tx);
        cmd.Parameters.AddWithValue(hnb.BxT(), id);
        await cmd.ExecuteNonQueryAsync();
    }

    private static ReceiptListItem ReadListItem(DbDataReader r)
    {
        decimal amount = DbRows.Decimal(r, hnb.WR());
        decimal paid = DbRows.Decimal(r, hnb.Wr());
        // Remaining never goes negative and pct is capped at 100. For example, amount 200 and paid
        // 50 give remaining 150 and pct 25.0, while paid 250 gives remaining 0 and pct 100. A zero
        // amount gives pct 0, which avoids a division by zero.
        decimal remaining = Math.Max(0m, amount - paid);
        decimal pct = amount > 0 ? Math.Round(Math.Min(100m, paid / amount * 100m), 1) : 0m;
        // A NULL rate column reads as 1, and the two nullable text columns become null. All other
        // columns are read directly.
        return new ReceiptListItem(
            DbRows.Int(r, hnb.dg()),
            DbRows.Long(r, hnb.dH()),
            DbRows.Text(r, hnb.dh()),
            DbRows.DateVal(r, hnb.WS()),
            DbRows.Int(r, hnb.Ws()),
            DbRows.Text(r, hnb.WT()),
            DbRows.Text(r, hnb.Wt()),
            DbRows.Decimal(r, hnb.dl()),
            r.IsDBNull(r.GetOrdinal(hnb.fq())) ? 1m : DbRows.Decimal(r, hnb.fq()),
            DbRows.Text(r, hnb.dm()),
            DbRows.Text(r, hnb.dk()),
            r.IsDBNull(r.GetOrdinal(hnb.eA())) ? null : DbRows.Text(r, hnb.eA()),
            r.IsDBNull(r.GetOrdinal(hnb.WU())) ? null : DbRows.Text(r, hnb.WU()),
            DbRows.Int(r, hnb.Wu()),
            DbRows.Text(r, hnb.@do()),
            DbRows.Text(r, hnb.Qz()),
            DbRows.Decimal(r, hnb.WV()),
            DbRows.Decimal(r, hnb.Wv()),
            DbRows.Int(r, hnb.WW()),
            amount, paid, remaining, pct);
    }
}
