/*
 * Immutable value record of six integer counts, with one shared all-zero instance.
 */
namespace TeldaLio.Web.Services.Devices;

public sealed record IngestSummary(
    int Received,
    int New,
    int Matched,
    int Unmatched,
    int Ignored,
    int DaysDerived)
{
    /// <summary>
    /// Equals any all-zero summary, since records compare by value.
    /// </summary>
    public static readonly IngestSummary Empty = new(0, 0, 0, 0, 0, 0);
}
