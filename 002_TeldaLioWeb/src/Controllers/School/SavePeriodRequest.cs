/*
 * Positional record holding a period's fields, with start and end times kept as strings and a
 * nullable PeriodID.
 */
namespace TeldaLio.Web.Controllers.School;

public sealed record SavePeriodRequest(
    int? PeriodID,
    string PeriodCode,
    string PeriodName,
    string StartTime,
    string EndTime,
    int PeriodOrder,
    bool IsActive);
