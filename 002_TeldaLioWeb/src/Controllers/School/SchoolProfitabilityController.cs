/*
 * Each action checks View on FrmFinancialStatements, hands its optional query values to
 * SchoolProfitabilityService and returns the report unchanged. Missing dates are filled in here:
 * ranges through DefaultRange, and the ageing date with today. Every date is cut to its day part,
 * so the service always receives concrete midnight dates. The dimension is never defaulted and
 * reaches the service as null when absent.
 */
using TeldaLio.Web.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School
{
    /// <summary>
    /// تقارير الربحية والتحليل المالي — تحت رخصة "التقارير العامّة" (FrmFinancialStatements).
    /// كل endpoint للقراءة فقط وتحترم صلاحية العرض في ذلك النموذج.
    /// </summary>
    [ApiController]
    [Route("api/school/reports")]
    [Filters.RequireFeature("GeneralReports")]
    public sealed class SchoolProfitabilityController : ControllerBase
    {
        private readonly SchoolProfitabilityService _reports;
        private readonly PermissionService _permissions;
        private const string FormName = "FrmFinancialStatements";

        public SchoolProfitabilityController(SchoolProfitabilityService reports, PermissionService permissions)
        {
            _reports = reports;
            _permissions = permissions;
        }

        private int Uid() => _permissions.GetUserId(HttpContext);

        [HttpGet("dimensions")]
        public async Task<IActionResult> Dimensions()
        {
            await _permissions.EnsureAsync(Uid(), FormName, "View");
            // The list is static, but the View check still runs before it is returned.
            return Ok(SchoolProfitabilityService.AvailableDimensions);
        }

        [HttpGet("revenue-by-category")]
        public async Task<IActionResult> RevenueByCategory([FromQuery] string? dimension,
            [FromQuery] DateTime? from, [FromQuery] DateTime? to)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "View");
            // From and to fall back independently. With neither given, the range runs from 1
            // January of the current year to today. With only to given, from still falls back to 1
            // January of today's year, not of to's year.
            var (f, t) = DefaultRange(from, to);
            var rpt = await _reports.GetRevenueByCategoryAsync(dimension, f, t);
            return Ok(rpt);
        }

        [HttpGet("receivables-ageing")]
        public async Task<IActionResult> ReceivablesAgeing([FromQuery] string? dimension,
            [FromQuery] DateTime? asOf)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "View");
            // Only the date part of asOf is kept, so a time such as 15:30 is dropped. When asOf is
            // absent, today is used.
            var rpt = await _reports.GetReceivablesAgeingAsync(dimension, asOf?.Date ?? DateTime.Today);
            return Ok(rpt);
        }

        [HttpGet("contribution-margin")]
        public async Task<IActionResult> ContributionMargin([FromQuery] DateTime? from,
            [FromQuery] DateTime? to)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "View");
            // Uses the same defaulting as revenue by category, so both reports cover the same
            // range for the same query.
            var (f, t) = DefaultRange(from, to);
            var rpt = await _reports.GetContributionMarginAsync(f, t);
            return Ok(rpt);
        }

        [HttpGet("statistics")]
        public async Task<IActionResult> Statistics([FromQuery] string? dimension)
        {
            await _permissions.EnsureAsync(Uid(), FormName, "View");
            // Statistics take no dates, only the optional dimension.
            var rpt = await _reports.GetStatisticsAsync(dimension);
            return Ok(rpt);
        }

        /// <summary>الافتراضي: من بداية السنة الحالية حتى اليوم.</summary>
        private static (DateTime From, DateTime To) DefaultRange(DateTime? from, DateTime? to)
            => (from?.Date ?? new DateTime(DateTime.Today.Year, 1, 1), to?.Date ?? DateTime.Today);
    }
}
