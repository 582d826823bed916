/*
 * An exception that carries a book balance, declared cash and their difference; handlers for
 * InvalidOperationException also catch it.
 */
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed class PosOpeningDifferenceException : InvalidOperationException
{
    public PosOpeningDifferenceException(decimal bookBalance, decimal declaredCash, decimal difference, string message) : base(message)
    {
        // Difference is stored as passed, not computed from the other two amounts.
        BookBalance = bookBalance; DeclaredCash = declaredCash; Difference = difference;
    }
    public decimal BookBalance { get; }
    public decimal DeclaredCash { get; }
    public decimal Difference { get; }
}
