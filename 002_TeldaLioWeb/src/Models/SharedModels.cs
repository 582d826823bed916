namespace TeldaLio.Web.Models;

/// <summary>Request body for save item operation.</summary>
public sealed record SaveItemRequest(string ItemCode, string ItemName, string? ItemNameLatin, bool UseLatinNameAsDefault, int? CategoryID, int ItemType, bool IsActive, string? ItemImagePath, List<ItemUnitDto>? Units, List<ItemBarcodeDto>? Barcodes, List<ItemUnitPriceDto>? Prices, ItemAccountSettingsDto? AccountSettings, List<ItemStoreLevelDto>? StoreLevels);

/// <summary>One transaction line for the item card.</summary>
public sealed record ItemTransactionDto(
    int TransID,
    int ItemUnitID,
    string ItemName,
    string UnitName,
    int StoreID,
    string? StoreName,
    decimal Quantity,
    decimal? Cost,
    int? CurrencyID,
    string? CurrencyCode,
    decimal? ExchangeRate,
    decimal? TotalCostBC,
    int TransType,
    int LineKind,
    int? InvoiceID,
    string? InvoiceCode,
    int OpType,
    long RefType,
    int? RefID,
    DateTime TransDate,
    string? Notes,
    string? UserFullName);
