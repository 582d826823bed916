/*
 * Records a stock adjustment for one store as a single database transaction. Lines with a negative
 * quantity remove stock and lines with a zero or positive quantity add it. Every step gets the
 * same connection and transaction, and the order matters. Lines are validated and checked for
 * availability first, then costed, then written as a header, adjustment lines and item movements.
 * Last comes a balanced journal entry, whose id is written back onto the header. Any exception
 * rolls the whole transaction back.
 */
using System.Data;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class InventoryMovementService
{
  /// <summary>
  /// Returns true only after the commit succeeds; every failure ends in an exception, not a false
  /// result.
  /// </summary>
  public async Task<bool> CreateAdjustmentAsync(
    StockAdjustmentRequest request,
    int userId)
  {
    // An empty request is rejected before a connection is opened.
    if (request.Lines == null || request.Lines.Count == 0)
    {
      throw new InvalidOperationException("At least one transfer line is required.");
    }

    // Every read and write below shares this connection and transaction, so the adjustment is
    // committed as a whole or not at all.
    await using var conn = _db.CreateConnection();
    await conn.OpenAsync();
    await using var tx = await conn.BeginTransactionAsync();

    try
    {
      // These lookups run before any insert, so an exception from them leaves nothing to undo.
      var baseCurrencyId = await GetBaseCurrencyIdAsync(conn, tx);
      var fiscalYearId = await GetFiscalYearIdAsync(conn, tx, request.AdjustmentDate);
      var inventoryAccount = await GetRuleAccountAsync(conn, tx, "InventoryAccount");
      var shortageAccount = await GetRuleAccountAsync(conn, tx, "InventoryShortageAccount");
      var surplusAccount = await GetRuleAccountAsync(conn, tx, "InventorySurplusAccount");
      await StockMovementGuard.EnsureStoreAsync(conn, tx, request.StoreID);
      // The items of all lines are locked before the per-line checks, so those checks run after
      // the lock call.
      await StockMovementGuard.LockItemsAsync(
        conn,
        tx,
        request.Lines.Select(l => l.ItemUnitID));

      for (var i = 0; i < request.Lines.Count; i++)
      {
        var line = request.Lines[i];
        // Line numbers passed to the guard are 1-based. Negative quantities are allowed because
        // they mean stock is being removed.
        await StockMovementGuard.EnsureLineAsync(
          conn,
          tx,
          i + 1,
          line.ItemUnitID,
          line.Qty,
          line.Cost,
          allowNegativeQty: true);
        // Only negative lines remove stock, so only they are checked against availability. The
        // quantity checked is the total issued for this item unit by this line and earlier lines.
        if (line.Qty < 0m)
        {
          var issuedQty = request.Lines
            .Take(i + 1)
            .Where(l => l.ItemUnitID == line.ItemUnitID && l.Qty < 0m)
            .Sum(l => -l.Qty);
          await StockMovementGuard.EnsureAvailableAsync(conn, tx, i + 1, line.ItemUnitID, request.StoreID, issuedQty);
        }
      }

      // Both lists are indexed like request.Lines. transferCosts holds each line's rounded total
      // cost, and outIssueCosts holds the unit cost derived back from that total.
      var outIssueCosts = new List<decimal>(request.Lines.Count);
      var transferCosts = new List<decimal>(request.Lines.Count);
      foreach (var line in request.Lines)
      {
        // Quantities are costed as absolute values; the sign of line.Qty only chooses the branch
        // below.
        var qty = Math.Abs(line.Qty);
        decimal unitCost;
        decimal totalCost;
        if (line.Qty < 0m)
        {
          // Removals are costed by the costing service from existing stock, and only the rounded
          // total of that result is kept.
          var issue = await _costing.ComputeMovementIssueCostAsync(
            conn,
            tx,
            line.ItemUnitID,
            request.StoreID,
            qty,
            await ItemNameAsync(conn, tx, line.ItemUnitID));
          totalCost = (await InventoryCostingService.RoundToCurrencyAsync(conn, tx, line.ItemUnitID, request.StoreID, qty, issue)).TotalCost;
        }
        else
        {
          // Additions start from the cost supplied on the line, resolved by the costing service.
          // The total is rounded to 7 places first and then to the currency. Example: 3 ×
          // 2.3333333 = 6.9999999 before currency rounding.
          unitCost = await InventoryCostingService.ResolveReceiptUnitCostAsync(
            conn,
            tx,
            line.ItemUnitID,
            request.StoreID,
            line.Cost);
          totalCost = await InventoryCostingService.RoundAmountToCurrencyAsync(conn, tx, Math.Round(qty * unitCost, 7));
        }

        transferCosts.Add(totalCost);
        // The unit cost is rebuilt from the rounded total, so qty × unit cost matches the stored
        // total as closely as 7 places allow. Example: total 10 for qty 3 gives 3.3333333. A zero
        // quantity gives 0 instead of dividing by zero.
        outIssueCosts.Add(qty == 0m ? 0m : Math.Round(totalCost / qty, 7));
      }

      // The code is taken from a monthly sequence keyed by the adjustment date with prefix ST. The
      // number comes from a separate counter and is also used as DocNo on every movement.
      var adjustmentCode = await AppSequence.NextMonthlyCodeAsync(
        conn,
        tx,
        "ST",
        request.AdjustmentDate);
      var adjustmentNo = await AppSequence.NextLongAsync(conn, tx, "STNo");

      // EntryDocumentID starts as NULL and is filled in after the journal entry exists.
      // LAST_INSERT_ID returns the new header id.
      const string hdrSql = """
INSERT INTO StockAdjustmentHeader (
  Code, AdjustmentDate, StoreID, Notes, TotalQty, TotalCost,
  CreatedBy, FiscalYearID, EntryDocumentID, AdjustmentNo, CreatedAt, UpdatedAt, IsActive
)
VALUES (
  @code, @adjustmentDate, @storeId, @notes, @totalQty, @totalCost,
  @createdBy, @fiscalYearId, NULL, @adjustmentNo, NOW(), NOW(), 1
);
SELECT LAST_INSERT_ID();
""";

      await using (var cmd = new MySqlCommand(hdrSql, conn, tx))
      {
        cmd.Parameters.AddWithValue("@code", adjustmentCode);
        cmd.Parameters.AddWithValue("@adjustmentDate", request.AdjustmentDate);
        cmd.Parameters.AddWithValue("@storeId", request.StoreID);
        // Blank header notes are stored as an empty string, not NULL.
        cmd.Parameters.AddWithValue(
          "@notes",
          string.IsNullOrWhiteSpace(request.Notes) ? "" : request.Notes.Trim());
        // The total quantity adds absolute quantities, so +5 and -3 give 8, not 2. The total cost
        // adds the already rounded per-line totals.
        decimal totalQty = 0m; decimal totalCost = 0m;
        for (var i = 0; i < request.Lines.Count; i++) { totalQty += Math.Abs(request.Lines[i].Qty); totalCost += transferCosts[i]; }

        cmd.Parameters.AddWithValue("@totalQty", totalQty);
        cmd.Parameters.AddWithValue("@totalCost", totalCost);

        cmd.Parameters.AddWithValue("@createdBy", userId);
        cmd.Parameters.AddWithValue("@fiscalYearId", fiscalYearId);
        cmd.Parameters.AddWithValue("@adjustmentNo", adjustmentNo);
        var scalar = await cmd.ExecuteScalarAsync();
        var adjustmentId = Convert.ToInt32(scalar);

        var adjustmentEntries = new List<(int AccountID, decimal Debit, decimal Credit, string? Notes)>();

        for (var i = 0; i < request.Lines.Count; i++)
        {
          // The record copy carries the derived unit cost in place of the requested cost; the
          // request itself is left unchanged.
          var line = request.Lines[i] with { Cost = outIssueCosts[i] };

          // The item id is looked up per line and stored alongside the item unit on the adjustment
          // line.
          await using (var itemCmd = new MySqlCommand("SELECT ItemID FROM ItemUnit WHERE ID = @id", conn, tx))
          {
            itemCmd.Parameters.AddWithValue("@id", line.ItemUnitID);
            var itemId = Convert.ToInt32(await itemCmd.ExecuteScalarAsync());

            const string lineSql = """
INSERT INTO StockAdjustmentLine (
  StockAdjustmentHeaderID, ItemUnitID, ItemID, Qty, UnitCost, Notes
)
VALUES (
  @headerId, @itemUnitId, @itemId, @qty, @cost, @notes
);
""";

            await using (var lineCmd = new MySqlCommand(lineSql, conn, tx))
            {
              lineCmd.Parameters.AddWithValue("@headerId", adjustmentId);
              lineCmd.Parameters.AddWithValue("@itemUnitId", line.ItemUnitID);
              lineCmd.Parameters.AddWithValue("@itemId", itemId);
              lineCmd.Parameters.AddWithValue("@qty", line.Qty);
              lineCmd.Parameters.AddWithValue("@cost", line.Cost);
              // Blank line notes become NULL here but an empty string on the movement row.
              lineCmd.Parameters.AddWithValue(
                "@notes",
                string.IsNullOrWhiteSpace(line.Notes) ? DBNull.Value : line.Notes.Trim());
              await lineCmd.ExecuteNonQueryAsync();

              // The movement stores an absolute quantity, so direction is carried only by IsIn: 1
              // for zero or positive, 0 for negative.
              var isIn = line.Qty >= 0m ? 1 : 0;
              var qty = Math.Abs(line.Qty);
              var cost = line.Cost;
              var totalLineCost = transferCosts[i];

              const string applySql = """
INSERT INTO ItemMovement (
  ItemUnitID, StoreID, Qty, Cost, CurrencyID, TotalCost, IsIn, DocNo, DocRef,
  MovementDate, Notes, UserID, CenterID, StockAdjustmentHeaderID
)
VALUES (
  @itemUnitId, @storeId, @qty, @cost, @currencyId, @totalCost, @isIn, @docNo, @docId,
  @movementDate, @notes, @userId, @CenterID, @headerId
);
""";
              await using (var moveCmd = new MySqlCommand(applySql, conn, tx))
              {
                moveCmd.Parameters.AddWithValue("@itemUnitId", line.ItemUnitID);
                moveCmd.Parameters.AddWithValue("@storeId", request.StoreID);
                moveCmd.Parameters.AddWithValue("@qty", qty);
                moveCmd.Parameters.AddWithValue("@cost", cost);
                moveCmd.Parameters.AddWithValue("@currencyId", baseCurrencyId);
                moveCmd.Parameters.AddWithValue("@totalCost", totalLineCost);
                moveCmd.Parameters.AddWithValue("@isIn", isIn);
                moveCmd.Parameters.AddWithValue("@docNo", adjustmentNo);
                moveCmd.Parameters.AddWithValue("@docId", adjustmentId);
                moveCmd.Parameters.AddWithValue("@movementDate", request.AdjustmentDate);
                moveCmd.Parameters.AddWithValue(
                  "@notes",
                  string.IsNullOrWhiteSpace(line.Notes) ? "" : line.Notes.Trim());
                moveCmd.Parameters.AddWithValue("@userId", userId);
                moveCmd.Parameters.AddWithValue("@CenterID", (object?)request.CenterID ?? DBNull.Value);
                moveCmd.Parameters.AddWithValue("@headerId", adjustmentId);
                await moveCmd.ExecuteNonQueryAsync();

                // Each line adds one debit and one credit of the same amount, keeping the posting
                // balanced. Additions debit inventory and credit surplus. Removals debit shortage
                // and credit inventory. A zero-quantity line takes the else branch with a zero
                // amount.
                if (line.Qty > 0m)
                {
                  adjustmentEntries.Add((inventoryAccount, totalLineCost, 0m, "Transfer in " + line.Notes));
                  adjustmentEntries.Add((surplusAccount, 0m, totalLineCost, "Transfer out " + line.Notes));
                }
                else
                {
                  adjustmentEntries.Add((shortageAccount, totalLineCost, 0m, "Transfer out " + line.Notes));
                  adjustmentEntries.Add((inventoryAccount, 0m, totalLineCost, "Transfer in " + line.Notes));
                }
              }
            }
          }
        }

        // Every line adds two entries, so for any request that got this far the block runs.
        if (adjustmentEntries.Count > 0)
        {
          // Balance is checked before any journal row is written, so an imbalance throws and rolls
          // back everything above.
          JournalEntryValidationService.EnsurePostingBalanced(adjustmentEntries.Select(e => (e.Debit, e.Credit)));
          // JournalID comes from an application counter and is separate from the auto-increment id
          // returned by the insert.
          var journalId = await AppSequence.NextLongAsync(conn, tx, "JournalEntry");
          var entryCode = await AppSequence.NextMonthlyCodeAsync(conn, tx, "STR", request.AdjustmentDate);
          await using (var jeCmd = new MySqlCommand(
                         """
INSERT INTO JournalEntry (
  JournalID, EntryCode, EntryDate, SourceDocID, Notes, CreatedAt, FiscalYearID,
  CenterID, CurrencyID, UpdatedAt, UserID, ApprovedMaker, ReceiveBy, IsPosted
)
VALUES (
  @journalID, @entryCode, @entryDate, @docId, @notes, NOW(), @fiscalYearId,
  @CenterID, @currencyId, NOW(), @userId, @userId, @userId, 1
);
SELECT LAST_INSERT_ID();
""",
                         conn,
                         tx))
          {
            jeCmd.Parameters.AddWithValue("@journalID", journalId);
            jeCmd.Parameters.AddWithValue("@entryCode", entryCode);
            jeCmd.Parameters.AddWithValue("@entryDate", request.AdjustmentDate);
            jeCmd.Parameters.AddWithValue("@notes", "ST from " + adjustmentCode);
            jeCmd.Parameters.AddWithValue("@currencyId", baseCurrencyId);
            jeCmd.Parameters.AddWithValue("@CenterID", (object?)request.CenterID ?? DBNull.Value);
            jeCmd.Parameters.AddWithValue("@userId", userId);
            jeCmd.Parameters.AddWithValue("@fiscalYearId", fiscalYearId);
            jeCmd.Parameters.AddWithValue("@docId", adjustmentId);
            var entryId = Convert.ToInt32(await jeCmd.ExecuteScalarAsync());

            // This links the header to its journal entry, replacing the NULL written at insert
            // time.
            await using (var updCmd = new MySqlCommand(
                           "UPDATE StockAdjustmentHeader SET EntryDocumentID = @entryId WHERE ID = @headerId",
                           conn,
                           tx))
            {
              updCmd.Parameters.AddWithValue("@entryId", entryId);
              updCmd.Parameters.AddWithValue("@headerId", adjustmentId);
              await updCmd.ExecuteNonQueryAsync();

              // ItemNumber is 1-based and follows the order entries were added, two per adjustment
              // line.
              var jNo = 1;
              foreach (var e in adjustmentEntries)
              {
                await using var jeLineCmd = new MySqlCommand(
                  """
INSERT INTO JournalEntryLine (JournalEntryID, AccountID, Notes, CurrencyID, Debit, Credit, ItemNumber, CenterID)
VALUES (@journalEntryId, @accountId, @notes, @currencyId, @debit, @credit, @itemNo, @CenterID);
""",
                  conn,
                  tx);
                jeLineCmd.Parameters.AddWithValue("@journalEntryId", entryId);
                jeLineCmd.Parameters.AddWithValue("@accountId", e.AccountID);
                jeLineCmd.Parameters.AddWithValue("@notes", e.Notes);
                jeLineCmd.Parameters.AddWithValue("@currencyId", baseCurrencyId);
                jeLineCmd.Parameters.AddWithValue("@debit", e.Debit);
                jeLineCmd.Parameters.AddWithValue("@credit", e.Credit);
                jeLineCmd.Parameters.AddWithValue("@itemNo", jNo++);
                jeLineCmd.Parameters.AddWithValue("@CenterID", (object?)request.CenterID ?? DBNull.Value);
                await jeLineCmd.ExecuteNonQueryAsync();
              }
            }
          }
        }

        // The commit comes only after the header, lines, movements and journal rows are all
        // written.
        await tx.CommitAsync();
        return true;
      }
    }
    catch
    {
      // The rollback runs before rethrowing, and the bare throw keeps the original exception and
      // stack trace.
      await tx.RollbackAsync();
      throw;
    }
  }
}
