namespace TeldaLio.Web.Services;

/// <summary>
/// Equity sub-components.
///
/// Values are stable: do not renumber.
/// </summary>
public enum EquityComponent
{
    /// <summary>
    /// Paid-in capital — owner deposits/contributions.
    /// </summary>
    Capital = 1,

    /// <summary>
    /// Statutory / legal reserves.
    /// </summary>
    Reserves = 2,

    /// <summary>
    /// Retained earnings / accumulated deficit carried forward from prior periods.
    /// </summary>
    RetainedEarnings = 3,

    /// <summary>
    /// Other comprehensive income.
    /// </summary>
    OtherComprehensive = 4,

    /// <summary>
    /// Non-controlling interests.
    /// </summary>
    NonControlling = 5,

    /// <summary>
    /// Current period result.
    /// </summary>
    CurrentActivity = 6,
}
