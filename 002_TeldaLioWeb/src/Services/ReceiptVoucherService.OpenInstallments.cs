/*
 * Builds the list of a student's open installments for a receipt voucher, using one connection for
 * both queries. When a voucher is being edited, it first reads that voucher's own installment
 * settlements, keyed by installment id. It then reads installment rows that are not removed, not
 * pass-term and belong to a header that is not removed. Each row's balance then has the edited
 * voucher's share added back, so the edit screen shows it as if that voucher were not yet saved.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using System.Data.Common;

namespace TeldaLio.Web.Services;

public sealed partial class ReceiptVoucherService
{
    /// <summary>Unpaid installments of a student, oldest first, with each row's
    /// remaining balance. When editingShId is set, that voucher's OWN earlier
    /// settlements are added back — they are about to be replaced on edit.</summary>
    public async Task<IReadOnlyList<InstallmentForReceipt>> GetOpenInstallmentsAsync(int studentId, int? editingShId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        var editPaid = new Dictionary<int, decimal>();
        if (editingShId is int sh)
        {
            await using var pc = conn.CreateCommand(
                $"SELECT {AcctSql.RvDocInstallmentId}, {AcctSql.RvDocAmt} FROM {AcctSql.ReceiptVoucherDocTable} " +
                $"WHERE {AcctSql.RvDocSourceHeaderId}=@s AND {AcctSql.RvDocInstallmentId} IS NOT NULL");
            pc.Parameters.AddWithValue("@s", sh);
            await using var pr = await pc.ExecuteReaderAsync();
            while (await pr.ReadAsync()) editPaid[pr.Int(AcctSql.RvDocInstallmentId)] = pr.Decimal(AcctSql.RvDocAmt);
            // The reader is closed so the next command can run on the same connection.
            await pr.CloseAsync();
        }

        // The ids come from integer columns and are joined into the SQL text, for example keys 12
        // and 15 give "12,15". The "0" keeps the IN list valid when nothing was collected.
        var inList = editPaid.Keys.Count > 0 ? string.Join(",", editPaid.Keys) : "0";
        // Rows with a remaining balance of 0.009 or less count as settled. Rows the edited voucher
        // paid off are still kept through the id list. Results are sorted by due date, then by id.
        await using var cmd = conn.CreateCommand(
            $"SELECT ss.{SchemaSql.SsId.BaseQual()}, ss.{SchemaSql.SsSet.BaseQual()}, ss.{SchemaSql.SsSetNo.BaseQual()}, ss.{SchemaSql.SsDueDate.BaseQual()}, " +
            $"ss.{SchemaSql.SsAmount.BaseQual()}, ss.{SchemaSql.SsDefermentAmount.BaseQual()}, " +
            $"ss.{SchemaSql.SsCreditAmount.BaseQual()}, " +
            $"({AcctSql.RemainingDocFragment("ss.id")}) AS rem, " +
            $"(ss.{SchemaSql.SsAmount.BaseQual()} + ss.{SchemaSql.SsDefermentAmount.BaseQual()} + ss.{SchemaSql.SsCreditAmount.BaseQual()} - ({AcctSql.RemainingDocFragment("ss.id")})) AS paid, " +
            $"ss.{SchemaSql.SsStatus.BaseQual()}, sh.{SchemaSql.ShSaveDate.BaseQual()} " +
            $"FROM {SchemaSql.SchoolStudentSlotTable} ss " +
            $"JOIN {SchemaSql.SchoolStudentHeaderTable} sh ON sh.{SchemaSql.ShId.BaseQual()} = ss.{SchemaSql.SsHeaderId.BaseQual()} AND sh.{SchemaSql.ShRemovalDate.BaseQual()} IS NULL " +
            $"WHERE ss.{SchemaSql.SsStudentId.BaseQual()}=@sid AND ss.{SchemaSql.SsRemovalDate.BaseQual()} IS NULL " +
            $"AND ss.{SchemaSql.SsIsPassTerm.BaseQual()}=0 " +
            $"AND (({AcctSql.RemainingDocFragment("ss.id")}) > 0.009 OR ss.id IN ({inList})) " +
            $"ORDER BY ss.{SchemaSql.SsDueDate.BaseQual() + " ASC, ss.id"} ASC");
        cmd.Parameters.AddWithValue("@sid", studentId);

        var list = new List<InstallmentForReceipt>();
        await using var rd = await cmd.ExecuteReaderAsync();
        while (await rd.ReadAsync())
        {
            var id = rd.Int("id");
            var ownPaid = editPaid.GetValueOrDefault(id);
            // For example, rem 0 and ownPaid 150 give remaining 150, and the paid column drops by
            // 150.
            var remaining = rd.Decimal("rem") + ownPaid;
            list.Add(new InstallmentForReceipt(id, rd.Text(SchemaSql.SsSet),
                rd.Int(SchemaSql.SsSetNo), rd.DateVal(SchemaSql.SsDueDate),
                rd.Decimal(SchemaSql.SsAmount), rd.Decimal(SchemaSql.SsDefermentAmount),
                rd.Decimal(SchemaSql.SsCreditAmount), rd.Decimal("paid") - ownPaid, remaining,
                rd.Text(SchemaSql.SsStatus)));
        }
        return list;
    }
}
