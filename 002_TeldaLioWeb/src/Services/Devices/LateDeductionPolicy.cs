/*
 * Subtracts the monthly allowance from late minutes, plus early-leave minutes when the settings
 * include them, and returns the remainder as a money amount in per-minute mode with a rate, or as
 * days otherwise.
 */
namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Honours attendance_settings LateDeductionMode / DeductionDayMinutes.
/// Pure function.
/// </summary>
public static class LateDeductionPolicy
{
    public sealed record Result(int ChargeableMinutes, decimal Days, decimal FixedAmount);

    public static Result Compute(AttendanceSettings cfg, int lateMinutes,
                                 int earlyMinutes, int dayMinutes)
    {
        if (cfg.LateDeductionMode == "none")
            return new Result(0, 0m, 0m);

        int raw = lateMinutes + (cfg.LateDeductionIncludeEarly ? earlyMinutes : 0);
        int chargeable = raw - cfg.MonthlyLateAllowanceMinutes;
        if (chargeable <= 0)
            return new Result(0, 0m, 0m);   // within allowance — no deduction.

        // A positive DeductionDayMinutes wins; otherwise the caller's dayMinutes is used, floored
        // at 1 so the divisions below never divide by zero.
        int day = cfg.DeductionDayMinutes > 0 ? cfg.DeductionDayMinutes : Math.Max(1, dayMinutes);

        switch (cfg.LateDeductionMode)
        {
            case "per_minute_money":
                // Without a positive rate this mode falls back to unrounded days instead of money.
                return cfg.PerMinuteAmount > 0
                    ? new Result(chargeable, 0m, Math.Round(chargeable * cfg.PerMinuteAmount, 2))
                    : new Result(chargeable, (decimal)chargeable / day, 0m);

            default:                                 // "minutes" → fractional/whole days
            {
                decimal days = (decimal)chargeable / day;
                // Every other mode, unknown strings included, lands here; 300 chargeable minutes
                // over a 480-minute day is 0.625 days, which floor turns into 0, half_day into 0.5
                // and exact keeps.
                days = cfg.MinutesToDaysRounding switch
                {
                    "floor"     => Math.Floor(days),
                    "half_day"  => Math.Floor(days * 2) / 2,
                    _           => Math.Round(days, 4),   // "exact"
                };
                return new Result(chargeable, days, 0m);
            }
        }
    }
}
