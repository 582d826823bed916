/*
 * Loads one receipt by its id and builds a ReceiptFull from seven queries run one after another on
 * a single open connection. The receipt row comes first; if it is missing the method returns null
 * and runs no other query. Next come the receipt's allocation rows and invoice allocation rows.
 * The student's StudentID from that row then keys the student name, grade and class, and
 * payment-detail lookups, along with a school query that takes no parameters. Each reader is
 * closed or disposed before the next command runs, so only one reader is open on the connection at
 * a time.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed partial class ReceiptVoucherService
{
    public async Task<ReceiptFull?> GetByIdAsync(int shId)
    {
        // The single connection is opened here and used by every command below, and it is disposed
        // when the method returns.
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        await using var rcmd = conn.CreateCommand(daa.hnb.Cfr());
        rcmd.Parameters.AddWithValue(daa.hnb.BxT(), shId);
        await using var rdr = await rcmd.ExecuteReaderAsync();
        // An unknown id ends the method here, before any of the other queries run.
        if (!await rdr.ReadAsync())
        {
            return null;
        }

        var receipt = ReadListItem(rdr);
        // A null teller or classroom column becomes 0, so callers see 0 both for a stored 0 and
        // for no value, while the head number below stays a real null.
        int tellerNo = rdr.IsDBNull(rdr.GetOrdinal(daa.hnb.CfS()))
            ? 0
            : DbRows.Int(rdr, daa.hnb.CfS());
        int classRoomNo = rdr.IsDBNull(rdr.GetOrdinal(daa.hnb.dM()))
            ? 0
            : DbRows.Int(rdr, daa.hnb.dM());
        int? headNo = rdr.IsDBNull(rdr.GetOrdinal(daa.hnb.FP()))
            ? null
            : DbRows.Int(rdr, daa.hnb.FP());
        // An empty log is turned into null when the result is built at the end of the method.
        string receiptLog = DbRows.Text(rdr, daa.hnb.FQ());

        // Closing explicitly matters because the `await using` would dispose this reader only at
        // method exit, which would leave it open while the next command runs on the same
        // connection.
        await rdr.CloseAsync();

        await using var acmd = conn.CreateCommand(daa.hnb.Cfs());
        acmd.Parameters.AddWithValue(daa.hnb.BxT(), shId);
        await using var ardr = await acmd.ExecuteReaderAsync();
        // If the receipt has no allocation rows this stays an empty list, never null.
        List<ReceiptAllocationDetail> allocations = [];
        while (await ardr.ReadAsync())
        {
            allocations.Add(new ReceiptAllocationDetail(
                DbRows.Int(ardr, daa.hnb.CfT()),
                DbRows.Int(ardr, daa.hnb.bmp()),
                DbRows.Text(ardr, daa.hnb.rY()),
                DbRows.Int(ardr, daa.hnb.CBJ()),
                DbRows.DateVal(ardr, daa.hnb.bix()),
                DbRows.Decimal(ardr, daa.hnb.CbB()),
                DbRows.Decimal(ardr, daa.hnb.Cft())));
        }

        await ardr.CloseAsync();

        var invoiceAllocations = new List<ReceiptInvoiceAllocationDetail>();
        // The `using` block disposes this reader at the closing brace, which does the same job as
        // the explicit CloseAsync calls elsewhere.
        await using (var iacmd = conn.CreateCommand(daa.hnb.CfU()))
        {
            iacmd.Parameters.AddWithValue(daa.hnb.BxT(), shId);
            await using var iardr = await iacmd.ExecuteReaderAsync();
            while (await iardr.ReadAsync())
            {
                invoiceAllocations.Add(new ReceiptInvoiceAllocationDetail(
                    DbRows.Int(iardr, daa.hnb.bkF()),
                    DbRows.Text(iardr, daa.hnb.bkf()),
                    DbRows.DateVal(iardr, daa.hnb.bkG()),
                    DbRows.Decimal(iardr, daa.hnb.BDZ())));
            }
        }

        await using var scmd = conn.CreateCommand(daa.hnb.Cfu());
        // This and the later lookups are keyed by the StudentID from the receipt row, not by shId.
        scmd.Parameters.AddWithValue(daa.hnb.we(), receipt.StudentID);
        await using var srdr = await scmd.ExecuteReaderAsync();
        string? studentName = null;
        string? fatherName = null;
        // With no student row, both names stay null.
        if (await srdr.ReadAsync())
        {
            studentName = srdr.IsDBNull(srdr.GetOrdinal(daa.hnb.BeS()))
                ? null
                : DbRows.Text(srdr, daa.hnb.BeS());
            fatherName = srdr.IsDBNull(srdr.GetOrdinal(daa.hnb.bKj()))
                ? null
                : DbRows.Text(srdr, daa.hnb.bKj());
        }

        await srdr.CloseAsync();

        string? gradeName = null;
        string? className = null;
        await using var gcmd = conn.CreateCommand(daa.hnb.CfV());
        gcmd.Parameters.AddWithValue(daa.hnb.we(), receipt.StudentID);
        await using var grdr = await gcmd.ExecuteReaderAsync();
        if (await grdr.ReadAsync())
        {
            // Grade and class are read by position 0 and 1, so the query's column order decides
            // which is which.
            gradeName = grdr.IsDBNull(0) ? null : grdr.GetString(0);
            className = grdr.IsDBNull(1) ? null : grdr.GetString(1);
        }

        await grdr.CloseAsync();

        decimal totalTuition = receipt.TotalTuition;
        var paidUpTo = receipt.PaidUpTo;
        decimal remainingBalance = receipt.RemainingBalance;
        var collectionRate = receipt.CollectionRate;
        // The school name starts from a fallback value and changes only when the school query
        // returns a row; column 0 is then read with no null check.
        string schoolName = daa.hnb.cr();
        string? schoolAddress = null;
        string? schoolTelephone = null;
        string? schoolDescription = null;
        await using (var qcmd = conn.CreateCommand(daa.hnb.Cfv()))
        {
            await using var qrdr = await qcmd.ExecuteReaderAsync();
            if (await qrdr.ReadAsync())
            {
                schoolName = qrdr.GetString(0);
                schoolAddress = qrdr.IsDBNull(1) ? null : qrdr.GetString(1);
                schoolTelephone = qrdr.IsDBNull(2) ? null : qrdr.GetString(2);
                schoolDescription = qrdr.IsDBNull(3) ? null : qrdr.GetString(3);
            }
        }

        // If the payment query returns no row, the amounts stay 0 and every cheque field and the
        // stamp stay null.
        decimal netAmountPaid = 0;
        decimal discountAmountPaid = 0;
        decimal deductionAmountPaid = 0;
        int? checkCatNo = null;
        DateTime? checkdate = null;
        DateTime? needdate = null;
        DateTime? chequeReceiveDate = null;
        string? receivername = null;
        string? checkno = null;
        string? checkpicpath = null;
        string? bankname = null;
        string? stamp = null;
        await using (var cmd = conn.CreateCommand(daa.hnb.CfW()))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), shId);
            cmd.Parameters.AddWithValue(daa.hnb.we(), receipt.StudentID);
            await using var mrdr = await cmd.ExecuteReaderAsync();

            // The local helper reads nullable text columns by ordinal from the current mrdr row.
            string? TextOrNull(int ordinal) => mrdr.IsDBNull(ordinal) ? null : mrdr.GetString(ordinal);

            if (await mrdr.ReadAsync())
            {
                // The columns are read by fixed ordinals 0 to 12, so the query must return them in
                // exactly this order. The three amounts at 0 to 2 are read with no null check.
                netAmountPaid = mrdr.GetDecimal(0);
                discountAmountPaid = mrdr.GetDecimal(1);
                deductionAmountPaid = mrdr.GetDecimal(2);
                checkCatNo = mrdr.IsDBNull(3) ? null : mrdr.GetInt32(3);
                checkdate = mrdr.IsDBNull(4) ? null : mrdr.GetDateTime(4);
                receivername = TextOrNull(5);
                needdate = mrdr.IsDBNull(6) ? null : mrdr.GetDateTime(6);
                checkno = TextOrNull(7);
                checkpicpath = TextOrNull(8);
                chequeReceiveDate = mrdr.IsDBNull(9) ? null : mrdr.GetDateTime(9);
                bankname = TextOrNull(10);
                // Column 11 goes through Convert.ToInt32, so any numeric type the provider returns
                // there is accepted.
                stamp = StampOf(Convert.ToInt32(mrdr.GetValue(11)), mrdr.GetString(12));
            }
        }

        // The arguments are positional, so swapping two of the same type, such as remainingBalance
        // and totalTuition, would still compile but fill the wrong fields.
        return new ReceiptFull(
            receipt,
            allocations,
            tellerNo,
            classRoomNo,
            studentName,
            fatherName,
            schoolName,
            gradeName,
            totalTuition,
            remainingBalance,
            schoolAddress,
            schoolTelephone,
            schoolDescription,
            className,
            headNo,
            string.IsNullOrEmpty(receiptLog) ? null : receiptLog,
            netAmountPaid,
            discountAmountPaid,
            deductionAmountPaid,
            checkCatNo,
            checkdate,
            invoiceAllocations,
            receivername,
            needdate,
            checkno,
            checkpicpath,
            chequeReceiveDate,
            bankname,
            stamp,
            paidUpTo,
            collectionRate);
    }
}
