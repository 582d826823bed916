/*
 * Declares immutable positional records for purchase costs, installments and payment splits; each
 * gets init-only properties and value equality from its primary constructor, and none validates
 * its values.
 */
namespace TeldaLio.Web.Services;

public sealed record SavePurchaseCostRequest(
    string Description,
    int? AccountID,
    decimal Amount,
    string DistributeBy);

public sealed record InstallmentDto(
    int InstallmentID,
    int InvoiceID,
    int InstallNo,
    DateTime DueDate,
    decimal Amount,
    bool IsPaid,
    DateTime? PaidAt,
    string Notes);

public sealed record SaveInstallmentRequest(
    int InstallNo,
    DateTime DueDate,
    decimal Amount,
    string Notes);

/// <summary>
/// CashBoxID and ChequeDueDate are nullable, while SettlementAccountID always needs a value.
/// </summary>
public sealed record SavePaymentSplitRequest(
    int PaymentMethodID,
    int? CashBoxID,
    int SettlementAccountID,
    decimal Amount,
    decimal FeeAmount,
    string MethodKind,
    string ReferenceNo,
    string TerminalNo,
    string ChequeNo,
    DateTime? ChequeDueDate,
    string Notes);
