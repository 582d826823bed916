/*
 * Records a stock write-off as a single database transaction. It validates the request, checks and
 * prices each line, and writes a posted header with its item rows and outgoing stock movements. It
 * then writes a posted journal, checked for balance, and links it back to that header. Every read
 * and write shares one connection and transaction, so a failure at any step undoes the sequences,
 * rows and journal together. Unit costs sent by the caller are replaced by costs from the costing
 * service before any total or amount is computed.
 */
using System.Data;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class InventoryMovementService
{
    /// <summary>
    /// Returns the id of the new header row. userId is stored as creator on the header, every
    /// movement and the journal.
    /// </summary>
    public async Task<int> CreateDestructionAsync(StockDestructionRequest request, int userId)
    {
        // Both checks run before a connection is opened, so an empty or null line list, or a blank
        // reason, throws without touching the database.
        if (request.Lines == null || request.Lines.Count == 0)
            throw new InvalidOperationException("آیتم کنترل/کسری حداقل یک سطر لازم دارد.");
        if (string.IsNullOrWhiteSpace(request.Reason))
            throw new InvalidOperationException("علت عدم مصرف/کسری الزامی است.");
        await using var con = _db.CreateConnection();
        await con.OpenAsync();
        await using var tx = await con.BeginTransactionAsync();
        // Any exception in this block rolls the transaction back and is rethrown to the caller.
        try
        {
            // These lookups run once up front. Base currency goes on movements and journal rows,
            // and fiscal year on header and journal. The two rule accounts supply the debit and
            // credit side of every journal pair.
            var baseCurrency = await GetBaseCurrencyIdAsync(con, tx);
            var fiscalYearId = await GetFiscalYearIdAsync(con, tx, request.DestructionDate);
            var shortageAccount = await GetRuleAccountAsync(con, tx, "INV_WRITE_OFF_SHORTAGE");
            var surplusAccount = await GetRuleAccountAsync(con, tx, "INV_WRITE_OFF_SURPLUS");
            await StockMovementGuard.EnsureStoreAsync(con, tx, request.StoreID);
            // The guard gets one item unit id per line, duplicates included, inside the same
            // transaction and before any per-line check.
            await StockMovementGuard.LockItemsAsync(con, tx, request.Lines.Select(l => l.ItemUnitID));
            for (var i = 0; i < request.Lines.Count; i++)
            {
                var l = request.Lines[i];
                await StockMovementGuard.EnsureLineAsync(con, tx, i + 1, l.ItemUnitID, l.Qty, l.Cost, allowNegativeQty: false);
                // Availability is checked against the running total for the same item unit up to
                // this line, not the line alone. Lines of 3 and 4 for one unit ask for 3, then 7.
                await StockMovementGuard.EnsureAvailableAsync(con, tx, i + 1, l.ItemUnitID, request.StoreID,
                    request.Lines.Take(i + 1).Where(x => x.ItemUnitID == l.ItemUnitID).Sum(x => x.Qty));
            }
            var priced = new List<StockDestructionLine>(request.Lines.Count);
            foreach (var line in request.Lines)
            {
                var itemName = await ItemNameAsync(con, tx, line.ItemUnitID);
                // Each line's unit cost comes from the costing service for this store and
                // quantity, inside the transaction. The item name is fetched only to pass along to
                // it.
                var cost = await _costing.ComputeMovementIssueCostAsync(
                    con,
                    tx,
                    line.ItemUnitID,
                    request.StoreID,
                    line.Qty,
                    itemName);
                priced.Add(line with { Cost = cost.UnitCost });
            }
            // The request is rebuilt with the priced lines, so totals, item rows, movements and
            // journal amounts all use the computed costs.
            request = request with { Lines = priced };
            // The document code and the beli_pad number are drawn inside the transaction, so a
            // rollback also discards them here.
            var code = await AppSequence.NextMonthlyCodeAsync(con, tx, "SD", request.DestructionDate);
            var beliPad = await AppSequence.NextLongAsync(con, tx, "beli_pad");
            var totalQty = request.Lines.Sum(l => l.Qty);
            var totalCost = request.Lines.Sum(l => l.Qty * l.Cost);
            var reason = request.Reason.Trim();
            // When no notes are given, the trimmed reason is stored as the header notes.
            var notes = string.IsNullOrWhiteSpace(request.Notes) ? reason : request.Notes.Trim();
            await using var cmd = new MySqlCommand(@"INSERT INTO `stock_destructions`(code,destruction_date,store_id,notes,total_items_qty,total_cost_amount,status,created_by,fiscal_year_id,beli_pad)
VALUES(@code,@d,@store,@n,@q,@c,'POSTED',@uid,@fy,@bp); SELECT LAST_INSERT_ID();", con, tx);
            cmd.Parameters.AddWithValue("@code", code);
            cmd.Parameters.AddWithValue("@d", request.DestructionDate);
            cmd.Parameters.AddWithValue("@store", request.StoreID);
            cmd.Parameters.AddWithValue("@n", notes);
            cmd.Parameters.AddWithValue("@q", totalQty);
            cmd.Parameters.AddWithValue("@c", totalCost);
            cmd.Parameters.AddWithValue("@uid", userId);
            cmd.Parameters.AddWithValue("@fy", fiscalYearId);
            cmd.Parameters.AddWithValue("@bp", beliPad);
            // The insert and SELECT LAST_INSERT_ID() run as one command, so the scalar is the new
            // header id.
            var destructionId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            var journalLines = new List<(int, decimal, decimal, string)>();
            foreach (var line in request.Lines)
            {
                await using var unitCmd = new MySqlCommand("SELECT item_id FROM item_units WHERE id=@iu;", con, tx);
                unitCmd.Parameters.AddWithValue("@iu", line.ItemUnitID);
                // The item id is read from the unit row for each line and stored alongside the
                // unit id on the detail row.
                var itemId = Convert.ToInt32(await unitCmd.ExecuteScalarAsync());
                await using var ins = new MySqlCommand(@"INSERT INTO `stock_destruction_items`(destruction_id,item_unit_id,item_id,qty,cost,notes) VALUES(@h,@i,@item,@q,@c,@n);", con, tx);
                ins.Parameters.AddWithValue("@h", destructionId);
                ins.Parameters.AddWithValue("@i", line.ItemUnitID);
                ins.Parameters.AddWithValue("@item", itemId);
                ins.Parameters.AddWithValue("@q", line.Qty);
                ins.Parameters.AddWithValue("@c", line.Cost);
                // Blank line notes are stored as NULL, not as an empty string.
                ins.Parameters.AddWithValue("@n", string.IsNullOrWhiteSpace(line.Notes) ? DBNull.Value : line.Notes.Trim());
                await ins.ExecuteNonQueryAsync();
                var amount = line.Qty * line.Cost;
                var lineNote = string.IsNullOrWhiteSpace(line.Notes) ? reason : line.Notes.Trim();
                // Each line becomes one outgoing movement, with qty in qty_out and tagged
                // STOCK_DESTRUCTION with the header id as source. Its note falls back to the
                // reason like the header's.
                await using var mov = new MySqlCommand(@"INSERT INTO item_movements(item_unit_id,store_id,movement_date,qty_out,cost,amount,base_currency_id,beli_pad,source_type,source_id,note,center_id,created_by)
VALUES(@i,@s,@d,@q,@c,@a,@bc,@bp,'STOCK_DESTRUCTION',@doc,@note,@center,@uid)", con, tx);
                mov.Parameters.AddWithValue("@i", line.ItemUnitID);
                mov.Parameters.AddWithValue("@s", request.StoreID);
                mov.Parameters.AddWithValue("@q", line.Qty);
                mov.Parameters.AddWithValue("@c", line.Cost);
                mov.Parameters.AddWithValue("@bc", baseCurrency);
                mov.Parameters.AddWithValue("@a", amount);
                mov.Parameters.AddWithValue("@bp", beliPad);
                mov.Parameters.AddWithValue("@doc", destructionId);
                mov.Parameters.AddWithValue("@d", request.DestructionDate);
                mov.Parameters.AddWithValue("@note", $"کسری/عدم مصرف: {lineNote}");
                mov.Parameters.AddWithValue("@uid", userId);
                mov.Parameters.AddWithValue("@center", request.CenterID ?? (object)DBNull.Value);
                await mov.ExecuteNonQueryAsync();
                // Each line adds a pair: its amount as debit on the shortage account and as credit
                // on the surplus account. Two lines give four journal rows.
                journalLines.Add((shortageAccount, amount, 0m, $"کنترل موجودی/کسری {lineNote}"));
                journalLines.Add((surplusAccount, 0m, amount, $"کنترل موجودی/کسری {code}"));
            }
            // Because every pair debits and credits the same amount, the totals match. The check
            // runs before any journal row is written.
            JournalEntryValidationService.EnsurePostingBalanced(journalLines.Select(l => (l.Item2, l.Item3)));
            var journalBeli = await AppSequence.NextLongAsync(con, tx, "journal_beli_pad");
            var jnum = await AppSequence.NextMonthlyCodeAsync(con, tx, "CK", request.DestructionDate);
            await using var j = new MySqlCommand(@"INSERT INTO journals(beli_pad,journal_number,journal_date,status,note,created_by,source_type,source_id,fiscal_year_id,center_id,base_currency_id)
VALUES(@bp,@jn,@d,'POSTED',@note,@uid,'STOCK_DESTRUCTION',@id,@fy,@center,@bc); SELECT LAST_INSERT_ID();", con, tx);
            j.Parameters.AddWithValue("@bp", journalBeli);
            j.Parameters.AddWithValue("@jn", jnum);
            j.Parameters.AddWithValue("@d", request.DestructionDate);
            j.Parameters.AddWithValue("@note", $"کنترل موجودی/کسری {reason} - ثبت سند {code}");
            j.Parameters.AddWithValue("@bc", baseCurrency);
            j.Parameters.AddWithValue("@center", request.CenterID ?? (object)DBNull.Value);
            j.Parameters.AddWithValue("@uid", userId);
            j.Parameters.AddWithValue("@fy", fiscalYearId);
            j.Parameters.AddWithValue("@id", destructionId);
            var journalId = Convert.ToInt32(await j.ExecuteScalarAsync());
            // The journal id is written back to the header only after the journal exists, since
            // the header had to be inserted first to give the journal its source id.
            await using var link = new MySqlCommand("UPDATE `stock_destructions` SET journal_id=@jid WHERE id=@id;", con, tx);
            link.Parameters.AddWithValue("@jid", journalId);
            link.Parameters.AddWithValue("@id", destructionId);
            await link.ExecuteNonQueryAsync();
            // Row numbers start at 1 and follow the order pairs were added, so each debit row
            // comes just before its credit row.
            var n = 1;
            foreach (var line in journalLines)
            {
                await using var d = new MySqlCommand(@"INSERT INTO `journal_lines`(journal_id,row_no,account_id,description,debit,credit,center_id,base_currency_id) VALUES(@jid,@row,@aid,@desc,@dr,@cr,@center,@bc);", con, tx);
                d.Parameters.AddWithValue("@jid", journalId);
                d.Parameters.AddWithValue("@aid", line.Item1);
                d.Parameters.AddWithValue("@desc", line.Item4);
                d.Parameters.AddWithValue("@bc", baseCurrency);
                d.Parameters.AddWithValue("@dr", line.Item2);
                d.Parameters.AddWithValue("@cr", line.Item3);
                d.Parameters.AddWithValue("@row", n++);
                d.Parameters.AddWithValue("@center", request.CenterID ?? (object)DBNull.Value);
                await d.ExecuteNonQueryAsync();
            }
            // Nothing is visible to other connections until this commit, which happens only after
            // every insert above succeeds.
            await tx.CommitAsync();
            return destructionId;
        }
        catch { await tx.RollbackAsync(); throw; }
    }
}
