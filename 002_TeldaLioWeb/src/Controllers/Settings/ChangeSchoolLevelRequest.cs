/*
 * Immutable record carrying a requested school level as one string, with no validation of its own.
 */
namespace TeldaLio.Web.Controllers.Settings;

public sealed record ChangeSchoolLevelRequest(string Level);
