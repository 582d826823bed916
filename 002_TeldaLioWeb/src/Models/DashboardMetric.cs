/*
 * Immutable positional record holding the text shown for one dashboard metric, compared by value.
 */
namespace TeldaLio.Web.Models;

public sealed record DashboardMetric(
    string Title,
    string Value,
    string Tone,
    string Hint);
