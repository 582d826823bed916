/*
 * Turns an invoice save request into settlement legs and writes them as InvoiceSplit rows; each
 * leg is a payment method amount routed to a cash box. ResolveAsync picks the source of the legs:
 * those already on a POS request, explicit payment lines through BuildFromPaymentsAsync, or one
 * cash leg for the paid amount found through ResolveCashMethodAsync. BuildFromPaymentsAsync loads
 * active payment methods, chooses each leg's box, computes a capped fee and checks the sum of the
 * legs against the invoice total. WriteSplitsAsync then inserts one row per positive leg inside
 * the caller's transaction.
 */
using System.Globalization;
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;
namespace TeldaLio.Web.Services;
public static class InvoiceSettlementBuilder
{
    /// <summary>
    /// Tolerance for comparing sums rounded to 7 decimals; a difference at or below it counts as
    /// equal.
    /// </summary>
    static readonly decimal Epsilon = 0.0000001m;

    public static async Task<List<InvoiceSettlementLeg>> ResolveAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        SaveInvoiceRequest request,
        decimal totalAmount)
    {
        // A POS request carries its own settlements, which are returned as they are, with no
        // method lookup or total check.
        if (request.Pos != null)
            return request.Pos.Settlements;

        // Any non-zero InvoicePayType counts as credit, which allows partial payment.
        var isCredit = request.InvoicePayType != 0;

        // Explicit payment lines win over PaidAmount, and the message passed here is the one
        // thrown when a cash method has no drawer box.
        if (request.Payments is { Count: > 0 })
            return await BuildFromPaymentsAsync(conn, tx, request.Payments, request.CashBoxID, totalAmount, isCredit,
                "صندوق نقد انتخاب نشده — کد صندوق را از جروین همگام کنید یا صندوق را انتخاب کنید");

        // For credit, the paid amount is clamped to 0..total, so PaidAmount 150 on a total of 100
        // gives 100, and null or -5 gives 0; otherwise the whole total is paid.
        var paid = isCredit
            ? Math.Min(Math.Max(request.PaidAmount ?? 0m, 0m), totalAmount)
            : totalAmount;
        paid = Math.Round(paid, 7);

        var cashList = new List<InvoiceSettlementLeg>();
        // Nothing paid yields an empty list, so a fully unpaid credit invoice needs no cash box.
        if (paid <= Epsilon)
            return cashList;

        if (request.CashBoxID is not > 0)
            throw new InvalidOperationException("صندوق نقد انتخاب نشده — کد صندوق را از جروین همگام کنید یا صندوق را انتخاب کنید");

        // When no cash-like method exists, the leg gets method ID 0, which WriteSplitsAsync stores
        // as NULL.
        var cash = await ResolveCashMethodAsync(conn, tx);
        cashList.Add(new InvoiceSettlementLeg(
            cash.MethodId, request.CashBoxID.Value, null, paid, 0m, true, cash.MethodKind, cash.MethodName,
            request.CashBoxID.Value));

        return cashList;
    }

    public static async Task<List<InvoiceSettlementLeg>> BuildFromPaymentsAsync(
        DbConnection conn,
        DbTransaction? tx,
        IReadOnlyList<InvoicePaymentInput> payments,
        int? drawerCashBoxId,
        decimal netTotal,
        bool isCredit,
        string? missingBoxMessage = null)
    {
        var list = new List<InvoiceSettlementLeg>();
        // Only the method IDs of positive payments are fetched, each one once.
        var ids = payments.Where(p => p.Amount > 0).Select(p => p.PaymentMethodID).Distinct().ToList();
        if (ids.Count > 0)
        {
            var methods = new Dictionary<int, (string Name, string Kind, int Box, int? SettlementAccountID, decimal Rate, decimal Fixed, bool Cash, bool RequiresRef)>();
            // IDs are ints formatted with the invariant culture before they are joined into the IN
            // list; inactive methods are filtered out here and so fail the lookup later.
            var sql = """
SELECT pm.ID, pm.Name, COALESCE(pm.Type,'Custom') Kind, COALESCE(pm.CashBoxID,0) CB, pm.SettlementAccountID,
       COALESCE(pm.CommissionRate,0) Rate, COALESCE(pm.CommissionFixed,0) Fixed
     , COALESCE(pm.IsCashDrawer,0) IsCashDrawer, COALESCE(pm.RequireExternalReference,0) RequireRef
FROM PaymentMethod pm WHERE pm.IsActive=1 AND pm.ID IN (
""" + string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture))) + ")";
            // Rows are keyed by ID; null commission, box and flag columns come through COALESCE as
            // zero, while a null SettlementAccountID stays null.
            await using (var cmd = tx == null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx))
            await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                methods[DbRows.Int(r, "ID")] = (
                    DbRows.Text(r, "Name"), DbRows.Text(r, "Kind"),
                    r.IsDBNull(r.GetOrdinal("CB")) ? 0 : DbRows.Int(r, "CB"),
                    r.IsDBNull(r.GetOrdinal("SettlementAccountID")) ? null : DbRows.Int(r, "SettlementAccountID"),
                    DbRows.Decimal(r, "Rate"), DbRows.Decimal(r, "Fixed"), DbRows.Int(r, "IsCashDrawer") == 1,
                    DbRows.Int(r, "RequireRef") == 1);

            foreach (var p in payments)
            {
                if (p.Amount <= 0)
                    continue;
                // An unknown or inactive method rejects the whole request, not just this line.
                if (!methods.TryGetValue(p.PaymentMethodID, out var m))
                    throw new InvalidOperationException("متد پرداخت معتبر نیست");
                if (m.RequiresRef && string.IsNullOrWhiteSpace(p.ReferenceNo))
                    throw new InvalidOperationException("متد «" + m.Name + "» روش ثبت موجودی است و شماره‌ی پیگیری/گواهی ثبت‌نام اجباری است");
                int effBox;
                // Cash-drawer methods ignore their own box and go to the drawer box; any other
                // method must have its own positive box.
                if (m.Cash)
                {
                    // متد نقدی نباید به حساب بانکی نسبت داده شود: باید به صندوق نقد انتخاب‌شده برود
                    if (drawerCashBoxId is not > 0)
                        throw new InvalidOperationException(missingBoxMessage
                            ?? "یکی از متدها نقدی است اما صندوق نقد انتخاب نشده — کد صندوق را از جروین همگام کنید یا صندوق را انتخاب کنید");
                    effBox = drawerCashBoxId.Value;
                }
                else if (m.Box <= 0)
                    throw new InvalidOperationException("متد «" + m.Name + "» به صندوق وصل نشده");
                else
                    effBox = m.Box;

                // The fee is percent plus fixed, clamped to 0..Amount: 200 at rate 2 with fixed 5
                // gives 200*2/100+5 = 9, and a fixed 300 on 200 is capped to 200.
                var feeAmt = Math.Round(p.Amount * m.Rate / 100m + m.Fixed, 7);
                if (feeAmt < 0)
                    feeAmt = 0;
                if (feeAmt > p.Amount)
                    feeAmt = p.Amount;
                // نقدی: به صندوق نقد انتخاب‌شده (یا متد صرفاً «نقدی») | غیر نقدی: به حسابی که متد در خودش دارد
                list.Add(new InvoiceSettlementLeg(p.PaymentMethodID, effBox, m.SettlementAccountID, Math.Round(p.Amount, 7), feeAmt, m.Cash, m.Kind, m.Name,
                    drawerCashBoxId.GetValueOrDefault(effBox), p.ReferenceNo, p.TerminalNo, p.ChequeNo, p.ChequeDueDate));
            }
        }

        // Non-credit invoices need the legs to sum to netTotal within Epsilon, while credit ones
        // must only not exceed it; legs of 40+30 pass a credit total of 100 but fail a cash one.
        var sum = Math.Round(list.Sum(s => s.Amount), 7);
        // چند روش = تقسیم‌بندی مبلغ؛ جمع همهٔ روش‌ها باید با مبلغ قابل‌پرداخت فاکتور برابر باشد
        if (!isCredit && Math.Abs(sum - netTotal) > Epsilon)
            throw new InvalidOperationException("جمع همهٔ روش‌های پرداخت (" + Fmt(sum) + ") باید با مبلغ فاکتور (" + Fmt(netTotal) + ") برابر باشد");
        // در فاکتور اعتباری (قسمتی)، لزوماً همه‌ی مبلغ فاکتور پرداخت نمی‌شود؛
        // فقط مبلغ پرداختی نباید از مبلغ فاکتور بیشتر باشد
        if (isCredit && sum > netTotal + Epsilon)
            throw new InvalidOperationException("جمع مبالغ پرداختی (" + Fmt(sum) + ") نمی‌تواند از مبلغ فاکتور (" + Fmt(netTotal) + ") بیشتر باشد");
        return list;
    }

    /// <summary>
    /// Returns the active method with the lowest ID that is typed Cash or has a cash-like name, or
    /// a placeholder with ID 0 when none matches.
    /// </summary>
    public static async Task<(int MethodId, string MethodName, string MethodKind)> ResolveCashMethodAsync(
        DbConnection conn,
        DbTransaction? tx)
    {
        const string sql = @"
SELECT ID, Name, COALESCE(Type,'Cash') Kind FROM PaymentMethod WHERE IsActive=1
 AND (Type='Cash' OR Name LIKE '%نقد%' OR Name LIKE '%نقدی%' OR Name LIKE '%Cash%') ORDER BY ID LIMIT 1";
        await using var cmd = tx == null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? (DbRows.Int(r, "ID"), DbRows.Text(r, "Name"), DbRows.Text(r, "Kind")) : (0, "→ نقدی→شعبه", "Cash");
    }

    public static async Task WriteSplitsAsync(
        MySqlConnection conn,
        MySqlTransaction tx,
        int invoiceId,
        IReadOnlyList<InvoiceSettlementLeg> settlements,
        long? shiftId,
        string? sourceForm)
    {
        foreach (var s in settlements)
        {
            // Zero or negative legs are not written.
            if (s.Amount <= 0)
                continue;
            await using var cmd = new MySqlCommand(
                "INSERT INTO InvoiceSplit (InvoiceID,PaymentMethodID,CashBoxID,SettlementAccountID,Amount,FeeAmount,NetAmount,Status,SettledAt,PosShiftID,MethodKind,IsCashDrawer,MethodName,ReferenceNo,TerminalNo,ChequeNo,ChequeDueDate,SourceForm) VALUES (@i,@pm,@cb,@sa,@a,@fee,@net,@st,@sd,@sh,@k,@cash,@mn,@ref,@term,@chq,@cdate,@src)",
                conn, tx);
            cmd.Parameters.AddWithValue("@i", invoiceId);
            cmd.Parameters.AddWithValue("@pm", s.PaymentMethodID > 0 ? s.PaymentMethodID : DBNull.Value);
            cmd.Parameters.AddWithValue("@cb", s.CashBoxID);
            cmd.Parameters.AddWithValue("@sa", s.SettlementAccountID);
            cmd.Parameters.AddWithValue("@a", s.Amount);
            cmd.Parameters.AddWithValue("@fee", s.FeeAmount);
            // Net is amount minus fee, rounded to 6 places even though the inputs are rounded to
            // 7.
            cmd.Parameters.AddWithValue("@net", Math.Round(s.Amount - s.FeeAmount, 6));
            // Cash-drawer legs are recorded as Settled with the current local time; other legs are
            // Received with no settlement time.
            cmd.Parameters.AddWithValue("@st", s.IsCashDrawer ? "Settled" : "Received");
            cmd.Parameters.AddWithValue("@sd", s.IsCashDrawer ? DateTime.Now : DBNull.Value);
            cmd.Parameters.AddWithValue("@sh", (object?)shiftId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@k", s.MethodKind);
            cmd.Parameters.AddWithValue("@cash", s.IsCashDrawer ? 1 : 0);
            cmd.Parameters.AddWithValue("@mn", s.MethodName);
            cmd.Parameters.AddWithValue("@ref", s.ReferenceNo ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@term", s.TerminalNo ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@chq", s.ChequeNo ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@cdate", (object?)s.ChequeDueDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@src", sourceForm);
            await cmd.ExecuteNonQueryAsync();
        }
    }
    /// <summary>
    /// Formats sums for error messages with thousands separators and up to four decimals, so
    /// 1234567.891 becomes 1,234,567.891.
    /// </summary>
    static string Fmt(decimal v) => v.ToString("#,0.####", CultureInfo.InvariantCulture);
}
