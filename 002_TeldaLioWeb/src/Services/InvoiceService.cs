/*
 * Saves purchase, sale, purchase-return and sale-return invoices to MySQL, and reads invoices back
 * for paged lists and detail views. Each public save entry opens a connection, fills in the cash
 * box and cost center defaults, and then runs a type-specific core method inside one transaction.
 * That transaction is committed on success and rolled back on any exception. Every core method
 * runs in this order: permission flags, currency and fiscal year, validation, totals, settlements,
 * numbering, header insert, detail inserts with stock movement, journal posting, then settlement
 * splits. Search and detail reads open their own connections and use no transaction.
 */
using System.Data;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed class InvoiceService
{
    /// <summary>
    /// The save paths use the validation, inventory, posting and costing collaborators inside the
    /// caller's transaction. The permission service is used only by EnforceScreenFlagsAsync, and
    /// the connection factory only by the methods that open their own connection.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    private readonly InvoiceValidationService _validation;
    private readonly InvoiceInventoryService _inventory;
    private readonly InvoicePostingService _posting;
    private readonly InventoryCostingService _costing;
    private readonly PermissionService _permissions;

    public InvoiceService(MelroliaConnectionFactory db, InvoiceValidationService validation, InvoiceInventoryService inventory, InvoicePostingService posting, InventoryCostingService costing, PermissionService permissions)
    {
        _db = db;
        _validation = validation;
        _inventory = inventory;
        _posting = posting;
        _costing = costing;
        _permissions = permissions;
    }

    // ----------------------------------------------------------------
    // SAVE PURCHASE
    // ----------------------------------------------------------------
    public Task<InvoiceSaveResult> SavePurchaseInvoiceAsync(SaveInvoiceRequest request, int userId, string? guardForm = null, UserAccountingContext? ctx = null)
        => RunInTransactionAsync(request, userId, ctx, (c, t, r) => SavePurchaseInvoiceCoreAsync(c, t, r, userId, guardForm));

    // ----------------------------------------------------------------
    // SAVE SALE
    // ----------------------------------------------------------------
    public Task<InvoiceSaveResult> SaveSaleInvoiceAsync(SaveInvoiceRequest request, int userId, string? guardForm = null, UserAccountingContext? ctx = null)
        => RunInTransactionAsync(request, userId, ctx, (c, t, r) => SaveSaleInvoiceCoreAsync(c, t, r, userId, guardForm));

    /// <summary>
    /// Like the purchase and sale entries, this only binds a core method to the shared transaction
    /// wrapper. The lambda captures userId and guardForm, so the wrapper does not need to know
    /// them.
    /// </summary>
    public Task<InvoiceSaveResult> SavePurchaseReturnAsync(SaveInvoiceRequest request, int userId, string? guardForm = null, UserAccountingContext? ctx = null)
        => RunInTransactionAsync(request, userId, ctx, (c, t, r) => SavePurchaseReturnCoreAsync(c, t, r, userId, guardForm));

    /// <summary>
    /// The core receives the request returned by the defaults step, not the caller's original,
    /// because the wrapper reassigns request before it invokes the lambda.
    /// </summary>
    public Task<InvoiceSaveResult> SaveSaleReturnAsync(SaveInvoiceRequest request, int userId, string? guardForm = null, UserAccountingContext? ctx = null)
        => RunInTransactionAsync(request, userId, ctx, (c, t, r) => SaveSaleReturnCoreAsync(c, t, r, userId, guardForm));

    /// <summary>
    /// Defaults are resolved on the open connection before the transaction begins, so those lookups
    /// run outside it; only the core save runs under tx. Any exception from the core rolls
    /// everything back and is rethrown, so no header, detail, stock or journal row from a failed
    /// save stays committed.
    /// </summary>
    private async Task<InvoiceSaveResult> RunInTransactionAsync(SaveInvoiceRequest request, int userId, UserAccountingContext? ctx, Func<MySqlConnection, MySqlTransaction, SaveInvoiceRequest, Task<InvoiceSaveResult>> core)
    {
        await using var connection = _db.CreateConnection();
        await connection.OpenAsync();
        request = await ApplyAccountingDefaultsAsync(connection, request, userId, ctx);
        // await using disposes the transaction after commit or rollback, and the connection is
        // disposed when this method returns.
        await using MySqlTransaction tx = await connection.BeginTransactionAsync();
        try
        {
            var result = await core(connection, tx, request);
            await tx.CommitAsync();
            return result;
        }
        catch
        {
            await tx.RollbackAsync();
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Public form of the defaults step for callers that manage their own connection and
    /// transaction. Because ctx is passed as null, it resolves a fresh accounting context whenever
    /// the request is not a POS request.
    /// </summary>
    public static Task<SaveInvoiceRequest> ResolveAccountingDefaultsAsync(MySqlConnection connection, SaveInvoiceRequest request, int userId)
        => ApplyAccountingDefaultsAsync(connection, request, userId, null);

    /// <summary>
    /// Returns a copy of the request with CashBoxID and CenterID taken from the user's accounting
    /// context. POS requests come back unchanged and skip every lookup.
    /// </summary>
    private static async Task<SaveInvoiceRequest> ApplyAccountingDefaultsAsync(MySqlConnection connection, SaveInvoiceRequest request, int userId, UserAccountingContext? ctx)
    {
        if (request.Pos is not null) return request;
        // Purchases and purchase returns resolve purchase-invoice defaults. Sales and sale returns
        // resolve sales-invoice defaults.
        var docKind = request.InvoiceType is InvoiceType.Purchase or InvoiceType.PurchaseReturn ? AccountingDocKind.PurchaseInvoice : AccountingDocKind.SalesInvoice;
        // A context supplied by the caller is reused. Otherwise one is resolved with no
        // transaction, and both cash and center changes are allowed.
        ctx ??= await AccountingDefaultsService.ResolveAsync(connection, null, userId, docKind, canChangeCash: true, canChangeCenter: true);
        // A cash box is required when the pay type is 0, when any amount is paid, or when payment
        // rows are present. Example: pay type 1 with PaidAmount 50 needs cash; pay type 1 with
        // PaidAmount 0 and no payments does not.
        bool needCash = request.InvoicePayType == 0 || request.PaidAmount is > 0 || request.Payments is { Count: > 0 };
        // When cash is not required but the request already names a positive box, that box still
        // goes through ApplyCashAsync with required false. When neither applies, the request's own
        // value (null or non-positive) is kept unchanged.
        int? cash = needCash || request.CashBoxID is > 0 ? await AccountingDefaultsService.ApplyCashAsync(connection, null, ctx, request.CashBoxID, null, required: needCash) : request.CashBoxID;
        // The cost center is always resolved but is never required.
        int? center = await AccountingDefaultsService.ApplyCostCenterAsync(connection, null, ctx, request.CenterID, null, required: false);
        // The with expression builds a new record, so the caller's request object keeps its
        // original values.
        return request with { CashBoxID = cash, CenterID = center };
    }

    /// <summary>
    /// Saves a purchase on the caller's connection and transaction, without committing. The unit
    /// cost that is stored and received into stock is the discounted purchase price per unit, so
    /// stock value matches what each line charges.
    /// </summary>
    public async Task<InvoiceSaveResult> SavePurchaseInvoiceCoreAsync(MySqlConnection connection, MySqlTransaction tx, SaveInvoiceRequest request, int userId, string? guardForm = null)
    {
        // Rejects a request routed to the wrong core before any database access happens.
        if (request.InvoiceType != InvoiceType.Purchase) throw new InvalidOperationException("Wrong invoice type for SavePurchaseInvoice.");
        // The flag is true when no guard form is given; otherwise it is the AllowSaveEmptyBalance
        // permission. It is handed to validation.
        bool userMayGoNegative = await EnforceScreenFlagsAsync(request, userId, guardForm);

        // The currency defaults to the base currency. The fiscal year, resolved from the invoice
        // date, then feeds validation, numbering, the header row and posting.
        int baseCurrencyId = await GetBaseCurrencyIdAsync(connection, tx);
        int currencyId = request.CurrencyID ?? baseCurrencyId;
        int fiscalYearId = await GetFiscalYearIdAsync(connection, tx, request.InvoiceDate);

        var validation = await _validation.ValidateAsync(connection, tx, request, fiscalYearId, userMayGoNegative);
        // All validation errors are joined one per line into a single exception message. Nothing
        // has been written yet at this point.
        if (!validation.IsValid) throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Errors));

        // Line totals and unit costs are computed once here and reused for both the detail rows
        // and the stock receipt.
        var computed = new List<(InvoiceLineRequest Line, decimal TotalPrice, decimal UnitCost)>();
        decimal goodsNetTotal = 0m;
        foreach (InvoiceLineRequest line in request.Lines)
        {
            // Each line total is rounded to 7 decimals, the scale used throughout this class.
            // Example: quantity 4, price 2.5 and discount 1 give 9, so the unit cost is 2.25.
            decimal lineTotal = Math.Round((line.Quantity * line.UnitPrice) - line.Discount, 7);
            // A zero quantity yields a unit cost of 0 instead of a division by zero.
            decimal unitCost = line.Quantity == 0 ? 0m : Math.Round(lineTotal / line.Quantity, 7);
            computed.Add((line, lineTotal, unitCost));
            goodsNetTotal += lineTotal;
        }
        // Invoice total = goods net + tax − invoice-level discount. Example: 9 + 1.35 − 0.35 = 10.
        // Only a negative total is refused; zero is allowed.
        decimal totalAmount = Math.Round(goodsNetTotal + request.TaxAmount - request.TotalDiscount, 7);
        if (totalAmount < 0) throw new InvalidOperationException("مبلغ إجمالي الفاتورة لا يمكن أن يكون سالباً.");

        // Settlement rows are resolved against the final total. Paid is their sum and remaining is
        // the rest, so a total of 10 with 4 settled leaves 6.
        var settlements = await InvoiceSettlementBuilder.ResolveAsync(connection, tx, request, totalAmount);
        decimal paidAmount = Math.Round(settlements.Sum(x => x.Amount), 7);
        decimal remaining = Math.Round(totalAmount - paidAmount, 7);

        // Numbering runs after validation and totals, so a failure before this point draws no
        // number. Only the reference, code and scope from the result are used.
        var (invoiceRef, invoiceCode, _, scope) = await InvoiceNumberingService.NextNumberAsync(connection, tx, fiscalYearId, InvoiceType.Purchase, request.InvoiceDate, PrintDocumentCatalog.ScopeOwn, userId);
        // The header stores the total in sub_total2, the invoice discount in
        // sub_all_descpercentage3 and the tax in fees. The same reference goes to both invoice_num
        // and invoice_ref. LAST_INSERT_ID in the same batch returns the new header id.
        const string headSql = @"
INSERT INTO invoice_credit_debit
(invoice_num,invoice_code,invoice_ref,invoice_scope_key,invoice_paytype,invoice_type,invoice_date_ar,currency_id,defcurrency_id,save_date,acc_id,center_id,CashID,sub_total2,sub_all_descpercentage3,fees,paid,remained,notes,Sts1_user_id,branch_id,ParentInvoiceID)
VALUES
(@InvoiceNum,@InvoiceCode,@InvoiceRef,@InvoiceScope,@InvoicePayType,@InvoiceType,@InvoiceDateAr,@CurrencyId,@BaseCurrencyId,@SaveDate,@AccId,@CenterId,@CashId,@SubTotal,@SubDiscount,@TaxAmount,@PaidAmount,@RemainedAmount,@Notes,@CreatedByUserId,@FiscalYearId,@ParentInvoiceId); SELECT LAST_INSERT_ID();";
        await using var headCmd = new MySqlCommand(headSql, connection, tx);
        headCmd.Parameters.AddWithValue("@InvoiceNum", invoiceRef);
        headCmd.Parameters.AddWithValue("@InvoiceCode", invoiceCode);
        headCmd.Parameters.AddWithValue("@InvoiceRef", invoiceRef);
        headCmd.Parameters.AddWithValue("@InvoiceScope", scope);
        headCmd.Parameters.AddWithValue("@InvoicePayType", request.InvoicePayType);
        headCmd.Parameters.AddWithValue("@InvoiceType", (int)InvoiceType.Purchase);
        headCmd.Parameters.AddWithValue("@InvoiceDateAr", request.InvoiceDate);
        headCmd.Parameters.AddWithValue("@CurrencyId", currencyId);
        headCmd.Parameters.AddWithValue("@BaseCurrencyId", baseCurrencyId);
        // save_date keeps only the date part, while invoice_date_ar keeps the full DateTime.
        headCmd.Parameters.AddWithValue("@SaveDate", request.InvoiceDate.Date);
        headCmd.Parameters.AddWithValue("@AccId", request.AccID is null ? DBNull.Value : request.AccID.Value);
        headCmd.Parameters.AddWithValue("@CenterId", request.CenterID is null ? DBNull.Value : request.CenterID.Value);
        headCmd.Parameters.AddWithValue("@CashId", request.CashBoxID is null ? DBNull.Value : request.CashBoxID.Value);
        headCmd.Parameters.AddWithValue("@SubTotal", totalAmount);
        headCmd.Parameters.AddWithValue("@SubDiscount", request.TotalDiscount);
        headCmd.Parameters.AddWithValue("@TaxAmount", request.TaxAmount);
        headCmd.Parameters.AddWithValue("@PaidAmount", paidAmount);
        headCmd.Parameters.AddWithValue("@RemainedAmount", remaining);
        headCmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim());
        headCmd.Parameters.AddWithValue("@CreatedByUserId", userId);
        // The fiscal year id is the value bound to the branch_id column.
        headCmd.Parameters.AddWithValue("@FiscalYearId", fiscalYearId);
        // A purchase may carry a parent invoice id; a null id is written as SQL NULL.
        headCmd.Parameters.AddWithValue("@ParentInvoiceId", (object?)request.ParentInvoiceID ?? DBNull.Value);

        // Every detail row below links to this header id.
        int invoiceId = Convert.ToInt32(await headCmd.ExecuteScalarAsync());

        var receiptLines = new List<InventoryReceiptLine>();
        // Line numbers start at 1 and follow the request order. GetDetailsAsync reads the lines
        // back in this order.
        int lineNo = 0;
        foreach (var (line, lineTotal, unitCost) in computed)
        {
            lineNo++;
            // For purchases, the line total is passed twice: once as the priced total and once as
            // the cost total.
            int lineId = await InsertDetailAsync(connection, tx, invoiceId, line, lineNo, lineTotal, unitCost, lineTotal, currencyId, baseCurrencyId);
            receiptLines.Add(new InventoryReceiptLine(lineId, line.ItemUnitID, line.StoreID, line.Quantity, unitCost, line.Notes, line.Batches));
        }

        // All lines are received in one call after every detail row exists, because each receipt
        // line carries its detail id.
        await _inventory.ReceiveStockAsync(connection, tx, InvoiceType.Purchase, invoiceId, request.InvoiceDate, receiptLines, userId, request.CenterID, baseCurrencyId);

        // AccID must be set here: .Value on a null nullable throws InvalidOperationException, and
        // by this point the header, details and stock rows are already written in the transaction.
        int accountId = request.AccID!.Value;
        // Posting receives goods net, tax, discount and total separately, along with the
        // settlements. It returns the journal head id and code that go into the result.
        var (regHeadId, regHeadCode) = await _posting.PostPurchaseInvoiceAsync(connection, tx,
            invoiceId, invoiceCode, request.InvoiceDate,
            goodsNetTotal, request.TaxAmount, request.TotalDiscount, totalAmount,
            accountId, request.CenterID, userId, fiscalYearId, baseCurrencyId, settlements);
        // Splits are written after posting. The shift id is null outside POS, and the source form
        // label comes from SourceFormOf.
        await InvoiceSettlementBuilder.WriteSplitsAsync(connection, tx, invoiceId, settlements, request.Pos?.ShiftID, SourceFormOf(request));

        // Here the fourth value is goodsNetTotal, whereas the sale path returns its issue cost in
        // that position.
        return new InvoiceSaveResult(invoiceId, invoiceCode, totalAmount, goodsNetTotal, regHeadId, regHeadCode);
    }

    // ----------------------------------------------------------------
    // SAVE SALE
    // ----------------------------------------------------------------
    public async Task<InvoiceSaveResult> SaveSaleInvoiceCoreAsync(MySqlConnection connection, MySqlTransaction tx, SaveInvoiceRequest request, int userId, string? guardForm = null)
    {
        // Saves a sale. Unlike a purchase, each line's cost comes from the costing service and
        // each line is issued separately. POS sales also get a daily order number and clear their
        // held cart. A request of the wrong type is rejected before any write.
        if (request.InvoiceType != InvoiceType.Sale) throw new InvalidOperationException("Wrong invoice type for SaveSaleInvoice.");
        bool userMayGoNegative = await EnforceScreenFlagsAsync(request, userId, guardForm);

        int baseCurrencyId = await GetBaseCurrencyIdAsync(connection, tx);
        int currencyId = request.CurrencyID ?? baseCurrencyId;
        int fiscalYearId = await GetFiscalYearIdAsync(connection, tx, request.InvoiceDate);

        var validation = await _validation.ValidateAsync(connection, tx, request, fiscalYearId, userMayGoNegative);
        if (!validation.IsValid) throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Errors));

        // Batch and expiry settings are read inside the transaction and steer issue costing below.
        // Missing settings take the defaults from GetInvoiceInventorySettingsAsync.
        var settings = await GetInvoiceInventorySettingsAsync(connection, tx);

        // Uses the same line formula as purchases, summed directly, because the line totals are
        // computed again inside the write loop.
        decimal goodsNetTotal = request.Lines.Sum(l => Math.Round(l.Quantity * l.UnitPrice - l.Discount, 7));
        decimal totalAmount = Math.Round(goodsNetTotal + request.TaxAmount - request.TotalDiscount, 7);
        if (totalAmount < 0) throw new InvalidOperationException("مبلغ إجمالي الفاتورة لا يمكن أن يكون سالباً.");

        var settlements = await InvoiceSettlementBuilder.ResolveAsync(connection, tx, request, totalAmount);
        decimal paidAmount = Math.Round(settlements.Sum(x => x.Amount), 7);
        decimal remaining = Math.Round(totalAmount - paidAmount, 7);

        // The credit limit is checked only when money is left owing and a positive account is
        // given. Example: total 100 fully settled leaves remaining 0, so no check runs.
        if (remaining > 0 && request.AccID is > 0)
            await EnsureCreditLimitAsync(connection, tx, request.AccID!.Value, remaining);

        var (invoiceRef, invoiceCode, _, scope) = await InvoiceNumberingService.NextNumberAsync(connection, tx, fiscalYearId, InvoiceType.Sale, request.InvoiceDate, PrintDocumentCatalog.ScopeOwn, userId);
        // Only POS sales draw a daily order number; other sales store 0.
        int orderNo = request.Pos is null ? 0 : await NextDailyOrderNoAsync(connection, tx, request.InvoiceDate);
        // Sale headers add the POS columns. sale_date is filled only for POS sales, and
        // SearchAsync sorts by it ahead of invoice_date_ar.
        const string headSql = @"
INSERT INTO invoice_credit_debit
(shift_id,pos_id,sale_mode,daily_order_no,sale_date,ParentInvoiceID,invoice_num,invoice_code,invoice_ref,invoice_scope_key,invoice_paytype,invoice_type,invoice_date_ar,currency_id,defcurrency_id,save_date,acc_id,center_id,CashID,sub_total2,sub_all_descpercentage3,fees,paid,remained,notes,Sts1_user_id,branch_id)
VALUES
(@ShiftId,@PosId,@SaleMode,@OrderNo,@SaleDate,@ParentInvoiceId,@InvoiceNum,@InvoiceCode,@InvoiceRef,@InvoiceScope,@InvoicePayType,@InvoiceType,@InvoiceDateAr,@CurrencyId,@BaseCurrencyId,@SaveDate,@AccId,@CenterId,@CashId,@SubTotal,@SubDiscount,@TaxAmount,@PaidAmount,@RemainedAmount,@Notes,@CreatedByUserId,@FiscalYearId); SELECT LAST_INSERT_ID();";
        await using var headCmd = new MySqlCommand(headSql, connection, tx);
        headCmd.Parameters.AddWithValue("@ShiftId", (object?)request.Pos?.ShiftID ?? DBNull.Value);
        headCmd.Parameters.AddWithValue("@PosId", (object?)request.Pos?.PosID ?? DBNull.Value);
        // Sale mode is 0 when the request carries no POS data.
        headCmd.Parameters.AddWithValue("@SaleMode", request.Pos?.SaleMode ?? 0);
        headCmd.Parameters.AddWithValue("@OrderNo", orderNo);
        headCmd.Parameters.AddWithValue("@SaleDate", request.Pos is null ? DBNull.Value : request.InvoiceDate.Date);
        headCmd.Parameters.AddWithValue("@ParentInvoiceId", (object?)request.ParentInvoiceID ?? DBNull.Value);
        headCmd.Parameters.AddWithValue("@InvoiceNum", invoiceRef);
        headCmd.Parameters.AddWithValue("@InvoiceCode", invoiceCode);
        headCmd.Parameters.AddWithValue("@InvoiceRef", invoiceRef);
        headCmd.Parameters.AddWithValue("@InvoiceScope", scope);
        headCmd.Parameters.AddWithValue("@InvoicePayType", request.InvoicePayType);
        headCmd.Parameters.AddWithValue("@InvoiceType", (int)InvoiceType.Sale);
        headCmd.Parameters.AddWithValue("@InvoiceDateAr", request.InvoiceDate);
        headCmd.Parameters.AddWithValue("@CurrencyId", currencyId);
        headCmd.Parameters.AddWithValue("@BaseCurrencyId", baseCurrencyId);
        headCmd.Parameters.AddWithValue("@SaveDate", request.InvoiceDate.Date);
        headCmd.Parameters.AddWithValue("@AccId", request.AccID is null ? DBNull.Value : request.AccID.Value);
        headCmd.Parameters.AddWithValue("@CenterId", request.CenterID is null ? DBNull.Value : request.CenterID.Value);
        headCmd.Parameters.AddWithValue("@CashId", request.CashBoxID is null ? DBNull.Value : request.CashBoxID.Value);
        headCmd.Parameters.AddWithValue("@SubTotal", totalAmount);
        headCmd.Parameters.AddWithValue("@SubDiscount", request.TotalDiscount);
        headCmd.Parameters.AddWithValue("@TaxAmount", request.TaxAmount);
        headCmd.Parameters.AddWithValue("@PaidAmount", paidAmount);
        headCmd.Parameters.AddWithValue("@RemainedAmount", remaining);
        headCmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim());
        headCmd.Parameters.AddWithValue("@CreatedByUserId", userId);
        headCmd.Parameters.AddWithValue("@FiscalYearId", fiscalYearId);

        int invoiceId = Convert.ToInt32(await headCmd.ExecuteScalarAsync());
        // Accumulates the rounded stock cost of every line; posting uses it for cost of goods.
        decimal totalIssueCost = 0m;
        int lineNo = 0;
        // Lines are costed, written and issued one at a time in request order, so the issue call
        // for an earlier line has already run before the next line is costed.
        foreach (InvoiceLineRequest line in request.Lines)
        {
            lineNo++;
            decimal lineTotal = Math.Round((line.Quantity * line.UnitPrice) - line.Discount, 7);
            // The tracking flag decides whether batch layers from the costing result are passed on
            // as explicit batch consumption.
            var (isBatchTracked, trackingMode) = await GetItemTrackingInfoAsync(connection, tx, line.ItemUnitID);
            // The settings passed, in order, are automatic expiry-batch choice, manual batch
            // choice, expired-batch blocking and expiry warning days.
            IssueCostResult cost = await _costing.ComputeIssueCostAsync(
                connection, tx, line.ItemUnitID, line.StoreID, line.Quantity,
                isBatchTracked, trackingMode, line.Batches,
                settings.AutoSelectExpiryBatch, settings.AllowManualBatchSelection, settings.BlockExpiredBatchSale, settings.ExpiryWarningDays);
            // The cost is rounded to the currency. Its rounded TotalCost feeds both the detail row
            // and the total issue cost.
            cost = await InventoryCostingService.RoundToCurrencyAsync(connection, tx, line.ItemUnitID, line.StoreID, line.Quantity, cost);
            totalIssueCost += cost.TotalCost;
            // Sale detail rows store the selling total in totle_cost, and the stock cost in
            // avg_price and totle_avg.
            int lineId = await InsertDetailAsync(connection, tx, invoiceId, line, lineNo, lineTotal, cost.UnitCost, cost.TotalCost, currencyId, baseCurrencyId);

            List<InvoiceLineBatchInput>? consumedBatches = null;
            // Only layers that name a batch become consumed batches. For untracked items, or when
            // no layers come back, null is passed, while the request's serials still go through.
            if (isBatchTracked && cost.Layers is { Count: > 0 })
            {
                consumedBatches = cost.Layers.Where(l => l.BatchID is not null)
                    .Select(l => new InvoiceLineBatchInput(l.BatchNo, null, l.ExpiryDate, l.QtyConsumed, l.BatchID, true)).ToList();
            }

            // One issue call per line, made with the computed unit cost rather than the selling
            // price.
            await _inventory.IssueStockAsync(connection, tx, InvoiceType.Sale, invoiceId, request.InvoiceDate,
                [new InventoryIssueLine(lineId, line.ItemUnitID, line.StoreID, line.Quantity, cost.UnitCost, line.Notes, consumedBatches, line.Serials)],
                userId, request.CenterID, baseCurrencyId);
        }

        // The sum of per-line costs is rounded once more before it reaches posting and the result.
        totalIssueCost = Math.Round(totalIssueCost, 7);
        int accountId = request.AccID!.Value;
        // Sale posting also receives the issue cost, unlike the purchase posting call.
        var (regHeadId, regHeadCode) = await _posting.PostSaleInvoiceAsync(connection, tx,
            invoiceId, invoiceCode, request.InvoiceDate,
            goodsNetTotal, totalIssueCost, request.TaxAmount, request.TotalDiscount, totalAmount,
            accountId, request.CenterID, userId, fiscalYearId, baseCurrencyId, settlements);
        await InvoiceSettlementBuilder.WriteSplitsAsync(connection, tx, invoiceId, settlements, request.Pos?.ShiftID, SourceFormOf(request));

        // Only POS sales clear a held cart, and the delete runs inside the transaction, so a
        // failed sale leaves the cart in place.
        if (request.Pos is not null)
            await ClearHeldCartAsync(connection, tx, request.Pos.HeldID);

        // The fourth value here is the total issue cost, not the goods net total.
        return new InvoiceSaveResult(invoiceId, invoiceCode, totalAmount, totalIssueCost, regHeadId, regHeadCode);
    }

    // ----------------------------------------------------------------
    // SAVE PURCHASE RETURN
    // ----------------------------------------------------------------
    public async Task<InvoiceSaveResult> SavePurchaseReturnCoreAsync(MySqlConnection connection, MySqlTransaction tx, SaveInvoiceRequest request, int userId, string? guardForm = null)
    {
        // Saves a purchase return, which issues stock back out. When the return is linked to a
        // parent invoice, its cost comes from the parent and is also handed to posting. Otherwise
        // the cost is the return's own priced total and posting receives null.
        if (request.InvoiceType != InvoiceType.PurchaseReturn) throw new InvalidOperationException("Wrong invoice type for SavePurchaseReturn.");
        bool userMayGoNegative = await EnforceScreenFlagsAsync(request, userId, guardForm);

        int baseCurrencyId = await GetBaseCurrencyIdAsync(connection, tx);
        int currencyId = request.CurrencyID ?? baseCurrencyId;
        int fiscalYearId = await GetFiscalYearIdAsync(connection, tx, request.InvoiceDate);

        var validation = await _validation.ValidateAsync(connection, tx, request, fiscalYearId, userMayGoNegative);
        if (!validation.IsValid) throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Errors));

        // Only the expiry warning days from these settings are used below; the other batch options
        // are fixed in the costing call.
        var settings = await GetInvoiceInventorySettingsAsync(connection, tx);

        decimal goodsNetTotal = request.Lines.Sum(l => Math.Round(l.Quantity * l.UnitPrice - l.Discount, 7));
        decimal totalAmount = Math.Round(goodsNetTotal + request.TaxAmount - request.TotalDiscount, 7);
        // Only a negative total is refused, as for purchases; zero is allowed.
        if (totalAmount < 0) throw new InvalidOperationException("Return total cannot be negative.");

        var settlements = await InvoiceSettlementBuilder.ResolveAsync(connection, tx, request, totalAmount);
        decimal paidAmount = Math.Round(settlements.Sum(x => x.Amount), 7);
        decimal remaining = Math.Round(totalAmount - paidAmount, 7);

        var (invoiceRef, invoiceCode, _, scope) = await InvoiceNumberingService.NextNumberAsync(connection, tx, fiscalYearId, InvoiceType.PurchaseReturn, request.InvoiceDate, PrintDocumentCatalog.ScopeOwn, userId);
        const string headSql = @"
INSERT INTO invoice_credit_debit
(invoice_num,invoice_code,invoice_ref,invoice_scope_key,invoice_paytype,invoice_type,invoice_date_ar,currency_id,defcurrency_id,save_date,acc_id,center_id,CashID,sub_total2,sub_all_descpercentage3,fees,paid,remained,notes,Sts1_user_id,branch_id,ParentInvoiceID)
VALUES
(@InvoiceNum,@InvoiceCode,@InvoiceRef,@InvoiceScope,@InvoicePayType,@InvoiceType,@InvoiceDateAr,@CurrencyId,@BaseCurrencyId,@SaveDate,@AccId,@CenterId,@CashId,@SubTotal,@SubDiscount,@TaxAmount,@PaidAmount,@RemainedAmount,@Notes,@CreatedByUserId,@FiscalYearId,@ParentInvoiceId); SELECT LAST_INSERT_ID();";
        await using var headCmd = new MySqlCommand(headSql, connection, tx);
        headCmd.Parameters.AddWithValue("@InvoiceNum", invoiceRef);
        headCmd.Parameters.AddWithValue("@InvoiceCode", invoiceCode);
        headCmd.Parameters.AddWithValue("@InvoiceRef", invoiceRef);
        headCmd.Parameters.AddWithValue("@InvoiceScope", scope);
        headCmd.Parameters.AddWithValue("@InvoicePayType", request.InvoicePayType);
        headCmd.Parameters.AddWithValue("@InvoiceType", (int)InvoiceType.PurchaseReturn);
        headCmd.Parameters.AddWithValue("@InvoiceDateAr", request.InvoiceDate);
        headCmd.Parameters.AddWithValue("@CurrencyId", currencyId);
        headCmd.Parameters.AddWithValue("@BaseCurrencyId", baseCurrencyId);
        headCmd.Parameters.AddWithValue("@SaveDate", request.InvoiceDate.Date);
        headCmd.Parameters.AddWithValue("@AccId", request.AccID is null ? DBNull.Value : request.AccID.Value);
        headCmd.Parameters.AddWithValue("@CenterId", request.CenterID is null ? DBNull.Value : request.CenterID.Value);
        headCmd.Parameters.AddWithValue("@CashId", request.CashBoxID is null ? DBNull.Value : request.CashBoxID.Value);
        headCmd.Parameters.AddWithValue("@SubTotal", totalAmount);
        headCmd.Parameters.AddWithValue("@SubDiscount", request.TotalDiscount);
        headCmd.Parameters.AddWithValue("@TaxAmount", request.TaxAmount);
        headCmd.Parameters.AddWithValue("@PaidAmount", paidAmount);
        headCmd.Parameters.AddWithValue("@RemainedAmount", remaining);
        headCmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim());
        headCmd.Parameters.AddWithValue("@CreatedByUserId", userId);
        headCmd.Parameters.AddWithValue("@FiscalYearId", fiscalYearId);
        headCmd.Parameters.AddWithValue("@ParentInvoiceId", (object?)request.ParentInvoiceID ?? DBNull.Value);

        int invoiceId = Convert.ToInt32(await headCmd.ExecuteScalarAsync());
        // Only a positive ParentInvoiceID counts as linked. A null or 0 parent id uses the line's
        // own price as its cost.
        bool linkedToParent = request.ParentInvoiceID is > 0;
        decimal totalReturnCost = 0m;
        int lineNo = 0;
        foreach (InvoiceLineRequest line in request.Lines)
        {
            lineNo++;
            decimal lineTotal = Math.Round((line.Quantity * line.UnitPrice) - line.Discount, 7);
            // By default, the unit cost and line cost follow the return price, exactly as on a
            // purchase.
            decimal unitCost = line.Quantity == 0 ? 0m : Math.Round(lineTotal / line.Quantity, 7);
            decimal lineCost = lineTotal;
            // Linked lines with a positive quantity take the parent's cost instead. Example:
            // quantity 3 at parent cost 3.3333333 gives 9.9999999. Whatever the currency rounding
            // returns, the unit cost is derived again from it, so quantity × unit cost matches the
            // line cost to 7 decimals.
            if (linkedToParent && line.Quantity > 0)
            {
                unitCost = await ResolveReturnUnitCostAsync(connection, tx, request.ParentInvoiceID, line.ItemUnitID, line.StoreID);
                lineCost = await InventoryCostingService.RoundAmountToCurrencyAsync(connection, tx, Math.Round(line.Quantity * unitCost, 7));
                unitCost = Math.Round(lineCost / line.Quantity, 7);
            }
            // totalReturnCost reaches posting only when the return is linked.
            totalReturnCost += lineCost;
            var (isBatchTracked, trackingMode) = await GetItemTrackingInfoAsync(connection, tx, line.ItemUnitID);
            List<InvoiceLineBatchInput>? consumedBatches = null;
            // Batch consumption is worked out only for batch-tracked items. Automatic expiry
            // selection is off, manual selection is on and expired-batch blocking is off. Only the
            // layers of the result are used; its cost is ignored.
            if (isBatchTracked)
            {
                IssueCostResult cost = await _costing.ComputeIssueCostAsync(connection, tx, line.ItemUnitID, line.StoreID, line.Quantity, isBatchTracked, trackingMode, line.Batches, false, true, false, settings.ExpiryWarningDays);
                if (cost.Layers is { Count: > 0 })
                    consumedBatches = cost.Layers.Where(l => l.BatchID is not null).Select(l => new InvoiceLineBatchInput(l.BatchNo, null, l.ExpiryDate, l.QtyConsumed, l.BatchID, true)).ToList();
            }

            // The detail row keeps the return price total and the chosen cost separately.
            int lineId = await InsertDetailAsync(connection, tx, invoiceId, line, lineNo, lineTotal, unitCost, lineCost, currencyId, baseCurrencyId);
            // One issue call per line, carrying the same unit cost that was written to the detail
            // row.
            await _inventory.IssueStockAsync(connection, tx, InvoiceType.PurchaseReturn, invoiceId, request.InvoiceDate, [new InventoryIssueLine(lineId, line.ItemUnitID, line.StoreID, line.Quantity, unitCost, line.Notes, consumedBatches, line.Serials)], userId, request.CenterID, baseCurrencyId);
        }

        int accountId = request.AccID!.Value;
        // inventoryCost is the rounded sum of line costs for linked returns, and null for unlinked
        // ones.
        var (regHeadId, regHeadCode) = await _posting.PostPurchaseReturnAsync(connection, tx,
            invoiceId, invoiceCode, request.InvoiceDate,
            goodsNetTotal, request.TaxAmount, request.TotalDiscount, totalAmount,
            accountId, request.CenterID, userId, fiscalYearId, baseCurrencyId, settlements,
            inventoryCost: linkedToParent ? Math.Round(totalReturnCost, 7) : null);
        await InvoiceSettlementBuilder.WriteSplitsAsync(connection, tx, invoiceId, settlements, request.Pos?.ShiftID, SourceFormOf(request));

        // As on a purchase, the fourth value is goodsNetTotal.
        return new InvoiceSaveResult(invoiceId, invoiceCode, totalAmount, goodsNetTotal, regHeadId, regHeadCode);
    }

    // ----------------------------------------------------------------
    // SAVE SALE RETURN
    // ----------------------------------------------------------------
    public async Task<InvoiceSaveResult> SaveSaleReturnCoreAsync(MySqlConnection connection, MySqlTransaction tx, SaveInvoiceRequest request, int userId, string? guardForm = null)
    {
        // Saves a sale return, which brings goods back into stock. Each line is costed from the
        // parent invoice or from stock history, and all costs are computed before the header is
        // written.
        if (request.InvoiceType != InvoiceType.SaleReturn) throw new InvalidOperationException("Wrong invoice type for SaveSaleReturn.");
        bool userMayGoNegative = await EnforceScreenFlagsAsync(request, userId, guardForm);

        int baseCurrencyId = await GetBaseCurrencyIdAsync(connection, tx);
        int currencyId = request.CurrencyID ?? baseCurrencyId;
        int fiscalYearId = await GetFiscalYearIdAsync(connection, tx, request.InvoiceDate);

        var validation = await _validation.ValidateAsync(connection, tx, request, fiscalYearId, userMayGoNegative);
        if (!validation.IsValid) throw new InvalidOperationException(string.Join(Environment.NewLine, validation.Errors));

        // Holds each line with its total and its derived unit cost for the write loop after the
        // header insert.
        var computed = new List<(InvoiceLineRequest Line, decimal LineTotal, decimal UnitCost)>();
        decimal goodsNetTotal = 0m;
        decimal totalReturnCost = 0m;
        foreach (InvoiceLineRequest line in request.Lines)
        {
            decimal lineTotal = Math.Round((line.Quantity * line.UnitPrice) - line.Discount, 7);
            // Unlike the purchase return, the cost is resolved for every line even without a
            // parent. With no parent, ResolveReturnUnitCostAsync falls back to store averages and
            // then to item_store.
            decimal unitCost = await ResolveReturnUnitCostAsync(connection, tx, request.ParentInvoiceID, line.ItemUnitID, line.StoreID);
            // Zero-quantity lines keep the resolved unit cost but add nothing to the return cost.
            if (line.Quantity > 0)
            {
                decimal lineCost = await InventoryCostingService.RoundAmountToCurrencyAsync(connection, tx, Math.Round(line.Quantity * unitCost, 7));
                unitCost = Math.Round(lineCost / line.Quantity, 7);
                totalReturnCost += lineCost;
            }
            computed.Add((line, lineTotal, unitCost));
            goodsNetTotal += lineTotal;
        }
        // The summed cost is what posting and the result receive.
        totalReturnCost = Math.Round(totalReturnCost, 7);
        decimal totalAmount = Math.Round(goodsNetTotal + request.TaxAmount - request.TotalDiscount, 7);
        // Only a negative total is refused; a zero-value return is allowed.
        if (totalAmount < 0) throw new InvalidOperationException("Return total cannot be negative.");

        var settlements = await InvoiceSettlementBuilder.ResolveAsync(connection, tx, request, totalAmount);
        decimal paidAmount = Math.Round(settlements.Sum(x => x.Amount), 7);
        decimal remaining = Math.Round(totalAmount - paidAmount, 7);

        var (invoiceRef, invoiceCode, _, scope) = await InvoiceNumberingService.NextNumberAsync(connection, tx, fiscalYearId, InvoiceType.SaleReturn, request.InvoiceDate, PrintDocumentCatalog.ScopeOwn, userId);
        // POS sale returns draw a daily order number from the same per-date sequence as POS sales.
        int orderNo = request.Pos is null ? 0 : await NextDailyOrderNoAsync(connection, tx, request.InvoiceDate);
        const string headSql = @"
INSERT INTO invoice_credit_debit
(shift_id,pos_id,sale_mode,daily_order_no,sale_date,ParentInvoiceID,invoice_num,invoice_code,invoice_ref,invoice_scope_key,invoice_paytype,invoice_type,invoice_date_ar,currency_id,defcurrency_id,save_date,acc_id,center_id,CashID,sub_total2,sub_all_descpercentage3,fees,paid,remained,notes,Sts1_user_id,branch_id)
VALUES
(@ShiftId,@PosId,@SaleMode,@OrderNo,@SaleDate,@ParentInvoiceId,@InvoiceNum,@InvoiceCode,@InvoiceRef,@InvoiceScope,@InvoicePayType,@InvoiceType,@InvoiceDateAr,@CurrencyId,@BaseCurrencyId,@SaveDate,@AccId,@CenterId,@CashId,@SubTotal,@SubDiscount,@TaxAmount,@PaidAmount,@RemainedAmount,@Notes,@CreatedByUserId,@FiscalYearId); SELECT LAST_INSERT_ID();";
        await using var headCmd = new MySqlCommand(headSql, connection, tx);
        headCmd.Parameters.AddWithValue("@ShiftId", (object?)request.Pos?.ShiftID ?? DBNull.Value);
        headCmd.Parameters.AddWithValue("@PosId", (object?)request.Pos?.PosID ?? DBNull.Value);
        headCmd.Parameters.AddWithValue("@SaleMode", request.Pos?.SaleMode ?? 0);
        headCmd.Parameters.AddWithValue("@OrderNo", orderNo);
        headCmd.Parameters.AddWithValue("@SaleDate", request.Pos is null ? DBNull.Value : request.InvoiceDate.Date);
        headCmd.Parameters.AddWithValue("@ParentInvoiceId", (object?)request.ParentInvoiceID ?? DBNull.Value);
        headCmd.Parameters.AddWithValue("@InvoiceNum", invoiceRef);
        headCmd.Parameters.AddWithValue("@InvoiceCode", invoiceCode);
        headCmd.Parameters.AddWithValue("@InvoiceRef", invoiceRef);
        headCmd.Parameters.AddWithValue("@InvoiceScope", scope);
        headCmd.Parameters.AddWithValue("@InvoicePayType", request.InvoicePayType);
        headCmd.Parameters.AddWithValue("@InvoiceType", (int)InvoiceType.SaleReturn);
        headCmd.Parameters.AddWithValue("@InvoiceDateAr", request.InvoiceDate);
        headCmd.Parameters.AddWithValue("@CurrencyId", currencyId);
        headCmd.Parameters.AddWithValue("@BaseCurrencyId", baseCurrencyId);
        headCmd.Parameters.AddWithValue("@SaveDate", request.InvoiceDate.Date);
        headCmd.Parameters.AddWithValue("@AccId", request.AccID is null ? DBNull.Value : request.AccID.Value);
        headCmd.Parameters.AddWithValue("@CenterId", request.CenterID is null ? DBNull.Value : request.CenterID.Value);
        headCmd.Parameters.AddWithValue("@CashId", request.CashBoxID is null ? DBNull.Value : request.CashBoxID.Value);
        headCmd.Parameters.AddWithValue("@SubTotal", totalAmount);
        headCmd.Parameters.AddWithValue("@SubDiscount", request.TotalDiscount);
        headCmd.Parameters.AddWithValue("@TaxAmount", request.TaxAmount);
        headCmd.Parameters.AddWithValue("@PaidAmount", paidAmount);
        headCmd.Parameters.AddWithValue("@RemainedAmount", remaining);
        headCmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(request.Notes) ? DBNull.Value : request.Notes.Trim());
        headCmd.Parameters.AddWithValue("@CreatedByUserId", userId);
        headCmd.Parameters.AddWithValue("@FiscalYearId", fiscalYearId);

        int invoiceId = Convert.ToInt32(await headCmd.ExecuteScalarAsync());

        var receiptLines = new List<InventoryReceiptLine>();
        int lineNo = 0;
        foreach (var (line, lineTotal, unitCost) in computed)
        {
            lineNo++;
            // The detail's total cost is computed again here from quantity × the derived unit cost
            // and rounded to currency, instead of reusing the first loop's line cost.
            int lineId = await InsertDetailAsync(connection, tx, invoiceId, line, lineNo, lineTotal, unitCost, await InventoryCostingService.RoundAmountToCurrencyAsync(connection, tx, Math.Round(line.Quantity * unitCost, 7)), currencyId, baseCurrencyId);
            receiptLines.Add(new InventoryReceiptLine(lineId, line.ItemUnitID, line.StoreID, line.Quantity, unitCost, line.Notes, line.Batches));
        }

        // All lines are received in one call, at the derived unit costs.
        await _inventory.ReceiveStockAsync(connection, tx, InvoiceType.SaleReturn, invoiceId, request.InvoiceDate, receiptLines, userId, request.CenterID, baseCurrencyId);

        int accountId = request.AccID!.Value;
        // Posting receives both the price-side totals and the summed return cost.
        var (regHeadId, regHeadCode) = await _posting.PostSaleReturnAsync(connection, tx,
            invoiceId, invoiceCode, request.InvoiceDate,
            goodsNetTotal, totalReturnCost, request.TaxAmount, request.TotalDiscount, totalAmount,
            accountId, request.CenterID, userId, fiscalYearId, baseCurrencyId, settlements);
        await InvoiceSettlementBuilder.WriteSplitsAsync(connection, tx, invoiceId, settlements, request.Pos?.ShiftID, SourceFormOf(request));

        // The fourth value here is the total return cost.
        return new InvoiceSaveResult(invoiceId, invoiceCode, totalAmount, totalReturnCost, regHeadId, regHeadCode);
    }

    // ----------------------------------------------------------------
    // SHARED HELPERS
    // ----------------------------------------------------------------
    private async Task<bool> EnforceScreenFlagsAsync(SaveInvoiceRequest request, int userId, string? guardForm)
    {
        // Checks screen options for the guard form and returns whether the user may save with an
        // empty balance. With no guard form, every check is skipped and true is returned.
        if (string.IsNullOrWhiteSpace(guardForm)) return true; // caller skipped the flag checks
        // Any positive invoice or line discount counts; zero or negative discounts do not trigger
        // the check.
        bool discountUsed = request.TotalDiscount > 0 || request.Lines.Any(l => l.Discount > 0);
        if (discountUsed && !await _permissions.HasPermissionAsync(userId, guardForm, ScreenOptions.AllowEditDiscount))
            throw new UnauthorizedAccessException("هذه الشاشة لا تسمح بإضافة خصومات على الفواتير.");

        // Only sales with a non-zero pay type need the settlement-edit option. Purchases and
        // returns never reach this check's throw.
        bool paidPosted = request.InvoiceType == InvoiceType.Sale && request.InvoicePayType != 0;
        if (paidPosted && !await _permissions.HasPermissionAsync(userId, guardForm, ScreenOptions.AllowEndedSettlementsEdit))
            throw new UnauthorizedAccessException("هذه الشاشة لا تسمح بتسوية الفواتير المدفوعة أو الآجلة.");

        // This result becomes the userMayGoNegative value passed to validation.
        return await _permissions.HasPermissionAsync(userId, guardForm, ScreenOptions.AllowSaveEmptyBalance);
    }

    /// <summary>
    /// Credit limit is an exposure cap on the account: current exposure plus the new remainder
    /// must stay within the limit.
    /// </summary>
    private static async Task EnsureCreditLimitAsync(MySqlConnection conn, MySqlTransaction tx, int accountId, decimal newExposure)
    {
        // Reads the configured limit and RemainingDept as the current exposure. When no row
        // matches the account id, the method returns without checking.
        await using var cmd = new MySqlCommand(@"
SELECT IFNULL(credit_limit,0) limit1, IFNULL(RemainingDept,0) exposure, a.acc_name
FROM accounting_tree a WHERE a.acc_id=@Id", conn, tx);
        cmd.Parameters.AddWithValue("@Id", accountId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return;
        decimal limit = DbRows.Decimal(r, "limit1");
        if (limit <= 0) return; // no limit configured
        decimal exposure = DbRows.Decimal(r, "exposure");
        // The small tolerance absorbs 7-decimal rounding. Example: limit 1000, exposure 900 and a
        // new remainder of 150 give 1050, which exceeds 1000.0000001, so it throws; a remainder of
        // 100 lands exactly on the limit and passes.
        if (exposure + newExposure > limit + 0.0000001m)
            throw new InvalidOperationException(
                $"«{DbRows.Text(r, "acc_name")}» تجاوز سقف الائتمان: الرصيد {exposure:N2} + الفاتورة {newExposure:N2} > السقف {limit:N2}.");
    }

    /// <summary>
    /// This label is passed to WriteSplitsAsync as the source form of the settlement splits for
    /// every saved invoice.
    /// </summary>
    private static string SourceFormOf(SaveInvoiceRequest request)
        => request.Pos is not null ? "InvoicePOS.razor" : "InvoiceCreate.razor";

    /// <summary>
    /// Inserts one detail row and returns its id from LAST_INSERT_ID. cur_price holds the unit
    /// price, item_descpercentage the line discount amount, totle_cost the priced total, avg_price
    /// the unit cost and totle_avg the total cost. ResolveReturnUnitCostAsync later averages
    /// totle_avg over item_qty from these same rows.
    /// </summary>
    private static async Task<int> InsertDetailAsync(
        MySqlConnection conn, MySqlTransaction tx,
        int invoiceId, InvoiceLineRequest line, int lineNo,
        decimal lineTotal, decimal unitCost, decimal totalCost,
        int currencyId, int baseCurrencyId)
    {
        await using var detailCmd = new MySqlCommand(@"
INSERT INTO invoice_credit_debit_details
(fk_invoice_id,itemsunit_id,item_qty,cur_price,item_descpercentage,totle_cost,avg_price,totle_avg,tostore_id,currency_id,defcurrency_id,Sts2_invoice_details_no,notes)
VALUES
(@InvoiceId,@ItemUnitId,@Qty,@UnitPrice,@Discount,@Total,@UnitCost,@TotalCost,@StoreId,@CurrencyId,@BaseCurrencyId,@LineNo,@Notes); SELECT LAST_INSERT_ID();", conn, tx);
        detailCmd.Parameters.AddWithValue("@InvoiceId", invoiceId);
        detailCmd.Parameters.AddWithValue("@ItemUnitId", line.ItemUnitID);
        detailCmd.Parameters.AddWithValue("@Qty", line.Quantity);
        detailCmd.Parameters.AddWithValue("@UnitPrice", line.UnitPrice);
        detailCmd.Parameters.AddWithValue("@Discount", line.Discount);
        detailCmd.Parameters.AddWithValue("@Total", lineTotal);
        detailCmd.Parameters.AddWithValue("@UnitCost", unitCost);
        detailCmd.Parameters.AddWithValue("@TotalCost", totalCost);
        detailCmd.Parameters.AddWithValue("@StoreId", line.StoreID);
        detailCmd.Parameters.AddWithValue("@CurrencyId", currencyId);
        detailCmd.Parameters.AddWithValue("@BaseCurrencyId", baseCurrencyId);
        detailCmd.Parameters.AddWithValue("@LineNo", lineNo);
        // Blank notes are stored as NULL; other notes are trimmed.
        detailCmd.Parameters.AddWithValue("@Notes", string.IsNullOrWhiteSpace(line.Notes) ? DBNull.Value : line.Notes.Trim());

        object? result = await detailCmd.ExecuteScalarAsync();
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Opens its own connection and reads the settings without a transaction, using the same
    /// defaults as the save paths.
    /// </summary>
    public async Task<InvoiceInventorySettingsDto> GetInvoiceRelevantSettingsAsync()
    {
        await using MySqlConnection connection = _db.CreateConnection();
        await connection.OpenAsync();
        return await GetInvoiceInventorySettingsAsync(connection, null);
    }

    /// <summary>
    /// Returns one page of invoice headers together with the total number of matches. Both queries
    /// share the same WHERE text and bind parameters through AddSearchParams, so the count and the
    /// page filter the same way.
    /// </summary>
    public async Task<(IReadOnlyList<InvoiceListItem> Items, int TotalCount)> SearchAsync(
        InvoiceType? invoiceType, DateTime? from, DateTime? to,
        int? accId, int? storeId, string? q, int page, int pageSize,
        int? saleMode = null, bool excludeDrafts = false, int? userId = null)
    {
        // A page below 1 becomes 1, and the page size is clamped to 5–100. Example: page 3 with
        // size 20 gives offset 40; size 500 becomes 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 5, 100);
        int offset = (page - 1) * pageSize;

        await using MySqlConnection connection = _db.CreateConnection();
        await connection.OpenAsync();

        // Each filter is written as "@Param IS NULL OR …", so a null argument disables it. The
        // store filter matches an invoice when any of its detail lines uses that store. The text
        // query searches number, code and account name as substrings.
        string where = @"
WHERE (@CreatedByUserId IS NULL OR h.Sts1_user_id=@CreatedByUserId)
  AND (@InvoiceType IS NULL OR h.invoice_type=@InvoiceType)
  AND (@From IS NULL OR h.invoice_date_ar>=@From)
  AND (@To IS NULL OR h.invoice_date_ar<=@To)
  AND (@AccId IS NULL OR h.acc_id=@AccId)
  AND (@StoreId IS NULL OR EXISTS (SELECT 1 FROM invoice_credit_debit_details d WHERE d.fk_invoice_id=h.invoiceID AND d.tostore_id=@StoreId))
  AND (@Query IS NULL OR h.invoice_num LIKE CONCAT('%',@Query,'%') OR h.invoice_code LIKE CONCAT('%',@Query,'%') OR a.acc_name LIKE CONCAT('%',@Query,'%'))
  AND (@SaleMode IS NULL OR h.sale_mode=@SaleMode)
  AND (@ExcludeDrafts = 0 OR h.is_draft=0)";

        // Shared by the list query, which appends more computed columns after it.
        const string selectClause = @"
SELECT h.invoiceID,h.invoice_num,h.invoice_type,
       h.invoice_date_ar,
       h.acc_id,ifnull(a.acc_name,'') acc_name,
       ifnull(h.sub_total2,0) sub_total2,ifnull(h.sub_all_descpercentage3,0) sub_all_descpercentage3,
       ifnull(h.paid,0) paid,ifnull(h.remained,0) remained,
       ifnull(h.invoice_paytype,0) invoice_paytype,ifnull(h.notes,'') notes,
       ifnull(h.is_draft,0) is_draft";

        // Count query
        string countSql = "SELECT COUNT(*) FROM invoice_credit_debit h LEFT JOIN accounting_tree a ON a.acc_id=h.acc_id" + where;
        await using MySqlCommand countCmd = new(countSql, connection);
        AddSearchParams(countCmd, invoiceType, from, to, accId, storeId, q, saleMode, excludeDrafts, userId);
        int totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

        // Extra columns are the parent invoice's account name, the scope key, the name of the
        // store with the smallest id on the invoice's lines, and the creator's full name. Rows
        // sort by sale date when present, else by invoice date, then by daily order number and id,
        // newest first.
        string sql = selectClause + @",
       IFNULL((SELECT t.acc_name FROM invoice_credit_debit q LEFT JOIN accounting_tree t ON t.acc_id=q.acc_id
         WHERE q.invoiceID=h.ParentInvoiceID LIMIT 1),'') AS ParentInvoiceLabel,
       IFNULL(h.invoice_scope_key,'') AS invoice_scope_key,
       IFNULL((SELECT sl.StoreName FROM accountingstore sl WHERE sl.StoreID=(SELECT MIN(d.tostore_id)
         FROM invoice_credit_debit_details d WHERE d.fk_invoice_id=h.invoiceID)),'') AS store_name,
       IFNULL((SELECT us.FullName FROM users us WHERE us.UserID=h.Sts1_user_id),'') AS user_full_name
FROM invoice_credit_debit h
LEFT JOIN accounting_tree a ON a.acc_id=h.acc_id" + where + @"
ORDER BY IF(h.sale_date IS NOT NULL,h.sale_date,h.invoice_date_ar) DESC,
         IFNULL(h.daily_order_no,0) DESC,h.invoiceID DESC
LIMIT @Offset,@Limit";
        await using MySqlCommand listCmd = new(sql, connection);
        AddSearchParams(listCmd, invoiceType, from, to, accId, storeId, q, saleMode, excludeDrafts, userId);
        // Offset and limit are bound only on the list command; the count query has no paging.
        listCmd.Parameters.AddWithValue("@Offset", offset);
        listCmd.Parameters.AddWithValue("@Limit", pageSize);

        List<InvoiceListItem> items = new();
        await using MySqlDataReader reader = await listCmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The type is read once and used both as the raw value and for the display name from
            // InvoiceTypeMeta.
            int typeVal = DbRows.Int(reader, "invoice_type");
            items.Add(new InvoiceListItem(
                DbRows.Int(reader, "invoiceID"),
                DbRows.Text(reader, "invoice_num"),
                typeVal,
                InvoiceTypeMeta.ArabicName((InvoiceType)typeVal),
                DbRows.Date(reader, "invoice_date_ar"),
                DbRows.Text(reader, "acc_name"),
                DbRows.Decimal(reader, "sub_total2"),
                DbRows.Decimal(reader, "paid"),
                DbRows.Decimal(reader, "remained"),
                DbRows.Int(reader, "invoice_paytype"),
                DbRows.Text(reader, "store_name"),
                DbRows.Text(reader, "user_full_name")
            ));
        }
        // totalCount counts all matches, not just the rows on this page.
        return (items, totalCount);
    }

    // ----------------------------------------------------------------
    // GET DETAILS
    // ----------------------------------------------------------------
    public async Task<InvoiceDetails?> GetDetailsAsync(int invoiceId)
    {
        // Loads one invoice with its journal head, lines, batches and serials on one connection,
        // without a transaction. Returns null when no header with status 1 exists.
        await using MySqlConnection connection = _db.CreateConnection();
        await connection.OpenAsync();

        InvoiceDetails? header = null;
        // type is kept outside the reader so the register lookup can derive the source document
        // type from it.
        int type = 0;
        // is_pos_doc is true for invoice type 5 or 6, for sale mode 7 or 8, or when sale_date is
        // filled. Together with the type and sale mode, it selects the print document key.
        const string headerSql = @"
SELECT h.invoiceID,
       h.invoice_num,h.invoice_type,h.invoice_date_ar,
       h.sale_date,
       h.currency_id,h.acc_id,ifnull(a.acc_name,'') acc_name,a.phone,a.address,h.center_id,us.UserName,
       c.CurrencyCode,c.CurrencyName,ifnull(c.DecimalPlaces,0) DecimalPlaces,
       ifnull(h.sub_total2,0) sub_total2,ifnull(h.sub_all_descpercentage3,0) sub_all_descpercentage3,
       ifnull(h.fees,0) fees,ifnull(h.paid,0) paid,ifnull(h.remained,0) remained,
       ifnull(h.invoice_paytype,0) invoice_paytype,ifnull(h.notes,'') notes,ifnull(h.is_draft,0) is_draft,
       ifnull(h.sale_mode,0) sale_mode,h.pos_id,
       h.invoice_code,h.invoice_ref,h.invoice_scope_key,ifnull(h.daily_order_no,0) daily_order_no,
       (h.invoice_type in (5,6) OR h.sale_mode IN (7,8) OR h.sale_date IS NOT NULL) AS is_pos_doc,
       (IFNULL(h.sts1_entity_id,0)=0 AND h.plan_id IS NULL AND (
          SELECT COUNT(*) FROM invoice_credit_debit_details d
           WHERE d.fk_invoice_id=h.invoiceID AND d.item_batches IS NOT NULL) > 0
        AND (SELECT COUNT(*) FROM invoice_credit_debit_details d
              WHERE d.fk_invoice_id=h.invoiceID AND d.item_batches IS NULL) = 0
        AND (SELECT MAX(ib.entrydate) FROM item_batches ib
              WHERE ib.invoicedetails_id IN (SELECT d2.invoicedetails_id FROM invoice_credit_debit_details d2
                                              WHERE d2.fk_invoice_id=h.invoiceID)) IS NOT NULL
       ) AS legacy_inv030,
       (SELECT t.acc_name FROM invoice_credit_debit pq LEFT JOIN accounting_tree t ON t.acc_id=pq.acc_id
         WHERE pq.invoiceID=h.ParentInvoiceID LIMIT 1) AS ParentInvoiceLabel,
       ifnull((SELECT s.invoice_type FROM invoice_credit_debit s WHERE s.invoiceID=h.ParentInvoiceID LIMIT 1),0) AS parent_type,
       ifnull((SELECT SUM(d.dep_qty - ifnull((SELECT SUM(r.qty) FROM invoice_credit_debit_details_returned r
                                             WHERE r.orginal_invicedetails_id=d.invoicedetails_id),0))
               FROM invoice_credit_debit_details d WHERE d.fk_invoice_id=h.invoiceID),0) AS returnable_qty
FROM invoice_credit_debit h
LEFT JOIN accounting_tree a ON h.acc_id=a.acc_id
LEFT JOIN tblCurrency c ON c.CurrencyID=h.currency_id LEFT JOIN users us ON us.UserID=h.Sts1_user_id
WHERE h.invoiceID=@Id AND h.sts1_status=1 LIMIT 1";

        await using (MySqlCommand cmd = new MySqlCommand(headerSql, connection))
        {
            cmd.Parameters.AddWithValue("@Id", invoiceId);
            await using MySqlDataReader reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                type = DbRows.Int(reader, "invoice_type");
                // Positional constructor. Several slots are filled with null, 0 or an empty line
                // list here; the journal head fields and the lines are filled in by the later
                // steps through with expressions.
                header = new InvoiceDetails(
                    DbRows.Int(reader, "invoiceID"),
                    DbRows.Text(reader, "invoice_num"),
                    type,
                    InvoiceTypeMeta.ArabicName((InvoiceType)type),
                    DbRows.Date(reader, "invoice_date_ar"),
                    reader.IsDBNull(reader.GetOrdinal("acc_id")) ? null : DbRows.Int(reader, "acc_id"),
                    DbRows.Text(reader, "acc_name"),
                    DbRows.Int(reader, "invoice_paytype"),
                    reader.IsDBNull(reader.GetOrdinal("currency_id")) ? null : DbRows.Int(reader, "currency_id"),
                    DbRows.Decimal(reader, "sub_total2"),
                    DbRows.Decimal(reader, "sub_all_descpercentage3"),
                    DbRows.Decimal(reader, "fees"),
                    DbRows.Decimal(reader, "paid"),
                    DbRows.Decimal(reader, "remained"),
                    DbRows.Text(reader, "notes"),
                    null,
                    null,
                    [],
                    reader.IsDBNull(reader.GetOrdinal("center_id")) ? null : DbRows.Int(reader, "center_id"),
                    PrintDocumentCatalog.InvoiceDocKey((InvoiceType)type, DbRows.Int(reader, "sale_mode"), DbRows.Int(reader, "is_pos_doc") == 1),
                    DbRows.Int(reader, "sale_mode"),
                    DbRows.TextOrNull(reader, "CurrencyCode"),
                    DbRows.TextOrNull(reader, "CurrencyName"),
                    null,
                    DbRows.Int(reader, "DecimalPlaces"),
                    0,
                    DbRows.TextOrNull(reader, "UserName"),
                    DbRows.TextOrNull(reader, "phone"),
                    DbRows.TextOrNull(reader, "address")
                );
            }
        }

        // An inactive or missing invoice stops here, before any further queries.
        if (header is null) return null;

        // The newest register row for this source document type and id supplies the journal head
        // id and code. When none exists, those fields keep the values given in the header
        // constructor.
        const string registerSql = @"
SELECT r.registerid AS RegHeadID, IFNULL(r.codefat,'') AS RegHeadCode
FROM register r
WHERE r.source_doc_type=@SourceDocType AND r.source_doc_id=@Id
ORDER BY r.registerid DESC LIMIT 1";
        await using (MySqlCommand cmd = new MySqlCommand(registerSql, connection))
        {
            cmd.Parameters.AddWithValue("@SourceDocType", InvoiceTypeMeta.SourceDocType((InvoiceType)type));
            cmd.Parameters.AddWithValue("@Id", invoiceId);
            await using MySqlDataReader reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                header = header with
                {
                    RegHeadID = DbRows.Int(reader, "RegHeadID"),
                    RegHeadCode = DbRows.Text(reader, "RegHeadCode")
                };
            }
        }

        // Lines come back in saved line-number order. returnable_qty subtracts already returned
        // quantities from dep_qty, and has_serials is computed per line.
        const string detailSql = @"
SELECT d.invoicedetails_id,d.itemsunit_id,
       u.product_name_ar product_name, u.product_code, ic.catname cat_name,
       it.itemtype_name type_name,
       ifnull(d.unitnames_id,0) unit_id,ifnull(u.unitname_ar,'') unit_name,
       d.item_qty,d.cur_price,d.item_descpercentage,d.totle_cost,
       ifnull(d.avg_price,0) avg_price,ifnull(d.totle_avg,0) totle_avg,
       ifnull(d.tostore_id,0) tostore_id,ifnull(sl.StoreName,'') store_name,
       ifnull(d.notes,'') notes,d.item_batches,
       (d.dep_qty - ifnull((SELECT SUM(r.qty) FROM invoice_credit_debit_details_returned r
                             WHERE r.orginal_invicedetails_id=d.invoicedetails_id),0)) returnable_qty,
       ((SELECT COUNT(*) FROM item_serial_numbers sn WHERE sn.invoice_details_id=d.invoicedetails_id) > 0) has_serials,
       ifnull(i.reduce,0) reduce,ifnull(i.AutoBatchSelection,0) AutoBatchSelection
FROM invoice_credit_debit_details d
LEFT JOIN itemsproduct p ON d.itemsunit_id=p.itemproduct_id
LEFT JOIN product_units pu ON p.unit_salls_id=pu.productunit_id
LEFT JOIN product_names u ON pu.product_name_id=u.productName_id
LEFT JOIN itemscard i ON i.itemcard_id=p.itemcard_id
LEFT JOIN itemsclases ic ON i.itemsclass_id=ic.catid
LEFT JOIN itemstype it ON i.itemtype_id=it.itemtype_id
LEFT JOIN accountingstore sl ON d.tostore_id=sl.StoreID
WHERE d.fk_invoice_id=@Id ORDER BY d.Sts2_invoice_details_no";

        // Each line starts without batches or serials; the loop below attaches them.
        List<InvoiceLineDto> lines = new();
        await using (MySqlCommand cmd = new MySqlCommand(detailSql, connection))
        {
            cmd.Parameters.AddWithValue("@Id", invoiceId);
            await using MySqlDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                lines.Add(new InvoiceLineDto(
                    DbRows.Int(reader, "invoicedetails_id"),
                    DbRows.Int(reader, "itemsunit_id"),
                    DbRows.Text(reader, "product_name"),
                    DbRows.Text(reader, "product_code"),
                    DbRows.Text(reader, "unit_name"),
                    DbRows.Int(reader, "tostore_id"),
                    DbRows.Text(reader, "store_name"),
                    DbRows.Decimal(reader, "item_qty"),
                    DbRows.Decimal(reader, "cur_price"),
                    DbRows.Decimal(reader, "item_descpercentage"),
                    DbRows.Decimal(reader, "totle_cost"),
                    DbRows.Decimal(reader, "avg_price"),
                    DbRows.Decimal(reader, "totle_avg"),
                    DbRows.Text(reader, "notes"),
                    null,
                    null,
                    DbRows.Int(reader, "reduce") == 1,
                    DbRows.Int(reader, "has_serials") == 1,
                    DbRows.Int(reader, "AutoBatchSelection") == 1
                ));
            }
        }

        const string batchSql = @"
SELECT b.foid,b.batch_id,b.batchno,b.expdate_ar,b.entrydate,b.item_qty,b.batchcost,b.batchtotalcost,ifnull(d.tostore_id,0) tostore_id
FROM item_batches b
JOIN invoice_credit_debit_details d ON d.invoicedetails_id=b.invoicedetails_id
WHERE d.fk_invoice_id=@InvoiceId AND b.invoicedetails_id=@DetailId ORDER BY b.foid";

        const string serialSql = @"
SELECT itemSerialID, IFNULL(serialno,'') serialno, IFNULL(status,0) status
FROM item_serial_numbers WHERE invoice_details_id=@DetailId ORDER BY itemSerialID";

        // Batches and serials take two extra queries per line. A line is replaced by a copy
        // carrying them only when rows exist; otherwise it keeps the values from its constructor.
        for (int i = 0; i < lines.Count; i++)
        {
            InvoiceLineDto line = lines[i];
            await using (MySqlCommand batchCmd = new MySqlCommand(batchSql, connection))
            {
                batchCmd.Parameters.AddWithValue("@InvoiceId", invoiceId);
                batchCmd.Parameters.AddWithValue("@DetailId", line.DetailID);
                List<InvoiceLineBatchDto> batches = new();
                await using (MySqlDataReader batchReader = await batchCmd.ExecuteReaderAsync())
                {
                    while (await batchReader.ReadAsync())
                    {
                        // An empty batch number becomes null, and a stored expiry date is
                        // converted to DateOnly.
                        string? batchNo = DbRows.Text(batchReader, "batchno");
                        DateTime? exp = DbRows.Date(batchReader, "expdate_ar");
                        batches.Add(new InvoiceLineBatchDto(
                            InvoiceDetailBatchID: DbRows.Int(batchReader, "foid"),
                            BatchID: DbRows.Int(batchReader, "batch_id"),
                            BatchNo: string.IsNullOrEmpty(batchNo) ? null : batchNo,
                            ExpiryDate: exp.HasValue ? DateOnly.FromDateTime(exp.Value) : null,
                            Qty: DbRows.Decimal(batchReader, "item_qty"),
                            UnitCost: DbRows.Decimal(batchReader, "batchcost"),
                            TotalCost: DbRows.Decimal(batchReader, "batchtotalcost")
                        ));
                    }
                }
                // The replaced line is stored back into the list, so the serial step below reads
                // the updated copy through lines[i].
                if (batches.Count > 0)
                    lines[i] = line with { Batches = batches };

                await using MySqlCommand serialCmd = new MySqlCommand(serialSql, connection);
                serialCmd.Parameters.AddWithValue("@InvoiceId", invoiceId);
                serialCmd.Parameters.AddWithValue("@DetailId", lines[i].DetailID);
                List<InvoiceLineSerialDto> serials = new();
                await using (MySqlDataReader serialReader = await serialCmd.ExecuteReaderAsync())
                {
                    while (await serialReader.ReadAsync())
                    {
                        serials.Add(new InvoiceLineSerialDto(
                            SerialID: DbRows.Int(serialReader, "itemSerialID"),
                            SerialNo: DbRows.Text(serialReader, "serialno") ?? "",
                            Status: DbRows.Text(serialReader, "status") ?? ""
                        ));
                    }
                }
                // The second with builds on lines[i], so batches attached just above are kept.
                if (serials.Count > 0)
                    lines[i] = lines[i] with { Serials = serials };
            }
        }

        // The lines are attached last, replacing the empty list given to the constructor.
        return header with { Lines = lines };
    }

    // ----------------------------------------------------------------
    // HELPERS
    // ----------------------------------------------------------------
    private static void AddSearchParams(MySqlCommand cmd, InvoiceType? type, DateTime? from, DateTime? to, int? accId, int? storeId, string? q, int? saleMode = null, bool excludeDrafts = false, int? userId = null)
    {
        // Binds every filter parameter, using DBNull for absent values so the matching "IS NULL
        // OR" clause lets all rows through. The text query is trimmed, and a blank one counts as
        // absent. It is called once per command because the count and list commands each need
        // their own parameter set.
        cmd.Parameters.AddWithValue("@CreatedByUserId", userId is null ? DBNull.Value : userId.Value);
        cmd.Parameters.AddWithValue("@InvoiceType", type.HasValue ? (int)type.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@From", from.HasValue ? from.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@To", to.HasValue ? to.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@AccId", accId.HasValue ? accId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@StoreId", storeId.HasValue ? storeId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@Query", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        cmd.Parameters.AddWithValue("@SaleMode", saleMode.HasValue ? saleMode.Value : DBNull.Value);
        // excludeDrafts is bound as 0 or 1, so false disables the draft filter through
        // "@ExcludeDrafts = 0".
        cmd.Parameters.AddWithValue("@ExcludeDrafts", excludeDrafts ? 1 : 0);
    }

    /// <summary>
    /// Each calendar date gets its own sequence key, so order numbers are kept per day. The key
    /// uses the invoice date, not the current clock.
    /// </summary>
    private static Task<int> NextDailyOrderNoAsync(MySqlConnection conn, MySqlTransaction tx, DateTime date)
        => AppSequence.NextIntAsync(conn, tx, $"pos_daily_order:{date:yyyy-MM-dd}");

    private static async Task ClearHeldCartAsync(MySqlConnection conn, MySqlTransaction tx, long? heldId)
    {
        // A null or non-positive id means there is no held cart to delete.
        if (heldId is not > 0) return;
        await using MySqlCommand cmd = new("DELETE FROM pos_held_carts WHERE HeldID=@HeldID", conn, tx);
        cmd.Parameters.AddWithValue("@HeldID", heldId.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Picks a unit cost for returned goods in three steps. First, the parent invoice's
    /// OriginalUnitCost for the same item unit, from its latest line, if positive. Next, the
    /// store's total cost divided by its total quantity. Last, an item_store tinyCost, or 0 when
    /// none exists.
    /// </summary>
    private static async Task<decimal> ResolveReturnUnitCostAsync(MySqlConnection conn, MySqlTransaction tx, int? parentInvoiceId, int itemUnitId, int storeId)
    {
        if (parentInvoiceId is > 0)
        {
            await using MySqlCommand originalCmd = new(@"
SELECT OriginalUnitCost
FROM invoice_credit_debit_details
WHERE fk_invoice_id=@InvoiceId AND itemsunit_id=@ItemUnitId
ORDER BY invoicedetails_id DESC LIMIT 1", conn, tx);
            originalCmd.Parameters.AddWithValue("@InvoiceId", parentInvoiceId.Value);
            originalCmd.Parameters.AddWithValue("@ItemUnitId", itemUnitId);
            object? joinedCost = await originalCmd.ExecuteScalarAsync();
            // A NULL, missing or non-positive parent cost falls through to the store average.
            if (joinedCost is not null and not DBNull)
            {
                decimal original = Convert.ToDecimal(joinedCost);
                if (original > 0) return Math.Round(original, 7);
            }
        }

        // Sums every detail row for the item and store, whatever the invoice type. Example:
        // totle_avg values of 300 and 200 with quantities 12 and 8 give 500 / 20 = 25. Zero or
        // negative sums fall through to the next step.
        await using (MySqlCommand storeCostCmd = new(@"
SELECT SUM(d.totle_avg),SUM(d.item_qty)
FROM invoice_credit_debit_details d
WHERE d.itemsunit_id=@ItemUnitId AND d.tostore_id=@StoreId", conn, tx))
        {
            storeCostCmd.Parameters.AddWithValue("@ItemUnitId", itemUnitId);
            storeCostCmd.Parameters.AddWithValue("@StoreId", storeId);
            await using MySqlDataReader storeReader = await storeCostCmd.ExecuteReaderAsync();
            if (await storeReader.ReadAsync() && !storeReader.IsDBNull(0) && !storeReader.IsDBNull(1))
            {
                decimal amount = storeReader.GetDecimal(0);
                decimal qty = storeReader.GetDecimal(1);
                if (qty > 0 && amount > 0) return Math.Round(amount / qty, 7);
            }
        }

        // This last fallback matches on the item unit alone, without the store.
        await using MySqlCommand currentCostCmd = new("SELECT tinyCost FROM item_store WHERE itemsunit_id=@ItemUnitId LIMIT 1", conn, tx);
        currentCostCmd.Parameters.AddWithValue("@ItemUnitId", itemUnitId);
        object? cost = await currentCostCmd.ExecuteScalarAsync();
        return cost is null or DBNull ? 0m : Math.Round(Convert.ToDecimal(cost), 7);
    }

    /// <summary>
    /// A missing setting row gives null and then 1, and a row with a NULL value gives 1 through
    /// IFNULL.
    /// </summary>
    private static async Task<int> GetBaseCurrencyIdAsync(MySqlConnection conn, MySqlTransaction tx)
    {
        await using MySqlCommand cmd = new("SELECT CAST(IFNULL(setting_value,'1') AS UNSIGNED) FROM app_setting WHERE setting_key='DefaultCurrencyID'", conn, tx);
        object? v = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(v ?? 1);
    }

    /// <summary>
    /// Delegates to FiscalYearScope.ResolveOpenAsync, passing the invoice date and a document
    /// label.
    /// </summary>
    private static Task<int> GetFiscalYearIdAsync(MySqlConnection conn, MySqlTransaction tx, DateTime date)
        => FiscalYearScope.ResolveOpenAsync(conn, tx, date, "فاتورة");

    /// <summary>
    /// Throws when the item unit has no matching item card. The first value is true when either the
    /// reduce flag or the AutoBatchSelection flag is 1. TrackingMode is returned as text, "None"
    /// when unset, and does not affect that flag.
    /// </summary>
    private static async Task<(bool IsBatchTracked, string TrackingMode)> GetItemTrackingInfoAsync(
        MySqlConnection conn, MySqlTransaction tx, int itemUnitId)
    {
        const string sql = @"
SELECT IFNULL(itemscard.TrackingMode,'None') tracking_mode, IFNULL(itemscard.reduce,0) reduce, IFNULL(itemscard.AutoBatchSelection,0) AutoBatchSelection
FROM itemscard INNER JOIN itemsproduct ON itemsproduct.itemcard_id=itemscard.itemcard_id
WHERE itemsproduct.itemproduct_id=@Id LIMIT 1";
        await using MySqlCommand cmd = new(sql, conn, tx);
        cmd.Parameters.AddWithValue("@Id", itemUnitId);
        await using MySqlDataReader reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            throw new InvalidOperationException($"Item #{itemUnitId} المطلوب في الفاتورة غير موجود في بطاقة الصنف.");
        string trackingMode = DbRows.Text(reader, "tracking_mode") ?? "None";
        bool legacyReduce = DbRows.Int(reader, "reduce") == 1 || DbRows.Int(reader, "AutoBatchSelection") == 1;
        return (legacyReduce, trackingMode);
    }

    /// <summary>
    /// Reads the six inventory settings in one parameterized IN query. Blank keys and values are
    /// skipped, and values are trimmed.
    /// </summary>
    private static async Task<InvoiceInventorySettingsDto> GetInvoiceInventorySettingsAsync(MySqlConnection conn, MySqlTransaction? tx)
    {
        string[] keys = [InventorySettings.AutoSelectExpiryBatch, InventorySettings.AllowManualBatchSelection, InventorySettings.BlockExpiredBatchSale, InventorySettings.AllowSerialInputInSales, InventorySettings.KeepSerialWhenTransferred, InventorySettings.ExpiryWarningDays];
        Dictionary<string, string> values = new();
        // Placeholders @Key0 to @Key5 are generated from the array, so adding a key to the array
        // extends the query and its parameters together.
        string sql = $@"SELECT setting_key,setting_value FROM app_setting WHERE setting_key IN ({string.Join(",", keys.Select((_, index) => $"@Key{index}"))})";
        await using MySqlCommand cmd = new(sql, conn, tx);
        for (int i = 0; i < keys.Length; i++)
            cmd.Parameters.AddWithValue($"@Key{i}", keys[i]);
        await using MySqlDataReader reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            string? key = DbRows.Text(reader, "setting_key");
            string? value = DbRows.Text(reader, "setting_value");
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                values[key] = value.Trim();
        }
        // Warning days default to 30 and keep that value unless the stored text parses as a
        // non-negative integer. Example: "abc" or "-5" leave 30, while "0" gives 0.
        int expiryWarningDays = 30;
        if (values.TryGetValue(InventorySettings.ExpiryWarningDays, out string? warning) && int.TryParse(warning, out int parsed) && parsed >= 0)
            expiryWarningDays = parsed;
        // Missing flags take the defaults shown: expiry auto-selection and expired-batch blocking
        // are on, and the other flags are off.
        return new InvoiceInventorySettingsDto(
            On(InventorySettings.AutoSelectExpiryBatch, true),
            On(InventorySettings.AllowManualBatchSelection, false),
            On(InventorySettings.BlockExpiredBatchSale, true),
            On(InventorySettings.AllowSerialInputInSales, false),
            On(InventorySettings.KeepSerialWhenTransferred, false),
            expiryWarningDays);
        // A stored flag is on only if its trimmed value equals InventorySettings.On exactly. Any
        // other stored text means off, while a missing key keeps the fallback.
        bool On(string key, bool fallback) => values.TryGetValue(key, out string? value) ? value == InventorySettings.On : fallback;
    }
}
