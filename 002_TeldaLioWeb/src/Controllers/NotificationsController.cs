/*
 * Builds the staff notification bell from counts already stored in the database: students whose
 * open installment balance exceeds 100000, new admissions, overdue installments, pending balance
 * transfers, and items from HrBellService. Both endpoints first check view permission on
 * FrmDashboard. They then decide once whether the user may see fee money, which is view on any of
 * FeeMoneyForms. GetNotifications returns one display item per non-zero count. GetSummary runs the
 * same non-HR counts and reports how many categories are active, not how many rows they hold.
 */
using System.Data;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Payroll;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace TeldaLio.Web.Controllers;

/// <summary>
/// Live notification counters for the staff notification bell.
///
/// Driven entirely by state already stored in the database. Money amounts are only
/// shown to users who can view one of the fee forms.
/// </summary>
[ApiController]
[Route("api/notifications")]
public sealed class NotificationsController : ControllerBase
{
    private readonly MelroliaConnectionFactory _db;
    private readonly PermissionService _permissions;

    /// <summary>Form whose view permission is required to read the bell.</summary>
    private const string DashboardForm = "FrmDashboard";

    /// <summary>
    /// Column 0 counts students whose summed RemainingAmount over Unpaid, Partial and Overdue
    /// installments is strictly above 100000, so a student owing exactly 100000 is not counted.
    /// Column 1 is always the constant 100000, not a sum of balances.
    /// </summary>
    private const string HighBalanceSql = """
        SELECT COUNT(*) cnt, CAST(100000 AS DECIMAL(18,4)) threshold
        FROM (
            SELECT StudentID, SUM(RemainingAmount) bal
            FROM sch_student_installments
            WHERE Status IN ('Unpaid','Partial','Overdue')
            GROUP BY StudentID
            HAVING bal > 100000
        ) t
        """;

    // Forms whose numbers are part of the finances, not general operations.
    internal static readonly string[] FeeMoneyForms =
    [
        FormCodes.Tuition, FormCodes.FinancialPayments, FormCodes.ReportsTuition, FormCodes.FinancialDebtors,
    ];

    internal static readonly string[] PayrollMoneyForms =
    [
        FormCodes.HrPayrollRunView, FormCodes.DashboardPayroll,
    ];

    public NotificationsController(MelroliaConnectionFactory db, PermissionService permissions)
    {
        _db = db;
        _permissions = permissions;
    }

    /// <summary>True if the user has view on any of the given forms.</summary>
    private async Task<bool> CanSeeAnyAsync(int userId, string[] forms)
    {
        // Stops at the first form that grants view, so later forms are not queried. An empty array
        // gives false.
        foreach (var form in forms)
        {
            if (await _permissions.HasPermissionAsync(userId, form, PermissionAction.View)) return true;
        }
        return false;
    }

    /// <summary>
    /// Only the fee forms decide whether money is shown. This flag gates both the formatted amount
    /// and the pending-transfer count.
    /// </summary>
    private Task<bool> CanSeeMoneyAsync(int userId) => CanSeeAnyAsync(userId, FeeMoneyForms);

    // ── Bell ──────────────────────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> GetNotifications()
    {
        var userId = _permissions.GetUserId(HttpContext);
        // Checked before any connection is opened, so the rest of the method runs only after this
        // call returns.
        await _permissions.EnsureAsync(userId, DashboardForm, PermissionAction.View);

        var showMoney = await CanSeeMoneyAsync(userId);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Items are added in a fixed order: high debtors, new admissions, pending transfers (money
        // viewers only), overdue installments, then HR items.
        var items = new List<object>();
        // Decimal places are read once on this connection and used only to format the money amount
        // in the debtor message.
        var decimals = await BaseCurrency.DecimalsAsync(conn, null);

        // Students owing more than the threshold; the amount only for money viewers.
        await using (var command = new MySqlCommand(HighBalanceSql, conn))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            // Each command's reader is disposed before the next command is created, because a
            // MySqlConnector connection allows only one open reader at a time.
            if (await reader.ReadAsync())
            {
                var count = reader.GetInt64(0);
                // The value read here is the threshold from HighBalanceSql, not a balance total.
                // The message therefore reads as "count students over 100000" in base-currency
                // format.
                var totalBalance = reader.GetDecimal(1);
                // A zero count adds no item, so a user with nothing pending gets an empty list
                // rather than zero-valued entries.
                if (count > 0)
                {
                    items.Add(new
                    {
                        title = "دانش‌آموزان مهم بدهکار",
                        subtitle = "پیگیری مستقیم",
                        form = "FrmFinancialDebtorsList",
                        message = showMoney
                            ? $"{count} نفر با بدهکاری بیش از {BaseCurrency.Format(totalBalance, decimals)}"
                            : $"{count} نفر بدهکار مهم",
                        count,
                    });
                }
            }
        }

        // Pending admission applications.
        await using (var command = new MySqlCommand(
            "SELECT COUNT(*) FROM sch_admissions WHERE Status = 'New'", conn))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                var count = reader.GetInt64(0);
                if (count > 0)
                {
                    items.Add(new
                    {
                        title = "پذیرش جدید",
                        subtitle = "بررسی و پذیرش اولیه",
                        form = FormCodes.Admissions,
                        message = $"{count} پذیرش جدید منتظر بررسی است.",
                        count,
                    });
                }
            }
        }

        // Transfer counts are skipped entirely for non-money users. Their bell then has neither
        // the item nor any hint that transfers exist.
        if (showMoney)
        {
            // Finance — transfers awaiting the one who can approve them.
            await using (var command = new MySqlCommand(
                "SELECT COUNT(*) FROM sch_balance_transfers WHERE Status='Pending'", conn))
            await using (var reader = await command.ExecuteReaderAsync())
            {
                if (await reader.ReadAsync())
                {
                    var count = reader.GetInt64(0);
                    if (count > 0)
                    {
                        items.Add(new
                        {
                            title = "تأیید انتقال بین مالی",
                            subtitle = "بررسی و پیگیری",
                            form = FormCodes.BalanceTransfer,
                            message = $"{count} حوالهٔ هزینهٔ مشترک منتظر تأیید است.",
                            count,
                        });
                    }
                }
            }
        }

        // Installments past their due date and not yet settled.
        await using (var command = new MySqlCommand(
            "SELECT COUNT(*) cnt FROM sch_student_installments WHERE Status = 'Overdue'", conn))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                var count = reader.GetInt64(0);
                if (count > 0)
                {
                    items.Add(new
                    {
                        title = "اقساط سررسید گذشته",
                        subtitle = "بررسی و پیگیری",
                        form = FormCodes.FinancialPayments,
                        message = $"{count} قسط از سررسید گذشته پرداخت نشده است.",
                        count,
                    });
                }
            }
        }

        // HR items from the shared bell service.
        items.AddRange(await HrBellService.ItemsAsync(
            _db,
            _permissions,
            (InstitutionContextService)HttpContext.RequestServices.GetService(typeof(InstitutionContextService))!,
            userId));

        // hasEvent is true when at least one item exists. For example, one admission item plus two
        // HR items gives count 3 and hasEvent true.
        return Ok(new
        {
            count = items.Count,
            hasEvent = items.Count > 0,
            notifications = items,
        });
    }

    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary()
    {
        var userId = _permissions.GetUserId(HttpContext);
        await _permissions.EnsureAsync(userId, DashboardForm, PermissionAction.View);

        var showMoney = await CanSeeMoneyAsync(userId);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The three non-money counts are combined into one row, so one round trip replaces the
        // three separate queries GetNotifications runs. The debtor rule matches HighBalanceSql.
        const string SummarySql = """
            SELECT
                (SELECT COUNT(*)
                 FROM (
                     SELECT StudentID, SUM(RemainingAmount) bal
                     FROM sch_student_installments
                     WHERE Status IN ('Unpaid','Partial','Overdue')
                     GROUP BY StudentID
                     HAVING bal > 100000
                 ) t),
                (SELECT COUNT(*) FROM sch_admissions WHERE Status = 'New'),
                (SELECT COUNT(*) FROM sch_student_installments WHERE Status = 'Overdue')
            """;

        long debtors, admissions, overdue;

        await using (var command = new MySqlCommand(SummarySql, conn))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            // If no row comes back, only total 0 is returned, and the transfer and HR lookups are
            // skipped.
            if (!await reader.ReadAsync())
                return Ok(new { total = 0 });

            debtors = reader.GetInt64(0);
            admissions = reader.GetInt64(1);
            overdue = reader.GetInt64(2);
        }

        long pendingTransfers = 0;
        if (showMoney)
        {
            await using (var command = new MySqlCommand(
                "SELECT COUNT(*) FROM sch_balance_transfers WHERE Status='Pending'", conn))
            {
                // A null scalar becomes 0 before conversion.
                pendingTransfers = Convert.ToInt64(await command.ExecuteScalarAsync() ?? 0L);
            }
        }

        // Each category adds at most 1 regardless of its size. For example, debtors 3, admissions
        // 0, overdue 5 and pendingTransfers 2 give total 3. For a non-money user pendingTransfers
        // stays 0 and cannot add to the total.
        var total = (debtors > 0 ? 1 : 0) + (admissions > 0 ? 1 : 0) + (overdue > 0 ? 1 : 0) + (pendingTransfers > 0 ? 1 : 0);

        var hrItems = await HrBellService.ItemsAsync(
            _db,
            _permissions,
            (InstitutionContextService)HttpContext.RequestServices.GetService(typeof(InstitutionContextService))!,
            userId);

        // Unlike the categories above, HR items add one each, so total equals the length of the
        // notifications list GetNotifications would build.
        total += hrItems.Count;

        // The raw counts are returned next to total, so callers can show per-category numbers.
        // Debtors is a student count, not an amount.
        return Ok(new
        {
            total,
            debtors,
            admissions,
            overdue,
            pendingTransfers,
        });
    }
}
