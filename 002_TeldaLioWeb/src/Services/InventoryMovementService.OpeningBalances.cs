/*
 * Posts an opening stock balance for one store as a single database transaction and returns the
 * new inventory header id. It validates the request lines, rounds each line's value to the
 * currency, and writes one inventory header with an item row and a stock-in movement per line. It
 * then writes an accounting document whose two lines debit the inventory account and credit the
 * payable account for the same total, and links the header to it. Every step runs on one
 * connection and transaction, so any failure rolls back all of the writes.
 */
using System.Linq;
using MySqlConnector;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed partial class InventoryMovementService
{
    /// <summary>
    /// Returns the id of the inserted inventory header; userId is stored as the creator on the
    /// header, movements and accounting detail.
    /// </summary>
    public async Task<int> PostOpeningBalancesAsync(StockOpeningRequest request, int userId)
    {
        // A null or empty line list is rejected before any connection is opened.
        if (request.Lines == null || request.Lines.Count == 0)
        {
            throw new InvalidOperationException("خطوط حواله درست از فاکتور‌های تایید شده خرید خالی است");
        }

        // Every lookup, lock and insert below shares this connection and transaction, so the
        // posted rows are committed together or not at all.
        await using var cn = _db.CreateConnection();
        await cn.OpenAsync();
        await using var tx = await cn.BeginTransactionAsync();
        try
        {
            var baseCurrencyId = await GetBaseCurrencyIdAsync(cn, tx);
            var fiscalYearId = await GetFiscalYearIdAsync(cn, tx, request.OpeningDate);
            // The two rule codes resolve the ledger accounts used as the debit and credit sides of
            // the journal entry built further down.
            var valuationAccountId = await GetRuleAccountAsync(cn, tx, "PURCHASE_RECEIPT_INVENTORY");
            var paymentAccountId = await GetRuleAccountAsync(cn, tx, "PURCHASE_RECEIPT_PAYABLE");
            await StockMovementGuard.EnsureStoreAsync(cn, tx, request.StoreID);
            // Items are locked for all lines before the per-line checks run. Lines are then
            // checked one at a time and numbered from 1, not 0.
            await StockMovementGuard.LockItemsAsync(cn, tx, request.Lines.Select(l => l.ItemUnitID));
            for (int i = 0; i < request.Lines.Count; i++)
            {
                var line = request.Lines[i];
                await StockMovementGuard.EnsureLineAsync(cn, tx, i + 1, line.ItemUnitID, line.Qty, line.Cost, false);
            }

            // The document code comes from a monthly sequence keyed by the prefix and the opening
            // date. The voucher id is shared by the header and every movement row.
            var code = await AppSequence.NextMonthlyCodeAsync(cn, tx, "STO", request.OpeningDate);
            var voucherId = await AppSequence.NextLongAsync(cn, tx, "acct.voucher_id");
            // Each line's value is rounded here once, and the same rounded figure feeds the header
            // total, the movement amount and the journal total, so all three agree.
            var baseAmounts = new List<decimal>();
            foreach (var line in request.Lines)
            {
                baseAmounts.Add(await InventoryCostingService.RoundAmountToCurrencyAsync(cn, tx, line.Qty * line.Cost));
            }

            // The quantity total uses the raw line quantities, while the cost total sums the
            // rounded amounts rather than the unrounded Qty times Cost.
            var totalQty = request.Lines.Sum(l => l.Qty);
            var totalCost = baseAmounts.Sum();
            // Blank notes fall back to a fixed label followed by the opening date as yyyy/MM/dd;
            // other notes are trimmed.
            var notes = string.IsNullOrWhiteSpace(request.Notes)
                ? "حواله افتتاحیه موجودی " + request.OpeningDate.ToString("yyyy/MM/dd")
                : request.Notes.Trim();

            // The insert and SELECT LAST_INSERT_ID run as one batch, so ExecuteScalar returns the
            // new auto-increment header id.
            await using var headerCmd = new MySqlCommand(@"
INSERT INTO inv.ii_header
 (IAHCode, IAHType, IAHDate, IAHV_ID, IAHStoreID, IAHNotes, IAHTotalQty, IAHSumAmount, IAHISActive,
  IAHCreateByUserID, IAHUpdateByUserID, IAHCreateDate, IAHUpdateDate, IAHFiscalYearID, IAHOrigenType, IAHNeedCorrection)
VALUES
 (@no, 'OPEN', @date, @v, @store, @desc, @totalQty, @amount, 1,
  @createUserId, NULL, NOW(), NULL, @fy, 'OPEN', 0);
SELECT CAST(LAST_INSERT_ID() AS SIGNED);", cn, tx);
            headerCmd.Parameters.AddWithValue("@no", code);
            headerCmd.Parameters.AddWithValue("@date", request.OpeningDate);
            headerCmd.Parameters.AddWithValue("@store", request.StoreID);
            headerCmd.Parameters.AddWithValue("@desc", notes);
            headerCmd.Parameters.AddWithValue("@totalQty", totalQty);
            headerCmd.Parameters.AddWithValue("@amount", totalCost);
            headerCmd.Parameters.AddWithValue("@createUserId", userId);
            headerCmd.Parameters.AddWithValue("@fy", fiscalYearId);
            headerCmd.Parameters.AddWithValue("@v", voucherId);
            // This header id becomes the parent of the item rows, the TranID of the movements, the
            // source_id of the accounting detail and the method's return value.
            var invoiceItemId = Convert.ToInt32(await headerCmd.ExecuteScalarAsync());

            // Accumulates the same rounded amounts as totalCost; it sets both journal sides.
            var postedCost = 0m;
            for (int i = 0; i < request.Lines.Count; i++)
            {
                var line = request.Lines[i];
                var baseAmount = baseAmounts[i];
                // Zero quantity falls back to the entered cost to avoid dividing by zero.
                // Otherwise, a base amount of 10.00 over quantity 3 gives 3.3333333, rounded to 7
                // decimals.
                var unitPrice = line.Qty == 0 ? line.Cost : Math.Round(baseAmount / line.Qty, 7);

                // Resolves the item id behind the line's item unit, because the invoice row stores
                // both ids.
                await using var itemCmd = new MySqlCommand(@"
SELECT ITEM_ID
FROM com.t_itemunit
WHERE ItemUnitID=@id;", cn, tx);
                itemCmd.Parameters.AddWithValue("@id", line.ItemUnitID);
                var itemId = Convert.ToInt32(await itemCmd.ExecuteScalarAsync());

                // Each line is recorded as an entry (IsEntry 1) with empty notes and a NULL auth
                // code.
                await using var itemInvoiceCmd = new MySqlCommand(@"
INSERT INTO inv.ii_item_invoice
 (IAH_ID, OItem_ID, Item_ID, uQty, Price, IsEntry, Notes, AuthCode)
VALUES
 (@headerId,@item,@itemId,@qty,@cost,1,'',@authCode);", cn, tx);
                itemInvoiceCmd.Parameters.AddWithValue("@headerId", invoiceItemId);
                itemInvoiceCmd.Parameters.AddWithValue("@item", line.ItemUnitID);
                itemInvoiceCmd.Parameters.AddWithValue("@itemId", itemId);
                itemInvoiceCmd.Parameters.AddWithValue("@qty", line.Qty);
                itemInvoiceCmd.Parameters.AddWithValue("@cost", unitPrice);
                itemInvoiceCmd.Parameters.AddWithValue("@authCode", DBNull.Value);
                await itemInvoiceCmd.ExecuteNonQueryAsync();

                // Opening stock is a pure receipt: qInput carries the quantity and qOutput is 0.
                // Amount is the rounded base amount, which can differ slightly from qty times the
                // rounded unit price.
                await using var itemMovementCmd = new MySqlCommand(@"
INSERT INTO inv.im_item_movement
 (TranType, TranID, VoucherID, ItemUnitID, StoreID, DateH, qOutput, qInput, Price, Amount, CurrencyID, Notes, CreatedBy, CostCenterID)
VALUES
 ('ii-item-invoice', @headerId, @v, @item, @store, @date, 0, @qty, @cost, @amount, @currencyId, @desc, @u, @cc);", cn, tx);
                itemMovementCmd.Parameters.AddWithValue("@item", line.ItemUnitID);
                itemMovementCmd.Parameters.AddWithValue("@store", request.StoreID);
                itemMovementCmd.Parameters.AddWithValue("@qty", line.Qty);
                itemMovementCmd.Parameters.AddWithValue("@cost", unitPrice);
                itemMovementCmd.Parameters.AddWithValue("@currencyId", baseCurrencyId);
                itemMovementCmd.Parameters.AddWithValue("@amount", baseAmount);
                itemMovementCmd.Parameters.AddWithValue("@v", voucherId);
                itemMovementCmd.Parameters.AddWithValue("@headerId", invoiceItemId);
                itemMovementCmd.Parameters.AddWithValue("@date", request.OpeningDate);
                itemMovementCmd.Parameters.AddWithValue("@desc", "Opening stock - " + notes);
                itemMovementCmd.Parameters.AddWithValue("@u", userId);
                // A missing cost center is sent as DBNull so the column is stored as NULL; the
                // same pattern is used on the accounting rows.
                itemMovementCmd.Parameters.AddWithValue("@cc", (object?)request.CenterID ?? DBNull.Value);
                await itemMovementCmd.ExecuteNonQueryAsync();

                postedCost += baseAmount;
            }

            // A two-line entry: debit the inventory valuation account and credit the payable
            // account, both for postedCost.
            var lines = new List<(int LedgerId, decimal Debit, decimal Credit, string Description)>
            {
                (valuationAccountId, postedCost, 0m, "Ω«∆œ«œ " + code),
                (paymentAccountId, 0m, postedCost, "Ω«∆œ«œ " + code)
            };
            // The balance check runs before any accounting row is written; if it throws, the catch
            // below rolls back the header and movements.
            JournalEntryValidationService.EnsurePostingBalanced(lines.Select(l => (l.Debit, l.Credit)));
            var detailId = await AppSequence.NextLongAsync(cn, tx, "acct.detail_id");
            var postGroup = await AppSequence.NextMonthlyCodeAsync(cn, tx, "STOOP", request.OpeningDate);

            // Both currency columns get the base currency with exchange rate 1. The returned
            // LAST_INSERT_ID is the row's auto-increment key, separate from the detail_id taken
            // from the sequence.
            await using (var detailCmd = new MySqlCommand(@"
INSERT INTO acct.acc_document_detail
 (detail_id, document_type, effective_date, fiscal_year_id, status, description, source_type, source_id, currency_id, base_currency_id, pre_amount, pre_amount_type, pre_amount_base, exchange_rate, post_group, post_sign, is_manual_detail, open_sign, isdeleted, created_at, created_by, updated_at, updated_by, print_count, cost_center_id)
VALUES
 (@d,'OI',@date,@fy,1,@desc,'inv.StockOpening',@headerId,@c,@c,NULL,0,0,1,@pg,1,0,0,0,NOW(),@u,NULL,NULL,0,@cc);
SELECT CAST(LAST_INSERT_ID() AS SIGNED);", cn, tx))
            {
                detailCmd.Parameters.AddWithValue("@d", detailId);
                detailCmd.Parameters.AddWithValue("@pg", postGroup);
                detailCmd.Parameters.AddWithValue("@date", request.OpeningDate);
                detailCmd.Parameters.AddWithValue("@desc", "Ω«∆œ«œ «›ΓÕ«  œ—" + code);
                detailCmd.Parameters.AddWithValue("@c", baseCurrencyId);
                detailCmd.Parameters.AddWithValue("@cc", (object?)request.CenterID ?? DBNull.Value);
                detailCmd.Parameters.AddWithValue("@u", userId);
                detailCmd.Parameters.AddWithValue("@fy", fiscalYearId);
                detailCmd.Parameters.AddWithValue("@headerId", invoiceItemId);
                var documentId = Convert.ToInt32(await detailCmd.ExecuteScalarAsync());

                // Links the inventory header back to the accounting row through that
                // auto-increment key, not through detail_id.
                await using var linkCmd = new MySqlCommand(@"
UPDATE inv.ii_header
SET IAHAccDocumentID=@detailRowId
WHERE IAH_ID=@headerId;", cn, tx);
                linkCmd.Parameters.AddWithValue("@detailRowId", documentId);
                linkCmd.Parameters.AddWithValue("@headerId", invoiceItemId);
                await linkCmd.ExecuteNonQueryAsync();

                // Journal line numbers start at 1 and follow the order of the lines list.
                var lineNo = 1;
                foreach (var jl in lines)
                {
                    // The signed amount is computed in SQL as debit minus credit, so the debit
                    // line stores +postedCost and the credit line stores -postedCost.
                    await using var lineCmd = new MySqlCommand(@"
INSERT INTO acct.acc_document_line
 (document_id, line_no, account_id, description, currency_id, base_currency_id, debit, credit, exchange_rate, amount_in_currency, amount_in_base_currency, cost_center_id, created_at)
VALUES
 (@docId, @no, @acc, @desc, @c, @c, @debit, @credit, 1, @debit - @credit, @debit - @credit, @cc, NOW());", cn, tx);
                    lineCmd.Parameters.AddWithValue("@docId", documentId);
                    lineCmd.Parameters.AddWithValue("@acc", jl.LedgerId);
                    lineCmd.Parameters.AddWithValue("@desc", jl.Description);
                    lineCmd.Parameters.AddWithValue("@c", baseCurrencyId);
                    lineCmd.Parameters.AddWithValue("@debit", jl.Debit);
                    lineCmd.Parameters.AddWithValue("@credit", jl.Credit);
                    lineCmd.Parameters.AddWithValue("@no", lineNo++);
                    lineCmd.Parameters.AddWithValue("@cc", (object?)request.CenterID ?? DBNull.Value);
                    await lineCmd.ExecuteNonQueryAsync();
                }

                // The commit comes only after the header, items, movements, accounting detail,
                // link and journal lines are all written.
                await tx.CommitAsync();
                return invoiceItemId;
            }
        }
        catch
        {
            // Any exception rolls back all of the writes on this transaction and is rethrown
            // unchanged to the caller.
            await tx.RollbackAsync();
            throw;
        }
    }
}
