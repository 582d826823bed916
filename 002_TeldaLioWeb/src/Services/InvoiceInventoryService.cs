/*
 * Writes the stock-ledger rows that an invoice produces, using a connection and transaction the
 * caller supplies. ReceiveStockAsync adds one incoming item_trans row per line. For every batch on
 * a line it creates the batch, its receive movement and its link to the invoice line.
 * IssueStockAsync adds one outgoing item_trans row per line, records each consumed batch at the
 * batch's stored cost, and moves each listed serial from Available to Sold with a sale movement.
 * Lines are handled in the order given, so an exception part way through leaves the earlier rows
 * pending in the caller's transaction.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Keeps no instance fields; every call works only through the connection and transaction passed
/// in.
/// </summary>
public sealed class InvoiceInventoryService
{
    private const int LineKindNormal = 0;

    /// <summary>
    /// A daiu_batch_trans row shows its direction through TransType alone, because receipts and
    /// issues both write their amount to the same Qty column.
    /// </summary>
    private const int BatchTransTypeReceive = 1;
    private const int BatchTransTypeIssue = 0;

    /// <summary>
    /// TransType written to item_serial_trans for each serial that IssueSerialsAsync sells.
    /// </summary>
    private const int SerialTransTypeSale = 2;

    public InvoiceInventoryService(MelroliaConnectionFactory db)
    {
    }

    /// <summary>
    /// Inserts a receipt movement per line, plus a batch record for each batch the line carries.
    /// Must be called inside the same transaction that inserted the header and lines.
    /// </summary>
    public async Task ReceiveStockAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        InvoiceType invoiceType,
        int invoiceId,
        DateTime invoiceDate,
        IReadOnlyList<InventoryReceiptLine> lines,
        int userId,
        int? centerId,
        int currencyId)
    {
        // The invoice type's numeric value serves as both the movement type and the reference
        // type. Together with referenceID, it lets each item_trans row be traced back to the
        // invoice kind and id.
        var opType = (int)invoiceType;
        long refType = (int)invoiceType;

        foreach (var line in lines)
        {
            // Rounded to seven decimals before storage. For example, quantity 3 at 1.25 gives
            // 3.75, while 3 × 0.3333333333 gives 0.9999999999, which becomes 1.0000000.
            var total = Math.Round(line.Quantity * line.UnitCost, 7);

            // Passing tx puts the insert in the caller's transaction; MySqlConnector rejects a
            // command on a connection with an active transaction unless the command's Transaction
            // is set to it.
            await using (var transCmd = new MySqlCommand(Sql.InsertItemTrans, conn, tx))
            {
                transCmd.Parameters.AddWithValue("@itemUnitID", line.ItemUnitID);
                transCmd.Parameters.AddWithValue("@storeID", line.StoreID);
                // The quantity goes into QtyIn; InsertItemTrans fixes QtyOut at 0.
                transCmd.Parameters.AddWithValue("@qty", line.Quantity);
                transCmd.Parameters.AddWithValue("@unitCost", line.UnitCost);
                transCmd.Parameters.AddWithValue("@currencyID", currencyId);
                transCmd.Parameters.AddWithValue("@totalCost", total);
                transCmd.Parameters.AddWithValue("@isSerial", 0);
                transCmd.Parameters.AddWithValue("@transType", opType);
                transCmd.Parameters.AddWithValue("@itemHeaderID", invoiceId);
                transCmd.Parameters.AddWithValue("@invoicedetailID", line.DetailID);
                transCmd.Parameters.AddWithValue("@referenceType", refType);
                transCmd.Parameters.AddWithValue("@referenceID", invoiceId);
                transCmd.Parameters.AddWithValue("@transDate", invoiceDate);
                // A blank or whitespace note falls back to the invoice type's Arabic name followed
                // by the id, as in "<name> 42". A non-blank note is stored trimmed.
                transCmd.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(line.Notes)
                    ? $"{InvoiceTypeMeta.ArabicName(invoiceType)} {invoiceId}"
                    : line.Notes.Trim());
                transCmd.Parameters.AddWithValue("@userID", userId);
                // A null center is stored as SQL NULL; the cast to object lets the ?? operator
                // combine an int with DBNull.
                transCmd.Parameters.AddWithValue("@centerID", centerId ?? (object)DBNull.Value);
                await transCmd.ExecuteNonQueryAsync();
            }

            // A null or empty batch list skips batch handling, but the line's item_trans row has
            // already been written.
            if (line.Batches is { Count: > 0 })
            {
                foreach (var batch in line.Batches)
                {
                    // Batches run one at a time after the line's movement row, and each is awaited
                    // before the next because they all share one connection.
                    await ReceiveBatchAsync(conn, tx, invoiceId, line, batch, userId, centerId, refType);
                }
            }
        }
    }

    /// <summary>
    /// Writes three linked rows for one received batch: the daiu_batch record, its receive
    /// movement, and the item_batches row tying the batch to the invoice line. The new BatchID from
    /// the first insert feeds the other two, so this order is required.
    /// </summary>
    private async Task ReceiveBatchAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int invoiceId,
        InventoryReceiptLine line,
        InvoiceLineBatchInput batch,
        int userId,
        int? centerId,
        long refType)
    {
        int batchId;
        await using (var insertBatch = new MySqlCommand(Sql.InsertBatch, conn, tx))
        {
            insertBatch.Parameters.AddWithValue("@itemUnitID", line.ItemUnitID);
            insertBatch.Parameters.AddWithValue("@storeID", line.StoreID);
            // A blank batch number is stored as NULL rather than as empty text. The same rule is
            // repeated for item_batches below so both tables agree.
            insertBatch.Parameters.AddWithValue("@batchNo", string.IsNullOrWhiteSpace(batch.BatchNo)
                ? DBNull.Value
                : batch.BatchNo.Trim());
            insertBatch.Parameters.AddWithValue("@productionDate", (object?)batch.ProductionDate ?? DBNull.Value);
            insertBatch.Parameters.AddWithValue("@expiryDate", (object?)batch.ExpiryDate ?? DBNull.Value);
            insertBatch.Parameters.AddWithValue("@unitCost", line.UnitCost);
            // The creation time comes from the application clock, not from the invoice date.
            insertBatch.Parameters.AddWithValue("@createdAt", DateTime.Now);
            insertBatch.Parameters.AddWithValue("@sourceRefType", refType);
            insertBatch.Parameters.AddWithValue("@sourceRefID", invoiceId);
            insertBatch.Parameters.AddWithValue("@notes", DBNull.Value);
            // InsertBatch runs the INSERT and SELECT LAST_INSERT_ID() in one command, so the
            // scalar is the id generated on this connection; Convert.ToInt32 narrows it to int.
            batchId = Convert.ToInt32(await insertBatch.ExecuteScalarAsync());
        }

        await using (var insertBatch = new MySqlCommand(Sql.InsertBatchTrans, conn, tx))
        {
            insertBatch.Parameters.AddWithValue("@batchID", batchId);
            insertBatch.Parameters.AddWithValue("@itemUnitID", line.ItemUnitID);
            insertBatch.Parameters.AddWithValue("@storeID", line.StoreID);
            insertBatch.Parameters.AddWithValue("@transType", BatchTransTypeReceive);
            // Only this batch's own quantity is recorded, costed at the line's unit cost.
            insertBatch.Parameters.AddWithValue("@qty", batch.Qty);
            insertBatch.Parameters.AddWithValue("@unitCost", line.UnitCost);
            insertBatch.Parameters.AddWithValue("@referenceType", refType);
            insertBatch.Parameters.AddWithValue("@referenceID", invoiceId);
            // Stamped with the current time, so a batch movement can carry a different date than
            // the invoice's item_trans row.
            insertBatch.Parameters.AddWithValue("@transDate", DateTime.Now);
            insertBatch.Parameters.AddWithValue("@notes", $"{Invoice.FormLabelAr} تلقائي #{invoiceId}");
            insertBatch.Parameters.AddWithValue("@userID", userId);
            insertBatch.Parameters.AddWithValue("@centerID", centerId ?? (object)DBNull.Value);
            await insertBatch.ExecuteNonQueryAsync();
        }

        // The batch's share of cost, for example batch quantity 4 at line unit cost 2.5 gives 10,
        // rounded to seven places like the line total.
        var total = Math.Round(batch.Qty * line.UnitCost, 7);
        await using (var insertBatch = new MySqlCommand(Sql.InsertHeaderBatch, conn, tx))
        {
            insertBatch.Parameters.AddWithValue("@itemHeaderID", invoiceId);
            insertBatch.Parameters.AddWithValue("@invoicedetailID", line.DetailID);
            // Both detail columns receive the same invoice line id.
            insertBatch.Parameters.AddWithValue("@transDetailID", line.DetailID);
            insertBatch.Parameters.AddWithValue("@itemUnitID", line.ItemUnitID);
            insertBatch.Parameters.AddWithValue("@storeID", line.StoreID);
            insertBatch.Parameters.AddWithValue("@batchID", batchId);
            insertBatch.Parameters.AddWithValue("@batchNo", string.IsNullOrWhiteSpace(batch.BatchNo)
                ? DBNull.Value
                : batch.BatchNo.Trim());
            insertBatch.Parameters.AddWithValue("@expiryDate", (object?)batch.ExpiryDate ?? DBNull.Value);
            insertBatch.Parameters.AddWithValue("@notes", DBNull.Value);
            insertBatch.Parameters.AddWithValue("@batchQty", batch.Qty);
            insertBatch.Parameters.AddWithValue("@batchUnitCost", line.UnitCost);
            insertBatch.Parameters.AddWithValue("@batchTotalCost", total);
            await insertBatch.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Reduces stock by writing an issue movement per line, plus the consumed batches and sold serials.
    /// Throws <see cref="InvalidOperationException"/> when a batch or serial cannot be resolved or is not available.
    /// </summary>
    public async Task IssueStockAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        InvoiceType invoiceType,
        int invoiceId,
        DateTime invoiceDate,
        IReadOnlyList<InventoryIssueLine> lines,
        int userId,
        int? centerId,
        int currencyId)
    {
        var opType = (int)invoiceType;
        long refType = (int)invoiceType;

        foreach (var line in lines)
        {
            // The line total uses the line's unit cost, while the batch rows below use each
            // batch's stored cost, so the two totals can differ for the same quantity.
            var total = Math.Round(line.Quantity * line.UnitCost, 7);

            // InsertItemTransIssue differs from the receipt statement only in putting the quantity
            // in QtyOut and 0 in QtyIn.
            await using (var transCmd = new MySqlCommand(Sql.InsertItemTransIssue, conn, tx))
            {
                transCmd.Parameters.AddWithValue("@itemUnitID", line.ItemUnitID);
                transCmd.Parameters.AddWithValue("@storeID", line.StoreID);
                transCmd.Parameters.AddWithValue("@qty", line.Quantity);
                transCmd.Parameters.AddWithValue("@unitCost", line.UnitCost);
                transCmd.Parameters.AddWithValue("@currencyID", currencyId);
                transCmd.Parameters.AddWithValue("@totalCost", total);
                transCmd.Parameters.AddWithValue("@isSerial", 0);
                transCmd.Parameters.AddWithValue("@transType", opType);
                transCmd.Parameters.AddWithValue("@itemHeaderID", invoiceId);
                transCmd.Parameters.AddWithValue("@invoicedetailID", line.DetailID);
                transCmd.Parameters.AddWithValue("@referenceType", refType);
                transCmd.Parameters.AddWithValue("@referenceID", invoiceId);
                transCmd.Parameters.AddWithValue("@transDate", invoiceDate);
                transCmd.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(line.Notes)
                    ? $"{InvoiceTypeMeta.ArabicName(invoiceType)} {invoiceId}"
                    : line.Notes.Trim());
                transCmd.Parameters.AddWithValue("@userID", userId);
                transCmd.Parameters.AddWithValue("@centerID", centerId ?? (object)DBNull.Value);
                await transCmd.ExecuteNonQueryAsync();
            }

            // Consumed batches are recorded before serials; each one must name an already existing
            // batch through ExistingBatchId.
            if (line.ConsumedBatches is { Count: > 0 })
            {
                foreach (var consumed in line.ConsumedBatches)
                    await IssueBatchAsync(conn, tx, invoiceId, line, consumed, userId, centerId, refType);
            }

            // All serials of the line go into one call, which validates and marks them one by one.
            // A failure on a later serial therefore comes after the earlier ones were already
            // marked Sold within tx.
            if (line.Serials is { Count: > 0 })
            {
                await IssueSerialsAsync(conn, tx, invoiceId, line, line.Serials, userId, centerId, refType);
            }
        }
    }

    /// <summary>
    /// Records the consumption of an existing batch. It reads the batch's number, expiry and cost,
    /// then writes an issue movement and an item_batches row using those stored values rather than
    /// the line's.
    /// </summary>
    private async Task IssueBatchAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int invoiceId,
        InventoryIssueLine line,
        InvoiceLineBatchInput consumed,
        int userId,
        int? centerId,
        long refType)
    {
        // The pattern both tests for a value and unwraps it into batchId; a consumed batch without
        // an id fails before any query runs.
        if (consumed.ExistingBatchId is not { } batchId)
            throw new InvalidOperationException("Inventory issue batch missing id");

        string? batchNo;
        DateOnly? expiryDate;
        decimal originalUnitCost;
        await using (var batchInfoCmd = new MySqlCommand(Sql.BatchInfo, conn, tx))
        {
            batchInfoCmd.Parameters.AddWithValue("@batchID", batchId);
            // The reader lives only inside this block. It must be closed before the next command
            // runs, because MySqlConnector does not allow another command on a connection while a
            // reader is open there.
            await using var reader = await batchInfoCmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                throw new InvalidOperationException($"dqInvData_Items_Batches {batchId} مفقود");
            var no = reader.Text("BatchNo");
            // An empty batch number is turned into null, which is later written as SQL NULL.
            batchNo = string.IsNullOrEmpty(no) ? null : no;
            var exp = reader.Date("ExpiryDate");
            // The expiry is cut to its date part; a missing expiry stays null.
            expiryDate = exp is { } d ? DateOnly.FromDateTime(d) : null;
            originalUnitCost = reader.Decimal("UnitCost");
        }

        await using (var insertBatch = new MySqlCommand(Sql.InsertBatchTrans, conn, tx))
        {
            insertBatch.Parameters.AddWithValue("@batchID", batchId);
            insertBatch.Parameters.AddWithValue("@itemUnitID", line.ItemUnitID);
            insertBatch.Parameters.AddWithValue("@storeID", line.StoreID);
            // The value 0 marks this as an outgoing batch movement.
            insertBatch.Parameters.AddWithValue("@transType", BatchTransTypeIssue);
            insertBatch.Parameters.AddWithValue("@qty", consumed.Qty);
            // The cost is the batch's stored CostPerUnit, so issued stock is valued at the batch's
            // own cost, not at the invoice line's unit cost.
            insertBatch.Parameters.AddWithValue("@unitCost", originalUnitCost);
            insertBatch.Parameters.AddWithValue("@referenceType", refType);
            insertBatch.Parameters.AddWithValue("@referenceID", invoiceId);
            insertBatch.Parameters.AddWithValue("@transDate", DateTime.Now);
            insertBatch.Parameters.AddWithValue("@notes", $"{Invoice.FormLabelAr} بيع #{invoiceId}");
            insertBatch.Parameters.AddWithValue("@userID", userId);
            insertBatch.Parameters.AddWithValue("@centerID", centerId ?? (object)DBNull.Value);
            await insertBatch.ExecuteNonQueryAsync();
        }

        // For example, consuming 2 units of a batch stored at 4.5 gives 9.
        var total = Math.Round(consumed.Qty * originalUnitCost, 7);
        await using (var insertBatch = new MySqlCommand(Sql.InsertHeaderBatch, conn, tx))
        {
            insertBatch.Parameters.AddWithValue("@itemHeaderID", invoiceId);
            insertBatch.Parameters.AddWithValue("@invoicedetailID", line.DetailID);
            insertBatch.Parameters.AddWithValue("@transDetailID", line.DetailID);
            insertBatch.Parameters.AddWithValue("@itemUnitID", line.ItemUnitID);
            insertBatch.Parameters.AddWithValue("@storeID", line.StoreID);
            insertBatch.Parameters.AddWithValue("@batchID", batchId);
            insertBatch.Parameters.AddWithValue("@batchNo", batchNo ?? (object)DBNull.Value);
            insertBatch.Parameters.AddWithValue("@expiryDate", (object?)expiryDate ?? DBNull.Value);
            insertBatch.Parameters.AddWithValue("@notes", DBNull.Value);
            insertBatch.Parameters.AddWithValue("@batchQty", consumed.Qty);
            insertBatch.Parameters.AddWithValue("@batchUnitCost", originalUnitCost);
            insertBatch.Parameters.AddWithValue("@batchTotalCost", total);
            await insertBatch.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Handles each serial in turn. It resolves the serial to a row and checks that it belongs to
    /// this item unit and store and is Available. It then marks it Sold against this invoice line
    /// and writes a sale movement.
    /// </summary>
    private async Task IssueSerialsAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int invoiceId,
        InventoryIssueLine line,
        IReadOnlyList<InvoiceLineSerialInput> serials,
        int userId,
        int? centerId,
        long refType)
    {
        foreach (var serial in serials)
        {
            int serialId;
            string displaySerial;
            string currentState;
            // Looks the serial up by id when one is given; otherwise by its trimmed text within
            // the line's item unit, taking the first match.
            await using (var lookupCmd = new MySqlCommand(
                serial.ExistingSerialId is not null ? Sql.ResolveSerialById : Sql.ResolveSerialByText,
                conn, tx))
            {
                if (serial.ExistingSerialId is not null)
                {
                    lookupCmd.Parameters.AddWithValue("@serialID", serial.ExistingSerialId.Value);
                }
                else
                {
                    lookupCmd.Parameters.AddWithValue("@serial", serial.SerialNo.Trim());
                    lookupCmd.Parameters.AddWithValue("@itemUnitID", line.ItemUnitID);
                }

                await using var reader = await lookupCmd.ExecuteReaderAsync();
                if (!await reader.ReadAsync())
                {
                    // The message shows the input serial text even when the lookup was by id.
                    throw new InvalidOperationException($"الرقم التسلسلي «{serial.SerialNo}» غير موجود في النظام");
                }
                serialId = reader.Int("SerialID");
                // A missing SerialNo falls back to the input text, and a missing state counts as
                // Available.
                displaySerial = reader.Text("SerialNo") ?? serial.SerialNo;
                currentState = reader.Text("CurrentState") ?? "Available";
                var rowItemUnitId = reader.Int("ItemUnitID");
                var rowStoreId = reader.Int("StoreID");
                // The text lookup filters by item unit but not by store, and the id lookup filters
                // by neither. This check covers both cases.
                if (rowItemUnitId != line.ItemUnitID || rowStoreId != line.StoreID)
                {
                    throw new InvalidOperationException($"الرقم التسلسلي «{displaySerial}» ليس لهذا الصنف/المستودع");
                }
                // The comparison ignores case, so "available" also passes. Because the Sold update
                // runs in the same transaction, a serial listed twice resolves as Sold the second
                // time and fails here.
                if (!string.Equals(currentState, "Available", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"الرقم التسلسلي «{displaySerial}» حالته الحالية «{currentState}» وليست «Available»");
                }
            }

            // Runs only after every check above has passed; besides setting the state, it links
            // the serial to the invoice and the line.
            await using (var lookupCmd = new MySqlCommand(Sql.MarkSerialSold, conn, tx))
            {
                lookupCmd.Parameters.AddWithValue("@invoiceID", invoiceId);
                lookupCmd.Parameters.AddWithValue("@invoicedetailID", line.DetailID);
                lookupCmd.Parameters.AddWithValue("@serialID", serialId);
                await lookupCmd.ExecuteNonQueryAsync();
            }

            await using (var lookupCmd = new MySqlCommand(Sql.InsertSerialTrans, conn, tx))
            {
                lookupCmd.Parameters.AddWithValue("@serialID", serialId);
                lookupCmd.Parameters.AddWithValue("@itemUnitID", line.ItemUnitID);
                lookupCmd.Parameters.AddWithValue("@storeID", line.StoreID);
                lookupCmd.Parameters.AddWithValue("@transType", SerialTransTypeSale);
                lookupCmd.Parameters.AddWithValue("@referenceType", refType);
                lookupCmd.Parameters.AddWithValue("@referenceID", invoiceId);
                lookupCmd.Parameters.AddWithValue("@transDate", DateTime.Now);
                lookupCmd.Parameters.AddWithValue("@notes", $"{Invoice.FormLabelAr} بيع تسلسلي #{invoiceId}");
                lookupCmd.Parameters.AddWithValue("@userID", userId);
                lookupCmd.Parameters.AddWithValue("@centerID", centerId ?? (object)DBNull.Value);
                await lookupCmd.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>Wording of the invoice form in batch and serial notes.</summary>
    private static class Invoice
    {
        /// <summary>
        /// Arabic form label placed at the start of the automatic notes on batch and serial
        /// movements.
        /// </summary>
        public const string FormLabelAr = "فاتورة";
    }

    /// <summary>
    /// Statements of the invoice stock ledger: item_trans holds one receipt (QtyIn) or issue
    /// (QtyOut) row per invoice line, daiu_batch the batches and item_batches the batch share of an
    /// invoice line, item_serial_numbers the serials.
    /// </summary>
    private static class Sql
    {
        /// <summary>
        /// Shared column list, so the receipt and issue inserts keep the same column order and
        /// differ only in their VALUES lists.
        /// </summary>
        private const string ItemTransColumns = """
            (ItemUnitID, StoreID, QtyIn, QtyOut, UnitCost, CurrencyID, TotalCost, IsSerial, TransType, ItemHeaderID,
             InvoiceDetailID, ReferenceType, ReferenceID, TransDate, Notes, UserID, CenterID)
            """;

        public const string InsertItemTrans = "INSERT INTO item_trans " + ItemTransColumns + """
             VALUES (@itemUnitID, @storeID, @qty, 0, @unitCost, @currencyID, @totalCost, @isSerial, @transType, @itemHeaderID,
                     @invoicedetailID, @referenceType, @referenceID, @transDate, @notes, @userID, @centerID)
            """;

        public const string InsertItemTransIssue = "INSERT INTO item_trans " + ItemTransColumns + """
             VALUES (@itemUnitID, @storeID, 0, @qty, @unitCost, @currencyID, @totalCost, @isSerial, @transType, @itemHeaderID,
                     @invoicedetailID, @referenceType, @referenceID, @transDate, @notes, @userID, @centerID)
            """;

        /// <summary>
        /// The second statement returns the generated BatchID, which ReceiveBatchAsync reads
        /// through ExecuteScalarAsync.
        /// </summary>
        public const string InsertBatch = """
            INSERT INTO daiu_batch (ItemUnitID, StoreID, BatchNo, ProductionDate, ExpiryDate, CostPerUnit, CreatedAt,
                                    SourceRefType, SourceRefID, Notes)
            VALUES (@itemUnitID, @storeID, @batchNo, @productionDate, @expiryDate, @unitCost, @createdAt,
                    @sourceRefType, @sourceRefID, @notes);
            SELECT LAST_INSERT_ID();
            """;

        /// <summary>
        /// CostPerUnit is aliased to UnitCost, the column name that IssueBatchAsync reads.
        /// </summary>
        public const string BatchInfo = "SELECT BatchNo, ExpiryDate, CostPerUnit AS UnitCost FROM daiu_batch WHERE BatchID = @batchID";

        public const string InsertBatchTrans = """
            INSERT INTO daiu_batch_trans (BatchID, ItemUnitID, StoreID, TransType, Qty, UnitCost, ReferenceType, ReferenceID,
                                          TransDate, Notes, UserID, CenterID)
            VALUES (@batchID, @itemUnitID, @storeID, @transType, @qty, @unitCost, @referenceType, @referenceID,
                    @transDate, @notes, @userID, @centerID)
            """;

        /// <summary>
        /// entrydate comes from the database server's NOW(), unlike the application-clock times
        /// used for batch and serial movements.
        /// </summary>
        public const string InsertHeaderBatch = """
            INSERT INTO item_batches (fk_invoice_id, invoicedetails_id, trans_detail_id, item_unit_id, store_id, batch_id,
                                      batchno, expdate_ar, entrydate, notes, item_qty, batchcost, batchtotalcost)
            VALUES (@itemHeaderID, @invoicedetailID, @transDetailID, @itemUnitID, @storeID, @batchID,
                    @batchNo, @expiryDate, NOW(), @notes, @batchQty, @batchUnitCost, @batchTotalCost)
            """;

        /// <summary>
        /// The aliases give the reader the column names IssueSerialsAsync expects, whichever WHERE
        /// clause is appended; the trailing space keeps the appended WHERE apart from the table
        /// name.
        /// </summary>
        private const string SerialColumns =
            "SELECT itemSerialID AS SerialID, serialno AS SerialNo, current_state AS CurrentState, item_unit_id AS ItemUnitID, store_id AS StoreID FROM item_serial_numbers ";

        public const string ResolveSerialById = SerialColumns + "WHERE itemSerialID = @serialID";

        /// <summary>
        /// LIMIT 1 picks a single row when the same serial text exists more than once for the item
        /// unit; the store is checked afterwards in code.
        /// </summary>
        public const string ResolveSerialByText = SerialColumns + "WHERE serialno = @serial AND item_unit_id = @itemUnitID LIMIT 1";

        /// <summary>
        /// Sets both current_state and status, and records the invoice and invoice line the serial
        /// was sold on.
        /// </summary>
        public const string MarkSerialSold = """
            UPDATE item_serial_numbers SET current_state = 'Sold', status = 1, invoice_id = @invoiceID,
                   invoice_details_id = @invoicedetailID
            WHERE itemSerialID = @serialID
            """;

        /// <summary>
        /// Serial movements carry no quantity or cost columns; each row stands for one serial.
        /// </summary>
        public const string InsertSerialTrans = """
            INSERT INTO item_serial_trans (SerialID, ItemUnitID, StoreID, TransType, ReferenceType, ReferenceID, TransDate,
                                           Notes, UserID, CenterID)
            VALUES (@serialID, @itemUnitID, @storeID, @transType, @referenceType, @referenceID, @transDate,
                    @notes, @userID, @centerID)
            """;
    }
}
