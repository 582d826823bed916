namespace TeldaLio.Web.Models;

/// <summary>
/// One batch allocation slice for a line.
/// </summary>
public sealed record InvoiceLineBatchDto(
    int InvoiceDetailBatchID,
    int BatchID,
    string? BatchNo,
    DateOnly? ExpiryDate,
    decimal Qty,
    decimal UnitCost,
    decimal TotalCost);

/// <summary>
/// Serial attached to a line.
/// </summary>
public sealed record InvoiceLineSerialDto(
    int SerialID,
    string SerialNo,
    string Status);
