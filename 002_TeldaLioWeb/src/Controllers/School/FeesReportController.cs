/*
 * Exposes read-only fee report endpoints behind the EducationFees feature flag. They cover
 * receivables, a summary by grade, monthly collection, revenue per fee item, student balances and
 * a per-student financial summary. Every action first runs the same view check. It then passes its
 * query filters unchanged to FeesReportService and returns the result.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/fees-report")]
[RequireFeature("EducationFees")]
public sealed class FeesReportController : ControllerBase
{
    private readonly FeesReportService _feesReportService;
    private readonly PermissionService _permissions;
    private const string FeePlansForm = "FrmFeePlans";
    private const string ReceiptsForm = "FrmReceipts";

    public FeesReportController(
        FeesReportService feesReportService,
        PermissionService permissions)
    {
        _feesReportService = feesReportService;
        _permissions = permissions;
    }

    [HttpGet("receivables")]
    public async Task<IActionResult> GetReceivables(
        [FromQuery] int? gradeId,
        [FromQuery] int? sectionId,
        [FromQuery] int? feeItemId,
        [FromQuery] string? status,
        [FromQuery] string? from,
        [FromQuery] string? to,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50)
    {
        await EnsureViewAsync();

        // Receivables are paged 50 at a time by default. The status, from and to values arrive as
        // raw strings and are not parsed here.
        var result = await _feesReportService.GetReceivablesAsync(
            gradeId, sectionId, feeItemId, status, from, to, page, pageSize);

        return Ok(result);
    }

    [HttpGet("summary-by-grade")]
    public async Task<IActionResult> GetSummaryByGrade()
    {
        await EnsureViewAsync();

        var result = await _feesReportService.GetSummaryByGradeAsync();
        return Ok(result);
    }

    [HttpGet("monthly-collection")]
    public async Task<IActionResult> GetMonthlyCollection(
        [FromQuery] int yearId,
        [FromQuery] int? gradeId)
    {
        await EnsureViewAsync();

        var result = await _feesReportService.GetMonthlyCollectionAsync(yearId, gradeId);
        return Ok(result);
    }

    [HttpGet("revenue-by-fee")]
    public async Task<IActionResult> GetRevenueByFee([FromQuery] int? yearId)
    {
        await EnsureViewAsync();

        // Here yearId is optional, unlike the monthly collection report, where it is a plain int.
        var result = await _feesReportService.GetRevenueByFeeAsync(yearId);
        return Ok(result);
    }

    [HttpGet("student-balances")]
    public async Task<IActionResult> GetStudentBalances(
        [FromQuery] int? gradeId,
        [FromQuery] bool debtorsOnly = false)
    {
        await EnsureViewAsync();

        // The debtor filter is off unless the query sets it.
        var result = await _feesReportService.GetStudentBalancesAsync(gradeId, debtorsOnly);
        return Ok(result);
    }

    /// <summary>گزارش مالی/حسابداری دانش‌آموزان با فیلترهای سال، مقطع، پایه و شعبه.</summary>
    [HttpGet("students-summary")]
    public async Task<IActionResult> GetStudentsSummary(
        [FromQuery] int? yearId,
        [FromQuery] int? stageId,
        [FromQuery] int? gradeId,
        [FromQuery] int? sectionId,
        [FromQuery] string? reportType,
        [FromQuery] string? q)
    {
        await EnsureViewAsync();
        // The six query values are packed, in this order, into one filter record for the service.
        var result = await _feesReportService.GetStudentFinancialSummaryAsync(new StudentFinancialSummaryFilter(
            yearId, stageId, gradeId, sectionId, reportType, q));
        return Ok(result);
    }

    /// <summary>
    /// Passes if the caller has See on either the finance import form or the fee plans form. Every
    /// report action calls this before reading any data.
    /// </summary>
    private Task EnsureViewAsync() =>
        _permissions.EnsureAnyAsync(_permissions.GetUserId(HttpContext),
            PermissionService.ColSee, PermissionService.FormFinanceImport, PermissionService.FormFeePlans);
}
