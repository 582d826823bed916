/*
 * Builds the optional filter SQL for receipt-voucher searches and binds the values that SQL refers
 * to. BuildWhere turns a ReceiptSearchFilter into two AND-joined fragments: one on the receipt
 * headers (h) and one on the student of each voucher line (li). AddWP binds a parameter for each
 * placeholder those fragments can contain, plus fixed ones, so both must be called with the same
 * filter. A snapshot record compares receipt values, and a small reader helper maps database NULL
 * to null.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class ReceiptVoucherService
{
    /// <summary>
    /// Captures a receipt's editable values together with display names and an optional Reason.
    /// </summary>
    private sealed record ReceiptSnapshot(int StudentID, string StudentName, DateTime Date, decimal CashAmount, int CashBoxID, string CashBoxName, int? CenterID, int CurrencyID, decimal ExchangeRate, string? Notes, string NoPaper, decimal CreditCreated, decimal CreditUsed, IReadOnlyList<ReceiptAllocationRequest> Allocations, IReadOnlyList<ReceiptInvoiceAllocationRequest> InvoiceAllocations, string? Reason = null)
    {
        /// <summary>
        /// StudentID, StudentName, CashBoxName and Reason are left out of the comparison. The
        /// allocation lists are compared in order with each element's own Equals, so the same
        /// allocations listed in a different order count as different.
        /// </summary>
        public bool SameValuesAs(ReceiptSnapshot o) => Date == o.Date && CashAmount == o.CashAmount && CashBoxID == o.CashBoxID
            && CenterID == o.CenterID && CurrencyID == o.CurrencyID && ExchangeRate == o.ExchangeRate && Notes == o.Notes
            && NoPaper == o.NoPaper && CreditCreated == o.CreditCreated && CreditUsed == o.CreditUsed
            && Allocations.SequenceEqual(o.Allocations) && InvoiceAllocations.SequenceEqual(o.InvoiceAllocations);
    }

    /// <summary>
    /// Returns two separate clauses: the school receipt headers (h) with the receipt conditions,
    /// and the student conditions on the voucher lines (li), each led by AND, empty when none applies.
    /// </summary>
    private static (string where, string perm) BuildWhere(ReceiptSearchFilter f)
    {
        // Conditions in conds go into the header clause, and conditions in perm go into the line
        // clause.
        var conds = new List<string>();
        var perm = new List<string>();
        if (f.StudentId.HasValue)
        {
            perm.Add("li.StudentID=@sid");
        }
        if (f.From.HasValue)
        {
            conds.Add("h.Date >= @from");
        }
        if (f.To.HasValue)
        {
            conds.Add("h.Date <= @to");
        }
        if (f.UserId.HasValue)
        {
            conds.Add("h.LastUpdateUserID=@uid");
        }
        if (f.CashBoxAccountId.HasValue)
        {
            conds.Add("h.CashBoxAccountID=@cb");
        }
        if (f.CenterId.HasValue)
        {
            conds.Add("h.CenterID=@cid");
        }
        // Status is matched without regard to case: "Confirmed" keeps StatusID 2 and "Draft" keeps
        // every other status. A null status or any other text adds no condition.
        if (string.Equals(f.Status, "Confirmed", StringComparison.OrdinalIgnoreCase))
        {
            conds.Add("h.StatusID=2");
        }
        else if (string.Equals(f.Status, "Draft", StringComparison.OrdinalIgnoreCase))
        {
            conds.Add("h.StatusID<>2");
        }
        if (f.MinAmount.HasValue)
        {
            conds.Add("h.CashAmount>=@mna");
        }
        if (f.MaxAmount.HasValue)
        {
            conds.Add("h.CashAmount<=@mxa");
        }
        if (f.GradeId.HasValue || f.SectionId.HasValue)
        {
            // WHERE 1=1 lets either optional test be appended with AND. For example, GradeId alone
            // gives "... WHERE 1=1 AND sgg.GradeID=@gid)".
            perm.Add("li.StudentID IN (SELECT se.StudentID FROM tblstudentenrollments se JOIN tblstudentgrades sgg ON sgg.StudentGradeID=se.StudentGradeID JOIN tblschoolsections sec ON sec.ClassID=se.ClassID WHERE 1=1"
                + (f.GradeId.HasValue ? " AND sgg.GradeID=@gid" : "")
                + (f.SectionId.HasValue ? " AND se.ClassID=@sid2" : "") + ")");
        }
        // Blank or whitespace-only text is ignored here and also in AddWP, so @q is bound only
        // when it is used.
        if (!string.IsNullOrWhiteSpace(f.Q))
        {
            conds.Add("(h.ReceiptSerial LIKE @q OR h.PaperNo LIKE @q OR h.Notes LIKE @q)");
        }
        // The header clause always starts with the ChangeSHType test, so it is never empty. For
        // example, From plus Confirmed gives "h.ChangeSHType=@cur AND h.Date >= @from AND
        // h.StatusID=2". The line clause is an empty string when no student, grade or section is
        // set.
        return ("h.ChangeSHType=@cur" + string.Concat(conds.Select(c => " AND " + c)), string.Concat(perm.Select(c => " AND " + c)));
    }

    private static void AddWP(DbCommand cmd, ReceiptSearchFilter f)
    {
        // @cur and @noreason are bound whatever the filter holds, and 2 is the ChangeSHType value
        // that the header clause matches.
        cmd.Parameters.AddWithValue("@cur", 2);
        cmd.Parameters.AddWithValue("@noreason", "بدون علي");
        if (f.StudentId.HasValue)
        {
            cmd.Parameters.AddWithValue("@sid", f.StudentId.Value);
        }
        if (f.From.HasValue)
        {
            // Only the date part is bound, so any time of day on From or To is dropped.
            cmd.Parameters.AddWithValue("@from", f.From.Value.Date);
        }
        if (f.To.HasValue)
        {
            cmd.Parameters.AddWithValue("@to", f.To.Value.Date);
        }
        if (f.UserId.HasValue)
        {
            cmd.Parameters.AddWithValue("@uid", f.UserId.Value);
        }
        if (f.CashBoxAccountId.HasValue)
        {
            cmd.Parameters.AddWithValue("@cb", f.CashBoxAccountId.Value);
        }
        if (f.CenterId.HasValue)
        {
            cmd.Parameters.AddWithValue("@cid", f.CenterId.Value);
        }
        if (f.MinAmount.HasValue)
        {
            cmd.Parameters.AddWithValue("@mna", f.MinAmount.Value);
        }
        if (f.MaxAmount.HasValue)
        {
            cmd.Parameters.AddWithValue("@mxa", f.MaxAmount.Value);
        }
        if (f.GradeId.HasValue)
        {
            cmd.Parameters.AddWithValue("@gid", f.GradeId.Value);
        }
        if (f.SectionId.HasValue)
        {
            cmd.Parameters.AddWithValue("@sid2", f.SectionId.Value);
        }
        if (!string.IsNullOrWhiteSpace(f.Q))
        {
            // The trimmed text is wrapped for a substring LIKE match; for example, " 12 " becomes
            // "%12%".
            cmd.Parameters.AddWithValue("@q", "%" + f.Q.Trim() + "%");
        }
    }

    /// <summary>
    /// Returns null for a database NULL instead of calling GetString on it.
    /// </summary>
    private static string? S(DbDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
}
