/*
 * Sells point-of-sale carts through the shared invoice pipeline and keeps held carts as pending
 * tickets. SellAsync checks that the shift is open and belongs to the user, then reads terminal
 * settings and tier prices from the catalog. It validates each line against those prices and
 * checks limits, discounts and customer permissions, then builds settlement legs and saves the
 * sale through InvoiceService. After the save it reads back the stored lines and numbers to build
 * the receipt. The held-ticket methods write, list, load and delete rows in pos_heldsale and
 * pos_heldsaleline, and each public method opens its own connection and passes it to the static
 * helpers.
 */
using System.Data.Common;
using System.Globalization;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Models.Pos;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// POS sale engine: validates the shift and the catalog price (a cashier may not
/// re-price an item) and runs the sale through the standard invoice pipeline.
/// </summary>
public sealed class PosSaleService
{
    /// <summary>
    /// Form key used for every permission check here and passed to SaveSaleInvoiceAsync.
    /// </summary>
    private const string FormName = "FrmInvoicePos";
    /// <summary>
    /// Tolerance for decimal comparisons: a price matches within it, a total discount at or below
    /// it counts as none, and a credit remainder is reported only above it.
    /// </summary>
    private const decimal Epsilon = 0.0000001m;

    private readonly MelroliaConnectionFactory db;
    private readonly InvoiceService invoices;
    private readonly PermissionService permissions;

    public PosSaleService(MelroliaConnectionFactory db, InvoiceService invoices, PermissionService permissions)
    {
        this.db = db;
        this.invoices = invoices;
        this.permissions = permissions;
    }

    /// <summary>Completes one POS sale end-to-end.</summary>
    public async Task<PosSaleResultDto> SellAsync(PosSaleRequest req, int userId)
    {
        // A null or empty cart is rejected before any database connection is opened.
        if (req.Lines is null || req.Lines.Count <= 0)
            throw new InvalidOperationException("فاکتور فروش بایستی حداقل یک قلم داشته باشد.");

        // Read once, so the invoice date and the time in the returned result are the same.
        DateTime now = DateTime.Now;
        await using DbConnection conn = db.CreateConnection();
        await conn.OpenAsync();

        // Throws unless the shift exists, is open and belongs to userId; its cash box account
        // becomes the drawer account for settlements and for the invoice.
        ShiftRef shift = await RequireShiftAsync(conn, req.ShiftID, userId);
        PosCatalogService.PosSettings set = await PosCatalogService.ReadSettingsAsync(conn, null);
        // A positive requested tier wins, otherwise the settings default is used, and the result
        // is clamped to 1..4. For example PriceTier 0 with default 2 gives 2, and PriceTier 7
        // gives 4.
        int tier = Math.Clamp(req.PriceTier <= 0 ? set.DefaultPriceTier : req.PriceTier, 1, 4);

        // Authoritative prices from the catalog (a cashier can only discount, never
        // re-price).
        Dictionary<int, (decimal Price, string Unit)> catalog =
            await ReadCatalogPricesAsync(conn, req.Lines.Select(l => l.ItemUnitID), tier);
        // System admins skip only the price-equality check below; quantity, limit and discount
        // checks still apply to them.
        bool canReprice = await permissions.IsSystemAdminAsync(userId);
        var lines = new List<PosSaleLineRequest>(req.Lines.Count);
        foreach (PosSaleLineRequest line in req.Lines)
        {
            if (line.Quantity <= 0)
                throw new InvalidOperationException("مقدار قلم بایستی بزرگتر از صفر باشد.");
            if (line.UnitPrice < 0)
                throw new InvalidOperationException("قیمت قلم نمی تواند منفی باشد.");
            if (line.Discount < 0) throw new InvalidOperationException("تخفیف نمی تواند منفی باشد.");
            // A line whose ItemUnitID is not in the map is rejected, which covers non-positive ids
            // and units with no ic_itemunit row. A unit with no price row for the tier is in the
            // map with price 0.
            if (!catalog.TryGetValue(line.ItemUnitID, out (decimal Price, string Unit) cat))
                throw new InvalidOperationException("واحد کالا در کاتالوگ یافت نشد یا غیرفعال است.");
            // For example, a catalog price of 12000 and a sent price of 11999.5 differ by 0.5,
            // which is above Epsilon, so a non-admin gets an error.
            if (!canReprice && Math.Abs(line.UnitPrice - cat.Price) > Epsilon)
                throw new InvalidOperationException(
                    $"قیمت {cat.Unit} ({Fmt(line.UnitPrice)}) با قیمت فروش تنظیم شده ({Fmt(cat.Price)}) یکسان نیست. " +
                    "تغییر قیمت نیازمند دسترسی ویژه است.");
            // Quantity, unit price and their product are each checked against the shared money
            // limits before any totals are summed.
            if (MoneyLimits.ExceedsQuantity(line.Quantity))
                throw new InvalidOperationException(MoneyLimits.QuantityMessage("مقدار قلم"));
            if (MoneyLimits.ExceedsAmount(line.UnitPrice))
                throw new InvalidOperationException(MoneyLimits.AmountMessage("قیمت واحد قلم"));
            if (MoneyLimits.ExceedsAmount(line.Quantity * line.UnitPrice))
                throw new InvalidOperationException(MoneyLimits.AmountMessage("مبلغ قلم"));
            // The per-line discount cap is the rounded gross. For example 3 × 2500 = 7500, so a
            // discount of 8000 on that line is rejected.
            decimal lineGrossForDiscount = Math.Round(line.Quantity * line.UnitPrice, 7);
            if (line.Discount > lineGrossForDiscount)
                throw new InvalidOperationException("تخفیف هر قلم نمی تواند از مبلغ آن بیشتر باشد.");

            lines.Add(line);
        }

        // For example, a subtotal of 10000, line discounts of 500, tax of 900 and a header
        // discount of 1000 give a net total of 9400. A negative header discount or tax counts as
        // 0.
        decimal subTotal = Math.Round(lines.Sum(l => l.Quantity * l.UnitPrice), 7);
        decimal lineDiscounts = Math.Round(lines.Sum(l => l.Discount), 7);
        decimal headerDiscount = Math.Round(Math.Max(0, req.HeaderDiscount), 7);
        decimal tax = Math.Round(Math.Max(0, req.TaxAmount), 7);
        decimal netTotal = Math.Round(subTotal - lineDiscounts + tax - headerDiscount, 7);
        // A header discount larger than what remains after line discounts and tax gives a negative
        // net total, which is rejected here.
        if (netTotal < 0)
            throw new InvalidOperationException("مبلغ نهایی فاکتور نمی تواند منفی باشد.");

        // Line and header discounts are checked together as one amount against the subtotal before
        // tax.
        await EnsureDiscountAllowedAsync(userId, subTotal, lineDiscounts + headerDiscount,
            set.MaxDiscountPercent);
        (int customerAccountId, string customerName) =
            await ResolveCustomerAsync(conn, req, userId, set);

        // Settlement building uses the same helper as document save.
        List<InvoicePaymentInput> settlementInput = (req.Payments ?? [])
            .Select(p => new InvoicePaymentInput(
                p.PaymentMethodID, p.Amount, p.ReferenceNo, p.TerminalNo,
                p.ChequeNo, p.ChequeDueDate))
            .ToList();
        // Null Payments becomes an empty list. The builder gets the shift cash box, the net total
        // and the credit flag, and the sum of the legs it returns is taken as the paid amount.
        List<InvoiceSettlementLeg> settlements = await InvoiceSettlementBuilder.BuildFromPaymentsAsync(
            conn, null, settlementInput, shift.CashBoxAccountID, netTotal, req.IsCredit,
            null);

        // For example, a net total of 9400 with legs of 6000 and 2000 gives paid 8000 and
        // remaining 1400.
        decimal paid = Math.Round(settlements.Sum(s => s.Amount), 7);
        decimal remaining = Math.Round(netTotal - paid, 7);

        // Hand off to the standard sale pipeline (journals + inventory).
        var save = new SaveInvoiceRequest(
            TeldaLio.Web.Models.InvoiceType.Sale,
            now, customerAccountId, req.StoreID, null, null,
            req.IsCredit ? 1 : 0, shift.CashBoxAccountID,
            headerDiscount, tax, req.Notes,
            lines.Select(l => new InvoiceLineRequest(
                l.ItemUnitID, req.StoreID, l.Quantity, l.UnitPrice, l.Discount, l.Notes, null, null)).ToList(),
            new InvoicePosContext(shift.ShiftID, shift.PosID, 1, req.HeldID, settlements),
            null, null, null);
        // The request carries the shift, the terminal, HeldID and the settlement legs through
        // InvoicePosContext. The receipt data below is read only after this call returns.
        InvoiceSaveResult saved = await invoices.SaveSaleInvoiceAsync(save, userId, FormName, null);

        // Build the printable receipt payload once the invoice is committed.
        IReadOnlyList<PosSavedLineDto> savedLines = await ReadSavedLinesAsync(conn, saved.InvoiceID);
        List<PosSavedPaymentDto> savedPays = settlements.Select(s =>
            new PosSavedPaymentDto(s.MethodName, s.Amount, s.FeeAmount, s.ReferenceNo)).ToList();
        // Falls back to 0 when the invoice head has no daily number.
        int dailyNo = await ScalarIntAsync(conn,
            "SELECT PosDailyNo FROM inv_invoicehead WHERE InvoiceID = @i", ("@i", saved.InvoiceID)) ?? 0;
        // ScalarTextAsync returns an empty string when the store is not found.
        string storeName = await ScalarTextAsync(conn,
            "SELECT StoreName FROM in_store WHERE StoreID = @i", ("@i", req.StoreID));
        // Change is counted only against legs that go to the cash drawer. For example, a drawer
        // total of 9400 and 10000 tendered give change of 600; with 9000 tendered the change is 0.
        decimal toCash = settlements.Where(s => s.IsCashDrawer).Sum(s => s.Amount);
        decimal change = req.CashTendered > toCash ? Math.Round(req.CashTendered - toCash, 7) : 0m;
        // A credit sale with a remainder above Epsilon gets the debt message with the customer
        // name; otherwise a positive change gets the change message; otherwise the plain saved
        // message is used.
        string message = req.IsCredit && remaining > Epsilon
            ? $"فاکتور {saved.InvoiceCode} ثبت شد. {customerName} مانده بدهکاری {Fmt(remaining)}"
            : (change > 0 ? $"فاکتور {saved.InvoiceCode} ثبت شد. مابه التفاوت مبلغ {Fmt(change)}" : $"فاکتور {saved.InvoiceCode} ثبت شد.");

        return new PosSaleResultDto(saved.InvoiceID, saved.InvoiceCode, dailyNo, now, shift.ShiftID,
            shift.UserName, storeName, customerName, req.IsCredit,
            subTotal, lineDiscounts, headerDiscount, tax, netTotal, paid, change, remaining,
            saved.RegHeadID, saved.RegHeadCode, savedLines, savedPays, message);
    }

    // === held tickets ==========================================================

    /// <summary>Parks the cart as a pending ticket; stock only moves on recall+sale.</summary>
    public async Task<PosHeldSummaryDto> HoldAsync(PosHoldRequest req, int userId)
    {
        // A null or empty cart cannot be held.
        if (req.Lines is not { Count: > 0 }) throw new InvalidOperationException("برگه خالی را نمی توان معلق کرد.");
        await using DbConnection conn = db.CreateConnection();
        await conn.OpenAsync();
        // The same open-shift and owner check as a sale runs before anything is written.
        ShiftRef shift = await RequireShiftAsync(conn, req.ShiftID, userId);

        // The header and all lines are written in one transaction; any failure rolls back and
        // rethrows, so no header is left without its lines.
        await using DbTransaction tx = await conn.BeginTransactionAsync();
        try
        {
            string label = (req.Label ?? "").Trim();
            // A blank label is replaced by a prefix letter plus one more than the highest
            // PosSaleNo in the shift. The number is read inside the transaction and falls back to
            // 1 when the query gives null.
            if (label.Length == 0)
            {
                int n = await ScalarIntAsync(conn, tx,
                    "SELECT COALESCE(MAX(PosSaleNo),0) + 1 FROM pos_heldsale WHERE ShiftID = @s", ("@s", shift.ShiftID)) ?? 1;
                label = $"ر{n}";
            }
            // The label is cut to 100 characters.
            if (label.Length > 100) label = label.Substring(0, 100);

            // Prices and discounts are stored as sent. For example, lines (2 × 500 − 100) and (1 ×
            // 300) give 1200, and a header discount of 200 makes the total 1000.
            decimal total = Math.Round(req.Lines.Sum(l => l.Quantity * l.UnitPrice - l.Discount)
                - Math.Max(0, req.HeaderDiscount), 7);
            long heldId;
            await using (DbCommand ins = conn.CreateCommand(
                "INSERT INTO pos_heldsale (ShiftID, UserID, Label, CustomerAccountID, StoreID, PriceTier, " +
                "HeaderDiscount, LineCount, Total, Notes) VALUES (@s, @u, @l, @cu, @st, @t, @d, @n, @tot, @no); " +
                "SELECT LAST_INSERT_ID();", tx))
            {
                ins.Parameters.AddWithValue("@s", shift.ShiftID);
                ins.Parameters.AddWithValue("@u", userId);
                ins.Parameters.AddWithValue("@l", label);
                ins.Parameters.AddWithValue("@cu", (object?)req.CustomerAccountID ?? DBNull.Value);
                ins.Parameters.AddWithValue("@st", req.StoreID);
                // Unlike SellAsync there is no fallback to the settings default here, so a tier of
                // 0 is stored as 1.
                ins.Parameters.AddWithValue("@t", Math.Clamp(req.PriceTier, 1, 4));
                ins.Parameters.AddWithValue("@d", Math.Max(0, req.HeaderDiscount));
                ins.Parameters.AddWithValue("@n", req.Lines.Count);
                ins.Parameters.AddWithValue("@tot", total);
                ins.Parameters.AddWithValue("@no", string.IsNullOrWhiteSpace(req.Notes) ? DBNull.Value : req.Notes.Trim());
                // The same command returns LAST_INSERT_ID on this connection, which is the new
                // HeldID for the lines.
                heldId = Convert.ToInt64(await ins.ExecuteScalarAsync());
            }
            // Lines are numbered from 1 in request order; RecallAsync reads them back ordered by
            // this number.
            int no = 0;
            foreach (PosSaleLineRequest l in req.Lines)
            {
                await using DbCommand li = conn.CreateCommand(
                    "INSERT INTO pos_heldsaleline (HeldID, LineNo, ItemUnitID, StoreID, Quantity, UnitPrice, Discount, Notes) " +
                    "VALUES (@h, @n, @i, @st, @q, @p, @d, @no)", tx);
                li.Parameters.AddWithValue("@h", heldId);
                li.Parameters.AddWithValue("@n", ++no);
                li.Parameters.AddWithValue("@i", l.ItemUnitID);
                li.Parameters.AddWithValue("@st", req.StoreID);
                li.Parameters.AddWithValue("@q", l.Quantity);
                li.Parameters.AddWithValue("@p", l.UnitPrice);
                li.Parameters.AddWithValue("@d", l.Discount);
                li.Parameters.AddWithValue("@no", string.IsNullOrWhiteSpace(l.Notes) ? DBNull.Value : l.Notes.Trim());
                await li.ExecuteNonQueryAsync();
            }
            await tx.CommitAsync();
            // The time returned is the application clock, not the stored Created value, and the
            // user name is left null.
            return new PosHeldSummaryDto(heldId, label, req.Lines.Count, total, null, DateTime.Now);
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>Pending tickets of the shift. Another terminal's ticket is read-only.</summary>
    public async Task<IReadOnlyList<PosHeldSummaryDto>> ListHeldAsync(long shiftId, int userId)
    {
        await using DbConnection conn = db.CreateConnection();
        await conn.OpenAsync();
        // Only the shift owner can list, but every ticket in the shift is returned, including
        // tickets held by other users. The name comes from a LEFT JOIN, so it is null when the
        // user row is missing.
        await RequireShiftAsync(conn, shiftId, userId);
        var list = new List<PosHeldSummaryDto>();
        await using DbCommand cmd = conn.CreateCommand(
            "SELECT h.HeldID, h.Label, h.LineCount, h.Total, h.CustomerAccountID, h.Created, u.LoginName " +
            "FROM pos_heldsale h JOIN pos_shift s ON s.ShiftID = h.ShiftID " +
            "LEFT JOIN sec_user u ON u.UserID = h.UserID WHERE h.ShiftID = @s ORDER BY h.Created");
        cmd.Parameters.AddWithValue("@s", shiftId);
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PosHeldSummaryDto(DbRows.Long(r, "HeldID"), DbRows.Text(r, "Label"), DbRows.Int(r, "LineCount"),
                DbRows.Decimal(r, "Total"), r.IsDBNull(r.GetOrdinal("LoginName")) ? null : DbRows.Text(r, "LoginName"),
                DbRows.DateVal(r, "Created")));
        return list;
    }

    /// <summary>Loads a ticket's content. Only its own ticket may be recalled.</summary>
    public async Task<PosHeldCartDto> RecallAsync(long heldId, int userId)
    {
        await using DbConnection conn = db.CreateConnection();
        await conn.OpenAsync();
        PosHeldCartDto? head = null;
        await using (DbCommand cmd = conn.CreateCommand(
            "SELECT h.HeldID, h.Label, h.UserID, h.CustomerAccountID, h.StoreID, h.PriceTier, " +
            "h.HeaderDiscount, h.Notes, h.Created, u.LoginName " +
            "FROM pos_heldsale h LEFT JOIN sec_user u ON u.UserID = h.UserID WHERE h.HeldID = @h"))
        {
            cmd.Parameters.AddWithValue("@h", heldId);
            await using DbDataReader r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException("برگه معلق یافت نشد.");
            // The ownership check runs before any other field is read, so another user's ticket
            // throws here even though ListHeldAsync shows it.
            if (DbRows.Int(r, "UserID") != userId)
                throw new InvalidOperationException("این برگه توسط پایانه دیگری معلق شده و فقط قابل مشاهده است.");
            long hId = DbRows.Long(r, "HeldID");
            string label = DbRows.Text(r, "Label");
            int storeId = DbRows.Int(r, "StoreID");
            int? customerId = r.IsDBNull(r.GetOrdinal("CustomerAccountID")) ? null : DbRows.Int(r, "CustomerAccountID");
            string? notes = r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes");
            int tier = DbRows.Int(r, "PriceTier");
            decimal discount = DbRows.Decimal(r, "HeaderDiscount");
            string? userName = r.IsDBNull(r.GetOrdinal("LoginName")) ? null : DbRows.Text(r, "LoginName");
            DateTime created = DbRows.DateVal(r, "Created");
            // The head is built with an empty line array and is replaced through a with-expression
            // once the lines are read.
            head = new PosHeldCartDto(hId, label, storeId, customerId, userName, tier, discount, notes, created,
                Array.Empty<PosHeldLineDto>());
        }
        var lines = new List<PosHeldLineDto>();
        // LineTotal is computed in SQL as quantity × price − discount. The inner joins leave out
        // any line whose unit or item row is missing.
        await using (DbCommand cmd = conn.CreateCommand(
            "SELECT l.ItemUnitID, u.UnitText, i.ItemName, l.Quantity, l.UnitPrice, l.Discount, " +
            "(l.Quantity * l.UnitPrice - l.Discount) AS LineTotal, l.Notes " +
            "FROM pos_heldsaleline l " +
            "JOIN ic_itemunit u ON u.ItemUnitID = l.ItemUnitID " +
            "JOIN ic_item i ON i.ItemID = u.ItemID " +
            "WHERE l.HeldID = @h ORDER BY l.LineNo"))
        {
            cmd.Parameters.AddWithValue("@h", heldId);
            await using DbDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                lines.Add(new PosHeldLineDto(DbRows.Int(r, "ItemUnitID"), DbRows.Text(r, "ItemName"), DbRows.Text(r, "UnitText"),
                    DbRows.Decimal(r, "Quantity"), DbRows.Decimal(r, "UnitPrice"), DbRows.Decimal(r, "Discount"),
                    DbRows.Decimal(r, "LineTotal"),
                    r.IsDBNull(r.GetOrdinal("Notes")) ? null : DbRows.Text(r, "Notes")));
        }
        // head is not null here, because the first block throws when no row is found.
        return head with { Lines = lines };
    }

    /// <summary>Removes a ticket (after it is recalled+paid or just discarded).</summary>
    public async Task DeleteHeldAsync(long heldId, int userId)
    {
        await using DbConnection conn = db.CreateConnection();
        await conn.OpenAsync();
        // Matching on UserID means a missing ticket and another user's ticket both delete zero
        // rows and throw.
        await using DbCommand cmd = conn.CreateCommand(
            "DELETE FROM pos_heldsale WHERE HeldID = @h AND UserID = @u");
        cmd.Parameters.AddWithValue("@h", heldId);
        cmd.Parameters.AddWithValue("@u", userId);
        if (await cmd.ExecuteNonQueryAsync() == 0) throw new InvalidOperationException("حذف نشد.");
    }

    // === internals =============================================================

    private static async Task<ShiftRef> RequireShiftAsync(DbConnection conn, long shiftId, int userId)
    {
        // This is an inner join to sec_user, so a shift whose user row is missing is reported as
        // not found.
        await using DbCommand cmd = conn.CreateCommand(
            "SELECT s.ShiftID, s.PosID, s.CashBoxAccountID, s.UserID, s.Status, u.LoginName " +
            "FROM pos_shift s JOIN sec_user u ON u.UserID = s.UserID WHERE s.ShiftID = @s");
        cmd.Parameters.AddWithValue("@s", shiftId);
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) throw new InvalidOperationException("شیفت فروش یافت نشد.");
        // The checks run in order: existence, then open status, then owner. A closed shift of
        // another user reports the closed status.
        if (DbRows.Text(r, "Status") != PosShiftStatus.Open)
            throw new InvalidOperationException("این شیفت بسته شده است. ابتدا شیفت جدیدی باز کنید.");
        if (DbRows.Int(r, "UserID") != userId)
            throw new InvalidOperationException("این شیفت متعلق به فردی دیگر است.");
        return new ShiftRef(
            DbRows.Long(r, "ShiftID"),
            r.IsDBNull(r.GetOrdinal("PosID")) ? null : DbRows.Int(r, "PosID"),
            DbRows.Int(r, "CashBoxAccountID"),
            DbRows.Text(r, "LoginName"));
    }

    /// <summary>
    /// The permission check comes before the subtotal guard, so any discount needs ActionApply even
    /// when the subtotal is zero. With a zero or negative subtotal there is no percent check, which
    /// also avoids dividing by zero.
    /// </summary>
    private async Task EnsureDiscountAllowedAsync(int userId, decimal subTotal, decimal totalDiscount, decimal maxPercent)
    {
        if (totalDiscount <= Epsilon) return;
        if (!await permissions.HasPermissionAsync(userId, FormName, PermissionService.ActionApply))
            throw new UnauthorizedAccessException("اعمال تخفیف در پایانه فروش، دسترسی جداگانه لازم دارد.");
        if (subTotal <= 0) return;
        // For example, a discount of 1500 on a subtotal of 10000 gives 15.0000 percent. That
        // passes a cap of 15, and anything above 15.0001 fails.
        decimal percent = Math.Round(totalDiscount / subTotal * 100m, 4);
        if (percent > maxPercent + 0.0001m)
            throw new InvalidOperationException(
                $"تخفیف {Fmt(percent)} درصد بزرگتر از سقف مجازِ {Fmt(maxPercent)} درصد پایانه است.");
    }

    /// <summary>
    /// Returns the account that the sale is posted to and the name shown on the receipt and in the
    /// message.
    /// </summary>
    private async Task<(int CustomerId, string Name)> ResolveCustomerAsync(
        DbConnection conn, PosSaleRequest req, int userId, PosCatalogService.PosSettings set)
    {
        // A credit sale needs the terminal setting, the credit permission and a positive customer
        // account, checked in that order.
        if (req.IsCredit)
        {
            if (!set.AllowCreditSale) throw new InvalidOperationException("فروش اعتباری در این پایانه غیرفعال است.");
            if (!await permissions.HasPermissionAsync(userId, FormName, PermissionService.ActionCredit))
                throw new UnauthorizedAccessException("فروش اعتباری نیازمند دسترسی جداگانه است.");
            if (req.CustomerAccountID is null or <= 0)
                throw new InvalidOperationException("برای فروش اعتباری بایستی حساب تفضیلی مشتری انتخاب شود.");
        }
        else
        {
            // A cash sale needs ActionCashSale even when a customer is selected.
            if (!await permissions.HasPermissionAsync(userId, FormName, PermissionService.ActionCashSale))
                throw new UnauthorizedAccessException("فروش نقدی بدون حساب تفضیلی نیازمند دسترسی جداگانه است.");
        }

        // A selected customer must have an account row; an empty name is treated as not found.
        if (req.CustomerAccountID is > 0)
        {
            string name = await ScalarTextAsync(conn,
                "SELECT AccountName FROM acc_account WHERE AccountID = @i", ("@i", req.CustomerAccountID.Value));
            if (name.Length == 0) throw new InvalidOperationException("حساب تفضیلی مشتری یافت نشد.");
            return (req.CustomerAccountID.Value, name);
        }
        // Without a selected customer, the walk-in account is taken from pos_defaultaccount by
        // rule key. If its name is empty, a fixed default name is used.
        int? walkIn = await ResolveRuleAccountAsync(conn, PosCatalogService.WalkInCustomerRuleKey);
        if (walkIn is null)
            throw new InvalidOperationException(
                "برای فروش نقدی بدون انتخاب مشتری بایستی در تنظیمات پایانه (برگه تنظیمات) حساب مشتری نقدی تعیین شود.");
        string walkInName = await ScalarTextAsync(conn,
            "SELECT AccountName FROM acc_account WHERE AccountID = @i", ("@i", walkIn.Value));
        return (walkIn.Value, walkInName.Length > 0 ? walkInName : "مشتری نقدی");
    }

    private static async Task<Dictionary<int, (decimal Price, string Unit)>> ReadCatalogPricesAsync(
        DbConnection conn, IEnumerable<int> itemUnitIds, int priceTier)
    {
        // Only positive, distinct ids are queried. With none left the map is empty, so every line
        // fails the catalog lookup in SellAsync.
        List<int> ids = itemUnitIds.Where(i => i > 0).Distinct().ToList();
        var map = new Dictionary<int, (decimal, string)>();
        if (ids.Count == 0) return map;
        // The IN list is built from integers formatted with the invariant culture; the tier is
        // passed as a parameter.
        string inList = string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
        await using DbCommand cmd = conn.CreateCommand(
            "SELECT u.ItemUnitID, u.UnitText, COALESCE(pr.Price, 0) AS Price FROM ic_itemunit u " +
            "LEFT JOIN ic_itemprice pr ON pr.ItemUnitID = u.ItemUnitID AND pr.PriceTierID = @tier " +
            $"WHERE u.ItemUnitID IN ({inList})");
        cmd.Parameters.AddWithValue("@tier", priceTier);
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            map[DbRows.Int(r, "ItemUnitID")] = (DbRows.Decimal(r, "Price"), DbRows.Text(r, "UnitText"));
        return map;
    }

    private static async Task<IReadOnlyList<PosSavedLineDto>> ReadSavedLinesAsync(DbConnection conn, int invoiceId)
    {
        var list = new List<PosSavedLineDto>();
        // LinePrice is quantity × price without the discount, unlike LineTotal in RecallAsync.
        await using DbCommand cmd = conn.CreateCommand(
            "SELECT d.ItemUnitID, u.UnitText, i.ItemName, d.Quantity, d.UnitPrice, d.Discount, " +
            "(d.Quantity * d.UnitPrice) AS LinePrice " +
            "FROM inv_invoicedetail d JOIN ic_item i ON i.ItemID = d.ItemID " +
            "JOIN ic_itemunit u ON u.ItemUnitID = d.ItemUnitID WHERE d.InvoiceID = @i");
        cmd.Parameters.AddWithValue("@i", invoiceId);
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(new PosSavedLineDto(
                DbRows.Int(r, "ItemUnitID"), DbRows.Text(r, "UnitText"), DbRows.Text(r, "ItemName"),
                DbRows.Decimal(r, "Quantity"), DbRows.Decimal(r, "UnitPrice"), DbRows.Decimal(r, "Discount"),
                DbRows.Decimal(r, "LinePrice")));
        return list;
    }

    /// <summary>
    /// Returns null when no row matches the rule key or when its AccountID is NULL.
    /// </summary>
    private static async Task<int?> ResolveRuleAccountAsync(DbConnection conn, string ruleKey)
    {
        await using DbCommand cmd = conn.CreateCommand(
            "SELECT AccountID FROM pos_defaultaccount WHERE RuleKey = @k");
        cmd.Parameters.AddWithValue("@k", ruleKey);
        object? v = await cmd.ExecuteScalarAsync();
        return v is null || v is DBNull ? null : Convert.ToInt32(v);
    }

    /// <summary>
    /// Overload for commands that run outside a transaction.
    /// </summary>
    private static async Task<int?> ScalarIntAsync(DbConnection conn, string sql,
        params (string Name, object? Value)[] ps)
        => await ScalarIntAsync(conn, null, sql, ps);

    private static async Task<int?> ScalarIntAsync(DbConnection conn, DbTransaction? tx, string sql,
        params (string Name, object? Value)[] ps)
    {
        // The transaction is attached when one is given, which the label query inside HoldAsync's
        // transaction relies on.
        await using DbCommand cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        foreach ((string name, object? value) in ps) cmd.Parameters.AddWithValue(name, value);
        object? result = await cmd.ExecuteScalarAsync();
        return result is null || result is DBNull ? null : Convert.ToInt32(result);
    }

    private static async Task<string> ScalarTextAsync(DbConnection conn, string sql,
        params (string Name, object? Value)[] ps)
    {
        await using DbCommand cmd = conn.CreateCommand(sql);
        foreach ((string name, object? value) in ps) cmd.Parameters.AddWithValue(name, value);
        object? result = await cmd.ExecuteScalarAsync();
        // A missing row or a NULL value becomes an empty string; callers treat an empty string as
        // not found.
        return result is null || result is DBNull ? "" : (Convert.ToString(result) ?? "");
    }

    /// <summary>
    /// Uses group separators and no decimals with the invariant culture, so 1234567 is shown as
    /// "1,234,567".
    /// </summary>
    private static string Fmt(decimal v) => v.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>The open shift of the terminal with its cash box account.</summary>
    private sealed record ShiftRef(long ShiftID, int? PosID, int CashBoxAccountID, string UserName);
}
