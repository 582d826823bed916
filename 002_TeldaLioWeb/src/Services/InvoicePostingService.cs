/*
 * Turns purchase, sale, purchase-return and sale-return invoices into double-entry journal
 * postings inside the caller's open MySQL connection and transaction. Each public method resolves
 * the system accounts it needs and builds an in-memory list of debit and credit lines. Those
 * invoice lines match only when totalAmount equals goodsNetTotal + taxAmount − totalDiscount.
 * AddSettlementLegs then appends a self-balancing group of lines for each settlement.
 * PostBalancedEntryAsync passes the list to EnsurePostingBalanced and CashBoxGuard, resolves the
 * cost center and draws sequence numbers. It then inserts one reghead row followed by its regitem
 * rows; nothing is committed here, so the caller decides whether to commit or roll back.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services
{
    /// <summary>
    /// Has no instance fields; each call's state lives in its local line list and the connection
    /// and transaction it is given.
    /// </summary>
    public sealed class InvoicePostingService
    {
        public InvoicePostingService(MelroliaConnectionFactory db) { }

        /// <summary>
        /// Debits inventory and input tax, and credits the discount and the supplier's total.
        /// Example: goods 1000, tax 90, discount 50 and total 1040 give debits 1090 and credits
        /// 1090; any other total leaves these lines unbalanced before settlements are added.
        /// </summary>
        public async Task<(int RegHeadID, string RegHeadCode)> PostPurchaseInvoiceAsync(
            MySqlConnection conn, MySqlTransaction tx,
            int invoiceId, string invoiceCode, DateTime invoiceDate,
            decimal goodsNetTotal, decimal taxAmount, decimal totalDiscount, decimal totalAmount,
            int supplierAccountId,
            int? centerId, int userId, int fiscalYearId, int baseCurrencyId,
            IReadOnlyList<InvoiceSettlementLeg>? settlements = null)
        {
            var lines = new List<JournalLineEntry>();

            // ResolveAccountIdAsync takes a single system code, while ResolveAccountIdAnyAsync
            // below is given more than one.
            var invAcc = await PostingRuleResolver.ResolveAccountIdAsync(conn, tx, SystemAccountCodes.INVENTORY);
            lines.Add(new(invAcc, goodsNetTotal, 0, "خرید کالا — " + invoiceCode));

            // Tax and discount lines are added only for positive amounts, so a zero or negative
            // value must also be left out of totalAmount for the entry to balance.
            if (taxAmount > 0)
            {
                // INVENTORY is passed as the alternative code to INCOMING_TAX.
                var taxAccId = await PostingRuleResolver.ResolveAccountIdAnyAsync(conn, tx,
                    SystemAccountCodes.INCOMING_TAX, SystemAccountCodes.INVENTORY);
                lines.Add(new(taxAccId, taxAmount, 0, "مالیات فاکتور — " + invoiceCode));
            }

            if (totalDiscount > 0)
            {
                var discAccId = await PostingRuleResolver.ResolveAccountIdAnyAsync(conn, tx,
                    SystemAccountCodes.SALES_DISCOUNT, SystemAccountCodes.SALES_DISCOUNT_LEGACY);
                // On a purchase the discount is a credit, offsetting part of the debits above.
                lines.Add(new(discAccId, 0, totalDiscount, "تخفیف فاکتور — " + invoiceCode));
            }

            lines.Add(new(supplierAccountId, 0, totalAmount, "بدهی خرید — " + invoiceCode));

            // With reverse set to true, the settlement account is credited and the supplier
            // debited. Each settlement leg balances by itself, so the totals checked later are
            // unaffected.
            AddSettlementLegs(lines, settlements, supplierAccountId, invoiceCode, reverse: true);

            return await PostBalancedEntryAsync(conn, tx, InvoiceType.Purchase, invoiceId, invoiceCode, invoiceDate, lines,
                centerId, userId, fiscalYearId, baseCurrencyId);
        }

        /// <summary>
        /// Debits the customer and credits sales and output tax; a discount is debited. Example:
        /// goods 1000, tax 90, discount 50 and total 1040 give 1040 + 50 debited against 1000 + 90
        /// credited. The cost-of-goods pair at the end is balanced on its own.
        /// </summary>
        public async Task<(int RegHeadID, string RegHeadCode)> PostSaleInvoiceAsync(
            MySqlConnection conn, MySqlTransaction tx,
            int invoiceId, string invoiceCode, DateTime invoiceDate,
            decimal goodsNetTotal, decimal totalIssueCost, decimal taxAmount, decimal totalDiscount, decimal totalAmount,
            int customerAccountId,
            int? centerId, int userId, int fiscalYearId, int baseCurrencyId,
            IReadOnlyList<InvoiceSettlementLeg>? settlements = null)
        {
            var lines = new List<JournalLineEntry>();

            lines.Add(new(customerAccountId, totalAmount, 0, "فروش کالا — " + invoiceCode));
            var saleAccId = await PostingRuleResolver.ResolveAccountIdAsync(conn, tx, SystemAccountCodes.SALES);
            lines.Add(new(saleAccId, 0, goodsNetTotal, "فروش کالا — " + invoiceCode));

            if (taxAmount > 0)
            {
                // SALES is passed as the alternative code to OUTGOING_TAX.
                var taxAccId = await PostingRuleResolver.ResolveAccountIdAnyAsync(conn, tx,
                    SystemAccountCodes.OUTGOING_TAX, SystemAccountCodes.SALES);
                lines.Add(new(taxAccId, 0, taxAmount, "مالیات فاکتور — " + invoiceCode));
            }

            if (totalDiscount > 0)
            {
                // Unlike the purchase path, only SALES_DISCOUNT is passed here, with no legacy
                // code.
                var discAccId = await PostingRuleResolver.ResolveAccountIdAsync(conn, tx, SystemAccountCodes.SALES_DISCOUNT);
                lines.Add(new(discAccId, totalDiscount, 0, "تخفیف فروش — " + invoiceCode));
            }

            // COGS is debited and inventory credited with the same totalIssueCost, so the pair
            // always cancels. With a zero cost both lines are zero and may be dropped in
            // PostBalancedEntryAsync.
            var costAccId = await PostingRuleResolver.ResolveAccountIdAsync(conn, tx, SystemAccountCodes.COGS);
            lines.Add(new(costAccId, totalIssueCost, 0, "بهای تمام‌شده کالای فروخته‌شده — " + invoiceCode));
            var invAccId = await PostingRuleResolver.ResolveAccountIdAsync(conn, tx, SystemAccountCodes.INVENTORY);
            lines.Add(new(invAccId, 0, totalIssueCost, "کاهش موجودی کالا — " + invoiceCode));

            // With reverse set to false, the settlement account is debited net of its fee and the
            // customer is credited the gross amount.
            AddSettlementLegs(lines, settlements, customerAccountId, invoiceCode, reverse: false);

            return await PostBalancedEntryAsync(conn, tx, InvoiceType.Sale, invoiceId, invoiceCode, invoiceDate, lines,
                centerId, userId, fiscalYearId, baseCurrencyId);
        }

        /// <summary>
        /// Does nothing when settlements is null or empty. For each positive settlement it appends
        /// up to three lines: settlement account, fee and counterparty. The reverse flag picks the
        /// side: true credits the settlement account and debits the counterparty, and false does
        /// the opposite.
        /// </summary>
        private static void AddSettlementLegs(List<JournalLineEntry> lines,
                                              IReadOnlyList<InvoiceSettlementLeg>? settlements,
                                              int counterpartyAccountId, string invoiceCode, bool reverse)
        {
            if (settlements == null || settlements.Count == 0) return;

            foreach (var s in settlements)
            {
                // A zero or negative Amount skips the whole settlement, its fee included.
                if (s.Amount <= 0) continue;

                // On receipt the settlement account gets the amount minus its fee, rounded to 7
                // places, and the counterparty gets the full amount. For example, Amount 100 and
                // Fee 2.5 post 97.5 to the settlement account, 2.5 to the fee account and 100 to the
                // counterparty. On payment the settlement account is credited the amount plus the
                // fee, so each leg balances by itself.
                var netAmount = Math.Round(reverse ? s.Amount + s.FeeAmount : s.Amount - s.FeeAmount, 7);
                // The note text differs by direction; the fee line below gets its own note.
                var method = s.MethodName;
                var legNote = reverse ? "بازگشت فاکتور — " + method + " — " + invoiceCode
                                      : "تسویه فاکتور — " + method + " — " + invoiceCode;
                // A settlement line whose net is zero is not written. For example, receipt Amount
                // 5 with Fee 5 leaves only the fee debit of 5 and the counterparty credit of 5,
                // which still balance.
                if (netAmount != 0)
                {
                    lines.Add(reverse
                        ? new(s.SettlementAccountID, 0, netAmount, legNote)
                        : new(s.SettlementAccountID, netAmount, 0, legNote));
                }

                // The fee is a debit in both directions. It goes to FeeAccountID or, when that is
                // null, to the settlement account itself.
                if (s.FeeAmount > 0)
                {
                    var feeAccount = s.FeeAccountID ?? s.SettlementAccountID;
                    var feeNote = "کارمزد تسویه فاکتور — " + method + " — " + invoiceCode;
                    lines.Add(new(feeAccount, s.FeeAmount, 0, feeNote));
                }

                // The counterparty always gets the gross Amount, never the fee-adjusted figure.
                lines.Add(reverse
                    ? new(counterpartyAccountId, s.Amount, 0, legNote)
                    : new(counterpartyAccountId, 0, s.Amount, legNote));
            }
        }

        // ── Reversal postings ─────────────────────────────────────────────────

        /// <summary>Mirrors <see cref="PostPurchaseInvoiceAsync"/> in reverse:
        /// inventory is credited for <paramref name="inventoryCost"/> (or the goods total when not given)
        /// and the difference (<paramref name="goodsNetTotal"/> − <paramref name="inventoryCost"/>)
        /// goes through the price-variance account.</summary>
        public async Task<(int RegHeadID, string RegHeadCode)> PostPurchaseReturnAsync(
            MySqlConnection conn, MySqlTransaction tx,
            int invoiceId, string invoiceCode, DateTime invoiceDate,
            decimal goodsNetTotal, decimal taxAmount, decimal totalDiscount, decimal totalAmount,
            int supplierAccountId,
            int? centerId, int userId, int fiscalYearId, int baseCurrencyId,
            IReadOnlyList<InvoiceSettlementLeg>? settlements = null,
            decimal? inventoryCost = null)
        {
            var lines = new List<JournalLineEntry>();

            // When inventoryCost is null the credit equals goodsNetTotal, so priceDiff is 0 and no
            // variance line is written.
            var invCredit = inventoryCost ?? goodsNetTotal;
            var invAcc = await PostingRuleResolver.ResolveAccountIdAsync(conn, tx, SystemAccountCodes.INVENTORY);
            lines.Add(new(invAcc, 0, invCredit, "برگشت خرید — " + invoiceCode));

            // Example: goods 1000 with inventoryCost 950 gives priceDiff 50, credited to the
            // variance account; inventoryCost 1020 gives −20, posted as a debit of 20. Either way
            // inventory plus variance nets to goodsNetTotal, so the purchase balance identity
            // still holds.
            var priceDiff = Math.Round(goodsNetTotal - invCredit, 7);
            if (priceDiff != 0)
            {
                // Three codes are passed: PURCHASE_PRICE_VARIANCE, then SALES_DISCOUNT, then
                // SALES_DISCOUNT_LEGACY.
                var pvAcc = await PostingRuleResolver.ResolveAccountIdAnyAsync(conn, tx,
                    SystemAccountCodes.PURCHASE_PRICE_VARIANCE,
                    SystemAccountCodes.SALES_DISCOUNT, SystemAccountCodes.SALES_DISCOUNT_LEGACY);
                lines.Add(priceDiff > 0
                    ? new(pvAcc, 0, priceDiff, "تعدیل قیمت برگشت خرید — " + invoiceCode)
                    : new(pvAcc, -priceDiff, 0, "تعدیل قیمت برگشت خرید — " + invoiceCode));
            }

            if (taxAmount > 0)
            {
                var taxAccId = await PostingRuleResolver.ResolveAccountIdAnyAsync(conn, tx,
                    SystemAccountCodes.INCOMING_TAX, SystemAccountCodes.INVENTORY);
                lines.Add(new(taxAccId, 0, taxAmount, "برگشت مالیات — " + invoiceCode));
            }

            if (totalDiscount > 0)
            {
                var discAccId = await PostingRuleResolver.ResolveAccountIdAnyAsync(conn, tx,
                    SystemAccountCodes.SALES_DISCOUNT, SystemAccountCodes.SALES_DISCOUNT_LEGACY);
                // The discount is debited here, the opposite side to PostPurchaseInvoiceAsync.
                lines.Add(new(discAccId, totalDiscount, 0, "برگشت تخفیف — " + invoiceCode));
            }

            lines.Add(new(supplierAccountId, totalAmount, 0, "کاهش بدهی خرید — " + invoiceCode));

            // With reverse set to false, the settlement account is debited and the supplier
            // credited, the opposite direction to the purchase.
            AddSettlementLegs(lines, settlements, supplierAccountId, invoiceCode, reverse: false);

            return await PostBalancedEntryAsync(conn, tx, InvoiceType.PurchaseReturn, invoiceId, invoiceCode, invoiceDate, lines,
                centerId, userId, fiscalYearId, baseCurrencyId);
        }

        /// <summary>Mirrors <see cref="PostSaleInvoiceAsync"/> in reverse, including the COGS
        /// reversal for <paramref name="totalReturnCost"/>.</summary>
        public async Task<(int RegHeadID, string RegHeadCode)> PostSaleReturnAsync(
            MySqlConnection conn, MySqlTransaction tx,
            int invoiceId, string invoiceCode, DateTime invoiceDate,
            decimal goodsNetTotal, decimal totalReturnCost, decimal taxAmount, decimal totalDiscount, decimal totalAmount,
            int customerAccountId,
            int? centerId, int userId, int fiscalYearId, int baseCurrencyId,
            IReadOnlyList<InvoiceSettlementLeg>? settlements = null)
        {
            var lines = new List<JournalLineEntry>();

            // Each invoice line takes the side opposite to PostSaleInvoiceAsync: the customer is
            // credited and sales is debited.
            lines.Add(new(customerAccountId, 0, totalAmount, "برگشت فروش — " + invoiceCode));
            var saleAccId = await PostingRuleResolver.ResolveAccountIdAsync(conn, tx, SystemAccountCodes.SALES);
            lines.Add(new(saleAccId, goodsNetTotal, 0, "برگشت فروش — " + invoiceCode));

            if (taxAmount > 0)
            {
                var taxAccId = await PostingRuleResolver.ResolveAccountIdAnyAsync(conn, tx,
                    SystemAccountCodes.OUTGOING_TAX, SystemAccountCodes.SALES);
                lines.Add(new(taxAccId, taxAmount, 0, "برگشت مالیات — " + invoiceCode));
            }

            if (totalDiscount > 0)
            {
                var discAccId = await PostingRuleResolver.ResolveAccountIdAsync(conn, tx, SystemAccountCodes.SALES_DISCOUNT);
                lines.Add(new(discAccId, 0, totalDiscount, "برگشت تخفیف — " + invoiceCode));
            }

            var invAccId = await PostingRuleResolver.ResolveAccountIdAsync(conn, tx, SystemAccountCodes.INVENTORY);
            // Inventory is debited and COGS credited by the same totalReturnCost, so the pair
            // cancels.
            lines.Add(new(invAccId, totalReturnCost, 0, "ورود کالا به موجودی (برگشت فروش) — " + invoiceCode));
            var costAccId = await PostingRuleResolver.ResolveAccountIdAsync(conn, tx, SystemAccountCodes.COGS);
            lines.Add(new(costAccId, 0, totalReturnCost, "کاهش بهای تمام‌شده کالا — " + invoiceCode));

            // With reverse set to true, the settlement account is credited and the customer
            // debited.
            AddSettlementLegs(lines, settlements, customerAccountId, invoiceCode, reverse: true);

            return await PostBalancedEntryAsync(conn, tx, InvoiceType.SaleReturn, invoiceId, invoiceCode, invoiceDate, lines,
                centerId, userId, fiscalYearId, baseCurrencyId);
        }

        // ── Shared back half ──────────────────────────────────────────────────

        private async Task<(int RegHeadID, string RegHeadCode)> PostBalancedEntryAsync(
            MySqlConnection conn, MySqlTransaction tx,
            InvoiceType invoiceType, int invoiceId, string invoiceCode, DateTime invoiceDate,
            List<JournalLineEntry> lines, int? centerId, int userId, int fiscalYearId, int baseCurrencyId)
        {
            // The balance check runs on the full list before zero lines are removed. Removing zero
            // lines changes neither total.
            JournalEntryValidationService.EnsurePostingBalanced(lines.Select(l => (l.Debit, l.Credit)));
            var nonZero = lines.Where(l => l.Debit != 0 || l.Credit != 0).ToList();
            // Zero lines are dropped only when at least two non-zero lines remain. Otherwise the
            // original list, zero lines included, is posted as it stands.
            if (nonZero.Count >= 2) lines = nonZero;

            // CashBoxGuard receives the filtered list as account, debit and credit triples.
            await CashBoxGuard.EnsureAsync(conn, tx, lines.Select(l => (l.AccountId, l.Debit, l.Credit)));

            // The resolved center, which may be null, is written to the header and to every line.
            centerId = await DefaultCostCenterResolver.ResolveAsync(conn, tx, centerId, userId);

            var regHeadType = InvoiceTypeMeta.RegHeadType(invoiceType);
            var sourceDocType = InvoiceTypeMeta.SourceDocType(invoiceType);

            // Ref comes from the "RegHead" sequence, while Code is a monthly "RH" code keyed on
            // invoiceDate rather than on today's date.
            var regHeadRef = await AppSequence.NextLongAsync(conn, tx, "RegHead");
            var regHeadCode = await AppSequence.NextMonthlyCodeAsync(conn, tx, "RH", invoiceDate);

            int regHeadId;
            // The header is inserted with Status 1, KindRef 0 and an empty Attachment. The
            // RETURNING clause yields the new RegHeadID, which ExecuteScalarAsync reads.
            await using (var headCmd = new MySqlCommand(
                @"INSERT INTO reghead
                    (Ref,Code,DocDate,RuleDef,Notes,BaseCurrency,CentreID,
                     Status,KindRef,UID,YearRef,SourceDocType,SourceDocID,Attachment)
                  VALUES
                    (@Ref,@Code,@DocDate,@RuleDef,@Notes,@BaseCurrency,@CentreID,
                     1,0,@UID,@YearRef,@SourceDocType,@SourceDocID,'')
                  RETURNING RegHeadID;", conn, tx))
            {
                headCmd.Parameters.AddWithValue("@Ref", regHeadRef);
                headCmd.Parameters.AddWithValue("@Code", regHeadCode);
                headCmd.Parameters.AddWithValue("@DocDate", invoiceDate);
                headCmd.Parameters.AddWithValue("@RuleDef", regHeadType);
                headCmd.Parameters.AddWithValue("@Notes", InvoiceTypeMeta.ArabicName(invoiceType) + " — " + invoiceCode);
                headCmd.Parameters.AddWithValue("@BaseCurrency", baseCurrencyId);
                // A null center is stored as a database NULL.
                headCmd.Parameters.AddWithValue("@CentreID", (object?)centerId ?? DBNull.Value);
                headCmd.Parameters.AddWithValue("@UID", userId);
                headCmd.Parameters.AddWithValue("@YearRef", fiscalYearId);
                headCmd.Parameters.AddWithValue("@SourceDocType", sourceDocType);
                headCmd.Parameters.AddWithValue("@SourceDocID", invoiceId);
                regHeadId = Convert.ToInt32(await headCmd.ExecuteScalarAsync());
            }

            // LineNo starts at 1 and follows list order: invoice lines first, then settlement
            // legs.
            var lineNo = 1;
            foreach (var line in lines)
            {
                // Each line gets its own command on the same connection and transaction, disposed
                // at the end of each iteration.
                await using var lineCmd = new MySqlCommand(@"
                    INSERT INTO regitem(RegHeadRef,AccRef,Notes,BaseCurrency,Debit,Credit,LineNo,CentreID)
                    VALUES(@RegHeadRef,@AccRef,@Notes,@BaseCurrency,@Debit,@Credit,@LineNo,@CentreID);", conn, tx);
                lineCmd.Parameters.AddWithValue("@RegHeadRef", regHeadId);
                lineCmd.Parameters.AddWithValue("@AccRef", line.AccountId);
                lineCmd.Parameters.AddWithValue("@Notes", line.Notes);
                lineCmd.Parameters.AddWithValue("@BaseCurrency", baseCurrencyId);
                lineCmd.Parameters.AddWithValue("@Debit", line.Debit);
                lineCmd.Parameters.AddWithValue("@Credit", line.Credit);
                lineCmd.Parameters.AddWithValue("@LineNo", lineNo++);
                lineCmd.Parameters.AddWithValue("@CentreID", (object?)centerId ?? DBNull.Value);
                await lineCmd.ExecuteNonQueryAsync();
            }

            return (regHeadId, regHeadCode);
        }

        /// <summary>
        /// One journal line. Every line built in this class puts its amount on one side and 0 on
        /// the other.
        /// </summary>
        private readonly record struct JournalLineEntry(int AccountId, decimal Debit, decimal Credit, string Notes);
    }
}
