/*
 * Immutable record pairing an action string with a message after deleting a class.
 */
namespace TeldaLio.Web.Models;

public sealed record DeleteClassResult(string Action, string Message);
