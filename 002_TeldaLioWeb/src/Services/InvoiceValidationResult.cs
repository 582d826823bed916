/*
 * Carries the validity flag and error messages from invoice validation.
 */
using TeldaLio.Web.Models;
namespace TeldaLio.Web.Services;
public sealed record InvoiceValidationResult(bool IsValid, IReadOnlyList<string> Errors);
