/*
 * Works out the cost of stock issued for an item unit from a store, and supplies supporting
 * figures for batch pickers and receipts. ComputeIssueCostAsync sends batch-tracked items either
 * to manual batch selection or to automatic earliest-expiry selection built on
 * GetFefoSuggestionsAsync. Other items go to the costing method returned by
 * InventoryCostingPolicyService: weighted average, last purchase price, or by default a FIFO
 * replay over receipt layers. Each path returns an IssueCostResult with a unit cost and total
 * rounded to 7 places, plus the consumed portions. RoundToCurrencyAsync can then round that total
 * to the base currency's decimal places. Every method that takes a connection and transaction runs
 * its queries on them, while GetFefoSuggestionsForApiAsync opens its own connection.
 */
using System.Data;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Selects FEFO batch candidates, resolves issue cost by costing method,
/// and rounds totals to system.currency.decimals.
/// </summary>
public sealed class InventoryCostingService
{
    /// <summary>
    /// Opens a fresh connection for callers that have none, as GetFefoSuggestionsForApiAsync does.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Supplies the configured cost method that ComputeLayerIssueCostAsync switches on.
    /// </summary>
    private readonly InventoryCostingPolicyService _costingPolicy;

    public InventoryCostingService(MelroliaConnectionFactory db, InventoryCostingPolicyService costingPolicy)
    {
        _db = db;
        _costingPolicy = costingPolicy;
    }

    /// <summary>
    /// Standalone entry point for a batch picker: it opens its own connection, runs without a
    /// transaction, and reads the warning window from settings instead of taking it from the
    /// caller.
    /// </summary>
    public async Task<List<BatchSuggestionDto>> GetFefoSuggestionsForApiAsync(int itemUnitId, int storeId, decimal neededQty)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The warning window is read on the same connection before the suggestion query, so both
        // reads use one open connection.
        var expiryWarningDays = await GetExpiryWarningDaysAsync(conn, tx: null);
        return await GetFefoSuggestionsAsync(conn, tx: null, itemUnitId, storeId, neededQty, expiryWarningDays);
    }

    /// <summary>
    /// Lists every batch of the item unit in the store that has a positive balance, in the order
    /// they should be consumed, and flags each batch's expiry state;
    /// ComputeFefoAutoSelectionCostAsync consumes this list in order. All candidates are returned
    /// whatever neededQty is.
    /// </summary>
    public async Task<List<BatchSuggestionDto>> GetFefoSuggestionsAsync(
        MySqlConnection conn, MySqlTransaction? tx, int itemUnitId, int storeId,
        decimal neededQty, int expiryWarningDays)
    {
        // Expiry flags are computed against the local machine date, taken once so every row is
        // judged against the same day.
        var today = DateOnly.FromDateTime(DateTime.Now.Date);
        var result = new List<BatchSuggestionDto>();

        // Batches marked IsBatchOnly whose expiry date has passed are dropped here, while other
        // expired batches still appear and are flagged below. Dated batches come first by
        // ascending expiry, undated ones last, and BatchID breaks ties so the order is stable.
        const string sql = @"
            SELECT b.BatchID, b.BatchNo, b.ExpiryDate,
                   s.QtyBalance AS AvailableQty,
                   b.CostPerUnit AS UnitCost
            FROM daiu_item_batch s
            INNER JOIN daiu_batch b ON b.BatchID = s.BatchID
            WHERE s.ItemUnitID = @itemUnitId
              AND s.StoreID = @storeId
              AND s.QtyBalance > 0
              AND (b.IsBatchOnly = 0
                   OR b.ExpiryDate IS NULL
                   OR b.ExpiryDate >= CURDATE())
            ORDER BY CASE WHEN b.ExpiryDate IS NULL THEN 1 ELSE 0 END,
                     b.ExpiryDate ASC,
                     b.BatchID ASC";

        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@itemUnitId", itemUnitId);
        cmd.Parameters.AddWithValue("@storeId", storeId);

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var expiryRaw = DbRows.Date(reader, "ExpiryDate");
            // A null expiry leaves both flags false and daysUntilExpiry null, so undated batches
            // are never expired or near-expiry.
            DateOnly? expiryDate = expiryRaw.HasValue ? DateOnly.FromDateTime(expiryRaw.Value) : null;
            // strictly past today => expired; within expiryWarningDays window => near-expired
            var isExpired = expiryDate.HasValue && expiryDate.Value < today;
            // Example with a 30-day window: expiry 5 days after today gives 5 and near-expiry
            // true; expiry yesterday gives -1 and expired true. A batch expiring today gives 0,
            // which counts as near-expiry and not expired.
            int? daysUntilExpiry = expiryDate.HasValue ? expiryDate.Value.DayNumber - today.DayNumber : null;
            var isNearExpiry = !isExpired && daysUntilExpiry.HasValue && daysUntilExpiry.Value <= expiryWarningDays;

            // An empty batch number is stored as null, so callers can fall back to a generated
            // label such as BATCH-{id}.
            result.Add(new BatchSuggestionDto(
                DbRows.Int(reader, "BatchID"),
                DbRows.Text(reader, "BatchNo") is { Length: > 0 } bn ? bn : null,
                expiryDate,
                DbRows.Decimal(reader, "AvailableQty"),
                DbRows.Decimal(reader, "UnitCost"),
                isExpired,
                isNearExpiry,
                daysUntilExpiry));
        }
        return result;
    }

    /// <summary>
    /// Single entry point for invoice line costing; the batch and expiry flags are used only when
    /// isBatchTracked is true.
    /// </summary>
    public async Task<IssueCostResult> ComputeIssueCostAsync(
        MySqlConnection conn, MySqlTransaction tx,
        int itemUnitId, int storeId, decimal qty,
        bool isBatchTracked,
        string itemName,
        IReadOnlyList<InvoiceLineBatchInput>? requestedBatches,
        bool autoSelectFefo,
        bool allowManualOverride,
        bool blockExpiredSale,
        int expiryWarningDays)
    {
        if (isBatchTracked)
        {
            return await ComputeBatchIssueCostAsync(
                conn, tx, itemUnitId, storeId, qty,
                requestedBatches, autoSelectFefo, allowManualOverride,
                blockExpiredSale, expiryWarningDays, itemName);
        }

        // Items that are not batch tracked ignore requestedBatches and the expiry settings
        // entirely.
        return await ComputeLayerIssueCostAsync(conn, tx, itemUnitId, storeId, qty, itemName);
    }

    /// <summary>
    /// The cost method is read inside the caller's transaction. Any value other than the
    /// weighted-average and last-purchase constants, including an unrecognised one, falls through
    /// to FIFO.
    /// </summary>
    private async Task<IssueCostResult> ComputeLayerIssueCostAsync(
        MySqlConnection conn, MySqlTransaction? tx,
        int itemUnitId, int storeId, decimal qty, string itemName)
    {
        var costMethod = await _costingPolicy.GetCostMethodAsync(conn, tx);
        return costMethod switch
        {
            InventoryCostingPolicyService.WeightedAverage =>
                await ComputeWeightedAverageCostAsync(conn, tx, itemUnitId, storeId, qty),
            InventoryCostingPolicyService.LastPurchasePrice =>
                await ComputeLastPurchasePriceCostAsync(conn, tx, itemUnitId, storeId, qty, itemName),
            _ =>
                await ComputeFifoCostAsync(conn, tx, itemUnitId, storeId, qty)
        };
    }

    /// <summary>
    /// Replays FIFO without storing per-layer balances: it sums quantity already consumed, treats
    /// it as drawn from the oldest receipt layers first, and takes the new quantity from what is
    /// left.
    /// </summary>
    private async Task<IssueCostResult> ComputeFifoCostAsync(
        MySqlConnection conn, MySqlTransaction? tx,
        int itemUnitId, int storeId, decimal qty)
    {
        // Sum of all historical ItemMovement consumption allocations for FIFO replay
        const string totalsSql = @"
            SELECT COALESCE(SUM(x.ConsumedQty), 0) AS TotalConsumed
            FROM daiu_inventory_movement mv
            INNER JOIN daiu_inventory_movement_line x ON x.MovementID = mv.MovementID
            WHERE mv.ItemUnitID = @itemUnitId
              AND mv.StoreID = @storeId
              AND mv.MovementType = 'ItemMovement'
              AND mv.DocNo = '__ISSUE_COSTING__'";

        await using var totalsCmd = new MySqlCommand(totalsSql, conn, tx);
        totalsCmd.Parameters.AddWithValue("@itemUnitId", itemUnitId);
        totalsCmd.Parameters.AddWithValue("@storeId", storeId);
        var totalConsumedObj = await totalsCmd.ExecuteScalarAsync();
        // A null scalar becomes 0, so an item with no recorded consumption starts at the first
        // receipt layer.
        var consumedSoFar = Convert.ToDecimal(totalConsumedObj ?? 0m);

        // The running total gives each receipt line's cumulative quantity in date then MovementID
        // order, so the oldest layer's CumulativeQty equals its own Qty.
        const string layersSql = @"
            SELECT x.MovementLineID, x.Qty, x.UnitCost, x.ExpiryDate,
                   SUM(x.Qty) OVER (ORDER BY mv.Date ASC, x.MovementID ASC
                                    ROWS BETWEEN UNBOUNDED PRECEDING AND CURRENT ROW) AS CumulativeQty
            FROM daiu_inventory_movement_line_batch x
            INNER JOIN daiu_inventory_movement mv ON mv.MovementID = x.MovementID
            WHERE mv.ItemUnitID = @itemUnitId
              AND mv.StoreID = @storeId
              AND mv.MovementType = 'ReceiptPosting'
            ORDER BY mv.Date ASC, x.MovementID ASC";

        await using var layersCmd = new MySqlCommand(layersSql, conn, tx);
        layersCmd.Parameters.AddWithValue("@itemUnitId", itemUnitId);
        layersCmd.Parameters.AddWithValue("@storeId", storeId);

        var consumed = new List<ConsumedLayerDto>();
        var remaining = qty;
        decimal weightedCostSum = 0m;

        await using (var reader = await layersCmd.ExecuteReaderAsync())
        {
            // Reading stops as soon as the quantity is covered, so later layers are never fetched.
            while (remaining > 0m && await reader.ReadAsync())
            {
                var cumulativeQty = DbRows.Decimal(reader, "CumulativeQty");
                var layerQty = DbRows.Decimal(reader, "Qty");
                var unitCost = DbRows.Decimal(reader, "UnitCost");

                // Residual in this layer once earlier consumption is taken from the oldest layers first
                var residual = Math.Min(layerQty, Math.Max(0m, cumulativeQty - consumedSoFar));
                if (!(residual > 0m))
                {
                    continue;
                }

                var take = Math.Min(residual, remaining);
                // FIFO portions carry no batch id, number or expiry; only quantity and unit cost
                // are filled.
                consumed.Add(new ConsumedLayerDto(
                    null,
                    null,
                    null,
                    take,
                    unitCost));
                weightedCostSum += take * unitCost;
                remaining -= take;
            }
        }

        // When receipt layers cannot cover the quantity, the shortfall is still costed instead of
        // rejected, at the last consumed layer's cost, or 0 when no layer had stock.
        if (remaining > 0m)
        {
            // Oversell beyond layers — use last known unit cost
            var fallbackCost = consumed.Any() ? consumed[^1].UnitCost : 0m;
            consumed.Add(new ConsumedLayerDto(null, null, null, remaining, fallbackCost));
            weightedCostSum += remaining * fallbackCost;
        }

        // The unit cost is a weighted average over all portions, and the total is recomputed from
        // that rounded unit cost, so it can differ in the seventh place from weightedCostSum.
        var unitCostAvg = qty == 0m ? 0m : Math.Round(weightedCostSum / qty, 7);
        return new IssueCostResult(unitCostAvg, Math.Round(unitCostAvg * qty, 7), consumed);
    }

    /// <summary>
    /// Costs the whole quantity at the store's book average, net cost value divided by total
    /// quantity, as one consumed portion.
    /// </summary>
    private static async Task<IssueCostResult> ComputeWeightedAverageCostAsync(
        MySqlConnection conn, MySqlTransaction? tx,
        int itemUnitId, int storeId, decimal qty)
    {
        const string sql = @"
            SELECT TotalQty AS AvailableQty, NetCostValue
            FROM system_data_document_inventory_valuation_basis
            WHERE ItemUnitID = @itemUnitId AND StoreID = @storeId";

        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@itemUnitId", itemUnitId);
        cmd.Parameters.AddWithValue("@storeId", storeId);

        decimal unitCostAvg;
        decimal totalCost;
        {
            await using var reader = await cmd.ExecuteReaderAsync();
            decimal availableQty = 0m;
            decimal netCostValue = 0m;
            // With no valuation row, or a quantity of zero or less, the unit cost becomes 0 and no
            // error is raised.
            if (await reader.ReadAsync())
            {
                availableQty = DbRows.Decimal(reader, "AvailableQty");
                netCostValue = DbRows.Decimal(reader, "NetCostValue");
            }
            // Example: net value 100 over 3 units gives 33.3333333, and issuing 2 costs
            // 66.6666666.
            unitCostAvg = availableQty > 0m ? Math.Round(netCostValue / availableQty, 7) : 0m;
            totalCost = Math.Round(unitCostAvg * qty, 7);
        }

        var consumed = new List<ConsumedLayerDto> { new(null, null, null, qty, unitCostAvg) };
        return new IssueCostResult(unitCostAvg, totalCost, consumed);
    }

    /// <summary>
    /// Uses the most recent matching cost ledger entry for this item unit in this store, newest
    /// issue date first and highest ledger id on ties. Only entries with PostType 1 whose edit
    /// status is 1 are considered.
    /// </summary>
    private static async Task<IssueCostResult> ComputeLastPurchasePriceCostAsync(
        MySqlConnection conn, MySqlTransaction? tx,
        int itemUnitId, int storeId, decimal qty, string itemName)
    {
        const string sql = @"
            SELECT cl.CostPerUnit
            FROM daiu_cost_ledger cl
            INNER JOIN daiu_ledger_line ll ON ll.LineID = cl.LineID
            INNER JOIN daiu_document doc ON doc.DocumentID = ll.DocumentID
            INNER JOIN system_data_edit ed ON ed.EditID = doc.EditID
            WHERE ll.ItemUnitID = @itemUnitId
              AND doc.StoreID = @storeId
              AND cl.PostType = 1
              AND ed.StatusID = 1
            ORDER BY doc.IssueDate DESC, cl.CostLedgerID DESC
            LIMIT 1";

        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@itemUnitId", itemUnitId);
        cmd.Parameters.AddWithValue("@storeId", storeId);

        var costObj = await cmd.ExecuteScalarAsync();
        // Unlike weighted average, a missing price is an error, which stops the issue instead of
        // costing it at zero.
        if (costObj is null || costObj is DBNull)
        {
            throw new InvalidOperationException(
                $"موجودی «{itemName}» دستهبندی LastPurchase انتخاب شده است اما در این انبار هیچ آخرین قیمت خرید ثبت نشده است.");
        }

        var unitCost = Math.Round(Convert.ToDecimal(costObj), 7);
        var totalCost = Math.Round(unitCost * qty, 7);
        var consumed = new List<ConsumedLayerDto> { new(null, null, null, qty, unitCost) };
        return new IssueCostResult(unitCost, totalCost, consumed);
    }

    /// <summary>
    /// Manual selection wins when at least one requested batch carries an existing id, and needs
    /// the manual override setting. Otherwise FEFO auto-selection must be enabled, or the line is
    /// rejected.
    /// </summary>
    private async Task<IssueCostResult> ComputeBatchIssueCostAsync(
        MySqlConnection conn, MySqlTransaction? tx,
        int itemUnitId, int storeId, decimal qty,
        IReadOnlyList<InvoiceLineBatchInput>? requestedBatches,
        bool autoSelectFefo, bool allowManualOverride,
        bool blockExpiredSale, int expiryWarningDays,
        string itemName)
    {
        if (requestedBatches is { Count: > 0 } && requestedBatches.Any(b => b.ExistingBatchId.HasValue))
        {
            if (!allowManualOverride)
            {
                throw new InvalidOperationException(
                    $"موجودی «{itemName}» دستهبندی سری/سند انقضاء دارد اما انتخاب دستی سری/سند در تنظیمات سیستم مجاز نیست.");
            }

            return await ComputeManualBatchSelectionCostAsync(
                conn, tx, itemUnitId, storeId, qty,
                requestedBatches, blockExpiredSale, itemName);
        }

        if (!autoSelectFefo)
        {
            throw new InvalidOperationException(
                $"موجودی «{itemName}» دستهبندی سری/سند انقضاء دارد؛ برای صدور فاکتور باید سری یا سند انقضاء مشخص شود یا انتخاب خودکار FEFO در تنظیمات روشن باشد.");
        }

        return await ComputeFefoAutoSelectionCostAsync(
            conn, tx, itemUnitId, storeId, qty, blockExpiredSale, expiryWarningDays, itemName);
    }

    /// <summary>
    /// Each requested batch is checked for ownership, stock and expiry before it is costed.
    /// Requests for the same batch are added up against one balance, and the requested quantities
    /// must sum to the line quantity.
    /// </summary>
    private async Task<IssueCostResult> ComputeManualBatchSelectionCostAsync(
        MySqlConnection conn, MySqlTransaction? tx,
        int itemUnitId, int storeId, decimal qty,
        IReadOnlyList<InvoiceLineBatchInput> requestedBatches,
        bool blockExpiredSale, string itemName)
    {
        var today = DateOnly.FromDateTime(DateTime.Now.Date);
        var consumed = new List<ConsumedLayerDto>();
        decimal weightedCostSum = 0m;
        decimal totalRequested = 0m;
        // Tracks quantity already assigned per batch within this call, because the stock balance
        // read from the database does not yet reflect earlier requests in the list.
        var takenByBatch = new Dictionary<int, decimal>();

        // Single query to fetch each requested batch's current available qty, unit cost, and expiry
        const string sql = @"
            SELECT b.BatchID, b.BatchNo, b.ExpiryDate, b.CostPerUnit AS UnitCost,
                   s.ItemUnitID, s.StoreID,
                   s.QtyBalance AS AvailableQty
            FROM daiu_batch b
            INNER JOIN daiu_item_batch s
                ON s.BatchID = b.BatchID
            WHERE b.BatchID = @batchId
            ORDER BY (s.ItemUnitID = @itemUnitId AND s.StoreID = @storeId) DESC
            LIMIT 1";

        foreach (var req in requestedBatches)
        {
            // The entry check only needs one request with an id, so every request is checked here
            // too and an id-less entry rejects the whole line.
            if (!req.ExistingBatchId.HasValue)
            {
                throw new InvalidOperationException(
                    $"موجودی «{itemName}» دستهبندی سری/سند انقضاء دارد اما سری انتخاب شده در این انبار یافت نشد.");
            }

            if (req.Qty <= 0m)
            {
                throw new InvalidOperationException(
                    $"موجودی «{itemName}» برای صدور فاکتور مقدار وارد نشده است.");
            }

            await using var cmd = new MySqlCommand(sql, conn, tx);
            cmd.Parameters.AddWithValue("@batchId", req.ExistingBatchId.Value);
            cmd.Parameters.AddWithValue("@itemUnitId", itemUnitId);
            cmd.Parameters.AddWithValue("@storeId", storeId);

            int batchId = 0;
            string? batchNo = null;
            DateOnly? expiry = null;
            decimal unitCost = 0m;
            decimal availableQty = 0m;
            var found = false;

            await using (var reader = await cmd.ExecuteReaderAsync())
            {
                found = await reader.ReadAsync();
                if (found)
                {
                    // The error is raised while the reader is still open because the message reads
                    // BatchID from the current row.
                    if (DbRows.Int(reader, "ItemUnitID") != itemUnitId || DbRows.Int(reader, "StoreID") != storeId)
                    {
                        throw new InvalidOperationException(
                            $"موجودی «{itemName}» سری/سند انقضاء انتخاب شده متعلق به همین کالا/واحد در این انبار نیست (شناسه سری {DbRows.Int(reader, "BatchID")}).");
                    }
                    batchId = DbRows.Int(reader, "BatchID");
                    var bn = DbRows.Text(reader, "BatchNo");
                    batchNo = bn is { Length: > 0 } ? bn : null;
                    var expiryRaw = DbRows.Date(reader, "ExpiryDate");
                    expiry = expiryRaw.HasValue ? DateOnly.FromDateTime(expiryRaw.Value) : null;
                    unitCost = DbRows.Decimal(reader, "UnitCost");
                    availableQty = DbRows.Decimal(reader, "AvailableQty");
                }
            }

            if (!found)
            {
                throw new InvalidOperationException(
                    $"موجودی «{itemName}» سری/سند انقضاء انتخاب شده (شناسه {req.ExistingBatchId}) در این انبار یافت نشد یا موجودی آن صفر است.");
            }

            var displayBatchNo = batchNo ?? $"BATCH-{batchId}";

            var alreadyTaken = takenByBatch.GetValueOrDefault(batchId);
            // Example: a batch holding 10 requested as 6 and then 5 passes the first check, then
            // fails on the second because 10 < 6 + 5.
            if (availableQty < alreadyTaken + req.Qty)
            {
                throw new InvalidOperationException(
                    $"موجودی «{itemName}» سری/سند انقضاء «{displayBatchNo}» موجودی کافی ندارد (مورد نیاز {req.Qty:0.####}, موجودی {availableQty:0.####}).");
            }

            // Expired batches are rejected only when blocking is on; otherwise they are costed
            // like any other batch.
            if (blockExpiredSale && expiry.HasValue && expiry.Value < today)
            {
                throw new InvalidOperationException(
                    $"موجودی «{itemName}» سری/سند انقضاء «{displayBatchNo}» منقضی شده است (تاریخ انقضا {expiry:yyyy/MM/dd}) و فروش آن طبق تنظیمات مجاز نیست.");
            }
            consumed.Add(new ConsumedLayerDto(batchId, batchNo, expiry, req.Qty, unitCost));
            takenByBatch[batchId] = alreadyTaken + req.Qty;
            weightedCostSum += req.Qty * unitCost;
            totalRequested += req.Qty;
        }

        // Differences up to 0.0000005 between the requested sum and the line quantity are
        // accepted, so tiny decimal residue from split quantities does not reject the line.
        const decimal tolerance = 0.0000005m;
        if (Math.Abs(totalRequested - qty) > tolerance)
        {
            throw new InvalidOperationException(
                $"موجودی «{itemName}» جمع مقدارهای سری/سند انقضاء ({totalRequested:0.####}) با مقدار ردیف ({qty:0.####}) برابر نیست.");
        }

        var unitCostAvg = qty == 0m ? 0m : Math.Round(weightedCostSum / qty, 7);
        return new IssueCostResult(unitCostAvg, Math.Round(unitCostAvg * qty, 7), consumed);
    }

    /// <summary>
    /// Takes stock from the suggested batches in earliest-expiry order until the quantity is
    /// covered. Unlike FIFO layer costing, it rejects any shortfall.
    /// </summary>
    private async Task<IssueCostResult> ComputeFefoAutoSelectionCostAsync(
        MySqlConnection conn, MySqlTransaction? tx,
        int itemUnitId, int storeId, decimal qty,
        bool blockExpiredSale, int expiryWarningDays, string itemName)
    {
        var suggestions = await GetFefoSuggestionsAsync(conn, tx, itemUnitId, storeId, qty, expiryWarningDays);

        var consumed = new List<ConsumedLayerDto>();
        decimal weightedCostSum = 0m;
        var remaining = qty;

        // Because dated batches sort by ascending expiry, any expired batch the query returns is
        // reached before unexpired ones.
        foreach (var track in suggestions)
        {
            // Batches after the point where the quantity is covered are never inspected, so an
            // expired batch later in the list does not block the sale.
            if (remaining <= 0m)
            {
                break;
            }

            // With blocking on, reaching an expired batch rejects the whole line instead of
            // skipping that batch.
            if (blockExpiredSale && track.IsExpired)
            {
                throw new InvalidOperationException(
                    $"موجودی «{itemName}» سری/سند انقضاء «{track.BatchNo ?? $"BATCH-{track.BatchID}"}» منقضی شده است (تاریخ انقضا {track.ExpiryDate:yyyy/MM/dd}) و فروش آن طبق تنظیمات مجاز نیست.");
            }

            var take = Math.Min(track.AvailableQty, remaining);
            if (take <= 0m)
            {
                continue;
            }

            consumed.Add(new ConsumedLayerDto(track.BatchID, track.BatchNo, track.ExpiryDate, take, track.UnitCost));
            weightedCostSum += take * track.UnitCost;
            remaining -= take;
        }

        if (remaining > 0m)
        {
            throw new InvalidOperationException(
                $"موجودی «{itemName}» موجودی کافی در سری/سند انقضاء محاسبه بهای تمام شده ندارد (مورد نیاز {qty:0.####}).");
        }

        var unitCostAvg = qty == 0m ? 0m : Math.Round(weightedCostSum / qty, 7);
        return new IssueCostResult(unitCostAvg, Math.Round(unitCostAvg * qty, 7), consumed);
    }

    /// <summary>
    /// Rounds an issue total to the base currency's decimal places and derives the unit cost from
    /// the rounded total. A quantity of zero or less, or a currency with 7 or more decimals,
    /// returns the result unchanged.
    /// </summary>
    public static async Task<IssueCostResult> RoundToCurrencyAsync(
        MySqlConnection conn, MySqlTransaction? tx,
        int itemUnitId, int storeId, decimal qty, IssueCostResult raw)
    {
        var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
        if (qty <= 0m || decimals >= 7)
        {
            return raw;
        }

        // A/V book beats rounded line cost when whole display qty matches QtyBalance (avoids residual ±0.01).
        const decimal qtyReconcileEpsilon = 0.0000005m;
        decimal bookQty = 0m;
        decimal bookValue = 0m;
        const string sql = @"
            SELECT QtyBalance, NetCostValue
            FROM system_data_document_inventory_valuation_basis
            WHERE ItemUnitID = @itemUnitId AND StoreID = @storeId";
        await using (var cmd = new MySqlCommand(sql, conn, tx))
        {
            cmd.Parameters.AddWithValue("@itemUnitId", itemUnitId);
            cmd.Parameters.AddWithValue("@storeId", storeId);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                bookQty = DbRows.Decimal(r, "QtyBalance");
                bookValue = DbRows.Decimal(r, "NetCostValue");
            }
        }

        // Midpoints round away from zero: with 2 decimals a total of 12.345 becomes 12.35.
        var totalRounded = Math.Round(raw.TotalCost, decimals, MidpointRounding.AwayFromZero);
        // When the issue takes the whole book balance, the rounded book value replaces the
        // computed total. Stock then leaves at exactly its carried value, with no rounding residue
        // left behind.
        if (bookQty > 0m && Math.Abs(bookQty - qty) <= qtyReconcileEpsilon && bookValue >= 0m)
        {
            totalRounded = Math.Round(bookValue, decimals, MidpointRounding.AwayFromZero);
        }

        // A negative total is clamped to 0, so the unit cost derived below is never negative.
        if (totalRounded < 0m)
        {
            totalRounded = 0m;
        }

        // Example: a rounded total of 10.00 over 3 units gives a unit cost of 3.3333333. The total
        // stays 10.00, and unit cost times quantity may not match it exactly.
        return raw with { UnitCost = Math.Round(totalRounded / qty, 7), TotalCost = totalRounded };
    }

    /// <summary>
    /// Rounds any amount with the same midpoint rule and 7-decimal cutoff as RoundToCurrencyAsync,
    /// without the book-balance reconciliation.
    /// </summary>
    public static async Task<decimal> RoundAmountToCurrencyAsync(
        MySqlConnection conn, MySqlTransaction? tx, decimal amount)
    {
        var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
        if (decimals >= 7)
        {
            return amount;
        }
        return Math.Round(amount, decimals, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Same layer issue costing rules as <see cref="ComputeIssueCostAsync"/> uses for stock that is not
    /// batch tracked, for stock movement issues.
    /// </summary>
    public async Task<IssueCostResult> ComputeMovementIssueCostAsync(
        MySqlConnection conn, MySqlTransaction tx,
        int itemUnitId, int storeId, decimal qty,
        string itemName)
    {
        // No batch or expiry checks run on this path, so stock movements are costed by the
        // configured layer method even for batch-tracked items.
        return await ComputeLayerIssueCostAsync(conn, tx, itemUnitId, storeId, qty, itemName);
    }

    /// <summary>
    /// Picks a unit cost for incoming stock from the first usable source. It tries the store's book
    /// average, then the newest batch's cost, then the newest PostType 1 cost ledger entry, and
    /// finally the caller's fallback.
    /// </summary>
    public static async Task<decimal> ResolveReceiptUnitCostAsync(
        MySqlConnection conn, MySqlTransaction? tx,
        int itemUnitId, int storeId, decimal fallback)
    {
        const string bookSql = @"
            SELECT NetCostValue, QtyBalance
            FROM system_data_document_inventory_valuation_basis
            WHERE ItemUnitID = @itemUnitId AND StoreID = @storeId";
        await using (var cmd = new MySqlCommand(bookSql, conn, tx))
        {
            cmd.Parameters.AddWithValue("@itemUnitId", itemUnitId);
            cmd.Parameters.AddWithValue("@storeId", storeId);
            await using var reader = await cmd.ExecuteReaderAsync();
            // The book average is used only when both values are non-null and positive; otherwise
            // the search moves on.
            if (await reader.ReadAsync() && !reader.IsDBNull(0) && !reader.IsDBNull(1))
            {
                var bookValue = reader.GetDecimal(0);
                var bookQty = reader.GetDecimal(1);
                if (bookQty > 0m && bookValue > 0m)
                {
                    return Math.Round(bookValue / bookQty, 7);
                }
            }
        }

        // This and the ledger lookup below filter by item unit only, so costs recorded in other
        // stores can be used.
        const string latestBatchSql = @"
            SELECT CostPerUnit
            FROM daiu_batch
            WHERE ItemUnitID = @itemUnitId
            ORDER BY BatchID DESC
            LIMIT 1";
        await using (var cmd = new MySqlCommand(latestBatchSql, conn, tx))
        {
            cmd.Parameters.AddWithValue("@itemUnitId", itemUnitId);
            var costObj = await cmd.ExecuteScalarAsync();
            // A null, DBNull, zero or negative cost is skipped so the next source is tried.
            if (costObj is not null && costObj is not DBNull && Convert.ToDecimal(costObj) > 0m)
            {
                return Math.Round(Convert.ToDecimal(costObj), 7);
            }
        }

        const string lastPurchaseSql = @"
            SELECT cl.CostPerUnit
            FROM daiu_cost_ledger cl
            INNER JOIN daiu_ledger_line ll ON ll.LineID = cl.LineID
            INNER JOIN daiu_document doc ON doc.DocumentID = ll.DocumentID
            WHERE ll.ItemUnitID = @itemUnitId
              AND cl.PostType = 1
            ORDER BY doc.IssueDate DESC, cl.CostLedgerID DESC
            LIMIT 1";
        await using (var cmd = new MySqlCommand(lastPurchaseSql, conn, tx))
        {
            cmd.Parameters.AddWithValue("@itemUnitId", itemUnitId);
            var costObj = await cmd.ExecuteScalarAsync();
            if (costObj is not null && costObj is not DBNull && Convert.ToDecimal(costObj) > 0m)
            {
                return Math.Round(Convert.ToDecimal(costObj), 7);
            }
        }

        // A negative fallback is raised to 0, so the result is never negative.
        return Math.Round(Math.Max(fallback, 0m), 7);
    }

    /// <summary>
    /// Reads the near-expiry window in days from settings. A missing, non-text, non-integer or
    /// negative value gives 30, and 0 flags only batches expiring today.
    /// </summary>
    private static async Task<int> GetExpiryWarningDaysAsync(MySqlConnection conn, MySqlTransaction? tx)
    {
        const string sql = @"
            SELECT SettingValue FROM system_data_setting
            WHERE SettingKey = @key
            LIMIT 1";
        await using var cmd = new MySqlCommand(sql, conn, tx);
        cmd.Parameters.AddWithValue("@key", InventorySettings.ExpiryWarningDays);
        var val = await cmd.ExecuteScalarAsync() as string;
        return int.TryParse(val, out var n) && n >= 0 ? n : 30;
    }
}
