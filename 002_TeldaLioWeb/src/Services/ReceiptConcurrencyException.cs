/*
 * A distinct InvalidOperationException subtype carrying a message, catchable specifically or
 * generally.
 */
namespace TeldaLio.Web.Services;

public sealed class ReceiptConcurrencyException : InvalidOperationException
{
    public ReceiptConcurrencyException(string message) : base(message)
    {
    }
}
