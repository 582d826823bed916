/*
 * Positional records describing inventory batch suggestions and issue cost results, where each
 * result lists the layers it consumed.
 */
namespace TeldaLio.Web.Models;

public sealed record BatchSuggestionDto(
    int BatchID,
    string BatchNo,
    DateOnly? ExpiryDate,
    decimal AvailableQty,
    decimal UnitCost,
    bool IsExpired,
    bool IsNearExpiry,
    int? DaysToExpiry);

/// <summary>
/// Record equality compares Layers by list reference, not by the list's contents.
/// </summary>
public sealed record IssueCostResult(
    decimal UnitCost,
    decimal TotalCost,
    List<ConsumedLayerDto> Layers);

public sealed record ConsumedLayerDto(
    int? BatchID,
    string? BatchNo,
    DateOnly? ExpiryDate,
    decimal QtyConsumed,
    decimal UnitCost);
