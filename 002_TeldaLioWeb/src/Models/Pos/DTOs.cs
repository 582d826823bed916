/*
 * Immutable positional records for point-of-sale data: the receipt's header and footer text, one
 * requested sale line, and one requested payment, each compared by value across all fields.
 */
namespace TeldaLio.Web.Models.Pos;

public sealed record PosReceiptHeaderDto(
    string CompanyName,
    string Activity,
    string Address,
    string Phone,
    string Email,
    string Website,
    string TaxNumber,
    string LogoUrl,
    string WelcomeMessage,
    string FooterMessage,
    string CurrencyName);

public sealed record PosSaleLineRequest(
    int ItemUnitID,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    string Notes);

/// <summary>
/// Only ChequeDueDate is declared nullable, so it can be left out.
/// </summary>
public sealed record PosPaymentRequest(
    int PaymentMethodID,
    decimal Amount,
    string ReferenceNo,
    string TerminalNo,
    string ChequeNo,
    DateTime? ChequeDueDate);
