/*
 * Reports one saved payment by method name, with amount, fee and optional reference.
 */
namespace TeldaLio.Web.Models.Pos;
public sealed record PosSavedPaymentDto(string MethodName, decimal Amount, decimal FeeAmount, string? ReferenceNo);
