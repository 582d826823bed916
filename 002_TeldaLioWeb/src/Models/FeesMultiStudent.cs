/*
 * Immutable records: a request holds payment fields shared by all allocations plus a list of
 * per-student amount, discount and note entries, and a detail record holds one receipt's
 * identifiers and amounts for one student.
 */
namespace TeldaLio.Web.Models;

public sealed record StudentReceiptAllocation(int StudentID, decimal AmountPaid, decimal Discount, string? Notes);

/// <summary>
/// GuardianID is the only nullable ID here, so a request may leave it out.
/// </summary>
public sealed record MultiStudentReceiptRequest(
    int? GuardianID,
    int CashBoxAccountID,
    int CurrencyID,
    decimal ExchangeRate,
    string? Notes,
    List<StudentReceiptAllocation> Allocations);

public sealed record IndividualReceiptDetail(
    int ReceiptID,
    string? ReceiptNo,
    int StudentID,
    string? StudentName,
    decimal Amount,
    decimal Discount);
