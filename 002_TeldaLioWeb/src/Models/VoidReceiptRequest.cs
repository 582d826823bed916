/*
 * Carries the reason for voiding a receipt and an optional concurrency stamp.
 */
using System.ComponentModel.DataAnnotations;

namespace TeldaLio.Web.Models
{
    public sealed record VoidReceiptRequest(
        string Reason,
        string? ConcurrencyStamp = null);
}
