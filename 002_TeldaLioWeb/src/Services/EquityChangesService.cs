/*
 * Builds a statement of changes in equity for a date range from ledger balances on one opened
 * connection. GetAsync reads each account's balance before the start and at the end, classifies
 * every account into a column by code prefix, and gathers net income, the unclosed result, closing
 * transfers and retained-earnings moves by document through the static helpers. It then emits
 * ordered rows whose values are dictionaries keyed by EquityComponent.ToString(), with a total per
 * row. A final reconciliation adds a warning when opening plus movements misses the closing
 * balance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

/// <summary>
/// گزارش صورت تغییرات حقوق صاحبان سهام
/// ستون‌ها بر اساس پیشوند کد حساب تفکیک می‌شوند
/// </summary>
// ReSharper disable once ClassNeverInstantiated.Global
public sealed partial class EquityChangesService
{
    private readonly MelroliaConnectionFactory _db;

    public EquityChangesService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// Order matters: Classify returns the first prefix that matches, so an earlier entry wins
    /// where prefixes overlap, and a code matching none falls back to RetainedEarnings.
    /// </summary>
    private static readonly (string Code, EquityComponent Key)[] Map =
    {
        (C.MovMinorityPrefix, EquityComponent.NonControlling),
        (C.MovCapitalPrefix, EquityComponent.Capital),
        (C.MovReservesPrefix, EquityComponent.Reserves),
        (C.MovRetainedPrefix, EquityComponent.RetainedEarnings),
        (C.MovOciPrefix, EquityComponent.OtherComprehensive),
        (C.MovActivityPrefix, EquityComponent.CurrentActivity),
    };

    /// <summary>
    /// Fixes the output column order and the six keys that ByComponent and One seed with zero, so
    /// every row carries a value for each component.
    /// </summary>
    private static readonly EquityColumn[] Columns =
    {
        new(EquityComponent.Capital, "سهام و سرمایه", C.MovCapitalPrefix),
        new(EquityComponent.Reserves, "مازاد تجدید ارزیابی دارایی", C.MovReservesPrefix),
        new(EquityComponent.RetainedEarnings, "سود (زیان) انباشته", C.MovRetainedPrefix),
        new(EquityComponent.OtherComprehensive, "سایر اقلام درآمد (زیان) جامع", C.MovOciPrefix),
        new(EquityComponent.NonControlling, "منافع فاقد حق کنترل", C.MovMinorityPrefix),
        new(EquityComponent.CurrentActivity, "تغییرات ارزی واحد تجاری خارجی", C.MovActivityPrefix),
    };

    /// <summary>
    /// Movement is always Closing minus Opening, as built in GetEquityLinesAsync.
    /// </summary>
    private sealed record Line(
        string Code, string Name, EquityComponent Component,
        decimal Opening, decimal Movement, decimal Closing);

    private static EquityComponent Classify(string code)
    {
        foreach (var (prefix, component) in Map)
            if (code.StartsWith(prefix, StringComparison.Ordinal))
                return component;
        return EquityComponent.RetainedEarnings;
    }

    /// <summary>
    /// Every query runs on the one connection opened here, and each helper takes the connection as
    /// an argument. Time parts of from and to are dropped inside the helpers.
    /// </summary>
    public async Task<EquityChangesDto> GetAsync(DateTime from, DateTime to)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var currency = await GetCurrencyCodeAsync(conn);
        var warnings = new List<string>();
        var lines = await GetEquityLinesAsync(conn, from, to);
        var netIncome = await GetPeriodNetIncomeAsync(conn, from, to);
        // سود/زیان بسته‌نشده تا پیش از آغاز دوره و تا پایان دوره
        var unclosedOpen = await UnclosedResultAsync(conn, from, before: true);
        // before:false counts the end date itself, while the opening call stops at the day before
        // from.
        var unclosedClose = await UnclosedResultAsync(conn, to, before: false);

        // انتقال‌های اختتامیه در سال مالی پایان دوره
        var (closedAll, closed263) = await ClosingTransfersAsync(conn, from, to);

        // حرکت‌های حقوق مالکانه بر اساس پیشوند کد حساب
        var policyChange = SumMovement(lines, C.MovPolicyPrefix);
        var errorFix = SumMovement(lines, C.MovErrorPrefix);
        var ociMovement = SumMovement(lines, C.MovOciPrefix);
        // سرمایه = حرکت سهام منهای حرکت منافع فاقد حق کنترل
        var capitalMove = SumMovement(lines, C.MovCapitalPrefix) - SumMovement(lines, C.MovMinorityPrefix);
        // Reported in its own row, which is why the capital row above subtracts it.
        var nciMove = SumMovement(lines, C.MovMinorityPrefix);
        var reserveMove = SumMovement(lines, C.MovReservesPrefix);
        var activityMove = SumMovement(lines, C.MovActivityPrefix);
        var retainedTotal = SumMovement(lines, C.MovRetainedPrefix);

        // تفکیک منشأ جابه‌جایی‌های سود انباشته
        var (fyCloseTransfer, fyCloseTransferToReserves) = await GetRetainedMovesByDocAsync(conn, from, to);
        var periodClosed = await IsPeriodClosedAsync(conn, from, to);
        // The first document total becomes the transfer shown against reserves, and the second is
        // negated to become a deduction from retained earnings.
        var reservesTransfer = fyCloseTransfer;
        var reserveDeduction = -fyCloseTransferToReserves;

        // باقی‌ماندهٔ تغییر سود انباشته که در سطرهای دیگر نیامده است
        var otherRetained = retainedTotal - policyChange - errorFix
                                          - closed263
                                          - decimal.Zero
                                          + fyCloseTransfer + fyCloseTransferToReserves;

        // Opening and closing columns come from account balances. The unclosed result is then
        // added to retained earnings, because it has not yet been posted to any equity account.
        var openByComponent = ByComponent(lines, l => l.Opening);
        var closeByComponent = ByComponent(lines, l => l.Closing);
        if (unclosedOpen != 0) Accumulate(openByComponent, EquityComponent.RetainedEarnings, unclosedOpen);
        if (unclosedClose != 0) Accumulate(closeByComponent, EquityComponent.RetainedEarnings, unclosedClose);

        var rows = new List<EquityRow>();

        rows.Add(Row(C.RowOpening, C.RowOpeningEn, null, true, openByComponent));

        // Gets entries only for non-zero policy or error changes. The restated row is emitted only
        // when at least one exists, as opening plus these corrections.
        var beginCorrections = new Dictionary<string, decimal>(StringComparer.Ordinal);
        if (policyChange != 0)
        {
            rows.Add(Row(C.RowPolicy, C.RowPolicyEn, C.MovPolicyPrefix, false,
                One(EquityComponent.RetainedEarnings, policyChange)));
            Accumulate(beginCorrections, EquityComponent.RetainedEarnings, policyChange);
        }

        if (errorFix != 0)
        {
            rows.Add(Row(C.RowError, C.RowErrorEn, C.MovErrorPrefix, false,
                One(EquityComponent.RetainedEarnings, errorFix)));
            Accumulate(beginCorrections, EquityComponent.RetainedEarnings, errorFix);
        }

        if (beginCorrections.Count > 0)
            rows.Add(Row("اصلاح آغاز دوره", "Restated balance", null, true,
                Merge(openByComponent, beginCorrections)));

        // Emitted even when net income is zero, unlike the conditional movement rows.
        rows.Add(Row(C.RowNetIncome, C.RowNetIncomeEn, null, false,
            One(EquityComponent.RetainedEarnings, netIncome)));

        if (ociMovement != 0)
            rows.Add(Row(C.RowOci, C.RowOciEn, C.MovOciPrefix, false,
                One(EquityComponent.OtherComprehensive, ociMovement)));

        // Total comprehensive income is net income plus OCI movement, and this bold row is always
        // emitted.
        var totalComp = One(EquityComponent.RetainedEarnings, netIncome);
        Accumulate(totalComp, EquityComponent.OtherComprehensive, ociMovement);
        rows.Add(Row(C.RowTotalComp, C.RowTotalCompEn, null, true, totalComp));

        if (capitalMove != 0)
            rows.Add(Row(C.RowCapitalMove, C.RowCapitalMoveEn, C.MovCapitalPrefix, false,
                One(EquityComponent.Capital, capitalMove)));

        // A non-zero transfer produces one row that shows the full reserve movement and subtracts
        // the transfer from retained earnings. Otherwise a plain reserve-movement row appears only
        // if reserves moved.
        if (reservesTransfer != 0)
        {
            var rt = One(EquityComponent.Reserves, reserveMove);
            Accumulate(rt, EquityComponent.RetainedEarnings, -reservesTransfer);
            rows.Add(Row(C.RowReserveTransfer, C.RowReserveTransferEn, C.MovReservesPrefix, false, rt));
        }
        else if (reserveMove != 0)
            rows.Add(Row(C.RowReserveMove, C.RowReserveMoveEn, C.MovReservesPrefix, false,
                One(EquityComponent.Reserves, reserveMove)));

        if (reserveDeduction != 0)
            rows.Add(Row(C.RowReserveDeduct, C.RowReserveDeductEn, C.MovRetainedPrefix, false,
                One(EquityComponent.RetainedEarnings, reserveDeduction)));

        // A tolerance of 0.005 keeps rounding residue from producing a row. The warning applies
        // only to a closed period with no reserve transfer or deduction rows.
        if (Math.Abs(otherRetained) > 0.005m)
        {
            rows.Add(Row(C.RowOtherRetained, C.RowOtherRetainedEn, C.MovRetainedPrefix, false,
                One(EquityComponent.RetainedEarnings, otherRetained)));
            if (periodClosed && reserveDeduction == 0 && reservesTransfer == 0)
                warnings.Add(
                    "در دورهٔ بسته، تغییر سود انباشته خارج از سند زیان جامع و تعدیل مازاد سهام " +
                    "(سند ۹۹ بدون حساب ۲۶۳) ایجاد شده است و باید ردیابی شود.");
        }

        if (nciMove != 0)
            rows.Add(Row(C.RowNciMove, C.RowNciMoveEn, C.MovMinorityPrefix, false,
                One(EquityComponent.NonControlling, nciMove)));
        if (activityMove != 0)
            rows.Add(Row(C.RowActivity, C.RowActivityEn, C.MovActivityPrefix, false,
                One(EquityComponent.CurrentActivity, activityMove)));

        rows.Add(Row(C.RowClosing, C.RowClosingEn, null, true, closeByComponent));

        // کنترل انطباق با مانده‌ها شامل سود/زیان بسته‌نشده
        var sumFrom = lines.Sum(l => l.Opening) + unclosedOpen;
        var sumTo = lines.Sum(l => l.Closing) + unclosedClose;
        var sumMove = lines.Sum(l => l.Movement) - closedAll + netIncome;
        var check = sumFrom + sumMove;
        if (Math.Abs(check - sumTo) > 0.01m)
            warnings.Add($"اختلاف تطبیق صورت تغییرات با مانده حقوق مالکانه: " +
                         $"گزارش {sumTo:N0}، محاسبه {check:N0}");

        // The per-account detail passes the component as its enum name, the same key format the
        // row dictionaries use.
        var accountLines = lines
            .Select(l => new EquityAccountLine(l.Code, l.Name, l.Component.ToString(), l.Opening, l.Movement, l.Closing))
            .ToList();

        return new EquityChangesDto(from, to, Columns, rows, accountLines,
            sumFrom, sumTo, netIncome, currency, warnings);
    }

    /// <summary>
    /// سود/زیان بسته‌نشده از آغاز سال مالی (یا نخستین تاریخ بسته‌نشدهٔ پیش از آن)
    /// تا روز پیش از تاریخ یا تا خود تاریخ.
    /// </summary>
    private static async Task<decimal> UnclosedResultAsync(DbConnection conn, DateTime date, bool before)
    {
        // The range starts at the earlier of UnclosedSince and FyStart and ends the day before the
        // date or on the date. If the start falls after the end, the result is 0, for example when
        // before is true, the date equals FyStart and UnclosedSince is not earlier.
        var scope = await BalanceScope.ResolveAsync(conn, date);
        var unclosedFrom = scope.UnclosedSince < scope.FyStart ? scope.UnclosedSince : scope.FyStart;
        var unclosedTo = before ? date.Date.AddDays(-1) : date.Date;
        return unclosedFrom <= unclosedTo
            ? await GetPeriodNetIncomeAsync(conn, unclosedFrom, unclosedTo)
            : 0m;
    }

    /// <summary>
    /// انتقال‌های اختتامیه از آغاز سال مالی پایان دوره (حداکثر روز پس از پایان دوره).
    /// </summary>
    private static async Task<(decimal All, decimal E263)> ClosingTransfersAsync(DbConnection conn, DateTime from, DateTime to)
    {
        // coverStart is the earlier of the fiscal-year start and the day after to. Only @from and
        // @covStart are bound, so to matters here only through the scope it resolves. A missing
        // result row yields zeros.
        var scope = await BalanceScope.ResolveAsync(conn, to);
        var coverStart = scope.FyStart < to.Date.AddDays(1) ? scope.FyStart : to.Date.AddDays(1);
        await using var cmd = conn.CreateCommand(C.ClosingTransfersSql);
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@covStart", coverStart);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return (0m, 0m);
        return (DbRows.Decimal(r, "ALL"), DbRows.Decimal(r, "E263"));
    }

    /// <summary>
    /// مانده هر حساب در آغاز و پایان دوره و حرکت میان آن دو
    /// </summary>
    private static async Task<List<Line>> GetEquityLinesAsync(DbConnection conn, DateTime from, DateTime to)
    {
        // مانده‌ها تا پیش از شروع بازه
        var opening = await BalancesAtAsync(conn, from.Date, before: true);
        // Opening balances use BindBefore, while closing balances are taken on the date itself.
        var closing = await BalancesAtAsync(conn, to.Date);

        // The union of codes from both dates is sorted ordinally, so lines come out in code order
        // and include accounts present on only one side.
        var codes = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var k in opening.Keys) codes.Add(k);
        foreach (var k in closing.Keys) codes.Add(k);

        var lines = new List<Line>();
        foreach (var code in codes)
        {
            // A code missing from one side leaves the default tuple (0, null), so its balance
            // counts as zero and the name falls back to the other side, then to the code.
            opening.TryGetValue(code, out var o);
            closing.TryGetValue(code, out var c);
            if (Math.Abs(o.Balance) < 0.00001m && Math.Abs(c.Balance) < 0.00001m) continue;
            var name = c.Name ?? o.Name ?? code;
            lines.Add(new Line(code, name, Classify(code), o.Balance,
                c.Balance - o.Balance, c.Balance));
        }

        return lines;
    }

    /// <summary>
    /// مانده هر حساب در تاریخ مشخص بر اساس دامنهٔ مانده‌گیری
    /// </summary>
    private static async Task<Dictionary<string, (decimal Balance, string? Name)>> BalancesAtAsync(DbConnection conn, DateTime asOf, bool before = false)
    {
        // The scope supplies the date filter on DAFTAR_KOL and decides whether OPENING_BALANCE
        // enters the sum; when it does not, the literal 0 is used instead.
        var scope = await BalanceScope.ResolveAsync(conn, asOf);
        var dateWhere = scope.Sql("k");
        var openCol = scope.AddOpeningBalanceField ? "OPENING_BALANCE" : "0";

        var sql = $@"
SELECT l.ACCOUNT_CODE,
       (SELECT ACCOUNT_NAME FROM DAFTAR_KOGHETOFAHOL g WHERE g.ACCOUNT_CODE = l.ACCOUNT_CODE LIMIT 1) AS ACCOUNT_NAME,
       SUM({openCol} + (l.DEBIT - l.CREDIT)) AS BALANCE
FROM DAFTAR_MOEN l
JOIN DAFTAR_KOL k ON k.ID = l.KOL_ID
WHERE {dateWhere}
GROUP BY l.ACCOUNT_CODE";

        await using var cmd = conn.CreateCommand(sql);
        // before selects BindBefore for balances prior to asOf; otherwise Bind is used.
        if (before) scope.BindBefore(cmd, asOf); else scope.Bind(cmd, asOf);

        var map = new Dictionary<string, (decimal, string?)>(StringComparer.Ordinal);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var bal = DbRows.Decimal(r, "BALANCE");
            // Near-zero balances are dropped, so callers never see such accounts. GROUP BY gives
            // one row per code, so the indexer does not overwrite.
            if (Math.Abs(bal) < 0.00001m) continue;
            map[DbRows.Text(r, "ACCOUNT_CODE")] = (bal, DbRows.Text(r, "ACCOUNT_NAME"));
        }

        return map;
    }

    /// <summary>
    /// سود (زیان) خالص بازه بدون اسناد افتتاحیه و اختتامیه
    /// </summary>
    private static async Task<decimal> GetPeriodNetIncomeAsync(DbConnection conn, DateTime from, DateTime to)
    {
        // The query text is assembled from three shared fragments, with the
        // opening/closing-document exclusion placed in the middle.
        await using var cmd = conn.CreateCommand(string.Concat(C.IncomeSql, LedgerDocTypes.ExcludeOpeningAndClosingSql, C.SqlClose));
        cmd.Parameters.AddWithValue("@from", from.Date);
        // The bound @to is the day after the end date, not the end date itself.
        cmd.Parameters.AddWithValue("@to", to.Date.AddDays(1));
        await using var r = await cmd.ExecuteReaderAsync();
        // Returns revenue minus expense, or 0 when the query returns no row.
        return await r.ReadAsync() ? DbRows.Decimal(r, "COMP_REV") - DbRows.Decimal(r, "COMP_EXP") : 0m;
    }

    /// <summary>
    /// تفکیک جابه‌جایی‌های سود انباشته بر اساس سند مبدا
    /// </summary>
    private static async Task<(decimal Doc9904, decimal Doc9905)> GetRetainedMovesByDocAsync(DbConnection conn, DateTime from, DateTime to)
    {
        // The first value is the E9904 column and the second is E9905. A missing row yields zeros.
        await using var cmd = conn.CreateCommand(C.RetainedMoveByDocSql);
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@to", to.Date.AddDays(1));
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return (0m, 0m);
        return (DbRows.Decimal(r, "E9904"), DbRows.Decimal(r, "E9905"));
    }

    /// <summary>
    /// آیا دورهٔ گزارش بسته شده است
    /// </summary>
    private static async Task<bool> IsPeriodClosedAsync(DbConnection conn, DateTime from, DateTime to)
    {
        await using var cmd = conn.CreateCommand(C.PeriodClosedSql);
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@to", to.Date.AddDays(1));
        var c = await cmd.ExecuteScalarAsync();
        // True only when the scalar is non-null, not DBNull and converts to a positive integer.
        return c is not null && c is not DBNull && Convert.ToInt32(c) > 0;
    }

    private static async Task<string> GetCurrencyCodeAsync(DbConnection conn)
    {
        await using var cmd = conn.CreateCommand(C.CurrencySql);
        var obj = await cmd.ExecuteScalarAsync();
        // Falls back to a fixed currency label when the query returns null or DBNull.
        return obj is null || obj is DBNull ? "ریال عمان" : Convert.ToString(obj)!;
    }

    /// <summary>
    /// Sums by raw code prefix, not by Classify's component, so accounts that only fell back to
    /// RetainedEarnings are absent from retainedTotal even though they sit in the retained-earnings
    /// column.
    /// </summary>
    private static decimal SumMovement(List<Line> lines, string prefix) =>
        lines.Where(l => l.Code.StartsWith(prefix, StringComparison.Ordinal)).Sum(l => l.Movement);

    /// <summary>
    /// All six column keys are seeded with zero before adding, so a component with no accounts
    /// still appears.
    /// </summary>
    private static Dictionary<string, decimal> ByComponent(List<Line> lines, Func<Line, decimal> pick)
    {
        var dict = new Dictionary<string, decimal>();
        foreach (var col in Columns) dict[col.Component.ToString()] = 0m;
        foreach (var l in lines) dict[l.Component.ToString()] += pick(l);
        return dict;
    }

    /// <summary>
    /// Builds a row holding one non-zero component, keyed like ByComponent so rows share the same
    /// shape.
    /// </summary>
    private static Dictionary<string, decimal> One(EquityComponent comp, decimal value)
    {
        var dict = new Dictionary<string, decimal>();
        foreach (var col in Columns) dict[col.Component.ToString()] = 0m;
        dict[comp.ToString()] = value;
        return dict;
    }

    private static void Accumulate(Dictionary<string, decimal> target, EquityComponent comp, decimal value)
    {
        var key = comp.ToString();
        // Adds to an existing key or creates it. This lets the comparer-less row dictionaries and
        // the ordinal beginCorrections dictionary share one helper.
        target[key] = target.TryGetValue(key, out var cur) ? cur + value : value;
    }

    private static Dictionary<string, decimal> Merge(Dictionary<string, decimal> a, Dictionary<string, decimal> b)
    {
        // Copies a first, so the opening dictionary is not changed when building the restated row.
        var dict = new Dictionary<string, decimal>(a);
        foreach (var kv in b) dict[kv.Key] = dict.TryGetValue(kv.Key, out var cur) ? cur + kv.Value : kv.Value;
        return dict;
    }

    /// <summary>
    /// The row total is the sum across all component values.
    /// </summary>
    private static EquityRow Row(string key, string title, string? note, bool bold, Dictionary<string, decimal> values) =>
        new(key, title, note, bold, values, values.Values.Sum());
}
