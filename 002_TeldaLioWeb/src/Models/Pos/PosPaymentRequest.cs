/*
 * Carries one payment toward a sale: method, amount, and optional terminal and reference.
 */
namespace TeldaLio.Web.Models.Pos;
public record PosPaymentRequest(int MethodID, decimal Amount, int? TerminalID = null, string? ReferenceNo = null);
