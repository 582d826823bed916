/*
 * Two immutable request bodies: absence ids with an approve flag and optional note, and a single
 * date.
 */
namespace TeldaLio.Web.Controllers.School;

public sealed record DecideAbsencesRequest(int[] Ids, bool Approve, string? Note);
public sealed record CloseDayRequest(DateTime Date);
