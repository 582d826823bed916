/*
 * Exposes the financial statements under one route prefix behind the GeneralReports feature flag:
 * income statement, balance sheet, profit and loss, equity changes, cash flow, a cross-check run,
 * profit distribution and editable notes. Every action first awaits a permission check on the
 * financial-statements form. Reads need the view right and saving a note needs the edit right.
 * Each action then turns the query into a date range or id and delegates to one of the injected
 * report services. Period reports default to the span from 1 January of the current year through
 * today, and the balance sheet defaults to today.
 */
using TeldaLio.Web.Constants;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Forms;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Accounting;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/financial-statements")]
[RequireFeature(FeatureNames.GeneralReports)]
public sealed class FinancialStatementsController : ControllerBase
{
    private readonly FinancialStatementsService _svc;
    private readonly EquityChangesService _equity;
    private readonly StatementsCrossCheckService _crossCheck;
    private readonly CashFlowStatementService _cashFlow;
    private readonly ProfitDistributionReportService _profitDistribution;
    private readonly StatementNotesService _notes;
    private readonly PermissionService _permissions;

    public FinancialStatementsController(FinancialStatementsService svc, EquityChangesService equity, StatementsCrossCheckService crossCheck, CashFlowStatementService cashFlow, ProfitDistributionReportService profitDistribution, StatementNotesService notes, PermissionService permissions)
    {
        _svc = svc;
        _equity = equity;
        _crossCheck = crossCheck;
        _cashFlow = cashFlow;
        _profitDistribution = profitDistribution;
        _notes = notes;
        _permissions = permissions;
    }

    [HttpGet("notes")]
    public async Task<IActionResult> Notes([FromQuery] DateTime? from, [FromQuery] DateTime? to)
    {
        await _permissions.EnsureAsync(Uid(), PermissionForms.FrmFinancialStatements, PermissionService.ActionView);
        // Missing bounds become 1 January of the current year and today. .Date drops any time
        // part, so both bounds are passed as midnight values.
        var f = (from ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
        var t = (to ?? DateTime.Today).Date;
        return Ok(await _notes.GetAsync(f, t));
    }

    /// <summary>
    /// Reads the user id straight from the NameIdentifier claim. With no claim the id becomes 0,
    /// and a non-numeric value makes int.Parse throw a FormatException.
    /// </summary>
    private int Uid() => int.Parse(User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "0");

    [HttpPut("notes")]
    public async Task<IActionResult> SaveNote([FromBody] StatementNoteSaveRequest request)
    {
        await _permissions.EnsureAsync(Uid(), PermissionForms.FrmFinancialStatements, PermissionService.ActionEdit);
        // Key, title, body and sort order are passed from the request body unchanged. The reply is
        // a fixed Persian confirmation, not the stored note.
        await _notes.SaveNoteAsync(request.Key, request.Title, request.Body, request.SortOrder);
        return Ok(new { message = "ذخیره شد." });
    }

    [HttpGet("profit-distribution")]
    public async Task<IActionResult> ProfitDistribution([FromQuery] int? fiscalYearId)
    {
        await _permissions.EnsureAsync(Uid(), PermissionForms.FrmFinancialStatements, PermissionService.ActionView);
        // A null fiscalYearId is passed through for the service to handle.
        var result = await _profitDistribution.GetAsync(fiscalYearId);
        return Ok(result);
    }

    [HttpGet("income-statement")]
    public async Task<IActionResult> IncomeStatement([FromQuery] DateTime? from, [FromQuery] DateTime? to, [FromQuery] bool comparative = true)
    {
        await _permissions.EnsureAsync(Uid(), PermissionForms.FrmFinancialStatements, PermissionService.ActionView);
        var f = (from ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
        var t = (to ?? DateTime.Today).Date;
        // comparative defaults to true unless the query sets it to false.
        var result = await _svc.GetIncomeStatementAsync(f, t, comparative);
        return Ok(result);
    }

    [HttpGet("balance-sheet")]
    public async Task<IActionResult> BalanceSheet([FromQuery] DateTime? asOf, [FromQuery] bool comparative = true)
    {
        await _permissions.EnsureAsync(Uid(), PermissionForms.FrmFinancialStatements, PermissionService.ActionView);
        // The balance sheet takes a single as-of date, which defaults to today with the time part
        // dropped.
        var d = (asOf ?? DateTime.Today).Date;
        var result = await _svc.GetBalanceSheetAsync(d, comparative);
        return Ok(result);
    }

    [HttpGet("profit-loss")]
    public async Task<IActionResult> ProfitLoss([FromQuery] DateTime? from, [FromQuery] DateTime? to)
    {
        await _permissions.EnsureAsync(Uid(), PermissionForms.FrmFinancialStatements, PermissionService.ActionView);
        var f = (from ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
        var t = (to ?? DateTime.Today).Date;
        var result = await _svc.GetProfitLossAsync(f, t);
        return Ok(result);
    }

    [HttpGet("equity-changes")]
    public async Task<IActionResult> EquityChanges([FromQuery] DateTime? from, [FromQuery] DateTime? to)
    {
        await _permissions.EnsureAsync(Uid(), PermissionForms.FrmFinancialStatements, PermissionService.ActionView);
        var f = (from ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
        var t = (to ?? DateTime.Today).Date;
        var result = await _equity.GetAsync(f, t);
        return Ok(result);
    }

    [HttpGet("cash-flow")]
    public async Task<IActionResult> GetCashFlow([FromQuery] DateTime? from, [FromQuery] DateTime? to)
    {
        await _permissions.EnsureAsync(Uid(), PermissionForms.FrmFinancialStatements, PermissionService.ActionView);
        var f = (from ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
        var t = (to ?? DateTime.Today).Date;
        // Only this report rejects a start date later than the end date. For example, a from value
        // past the to value returns BadRequest before the service is called.
        if (f > t) return BadRequest(new { message = "تاریخ شروع باید قبل از تاریخ پایان باشد." });
        var result = await _cashFlow.GetAsync(f, t);
        return Ok(result);
    }

    [HttpGet("cross-check")]
    public async Task<IActionResult> CrossCheck([FromQuery] DateTime? from, [FromQuery] DateTime? to)
    {
        await _permissions.EnsureAsync(Uid(), PermissionForms.FrmFinancialStatements, PermissionService.ActionView);
        var f = (from ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
        var t = (to ?? DateTime.Today).Date;
        // The cross-check uses the same default range as the other period reports.
        var result = await _crossCheck.RunAsync(f, t);
        return Ok(result);
    }
}
