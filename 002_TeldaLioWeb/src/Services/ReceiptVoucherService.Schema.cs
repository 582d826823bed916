using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

/// <summary>Table and status names of the school receipt voucher, and the export preview query.</summary>
public sealed partial class ReceiptVoucherService
{
    private const string VoidedStatus = "VOIDED";

    /// <summary>Header type of a voucher typed in through the manual ledger form.</summary>
    private const int ReceiptTypeManualLedger = ACVoucherHeadType.ManualLedger;

    /// <summary>
    /// The student's unsettled invoices, oldest first, with what receipts already allocated to
    /// each; lockRows locks the invoice rows for the caller's transaction.
    /// </summary>
    private static async Task<List<OpenInvoiceForReceipt>> OpenInvoicesCoreAsync(DbConnection conn, DbTransaction? tx, int studentId, bool lockRows)
    {
        await using var cmd = conn.CreateCommand("""
            SELECT i.InvoiceID, i.PaymentTitle AS Title, i.DatCreateDat AS DatDat, i.MonTotalPrice AS Amount,
                   COALESCE((SELECT SUM(a.Amount) FROM sch_receipt_invoice_allocations a
                             JOIN ac_shvouchers h ON h.ShID = a.ShID AND h.SH_Status <> 'VOIDED'
                             WHERE a.InvoiceID = i.InvoiceID), 0) AS Paid
            FROM Invoice i
            WHERE i.StudentID = @sid AND i.bit_InvoiceStatus = 0
            ORDER BY i.InvoiceID
            """ + (lockRows ? " FOR UPDATE" : ""), tx);
        cmd.Parameters.AddWithValue("@sid", studentId);
        var open = new List<OpenInvoiceForReceipt>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var amount = DbRows.Decimal(r, "Amount");
            var paid = DbRows.Decimal(r, "Paid");
            if (amount - paid > 0.005m)
                open.Add(new OpenInvoiceForReceipt(DbRows.Int(r, "InvoiceID"), DbRows.TextOrNull(r, "Title"),
                    DbRows.DateVal(r, "DatDat"), amount, paid, amount - paid, null));
        }
        return open;
    }

    private static async Task<int> ReceiptTypeAsync(DbConnection conn, DbTransaction tx, int shId)
    {
        await using var cmd = conn.CreateCommand("SELECT ChangeSHType FROM " + DbTables.ShVoucher + " WHERE ShID=@id", tx);
        cmd.Parameters.AddWithValue("@id", shId);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync() ?? 0);
    }
}

/// <summary>Kinds of a voucher header (ChangeSHType).</summary>
public static class ACVoucherHeadType
{
    public const int ManualLedger = 1;
    public const int SchoolReceipt = 2;
}

/// <summary>Tables the receipt voucher names through a constant.</summary>
public static class DbTables
{
    public const string ShVoucher = "ac_shvouchers";
    public const string Customer = "Customer";
}

/// <summary>Receipt-voucher allocation rows as the installment list reads them.</summary>
public static class AcctSql
{
    public const string ReceiptVoucherDocTable = "sch_receipt_allocations";
    public const string RvDocSourceHeaderId = "ShID";
    public const string RvDocInstallmentId = "InstallmentID";
    public const string RvDocAmt = "Amount";

    /// <summary>What is still due on the installment whose id is <paramref name="idColumn"/>.</summary>
    public static string RemainingDocFragment(string idColumn) =>
        $"SELECT ss2.`Amount` + ss2.`DefermentAmount` + ss2.`CreditAmount` - COALESCE((SELECT SUM(ra.{RvDocAmt}) FROM {ReceiptVoucherDocTable} ra"
        + $" WHERE ra.{RvDocInstallmentId} = {idColumn}), 0) FROM {SchemaSql.SchoolStudentSlotTable} ss2 WHERE ss2.id = {idColumn}";
}

/// <summary>Student installment tables and columns the receipt voucher reads.</summary>
public static class SchemaSql
{
    public const string SchoolStudentSlotTable = "sch_student_installments";
    public const string SchoolStudentHeaderTable = "sch_student_installment_headers";
    public const string SsId = "id";
    public const string SsSet = "SetName";
    public const string SsSetNo = "SetNo";
    public const string SsDueDate = "DueDate";
    public const string SsAmount = "Amount";
    public const string SsDefermentAmount = "DefermentAmount";
    public const string SsCreditAmount = "CreditAmount";
    public const string SsHeaderId = "HeaderID";
    public const string SsStudentId = "StudentID";
    public const string SsRemovalDate = "RemovalDate";
    public const string SsIsPassTerm = "IsPassTerm";
    public const string SsStatus = "Status";
    public const string ShId = "id";
    public const string ShSaveDate = "SaveDate";
    public const string ShRemovalDate = "RemovalDate";

    /// <summary>The column name quoted for use after a table alias.</summary>
    public static string BaseQual(this string column) => "`" + column + "`";
}

public enum ReceiptExportClaimsFilter { All, WithClaims, WithoutClaims }

/// <summary>One receipt line of the export preview.</summary>
public sealed record ReceiptExportRow(int ReceiptID, int StudentID, int SchoolYear, string StudentName, string Payer,
    int ReceiptNumber, string ReceiptDate, decimal Amount, string Notes, int ClaimCount);

/// <summary>The export preview query for each claims filter.</summary>
public static class ExportPreviewSql
{
    private const string Select = """
        SELECT h.ShID, s.StudentID, c.SchoolYear, CONCAT(s.GivenName, ' ', s.FamilyName), COALESCE(s.FatherName, ''),
               COALESCE(s.MotherName, ''), CAST(h.SHCode AS SIGNED), DATE_FORMAT(h.SHDate, '%Y-%m-%d'), h.AmountDC, h.Description,
               (SELECT COUNT(*) FROM sch_receipt_allocations a WHERE a.ShID = h.ShID) AS Claims
        FROM ac_shvouchers h JOIN Students s ON s.StudentID = h.CustomerID JOIN Class c ON c.ClassID = s.ClassID
        WHERE (@year IS NULL OR c.SchoolYear = @year)
        """;

    public static string ForClaimsFilter(ReceiptExportClaimsFilter filter) => Select + filter switch
    {
        ReceiptExportClaimsFilter.WithClaims => " HAVING Claims > 0",
        ReceiptExportClaimsFilter.WithoutClaims => " HAVING Claims = 0",
        _ => "",
    };
}
