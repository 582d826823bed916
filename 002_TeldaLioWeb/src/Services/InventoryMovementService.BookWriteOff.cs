/*
 * Takes book stock out of a branch location as a destruction, and undoes such a destruction.
 * DestroyStockAsync works on one connection and one transaction. It first checks every requested
 * line against the stock built from approved or posted inventory documents. It then writes a
 * posted journal document with one debit line and one credit line, an approved destruction
 * inventory document linked to that journal, the document's lines, and one costing movement per
 * line, and commits only at the end. CancelDestructionAsync, in its own transaction, marks an
 * existing destruction document as cancelled and inserts an in_ movement row for each of its
 * positive-quantity lines. Both methods read the current count period before their transaction
 * begins.
 */
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class InventoryMovementService
{
    /// <summary>
    /// If anything throws before CommitAsync, the transaction is disposed uncommitted, which rolls
    /// back the document type insert, the journal and the inventory rows together. After commit the
    /// method returns 0, not the ids of the documents it created.
    /// </summary>
    public async Task<int> DestroyStockAsync(StockDestructionRequest request, int userId)
    {
        await using var conn = (MySqlConnection)_schoolDb.Create();
        await conn.OpenAsync();
        // The period id is read on the open connection before the transaction starts, and is
        // stamped on the journal document and on every costing movement.
        var countPeriodId = await GetCurrentPeriodIdAsync(conn);
        await using var tx = await conn.BeginTransactionAsync();

        // Find or create destruction doc type
        await using var dtCmd = new MySqlCommand("SELECT id FROM inventory_document_types WHERE code = 'destruction' LIMIT 1", conn, tx);
        var dtResult = await dtCmd.ExecuteScalarAsync();
        int destroyDocTypeId;
        // If no row has the code 'destruction', the type is created inside the same transaction,
        // so a later failure also rolls that row back.
        if (dtResult is not null)
        {
            destroyDocTypeId = Convert.ToInt32(dtResult);
        }
        else
        {
            // If the insert hits an existing unique key, ON DUPLICATE KEY UPDATE name = name
            // changes nothing, and the select that follows reads the id in either case.
            await using var insCmd = new MySqlCommand("INSERT INTO inventory_document_types (code, name) VALUES ('destruction', 'امحا') ON DUPLICATE KEY UPDATE name = name", conn, tx);
            await insCmd.ExecuteNonQueryAsync();
            await using var selCmd = new MySqlCommand("SELECT id FROM inventory_document_types WHERE code = 'destruction' LIMIT 1", conn, tx);
            destroyDocTypeId = Convert.ToInt32(await selCmd.ExecuteScalarAsync());
        }

        // Validate all lines: stock must be available
        var requestedQty = new Dictionary<(object, string, string, string), decimal>();
        foreach (var line in request.Lines)
        {
            // Stock is the sum of quantities on document type id 1 minus the sum on document type
            // id 2, for the same branch, location, book and attributes. Only documents with status
            // approved or posted are counted, and COALESCE turns a missing sum into 0.
            var stockCmd = new MySqlCommand(@"SELECT COALESCE(
                (SELECT COALESCE(SUM(dl.qty),0) FROM inventory_document_lines dl
                 JOIN inventory_documents d ON d.id = dl.document_id
                 WHERE d.branch_id = @br AND d.location_id = @loc AND d.status IN ('approved','posted')
                   AND d.document_type_id = 1 AND dl.book_id = @bk
                   AND COALESCE(dl.marks,'') = @mk AND COALESCE(dl.binding_num,'') = @bn AND COALESCE(dl.categories,'') = @cat)
                -
                (SELECT COALESCE(SUM(dl.qty),0) FROM inventory_document_lines dl
                 JOIN inventory_documents d ON d.id = dl.document_id
                 WHERE d.branch_id = @br AND d.location_id = @loc AND d.status IN ('approved','posted')
                   AND d.document_type_id = 2 AND dl.book_id = @bk
                   AND COALESCE(dl.marks,'') = @mk AND COALESCE(dl.binding_num,'') = @bn AND COALESCE(dl.categories,'') = @cat),
                0)", conn, tx);
            stockCmd.Parameters.AddWithValue("@br", request.BranchId);
            stockCmd.Parameters.AddWithValue("@loc", request.LocationId);
            stockCmd.Parameters.AddWithValue("@bk", line.BookId);
            stockCmd.Parameters.AddWithValue("@mk", line.Marks ?? "");
            stockCmd.Parameters.AddWithValue("@bn", line.BindingNum ?? "");
            stockCmd.Parameters.AddWithValue("@cat", line.Categories ?? "");
            // Quantities already on approved or posted destruction documents are also subtracted.
            // For example, 10 on type 1, 2 on type 2 and 3 destroyed leaves 5 available. Nothing
            // is written before this loop ends, so repeated lines for the same key all see the
            // same figure.
            var available = Convert.ToDecimal(await stockCmd.ExecuteScalarAsync()) 
                - Convert.ToDecimal(await new MySqlCommand(@"SELECT COALESCE(SUM(dl2.qty),0) FROM inventory_document_lines dl2
                    JOIN inventory_documents d2 ON d2.id = dl2.document_id
                    JOIN inventory_document_types dt ON dt.id = d2.document_type_id
                    WHERE d2.branch_id=@br AND d2.location_id=@loc AND d2.status IN ('approved','posted')
                      AND dt.code='destruction' AND dl2.book_id=@bk
                      AND COALESCE(dl2.marks,'')=@mk AND COALESCE(dl2.binding_num,'')=@bn AND COALESCE(dl2.categories,'')=@cat", conn, tx)
                { Parameters = { new("@br", request.BranchId), new("@loc", request.LocationId),
                    new("@bk", line.BookId), new("@mk", line.Marks ?? ""), new("@bn", line.BindingNum ?? ""),
                    new("@cat", line.Categories ?? "") } }.ExecuteScalarAsync());

            // A key with zero or negative stock is rejected outright, whatever quantity was
            // requested.
            if (available <= 0)
                throw new InvalidOperationException($"موجودی کتاب برای امحا در این مکان موجود نیست.");
            // Each line is checked together with earlier request lines for the same book and
            // attributes, so their combined quantity cannot exceed what is available.
            var stockKey = ((object)line.BookId, line.Marks ?? "", line.BindingNum ?? "", line.Categories ?? "");
            // Running total per key. With 5 available, a line of 3 passes (total 3), and a later
            // line of 4 for the same key makes the total 7, so it throws.
            var requestedTotal = requestedQty.GetValueOrDefault(stockKey) + line.Qty;
            requestedQty[stockKey] = requestedTotal;
            if (requestedTotal > available)
                throw new InvalidOperationException($"تعداد درخواستی ({line.Qty}) بیشتر از موجودی ({available:G}) است.");
        }

        var movementType = "destruction";

        // ── Create disposal journal document ──
        var journalNo = await _docNo.AllocateAsync(DocumentTypes.JournalDisposal);
        // The unrounded sum of Qty × WacUnitCost is used for the header totals and for both
        // journal lines, so debit and credit are equal.
        var sumCosts = request.Lines.Sum(l => l.WacUnitCost * l.Qty);
        var journalCmd = new MySqlCommand(@"INSERT INTO journal_documents (document_no,document_date,doc_type,branch_id,created_by,
            period_id,is_manual,description,status,status_date,updated_by,updated_at,posted_at,
            total_debit,total_credit,print_count,is_batch)
            VALUES (@no,CURDATE(),@dt,@br,@uid,@pid,0,'اسقاط موجودی','posted',NOW(),@uid,NOW(),NOW(),@td,@tc,0,0)", conn, tx);
        journalCmd.Parameters.AddWithValue("@no", journalNo); journalCmd.Parameters.AddWithValue("@dt", DocumentTypes.JournalDisposal);
        journalCmd.Parameters.AddWithValue("@br", request.BranchId);
        journalCmd.Parameters.AddWithValue("@td", sumCosts); journalCmd.Parameters.AddWithValue("@tc", sumCosts);
        journalCmd.Parameters.AddWithValue("@uid", userId); journalCmd.Parameters.AddWithValue("@pid", countPeriodId);
        await journalCmd.ExecuteNonQueryAsync();
        // The journal id is used both by the two journal lines and as linked_document_id on the
        // destruction inventory document.
        var journalId = journalCmd.LastInsertedId;

        // Debit: 111101 (کسری و کاهش از اقلام و کالا در جریان)
        var debitCmd = new MySqlCommand(@"INSERT INTO journal_lines (document_id,line_number,coding_id,account_code,debit,credit,description,updated_by,updated_at)
            SELECT @jid,10,id,account_code,@amt,0,'اسقاط موجودی',@uid,NOW() FROM chart_of_accounts_view WHERE account_code='111101' LIMIT 1", conn, tx);
        debitCmd.Parameters.AddWithValue("@jid", journalId); debitCmd.Parameters.AddWithValue("@amt", sumCosts); debitCmd.Parameters.AddWithValue("@uid", userId);
        // This is an INSERT … SELECT from the chart view, so if no account has code 111101 no
        // debit line is inserted and no error is raised. The credit line below follows the same
        // rule for 109101.
        await debitCmd.ExecuteNonQueryAsync();

        // Credit: 109101 (ذخایر کالاهای بازرگانی در جریان امحا)
        var creditCmd = new MySqlCommand(@"INSERT INTO journal_lines (document_id,line_number,coding_id,account_code,debit,credit,description,updated_by,updated_at)
            SELECT @jid,20,id,account_code,0,@amt,'اسقاط موجودی',@uid,NOW() FROM chart_of_accounts_view WHERE account_code='109101' LIMIT 1", conn, tx);
        creditCmd.Parameters.AddWithValue("@jid", journalId); creditCmd.Parameters.AddWithValue("@amt", sumCosts); creditCmd.Parameters.AddWithValue("@uid", userId);
        await creditCmd.ExecuteNonQueryAsync();

        // ── Create inventory document (reference only) ──
        var destroyDocNo = await _docNo.AllocateAsync("destroy");
        // Status 'approved' puts this document's lines into the destruction subtraction of later
        // availability checks.
        var destroyCmd = new MySqlCommand(@"INSERT INTO inventory_documents (document_no,document_date,document_type_id,linked_document_id,branch_id,location_id,status,updated_by,updated_at)
            VALUES (@no,CURDATE(),@dt,@jid,@br,@loc,'approved',@uid,NOW())", conn, tx);
        destroyCmd.Parameters.AddWithValue("@no", destroyDocNo); destroyCmd.Parameters.AddWithValue("@dt", destroyDocTypeId);
        destroyCmd.Parameters.AddWithValue("@jid", journalId);
        destroyCmd.Parameters.AddWithValue("@br", request.BranchId); destroyCmd.Parameters.AddWithValue("@loc", request.LocationId);
        destroyCmd.Parameters.AddWithValue("@uid", userId);
        await destroyCmd.ExecuteNonQueryAsync();
        var docId = destroyCmd.LastInsertedId;

        // Insert document lines + adjust WAC
        var costSvc = new InventoryCostingService(_schoolDb);
        int lineNum = 1;
        foreach (var line in request.Lines)
        {
            var lineCmd = new MySqlCommand(@"INSERT INTO inventory_document_lines
                (document_id,line_number,book_id,qty,wac_unit_cost,total_cost,batch_no,marks,binding_num,categories,wac_book_selection)
                VALUES (@doc,@ln,@bk,@qty,@wac,@total,@bat,@mk,@bn,@cat,@bsk)", conn, tx);
            lineCmd.Parameters.AddWithValue("@doc", docId); lineCmd.Parameters.AddWithValue("@ln", lineNum++);
            lineCmd.Parameters.AddWithValue("@bk", line.BookId);
            lineCmd.Parameters.AddWithValue("@qty", line.Qty);
            lineCmd.Parameters.AddWithValue("@wac", line.WacUnitCost);
            // The line total is rounded to a whole number, with halves rounded away from zero. For
            // example, 3 × 10.5 = 31.5 is stored as 32.
            lineCmd.Parameters.AddWithValue("@total", Math.Round(line.Qty * line.WacUnitCost, 0, MidpointRounding.AwayFromZero));
            lineCmd.Parameters.AddWithValue("@bat", DBNull.Value);
            // Missing attributes are stored as NULL here, while the stock queries compare
            // COALESCE(...,'') against '', so NULL and empty are treated as the same key.
            lineCmd.Parameters.AddWithValue("@mk", line.Marks ?? (object)DBNull.Value);
            lineCmd.Parameters.AddWithValue("@bn", line.BindingNum ?? (object)DBNull.Value);
            lineCmd.Parameters.AddWithValue("@cat", line.Categories ?? (object)DBNull.Value);
            lineCmd.Parameters.AddWithValue("@bsk", line.WacBookSelection ?? "");
            await lineCmd.ExecuteNonQueryAsync();
            // The movement is passed the open transaction, so it is committed or rolled back with
            // the documents above.
            await costSvc.WriteMovementAsync(new InventoryCostingService.StockMovementInput(
                MovementType: movementType,
                DocumentId: docId,
                DocumentLineId: line.BookId,
                BookId: line.BookId,
                BatchNo: null,
                BranchId: request.BranchId,
                LocationId: request.LocationId,
                Qty: line.Qty,
                UnitCost: line.WacUnitCost,
                CountPeriodId: countPeriodId,
                Marks: line.Marks,
                BindingNum: line.BindingNum,
                Categories: line.Categories,
                UserId: userId), tx);
        }

        await tx.CommitAsync();
        return 0;
    }

    /// <summary>Idempotent counterpart to <see cref="DestroyStockAsync"/>: marks the destruction
    /// document as cancelled and writes an opposite in_ movement for each of its lines.</summary>
    public async Task<bool> CancelDestructionAsync(long destructionId, int userId)
    {
        // Returns false if the document is already cancelled, returns true after a reversal, and
        // throws if the id is missing or the document is not a destruction.
        await using var conn = (MySqlConnection)_schoolDb.Create();
        await conn.OpenAsync();
        var countPeriodId = await GetCurrentPeriodIdAsync(conn);
        await using var tx = await conn.BeginTransactionAsync();

        // Validate: status, type, and grab branch/location for the opposite rows
        await using var checkCmd = new MySqlCommand(@"SELECT d.status, d.branch_id, d.location_id,
            d.document_no, dt.code
            FROM inventory_documents d
            LEFT JOIN inventory_document_types dt ON dt.id = d.document_type_id
            WHERE d.id=@bd", conn, tx);
        checkCmd.Parameters.AddWithValue("@bd", destructionId);
        // The header reader is closed before any other command runs on this connection, because a
        // MySQL connection allows only one open reader at a time.
        await using var r = await checkCmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException("سند امحا یافت نشد");
        var status = r.GetString("status");
        // Column 4 is the type code from the LEFT JOIN, and it is NULL when the type row is
        // missing. That becomes "", which fails the destruction check below.
        var typeCode = r.IsDBNull(4) ? "": r.GetString(4);
        var branchId = r.GetInt32("branch_id");
        var locationId = r.IsDBNull(2) ? (int?)null : r.GetInt32("location_id");
        var destructionNo = r.GetString("document_no");
        await r.CloseAsync();

        // The cancelled check runs before the type check, so any cancelled document returns false
        // even if it is not a destruction.
        if (status == "cancelled")
        {
            // Already cancelled — idempotent, just commit no-op
            await tx.CommitAsync();
            return false;
        }
        if (typeCode != "destruction")
            throw new InvalidOperationException("این سند از نوع امحا نیست");

        // Pull destruction lines and reverse each as an opposite movement (in_ instead of destroy_)
        var lines = new List<(long l_bookId, decimal qty, decimal wac, string? marks,
            string? bindingNum, string? categories)>();
        // Only lines with a positive quantity are read and reversed. The list is filled completely
        // before any write, so no reader is still open during the updates.
        using (var lineCmd = new MySqlCommand(@"SELECT l.book_id, l.qty, l.wac_unit_cost,
            l.marks, l.binding_num, l.categories
            FROM inventory_document_lines l WHERE l.document_id=@bd AND l.qty > 0", conn, tx))
        {
            lineCmd.Parameters.AddWithValue("@bd", destructionId);
            await using var lr = await lineCmd.ExecuteReaderAsync();
            while (await lr.ReadAsync())
            {
                lines.Add((
                    lr.GetInt64(0), lr.GetDecimal(1), lr.GetDecimal(2),
                    lr.IsDBNull(3) ? null : lr.GetString(3),
                    lr.IsDBNull(4) ? null : lr.GetString(4),
                    lr.IsDBNull(5) ? null : lr.GetString(5)));
            }
            await lr.CloseAsync();
        }

        // Mark the destruction document as cancelled
        var journalCmd = new MySqlCommand(
            "UPDATE inventory_documents SET status='cancelled',updated_by=@uid,updated_at=NOW() WHERE id=@bd", conn, tx);
        journalCmd.Parameters.AddWithValue("@bd", destructionId);
        journalCmd.Parameters.AddWithValue("@uid", userId);
        // Once the status is 'cancelled', the availability queries no longer count this document's
        // lines, because they count only approved or posted documents.
        await journalCmd.ExecuteNonQueryAsync();

        // Opposite WAC movements: type=in_ (destruction reversal) + batch
        var restorationNo = await _docNo.AllocateAsync(DocumentTypes.DestroyRestore);
        foreach (var line in lines)
        {
            // Each reversed line gets its own newly allocated batch number, drawn from the
            // BookStockOpening sequence.
            var allocBatch = await _docNo.AllocateAsync(DocumentTypes.BookStockOpening);
            await using var mvCmd = new MySqlCommand(@"INSERT INTO book_inventory_movements
                (book_id,batch_no,type,qty,unit_cost,total_cost,ref_doc,branch_id,location_id,created_by,
                 count_period_id,marks,binding_num,categories)
                VALUES (@bk,@bat,'in_',@qty,@wac,@total,@doc,@br,@loc,@uid,@cpid,@m,@bn,@c)", conn, tx);
            mvCmd.Parameters.AddWithValue("@bk", line.l_bookId);
            mvCmd.Parameters.AddWithValue("@bat", allocBatch);
            mvCmd.Parameters.AddWithValue("@qty", line.qty);
            mvCmd.Parameters.AddWithValue("@wac", line.wac);
            // Uses the same rounding as the destruction line total, so a restored line of 3 at
            // 10.5 records 32.
            mvCmd.Parameters.AddWithValue("@total", Math.Round(line.qty * line.wac, 0, MidpointRounding.AwayFromZero));
            // ref_doc holds the literal text "DestroyRestore", not the destruction document's id
            // or number.
            mvCmd.Parameters.AddWithValue("@doc", "DestroyRestore");
            mvCmd.Parameters.AddWithValue("@br", branchId);
            // A NULL location on the destruction document is kept as NULL on the restoring
            // movement.
            mvCmd.Parameters.AddWithValue("@loc", locationId.HasValue ? (object)locationId.Value : DBNull.Value);
            mvCmd.Parameters.AddWithValue("@uid", userId);
            mvCmd.Parameters.AddWithValue("@cpid", countPeriodId);
            mvCmd.Parameters.AddWithValue("@m", line.marks ?? (object)DBNull.Value);
            mvCmd.Parameters.AddWithValue("@bn", line.bindingNum ?? (object)DBNull.Value);
            mvCmd.Parameters.AddWithValue("@c", line.categories ?? (object)DBNull.Value);
            await mvCmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
        // True means the status update and every in_ movement were committed together.
        return true;
    }
}
