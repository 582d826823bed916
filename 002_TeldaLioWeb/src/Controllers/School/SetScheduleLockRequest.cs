/*
 * Positional record with a single boolean, Locked, and the value-based equality that records
 * provide.
 */
namespace TeldaLio.Web.Controllers.School;

public sealed record SetScheduleLockRequest(bool Locked);
