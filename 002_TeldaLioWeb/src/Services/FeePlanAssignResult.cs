/*
 * Outcome record: contract id, installment count, total amount and a message.
 */
namespace TeldaLio.Web.Services;

public sealed record FeePlanAssignResult(
    int ContractId,
    int InstallmentCount,
    decimal TotalAmount,
    string Message);
