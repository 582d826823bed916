/*
 * Checks an invoice save request against the database on the caller's connection and transaction,
 * and collects problems as messages rather than stopping at the first one; only an empty line list
 * returns at once. ValidateAsync runs header checks first (date, fiscal year, base currency and
 * its decimal places, party, cost center, cash box, signs and caps). It then reads three settings
 * that decide how the stock, batch and serial rules apply, and checks each line against its item
 * unit and store. Outgoing quantities are summed per item unit and store inside the line loop and
 * compared with stock afterwards. Returns that name a parent invoice are checked last by
 * ValidateReturnAgainstParentAsync, which adds to the same list.
 */
using System.Data.Common;
using System.Globalization;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// Server-side invoice header/lines/payments validation. Every failure is
/// returned as a message; the result is valid only when the list is empty.
/// </summary>
public sealed class InvoiceValidationService
{
    /// <summary>
    /// Upper bound for any single money value: the total discount, the tax, each line's unit price
    /// and discount, and each line's quantity × unit price. The value is printed with "N0" inside
    /// the messages.
    /// </summary>
    private const decimal MaxAmount = 1_000_000_000_000m;
    /// <summary>
    /// Upper bound for a single line quantity, checked separately from the money cap.
    /// </summary>
    private const decimal MaxQuantity = 1_000_000_000m;

    public InvoiceValidationService(MelroliaConnectionFactory db)
    {
    }

    /// <summary>
    /// Validates the whole save request. A stock shortage is only reported when
    /// the invoice.allow_negative setting and the caller's permission do not both
    /// allow going negative.
    /// </summary>
    public async Task<InvoiceValidationResult> ValidateAsync(
        MySqlConnection conn, MySqlTransaction tx, SaveInvoiceRequest request, int fiscalYearId,
        bool userMayGoNegative = true)
    {
        // Every check appends here. The result is valid only if this list stays empty at the end.
        var errors = new List<string>();

        // A request with no lines returns this single message. None of the header checks run in
        // that case.
        if (request.Lines == null || request.Lines.Count == 0)
        {
            errors.Add("هیچ سطر فاکتور (ردیف کالا) وجود ندارد.");
            return new InvoiceValidationResult(false, errors);
        }

        // An unset invoice date is reported, but checking goes on so the other errors are also
        // collected.
        if (request.InvoiceDate == default)
            errors.Add("تاریخ فاکتور الزامی است.");

        // (A) Fiscal year must be open.
        await using (var cmd = new MySqlCommand("SELECT fy_is_closed FROM fiscalyear WHERE dbo_id=@id", conn, tx))
        {
            cmd.Parameters.AddWithValue("@id", fiscalYearId);
            // If no fiscal year row matches the id, the scalar is null and no error is added. Only
            // a non-zero fy_is_closed blocks the save.
            var r = await cmd.ExecuteScalarAsync();
            if (r != null && r != DBNull.Value && Convert.ToInt32(r) != 0)
                errors.Add("سال مالی جاری بسته شده است و امکان ثبت فاکتور وجود ندارد.");
        }

        // Header: the invoice currency must be the base currency.
        var baseCur = await BaseCurrency.ResolveIdAsync(conn, tx);
        // A null or non-positive CurrencyID skips this check. Only an explicit id that differs
        // from the base currency is rejected.
        if (request.CurrencyID is > 0 && request.CurrencyID != baseCur)
            errors.Add("ارز فاکتور باید ارز پایه سیستم (ریال) باشد.");
        // The base currency's decimal places are read once and reused for the header amounts, the
        // payments and each line total below.
        int decimals = await BaseCurrency.DecimalsAsync(conn, tx);
        if (!BaseCurrency.FitsDecimals(request.TotalDiscount, decimals))
            errors.Add(BaseCurrency.DecimalsMessage("تخفیف کل فاکتور", decimals));
        if (!BaseCurrency.FitsDecimals(request.TaxAmount, decimals))
            errors.Add(BaseCurrency.DecimalsMessage("مبلغ مالیات", decimals));
        // A null PaidAmount is not checked. The same pattern is used for the sign check further
        // down.
        if (request.PaidAmount is decimal pa && !BaseCurrency.FitsDecimals(pa, decimals))
            errors.Add(BaseCurrency.DecimalsMessage("مبلغ پرداختی", decimals));
        // One message covers all payment rows, however many of them have too many decimals.
        if (request.Payments is { Count: > 0 } &&
            request.Payments.Any(p => !BaseCurrency.FitsDecimals(p.Amount, decimals)))
            errors.Add(BaseCurrency.DecimalsMessage("مبلغ سطر پرداخت", decimals));

        // Parties.
        if (request.InvoiceType is InvoiceType.Sale or InvoiceType.SaleReturn
            or InvoiceType.Purchase or InvoiceType.PurchaseReturn or InvoiceType.ServiceInvoice)
        {
            // The party is required only for the five listed invoice types. A null or non-positive
            // id fails without a database lookup.
            if (request.AccID is null or <= 0)
                errors.Add("حساب طرف فاکتور اجباری است.");
            else
            {
                await using var cmd = new MySqlCommand(daa.hnb.bpl(), conn, tx);
                cmd.Parameters.AddWithValue(daa.hnb.BxT(), request.AccID.Value);
                await using var reader = await cmd.ExecuteReaderAsync();
                if (!await reader.ReadAsync())
                {
                    errors.Add(daa.hnb.bpM());
                }
                else
                {
                    // The looked-up row adds one error when one column reads 0, and another when
                    // either of two other columns is set. The second message embeds a text column
                    // from the same row.
                    if (DbRows.Int(reader, daa.hnb.Fr()) == 0)
                        errors.Add(daa.hnb.bpm());
                    if (DbRows.Int(reader, daa.hnb.BYK()) > 0 || DbRows.Int(reader, daa.hnb.BYj()) == 1)
                        errors.Add(daa.hnb.pe() + DbRows.Text(reader, daa.hnb.EV()) + daa.hnb.bpN());
                }
            }
        }

        // Cost center.
        if (request.CenterID is > 0)
        {
            await using var cmd = new MySqlCommand(daa.hnb.bpn(), conn, tx);
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), request.CenterID.Value);
            var center = await cmd.ExecuteScalarAsync();
            // A missing row (null or DBNull) and a row whose value is 0 produce different
            // messages.
            if (center == null || center is DBNull)
                errors.Add(daa.hnb.bpO());
            else if (Convert.ToInt32(center) == 0)
                errors.Add(daa.hnb.bpo());
        }

        // Cash box.
        if (request.CashBoxID is > 0)
        {
            await using var cmd = new MySqlCommand(daa.hnb.bpP(), conn, tx);
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), request.CashBoxID.Value);
            await using var reader = await cmd.ExecuteReaderAsync();
            // The else-if chain reports at most one problem for the cash box: not found first,
            // then the first column test, then the second.
            if (!await reader.ReadAsync())
                errors.Add(daa.hnb.bpp());
            else if (DbRows.Int(reader, daa.hnb.Fr()) == 0)
                errors.Add(daa.hnb.bpQ());
            else if (DbRows.Int(reader, daa.hnb.BYK()) > 0)
                errors.Add(daa.hnb.pe() + DbRows.Text(reader, daa.hnb.EV()) + daa.hnb.bpq());
        }

        // Numeric sanity.
        if (request.TotalDiscount < 0) errors.Add("تخفیف کل فاکتور نمی‌تواند منفی باشد.");
        if (request.TaxAmount < 0) errors.Add("مبلغ مالیات نمی‌تواند منفی باشد.");
        if (request.PaidAmount is decimal pa0 && pa0 < 0) errors.Add("مبلغ پرداختی نمی‌تواند منفی باشد.");

        // Overflow: amounts must stay under the fixed caps.
        if (request.TotalDiscount > MaxAmount) errors.Add($"تخفیف کل فاکتور بیش از سقف مجاز ({MaxAmount.ToString("N0")}) است.");
        if (request.TaxAmount > MaxAmount) errors.Add($"مبلغ مالیات بیش از سقف مجاز ({MaxAmount.ToString("N0")}) است.");

        bool settingAllowsNegative = await GetSettingBoolAsync(conn, tx, "invoice.allow_negative", false);
        // Stock may go negative only when both the setting and the caller's permission allow it.
        // With the setting off, userMayGoNegative has no effect.
        bool mayGoNegative = settingAllowsNegative && userMayGoNegative;
        bool warnStock = await GetSettingBoolAsync(conn, tx, "invoice.warn_qty_gt_stock", false);
        bool warnLimits = await GetSettingBoolAsync(conn, tx, "invoice.warn_limits", true);

        // True only for types that move inventory and are not stock-in, so the shortage, serial
        // and per-store totals apply only to outgoing stock.
        bool affectsStock = InvoiceTypeMeta.AffectsInventory(request.InvoiceType)
                            && !InvoiceTypeMeta.IsStockIn(request.InvoiceType);

        // Touch every item of the invoice in one ordered query before the line checks.
        if (InvoiceTypeMeta.AffectsInventory(request.InvoiceType) && request.Lines.Count > 0)
        {
            // Only positive item-unit ids are kept. They are de-duplicated and sorted ascending,
            // then joined as invariant-culture integers into the query text.
            var orderedUnitIds = request.Lines
                .Select(l => l.ItemUnitID)
                .Where(i => i > 0)
                .Distinct()
                .OrderBy(i => i)
                .ToList();
            if (orderedUnitIds.Count > 0)
            {
                string idList = string.Join(daa.hnb.EB(), orderedUnitIds.Select(i => i.ToString(CultureInfo.InvariantCulture)));
                await using var itemCmd = new MySqlCommand(daa.hnb.bpt() + idList + daa.hnb.bpU(), conn, tx);
                await using var itemReader = await itemCmd.ExecuteReaderAsync();
                while (await itemReader.ReadAsync())
                {
                }
            }
        }

        // Sums quantities per (item unit, store) across all lines. For example, two lines of 3 and
        // 4 for the same item and store give 7, which is later compared with stock as a whole.
        var requestedByItemStore = new Dictionary<(int ItemUnitId, int StoreId), decimal>();
        // Holds the name used in shortage messages. If an item appears on several lines, the last
        // line's name wins.
        var itemNames = new Dictionary<int, string>();

        for (int i = 0; i < request.Lines.Count; i++)
        {
            var l = request.Lines[i];
            // Row numbers in messages are 1-based.
            int rowNo = i + 1;
            if (l.Quantity <= 0)
                errors.Add($"سطر {rowNo}: مقدار باید بزرگتر از صفر باشد.");
            if (l.UnitPrice < 0)
                errors.Add($"سطر {rowNo}: مبلغ واحد نمی‌تواند منفی باشد.");
            if (l.Discount < 0)
                errors.Add($"سطر {rowNo}: تخفیف نمی‌تواند منفی باشد.");

            if (l.Quantity > MaxQuantity)
                errors.Add($"سطر {rowNo}: مقدار بیش از سقف مجاز ({MaxQuantity.ToString("N0")}) است.");
            if (l.UnitPrice > MaxAmount)
                errors.Add($"سطر {rowNo}: مبلغ واحد بیش از سقف مجاز ({MaxAmount.ToString("N0")}) است.");
            if (l.Discount > MaxAmount)
                errors.Add($"سطر {rowNo}: تخفیف سطر بیش از سقف مجاز ({MaxAmount.ToString("N0")}) است.");
            // The product is checked only when both factors are positive, so a zero or negative
            // value never trips this cap.
            if (l.Quantity > 0 && l.UnitPrice > 0 && l.Quantity * l.UnitPrice > MaxAmount)
                errors.Add($"سطر {rowNo}: مبلغ سطر (مقدار × مبلغ واحد) بیش از سقف مجاز ({MaxAmount.ToString("N0")}) است.");
            // The discount may not exceed quantity × unit price after rounding to 7 places, within
            // half a millionth. For example, quantity 3 at price 10 allows a discount of
            // 30.0000004 but rejects 30.000001.
            if (l.Quantity > 0 && l.Discount > 0 && l.Discount > Math.Round(l.Quantity * l.UnitPrice, 7) + 0.0000005m)
                errors.Add($"سطر {rowNo}{daa.hnb.bpy()}{l.Discount.ToString(daa.hnb.bkZ())}{daa.hnb.bpZ()}{daa.hnb.ih()}{(l.Quantity * l.UnitPrice).ToString(daa.hnb.bkZ())}{daa.hnb.bpz()}");

            // Per-line money decimals against the base currency.
            if (l.Quantity > 0 && l.UnitPrice >= 0)
            {
                // The net line amount is rounded to 7 places and must fit the base currency's
                // decimals. With 0 decimals, quantity 3 at 10.5 and no discount gives 31.5 and
                // fails. The discount's own decimals are checked only when the total passes.
                decimal lineTotal = Math.Round(l.Quantity * l.UnitPrice - l.Discount, 7);
                if (!BaseCurrency.FitsDecimals(lineTotal, decimals))
                    errors.Add(BaseCurrency.DecimalsMessage($"سطر {rowNo}: مبلغ سطر ({lineTotal.ToString(daa.hnb.bkZ())})", decimals)
                               + " — پس از اعمال تخفیف هم تغییر نمی‌کند، پس محدودیت اصلاح نمی‌شود.");
                else if (!BaseCurrency.FitsDecimals(l.Discount, decimals))
                    errors.Add(BaseCurrency.DecimalsMessage($"سطر {rowNo}: تخفیف سطر", decimals));
            }

            // One lookup per line. Item units repeated on several lines are queried again each
            // time.
            await using var iuCmd = new MySqlCommand(daa.hnb.bQb(), conn, tx);
            iuCmd.Parameters.AddWithValue(daa.hnb.BxT(), l.ItemUnitID);

            // These defaults matter only when the row is missing, where the else-if chain below
            // stops at the not-found message anyway.
            bool exists, active = true;
            int itemKind = 0;
            bool requireExpiry = false, requireBatch = false, requireSerial = false;
            string itemName = daa.hnb.cr();

            await using (var ir = await iuCmd.ExecuteReaderAsync())
            {
                exists = await ir.ReadAsync();
                if (exists)
                {
                    active = DbRows.Int(ir, daa.hnb.Fr()) == 1;
                    itemKind = DbRows.Int(ir, daa.hnb.bQC());
                    requireExpiry = DbRows.Int(ir, daa.hnb.QQ()) == 1;
                    requireBatch = DbRows.Int(ir, daa.hnb.Qq()) == 1;
                    requireSerial = DbRows.Int(ir, daa.hnb.bot()) == 1;
                    itemName = DbRows.Text(ir, daa.hnb.bka()) ?? daa.hnb.cr();
                }
            }

            // At most one of these three messages is added per line. An item kind of 1 is
            // rejected.
            if (!exists)
                errors.Add($"سطر {rowNo}{daa.hnb.bQc()}");
            else if (!active)
                errors.Add($"سطر {rowNo}{daa.hnb.bQD()}");
            else if (itemKind == 1)
                errors.Add($"سطر {rowNo}{daa.hnb.bQd()}{itemName}{daa.hnb.bQE()}" + daa.hnb.bQe());

            // A line without batches is reported only when stock is not outgoing or the limits
            // setting is off.
            bool reportMissingBatches = !affectsStock || !warnLimits;
            // Batch rules run only for existing items that require a batch or an expiry date, and
            // only on inventory types. Each batch must have a positive quantity, and a chosen
            // ExistingBatchId excuses a missing number or expiry.
            if (exists && (requireBatch || requireExpiry) && InvoiceTypeMeta.AffectsInventory(request.InvoiceType))
            {
                if (l.Batches == null || l.Batches.Count == 0)
                {
                    if (reportMissingBatches)
                        errors.Add($"سطر {rowNo}{daa.hnb.bQF()}");
                }
                else
                {
                    decimal total = 0;
                    for (int b = 0; b < l.Batches.Count; b++)
                    {
                        var batch = l.Batches[b];
                        total += batch.Qty;
                        int batchNumber = b + 1;
                        if (batch.Qty <= 0)
                            errors.Add($"سطر {rowNo}{daa.hnb.bQf()}{batchNumber}{daa.hnb.bQG()}");
                        if (requireBatch && string.IsNullOrWhiteSpace(batch.BatchNo) && batch.ExistingBatchId == null)
                            errors.Add($"سطر {rowNo}{daa.hnb.bQg()}{batchNumber}{daa.hnb.ic()}");
                        if (requireExpiry && batch.ExpiryDate == null && batch.ExistingBatchId == null)
                            errors.Add($"سطر {rowNo}{daa.hnb.bQH()}{batchNumber}{daa.hnb.ic()}");
                    }
                    // The batch quantities must add up to the line quantity within half a
                    // millionth. For example, batches of 2 and 1.5 match a quantity of 3.5.
                    if (Math.Abs(total - l.Quantity) > 0.0000005m)
                        errors.Add($"سطر {rowNo}{daa.hnb.bQh()}{total.ToString(daa.hnb.bkZ())}{daa.hnb.bLN()}{l.Quantity.ToString(daa.hnb.bkZ())}{daa.hnb.ic()}");
                }
            }

            // Serial checks need all four conditions, including the stock-warning setting. The
            // count must equal the quantity before individual serials are checked.
            if (exists && requireSerial && warnStock && affectsStock)
            {
                int serialCount = l.Serials?.Count ?? 0;
                if (serialCount == 0)
                    errors.Add($"سطر {rowNo}{daa.hnb.bQI()}");
                else if (Math.Abs(serialCount - l.Quantity) > 0.0000005m)
                    errors.Add($"{daa.hnb.bQi()}{itemName}{daa.hnb.bQJ()}{l.Quantity.ToString(daa.hnb.bkZ())}{daa.hnb.bQj()}{serialCount}{daa.hnb.iF()}");
                else
                {
                    // Serials are trimmed and compared case-insensitively, so "AB1" and " ab1 "
                    // count as duplicates on the same line.
                    var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var s in l.Serials!)
                    {
                        if (string.IsNullOrWhiteSpace(s.SerialNo))
                            errors.Add($"سطر {rowNo}{daa.hnb.bQK()}");
                        else if (!selected.Add(s.SerialNo.Trim()))
                            errors.Add($"سطر {rowNo}{daa.hnb.bQk()}{s.SerialNo.Trim()}{daa.hnb.bQL()}");
                    }
                }
            }

            await using (var storeCmd = new MySqlCommand(daa.hnb.bQl(), conn, tx))
            {
                storeCmd.Parameters.AddWithValue(daa.hnb.BxT(), l.StoreID);
                // Convert.ToInt32 turns a null scalar into 0, so a store with no row is treated as
                // inactive.
                bool storeActive = Convert.ToInt32(await storeCmd.ExecuteScalarAsync()) > 0;
                if (!storeActive)
                    errors.Add($"سطر {rowNo}{daa.hnb.bQM()}");
                // Only lines with an existing item, an active store and a positive quantity add to
                // the shortage totals, which keeps already-reported lines out of them.
                if (affectsStock && exists && storeActive && l.Quantity > 0)
                {
                    var key = (l.ItemUnitID, l.StoreID);
                    requestedByItemStore[key] = requestedByItemStore.GetValueOrDefault(key) + l.Quantity;
                    itemNames[l.ItemUnitID] = itemName;
                }
            }
        }

        // Stock shortage per item and store, unless going negative is allowed.
        if (affectsStock && !mayGoNegative)
        {
            // One stock query per (item unit, store) pair. The message uses the item name, or the
            // id when no name was stored.
            foreach (var ((itemUnitId, storeId), requested) in requestedByItemStore)
            {
                decimal available = await GetAvailableQtyAsync(conn, tx, itemUnitId, storeId);
                if (available < requested)
                    errors.Add($"{daa.hnb.bQm()}{itemNames.GetValueOrDefault(itemUnitId, itemUnitId.ToString())}{daa.hnb.bQN()}{requested.ToString(daa.hnb.bkZ())}{daa.hnb.bQn()}{daa.hnb.ih()}{available.ToString(daa.hnb.bkZ())}{daa.hnb.bQO()}" + daa.hnb.bQo());
            }
        }

        // Return checks run only for sale or purchase returns that carry a positive parent id.
        if (request.InvoiceType is InvoiceType.SaleReturn or InvoiceType.PurchaseReturn && request.ParentInvoiceID is > 0)
            await ValidateReturnAgainstParentAsync(conn, tx, request, errors);

        // Valid only when no check added a message.
        return new InvoiceValidationResult(errors.Count == 0, errors);
    }

    private static async Task<decimal> GetAvailableQtyAsync(MySqlConnection conn, MySqlTransaction tx, int itemUnitId, int storeId)
    {
        await using var cmd = new MySqlCommand(daa.hnb.bpG(), conn, tx);
        cmd.Parameters.AddWithValue(daa.hnb.bLa(), itemUnitId);
        cmd.Parameters.AddWithValue(daa.hnb.Op(), storeId);
        var value = await cmd.ExecuteScalarAsync();
        // A null scalar, such as no stock row, counts as zero available.
        return Convert.ToDecimal(value ?? 0m);
    }

    private static async Task<bool> GetSettingBoolAsync(MySqlConnection conn, MySqlTransaction tx, string key, bool fallback)
    {
        await using var cmd = new MySqlCommand(daa.hnb.bkU(), conn, tx);
        cmd.Parameters.AddWithValue(daa.hnb.bDr(), key);
        // A missing, non-string or blank value yields the fallback. Otherwise the trimmed value
        // must equal one fixed string to count as true.
        if (await cmd.ExecuteScalarAsync() is not string value || string.IsNullOrWhiteSpace(value))
            return fallback;
        return value.Trim() == daa.hnb.pc();
    }

    /// <summary>
    /// Adds to the caller's list and returns early on the first parent-level problem, so quantity
    /// checks run only against a parent that matches.
    /// </summary>
    private static async Task ValidateReturnAgainstParentAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        SaveInvoiceRequest request,
        List<string> errors)
    {
        // A sale return must point at a sale, and a purchase return at a purchase.
        InvoiceType expectedParentType = request.InvoiceType == InvoiceType.SaleReturn
            ? InvoiceType.Sale
            : InvoiceType.Purchase;
        string parentLabel = expectedParentType == InvoiceType.Sale ? daa.hnb.bQp() : daa.hnb.bQP();

        int? parentAccount;
        int parentType;
        int parentDeletedFlag;
        string voucherNumber;

        await using (var cmd = new MySqlCommand(daa.hnb.bQQ(), conn, tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), request.ParentInvoiceID!.Value);
            await using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                errors.Add(daa.hnb.bQq());
                return;
            }

            parentAccount = reader.IsDBNull(reader.GetOrdinal(daa.hnb.bmG())) ? null : DbRows.Int(reader, daa.hnb.bmG());
            parentType = DbRows.Int(reader, daa.hnb.bkd());
            parentDeletedFlag = DbRows.Int(reader, daa.hnb.bmF());
            voucherNumber = DbRows.Text(reader, daa.hnb.bkf()) ?? daa.hnb.cr();
            int parentReturnSign = DbRows.Int(reader, daa.hnb.bmE());

            // A parent whose value in this column is 4 or 5 is rejected before any other parent
            // check.
            if (parentReturnSign is 4 or 5)
            {
                errors.Add(daa.hnb.pe() + voucherNumber + daa.hnb.bQR());
                return;
            }
        }

        if (parentType != (int)expectedParentType)
        {
            errors.Add(daa.hnb.bQr() + voucherNumber + daa.hnb.bQS() + parentLabel + daa.hnb.bQs());
            return;
        }
        if (parentDeletedFlag == 1)
        {
            errors.Add(daa.hnb.bQr() + voucherNumber + daa.hnb.bQT());
            return;
        }
        // The party is compared only when both sides have one. A parent with no account accepts
        // any party.
        if (parentAccount != null && request.AccID != null && parentAccount != request.AccID)
        {
            errors.Add(daa.hnb.bQt() + voucherNumber + daa.hnb.kC());
            return;
        }

        var parentQuantities = new Dictionary<int, decimal>();
        await using (var cmd = new MySqlCommand(daa.hnb.bQU(), conn, tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), request.ParentInvoiceID!.Value);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Maps item unit to the quantity on the parent. If the query yields an item twice,
                // the later row overwrites the earlier one.
                parentQuantities[DbRows.Int(reader, daa.hnb.Ql())] = DbRows.Decimal(reader, daa.hnb.bLs());
            }
        }

        var priorReturns = new Dictionary<int, decimal>();
        await using (var cmd = new MySqlCommand(daa.hnb.bQu(), conn, tx))
        {
            cmd.Parameters.AddWithValue(daa.hnb.BxT(), request.ParentInvoiceID.Value);
            // Earlier returns are read with the same return type as this request.
            cmd.Parameters.AddWithValue(daa.hnb.bkJ(), (int)request.InvoiceType);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                priorReturns[DbRows.Int(reader, daa.hnb.Ql())] = DbRows.Decimal(reader, daa.hnb.bLs());
            }
        }

        var itemNames = new Dictionary<int, string>();
        // Unlike the stock lookup, these ids are not filtered to positive values. They are inlined
        // as integers into the query text.
        var uniqueItems = request.Lines.Select(l => l.ItemUnitID).Distinct().ToList();
        if (uniqueItems.Count > 0)
        {
            await using var cmd = new MySqlCommand(daa.hnb.bQV() + string.Join(daa.hnb.EB(), uniqueItems) + daa.hnb.fb(), conn, tx);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                itemNames[DbRows.Int(reader, daa.hnb.Ql())] = DbRows.Text(reader, daa.hnb.bQv());
            }
        }

        // Falls back to showing the id when no name was found for it.
        string itemName(int iu)
            => itemNames.TryGetValue(iu, out var n) ? daa.hnb.pe() + n + daa.hnb.pF() : daa.hnb.pE() + iu + daa.hnb.fb();

        string parentDirection = expectedParentType == InvoiceType.Sale ? daa.hnb.bQw() : daa.hnb.bQW();

        // Lines for the same item are summed first, so splitting a return over several lines
        // cannot exceed the limit.
        foreach (var lineGroup in request.Lines.GroupBy(l => l.ItemUnitID))
        {
            decimal requestedQty = lineGroup.Sum(l => l.Quantity);
            if (!parentQuantities.TryGetValue(lineGroup.Key, out var originalQty))
            {
                errors.Add(daa.hnb.bQX() + itemName(lineGroup.Key) + daa.hnb.bQx() + voucherNumber + daa.hnb.bQY());
                continue;
            }

            var alreadyReturned = priorReturns.GetValueOrDefault(lineGroup.Key);
            var available = originalQty - alreadyReturned;
            // The remaining quantity is the original minus what was already returned. For example,
            // original 10 with 4 returned leaves 6, so a request for 7 fails while 6.0000004
            // passes.
            if (requestedQty > available + 0.0000005m)
            {
                errors.Add(daa.hnb.bQX() + itemName(lineGroup.Key) + daa.hnb.bQy() + voucherNumber + daa.hnb.bQZ()
                           + available.ToString(daa.hnb.bkZ()) + daa.hnb.bQz() + daa.hnb.ih() + parentDirection + daa.hnb.Db()
                           + originalQty.ToString(daa.hnb.bkZ()) + daa.hnb.bqA() + alreadyReturned.ToString(daa.hnb.bkZ())
                           + daa.hnb.bqa() + requestedQty.ToString(daa.hnb.bkZ()) + daa.hnb.iF());
            }
        }
    }
}
