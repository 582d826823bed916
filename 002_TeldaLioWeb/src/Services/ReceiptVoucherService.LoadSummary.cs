/*
 * Builds the read models used for receipt entry: a student summary with the leftover from a final
 * cheque, unpaid installments and open invoices, plus export preview rows and a lighter
 * open-invoice list. LoadAsync opens a connection and a transaction and passes both to
 * LoadCoreAsync. LoadCoreAsync reads the student row, then runs the cheque, installment and
 * open-invoice loaders in turn on that same transaction, so with lockRows every query uses its
 * locking variant. Both open-invoice paths fill in the paid amount per invoice, spend a credit
 * balance from the last invoice backwards, and drop rows left at or below 0.005.
 */
using System.Linq;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class ReceiptVoucherService
{
    /// <summary>
    /// Wraps LoadCoreAsync in its own transaction. With lockRows true, the locking variants of
    /// every query run inside it, and whatever they lock stays held until the commit. Any failure,
    /// including the student-not-found exception, rolls back and rethrows.
    /// </summary>
    public async Task<StudentReceiptSummary> LoadAsync(int studentId, bool lockRows = false)
    {
        await using var conn = db.CreateConnection(); await conn.OpenAsync();
        var tx = await conn.BeginTransactionAsync();
        try
        {
            var summary = await LoadCoreAsync(conn, tx, studentId, lockRows);
            await tx.CommitAsync();
            return summary;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    public async Task<List<ReceiptExportRow>> ExportPreviewAsync(
        int? studentId,
        int? attendanceYear,
        ReceiptExportClaimsFilter claimsFilter)
    {
        await using var conn = db.CreateConnection(); await conn.OpenAsync();
        var list = new List<ReceiptExportRow>();
        await using (var cmd = conn.CreateCommand(
            ExportPreviewSql.ForClaimsFilter(claimsFilter),
            studentId.HasValue ? [new MySqlParameter("@sid", studentId.Value), new MySqlParameter("@year", (object?)attendanceYear ?? DBNull.Value)]
                : new[] { new MySqlParameter("@year", (object?)attendanceYear ?? DBNull.Value) }))
        {
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var father = r.GetString(4);
                var mother = r.GetString(5);
                // The fixed placeholder is used only when both names are blank. If just one name
                // is blank, the combined phrase is still built with an empty part.
                var payer = string.IsNullOrWhiteSpace(father) && string.IsNullOrWhiteSpace(mother)
                    ? "نامشخص"
                    : $"آقای {father} و خانم {mother}";
                // Columns are mapped by position, so the SELECT order in ExportPreviewSql must
                // match. Column 9 is the only one checked for DBNull and becomes an empty string.
                list.Add(new ReceiptExportRow(
                    r.GetInt32(0),
                    r.GetInt32(1),
                    r.GetInt32(2),
                    r.GetString(3),
                    payer,
                    r.GetInt32(6),
                    r.GetString(7),
                    r.GetDecimal(8),
                    r.IsDBNull(9) ? string.Empty : r.GetString(9),
                    r.GetInt32(10)));
            }
        }
        return list;
    }

    /// <summary>
    /// Runs with no transaction and no locks, unlike LoadAsync.
    /// </summary>
    public async Task<List<OpenInvoiceForReceipt>> LoadOpenInvoicesAsync(int studentId)
    {
        await using var conn = db.CreateConnection(); await conn.OpenAsync();
        // The class year only decides whether the invoice query runs. A missing student, a missing
        // class, or a year of zero or less leaves the list empty, and FinalizeOpenInvoicesAsync
        // then returns an empty list without querying.
        int? attendanceYear = null;
        await using (var yCmd = conn.CreateCommand(
                         @"SELECT c.SchoolYear FROM Students s INNER JOIN Class c ON c.ClassID=s.ClassID WHERE s.StudentID=@sid;"))
        {
            yCmd.Parameters.AddWithValue("@sid", studentId);
            var yv = await yCmd.ExecuteScalarAsync();
            attendanceYear = yv is null || yv is DBNull ? null : Convert.ToInt32(yv);
        }

        List<OpenInvoiceForReceipt> open = [];
        if (attendanceYear is > 0)
        {
            // Selects status-0 invoices in InvoiceID order. The order matters because the credit
            // is later spent from the end of this list. PaymentOption comes from a left join and
            // stays null when no contract matches.
            await using var cmdI = conn.CreateCommand(@"
SELECT i.InvoiceID,i.PaymentTitle AS Title,i.DatCreateDat AS DatDat,i.MonTotalPrice AS Amount,
       ct.enPaymentOption AS PaymentOption
FROM Invoice i
LEFT JOIN Contracts ct ON ct.ContractID=i.ContractID
WHERE i.StudentID=@sid AND i.bit_InvoiceStatus=0
ORDER BY i.InvoiceID;");
            cmdI.Parameters.AddWithValue("@sid", studentId);
            await using var r = await cmdI.ExecuteReaderAsync();
            while (await r.ReadAsync())
                open.Add(new OpenInvoiceForReceipt(
                    r.GetInt32(0),
                    DbRows.Text(r, "Title"),
                    DbRows.DateVal(r, "DatDat"),
                    DbRows.Decimal(r, "Amount"),
                    decimal.Zero,
                    decimal.Zero,
                    r.IsDBNull(r.GetOrdinal("PaymentOption")) ? null : DbRows.Text(r, "PaymentOption")));
        }

        // tx is null here, so the paid and credit commands also run outside any transaction.
        return await FinalizeOpenInvoicesAsync(conn, null, studentId, open, lockRows: false);
    }

    /// <summary>
    /// Shared tail of the summary query. It matches only when the student's status is 1 and a class
    /// row joins.
    /// </summary>
    private const string ClaimantReceiptSummaryCommonSql = @"

FROM Students s
INNER JOIN Class c ON c.ClassID = s.ClassID
WHERE ISNULL(s.bit_StudentStatus,0)=1 and s.StudentID=@sid";

    /// <summary>
    /// Puts the lock hint straight after the Students alias. For example, lockRows true gives "FROM
    /// Students s WITH (UPDLOCK)", while false leaves the text unchanged.
    /// </summary>
    private static string ClaimantReceiptSummarySelect(bool lockRows)
    {
        var l = lockRows ? " WITH (UPDLOCK)" : "";
        return $@"SELECT s.StudentID,LTRIM(RTRIM(s.FamilyName)) AS FN,LTRIM(RTRIM(s.GivenName)) AS GN,ISNULL(s.NationalCode,N'') AS NC,LTRIM(RTRIM(c.Title)) AS CT,s.AdmissionYear
{ClaimantReceiptSummaryCommonSql.Replace("FROM Students s", "FROM Students s" + l)}";
    }

    /// <summary>
    /// Runs on the caller's connection and transaction and throws if the student row is not found.
    /// The steps run one after another on a single connection, each command finishing before the
    /// next starts.
    /// </summary>
    private async Task<StudentReceiptSummary> LoadCoreAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, int studentId, bool lockRows)
    {
        StudentReceiptSummary result;

        // The block disposes the reader before the follow-up commands reuse the same connection.
        await using (var cmd = conn.CreateCommand(ClaimantReceiptSummarySelect(lockRows), tx))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                throw new InvalidOperationException("دانشجوی مورد نظر یافت نشد.");
            // Money fields start at zero and the list starts empty; the with expression at the end
            // replaces them.
            result = new StudentReceiptSummary(
                r.GetInt32(0),
                r.GetString(1),
                r.GetString(2),
                r.GetString(3),
                r.GetString(4),
                r.GetInt32(5),
                decimal.Zero,
                decimal.Zero,
                decimal.Zero,
                []);
        }

        // Order of the three loads: cheque leftover, then installments, which need AdmissionYear
        // from the row above, then open invoices.
        var remaining = await GetUnrecordedFinalChequeLeftoverCoreAsync(conn, tx, studentId, lockRows);
        var installments = await LoadRemainingInstallmentsAsync(conn, tx, studentId, result.AdmissionYear, lockRows);
        var openInvoices = await LoadOpenInvoicesCoreAsync(conn, tx, studentId, lockRows);
        return result with { RemainingAmount = remaining, Installments = installments, OpenInvoices = openInvoices };
    }

    /// <summary>
    /// Looks up one cheque id for the student; zero, null or DBNull means there is none and the
    /// result is 0. Otherwise it returns the cheque amount minus the total already applied, floored
    /// at 0. For example, amount 500 with 350 applied gives 150, and with 600 applied gives 0.
    /// </summary>
    private async Task<decimal> GetUnrecordedFinalChequeLeftoverCoreAsync(
        System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, int studentId, bool lockRows)
    {
        int chequeId;
        await using (var cmd = conn.CreateCommand(
            daa.hnb.CGa() + (lockRows ? daa.hnb.CGL() : daa.hnb.BfE()), tx))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            var obj = await cmd.ExecuteScalarAsync();
            chequeId = obj is null || obj is DBNull ? 0 : Convert.ToInt32(obj);
        }
        if (chequeId <= 0)
            return decimal.Zero;

        decimal alreadyApplied;
        await using (var cmd = conn.CreateCommand(
            daa.hnb.CGb() + (lockRows ? daa.hnb.CGL() : daa.hnb.BfE()), tx))
        {
            cmd.Parameters.AddWithValue("@cid", chequeId);
            var obj = await cmd.ExecuteScalarAsync();
            // A null scalar is read as zero applied.
            alreadyApplied = Convert.ToDecimal(obj ?? 0m);
        }

        decimal chequeAmount;
        await using (var cmd = conn.CreateCommand(
            daa.hnb.CGc() + (lockRows ? daa.hnb.CGL() : daa.hnb.BfE()), tx))
        {
            cmd.Parameters.AddWithValue("@cid", chequeId);
            var obj = await cmd.ExecuteScalarAsync();
            chequeAmount = Convert.ToDecimal(obj ?? 0m);
        }

        return Math.Max(decimal.Zero, chequeAmount - alreadyApplied);
    }

    private async Task<IReadOnlyList<InstallmentForReceipt>> LoadRemainingInstallmentsAsync(
        System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx,
        int studentId, int admissionYear, bool lockRows)
    {
        // Each plan row holds the id, sequence, due date and planned amount; the id is later bound
        // as @spid.
        var planRows = new List<(int Id, int Seq, DateTime Due, decimal Amt)>();
        await using (var cmd = conn.CreateCommand(
            daa.hnb.CGd() + (lockRows ? daa.hnb.CGh() : daa.hnb.cr()), tx))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                planRows.Add((DbRows.Int(r, "PlanID"), DbRows.Int(r, "Seq"), DbRows.DateVal(r, "DueDate"),
                    DbRows.Decimal(r, "Amount")));
            }
        }

        // With no plan rows, the rate and mask lookups are skipped.
        if (planRows.Count == 0)
            return [];

        var roundedRate = await PersianAcademicInvoiceCalculator.UnitRateTomanForYearAsync(conn, admissionYear, tx, lockRows);

        // The mask query receives BlockedReceivablesMask; a null or DBNull result leaves no bits
        // set.
        var blockedMask = 0;
        await using (var cmd = conn.CreateCommand(
            daa.hnb.CGe() + (lockRows ? daa.hnb.CGh() : daa.hnb.cr()), tx))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            cmd.Parameters.AddWithValue("@mask", SchoolPaymentClaimBlockCalculator.BlockedReceivablesMask);
            var obj = await cmd.ExecuteScalarAsync();
            blockedMask = obj is null || obj is DBNull ? 0 : Convert.ToInt32(obj);
        }

        // If the student's mask shares any bit with CourseTermPerCreditMask, no installments are
        // offered, even when balances are due.
        if ((blockedMask & SchoolPaymentClaimBlockCalculator.CourseTermPerCreditMask) != 0)
        {
            return [];
        }

        var result = new List<InstallmentForReceipt>(planRows.Count);
        // Runs one paid-total query per plan row. Remaining is the planned amount minus that
        // total, floored at 0.
        foreach (var (id, seq, due, amt) in planRows)
        {
            decimal totalAmount;
            await using (var cmd = conn.CreateCommand(
                daa.hnb.CGf() + (lockRows ? daa.hnb.CGh() : daa.hnb.cr()), tx))
            {
                cmd.Parameters.AddWithValue("@spid", id);
                var obj = await cmd.ExecuteScalarAsync();
                totalAmount = Convert.ToDecimal(obj ?? 0m);
            }
            var remaining = Math.Max(decimal.Zero, amt - totalAmount);
            // For example, amount 300 with 299.996 paid leaves 0.004, so the installment is
            // treated as settled and skipped.
            if (remaining > new decimal(5, 0, 0, false, 3)) // > 0.005
            {
                result.Add(new InstallmentForReceipt(id, seq, due, amt, remaining));
            }
        }
        return result;
    }

    private async Task<List<OpenInvoiceForReceipt>> LoadOpenInvoicesCoreAsync(
        System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx,
        int studentId, bool lockRows)
    {
        // A null scalar becomes 0, and any year of zero or less returns an empty list before
        // further queries run.
        var attendanceYear = 0;
        await using (var cmd = conn.CreateCommand(daa.hnb.CGG(), tx))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            var obj = await cmd.ExecuteScalarAsync();
            attendanceYear = Convert.ToInt32(obj ?? 0);
        }

        var open = new List<OpenInvoiceForReceipt>();
        if (attendanceYear <= 0)
            return open;

        // Only when locking, this command runs inside tx and its rows are read and discarded;
        // nothing from them is kept.
        if (lockRows)
        {
            await using var lockCmd = conn.CreateCommand(daa.hnb.CGg(), tx);
            lockCmd.Parameters.AddWithValue(daa.hnb.aGs(), attendanceYear);
            await using var lockReader = await lockCmd.ExecuteReaderAsync();
            while (await lockReader.ReadAsync())
            {
            }
        }

        await using (var cmd = conn.CreateCommand(
            daa.hnb.CGH() + (lockRows ? daa.hnb.CGh() : daa.hnb.cr()), tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.aGs(), attendanceYear);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                open.Add(new OpenInvoiceForReceipt(
                    DbRows.Int(r, "InvoiceID"), DbRows.Text(r, "Title"), DbRows.DateVal(r, "DatDat"),
                    DbRows.Decimal(r, "Amount"), decimal.Zero, decimal.Zero,
                    r.IsDBNull(r.GetOrdinal("PaymentOption")) ? null : DbRows.Text(r, "PaymentOption")));
        }

        // Keyed by InvoiceID, so a repeated id keeps the last value read. Invoices with no entry
        // count as paid 0.
        var paidByInvoice = new Dictionary<int, decimal>();
        await using (var cmd = conn.CreateCommand(
            daa.hnb.CGI() + (lockRows ? daa.hnb.CGh() : daa.hnb.cr()), tx))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                paidByInvoice[r.GetInt32(0)] = r.GetDecimal(1);
        }

        for (var i = 0; i < open.Count; i++)
        {
            var paid = paidByInvoice.GetValueOrDefault(open[i].InvoiceID);
            open[i] = open[i] with { Paid = paid, Remaining = Math.Max(decimal.Zero, open[i].Amount - paid) };
        }

        decimal credit;
        await using (var cmd = conn.CreateCommand(daa.hnb.CGi(), tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.aGs(), attendanceYear);
            var obj = await cmd.ExecuteScalarAsync();
            credit = Convert.ToDecimal(obj ?? 0m);
        }
        // Negative credit is treated as 0. The loop spends credit from the last open invoice
        // backwards: remaining [100, 50] with credit 70 becomes [80, 0], and the final filter then
        // removes the zero row.
        var budget = Math.Max(decimal.Zero, credit);
        const decimal Tol = 0.005m;
        for (var i = open.Count - 1; i >= 0 && budget > Tol; i--)
        {
            var deduct = Math.Min(budget, open[i].Remaining);
            open[i] = open[i] with { Remaining = open[i].Remaining - deduct };
            budget -= deduct;
        }

        // Returns a new list; only invoices whose remaining amount exceeds the 0.005 tolerance
        // survive.
        return [.. open.Where(x => x.Remaining > Tol)];
    }

    private async Task<List<OpenInvoiceForReceipt>> FinalizeOpenInvoicesAsync(
        System.Data.Common.DbConnection conn,
        System.Data.Common.DbTransaction? tx,
        int studentId,
        List<OpenInvoiceForReceipt> open,
        bool lockRows)
    {
        // An empty input returns at once without running any query.
        if (open.Count == 0)
            return [];

        var paidByInvoice = new Dictionary<int, decimal>();
        await using (var cmd = conn.CreateCommand(
            daa.hnb.CGI() + (lockRows ? daa.hnb.CGh() : daa.hnb.cr()), tx))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                paidByInvoice[r.GetInt32(0)] = r.GetDecimal(1);
        }

        for (var i = 0; i < open.Count; i++)
        {
            var paid = paidByInvoice.GetValueOrDefault(open[i].InvoiceID);
            open[i] = open[i] with { Paid = paid, Remaining = Math.Max(decimal.Zero, open[i].Amount - paid) };
        }

        decimal credit;
        await using (var cmd = conn.CreateCommand(
            daa.hnb.CGi() + (lockRows ? daa.hnb.CGL() : daa.hnb.BfE()), tx))
        {
            cmd.Parameters.AddWithValue("@sid", studentId);
            var obj = await cmd.ExecuteScalarAsync();
            credit = Convert.ToDecimal(obj ?? 0m);
        }
        // Spends credit the same way as in the core loader: backwards from the last invoice until
        // the budget falls to 0.005 or below.
        var budget = Math.Max(decimal.Zero, credit);
        const decimal Tol = 0.005m;
        for (var i = open.Count - 1; i >= 0 && budget > Tol; i--)
        {
            var deduct = Math.Min(budget, open[i].Remaining);
            open[i] = open[i] with { Remaining = open[i].Remaining - deduct };
            budget -= deduct;
        }

        return [.. open.Where(x => x.Remaining > Tol)];
    }
}
