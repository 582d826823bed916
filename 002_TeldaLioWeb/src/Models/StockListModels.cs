namespace TeldaLio.Web.Models;

/// <summary>One item line on a stock-initialisation (opening balance) document, as shown on its print page.</summary>
public sealed record StockOpeningDetailLine(
    int LineID, int ItemUnitID, string ItemName, string ItemCode, string UnitName, decimal Qty, decimal Cost);

/// <summary>Header of a stock-initialisation (opening balance) transfer plus its lines.</summary>
public sealed record StockOpeningDetails(
    int TransferID,
    string? TransferNo,
    DateTime TransferDate,
    int StoreID,
    string StoreName,
    decimal TotalQty,
    decimal TotalCost,
    string? Notes,
    string CreatedByName,
    IReadOnlyList<StockOpeningDetailLine> Lines);

/// <summary>Document-type metadata for invoices.</summary>
public static class InvoiceTypeMeta
{
    /// <summary>The accounting head type for each invoice type.</summary>
    public static int RegHeadType(InvoiceType type) => type switch
    {
        InvoiceType.Purchase => 10,
        InvoiceType.Sale => 8,
        InvoiceType.PurchaseReturn => 11,
        InvoiceType.SaleReturn => 9,
        InvoiceType.OpeningBalance => 1,
        InvoiceType.StockWithdrawal => 74,
        InvoiceType.ServiceInvoice => 75,
        _ => throw new InvalidOperationException("Unsupported invoice type."),
    };

    /// <summary>The source document type recorded for each invoice type.</summary>
    public static string SourceDocType(InvoiceType type) => type switch
    {
        InvoiceType.Purchase => "Pharm_Purchase",
        InvoiceType.Sale => "Pharm_Sale",
        InvoiceType.PurchaseReturn => "Pharm_Return",
        InvoiceType.SaleReturn => "Pharm_Sale_Return",
        InvoiceType.OpeningBalance => "Reg_OpeningBalance",
        InvoiceType.StockWithdrawal => "Reg_StockWithdrawal",
        InvoiceType.ServiceInvoice => "Reg_ServiceInvoice",
        _ => throw new InvalidOperationException("Unsupported invoice type."),
    };

    /// <summary>
    /// Returns the prefix for a document code. A return type's prefix is its base type's prefix
    /// with "-R" appended: Sale gives "PI" and SaleReturn gives "PI-R", and Purchase and
    /// PurchaseReturn follow the same pattern. Like RegHeadType and SourceDocType, an unlisted type
    /// throws instead of producing a code, so a new InvoiceType value must be added to all three
    /// switches together.
    /// </summary>
    public static string CodePrefix(InvoiceType type) => type switch
    {
        InvoiceType.Purchase => "PU",
        InvoiceType.Sale => "PI",
        InvoiceType.PurchaseReturn => "PU-R",
        InvoiceType.SaleReturn => "PI-R",
        InvoiceType.OpeningBalance => "OB",
        InvoiceType.StockWithdrawal => "SW",
        InvoiceType.ServiceInvoice => "SRV",
        _ => throw new InvalidOperationException("Unsupported invoice type."),
    };

    /// <summary>
    /// Returns the Arabic title for each invoice type. Unlike the other mappers it never throws:
    /// any type not listed falls through to a fixed default title. A newly added InvoiceType
    /// therefore shows that default title until it gets its own arm, while the code, head type and
    /// source mappers fail for the same value.
    /// </summary>
    public static string ArabicName(InvoiceType type) => type switch
    {
        InvoiceType.Purchase => "فاتورة شراء",
        InvoiceType.Sale => "فاتورة بيع",
        InvoiceType.PurchaseReturn => "مردود مشتريات",
        InvoiceType.SaleReturn => "مردود مبيعات",
        InvoiceType.OpeningBalance => "رصيد افتتاحي",
        InvoiceType.StockWithdrawal => "صرف مخزون",
        InvoiceType.ServiceInvoice => "فاتورة خدمة",
        _ => "فاتورة غرفة",
    };

    /// <summary>A service invoice does not affect inventory; every other type does.</summary>
    public static bool AffectsInventory(InvoiceType type) => type != InvoiceType.ServiceInvoice;

    /// <summary>Whether this type's lines increase the store's balance.</summary>
    public static bool IsStockIn(InvoiceType type) =>
        type is InvoiceType.Purchase or InvoiceType.SaleReturn or InvoiceType.OpeningBalance;
}

/// <summary>One operator-entered batch row of an invoice line.</summary>
public sealed record InvoiceLineBatchInput(string? BatchNo, DateOnly? ProductionDate, DateOnly? ExpiryDate, decimal Qty, int? ExistingBatchId, bool ManualOverride);

/// <summary>One operator-entered serial row of an invoice line.</summary>
public sealed record InvoiceLineSerialInput(string? SerialNo, int? ExistingSerialId);
