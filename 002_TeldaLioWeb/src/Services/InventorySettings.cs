namespace TeldaLio.Web.Services;

/// <summary>
/// Setting keys of the inventory behaviour that invoices and costing read, and the value that
/// switches one on.
/// </summary>
public static class InventorySettings
{
    public const string On = "1";
    public const string AutoSelectExpiryBatch = "Inventory.AutoSelectExpiryBatch";
    public const string AllowManualBatchSelection = "Inventory.AllowManualBatchSelection";
    public const string BlockExpiredBatchSale = "Inventory.BlockExpiredBatchSale";
    public const string AllowSerialInputInSales = "Inventory.AllowSerialInputInSales";
    public const string KeepSerialWhenTransferred = "Inventory.KeepSerialWhenTransferred";
    public const string ExpiryWarningDays = "Inventory.ExpiryWarningDays";
}

/// <summary>The accounting unit that settings and the stock ledger are kept under.</summary>
public static class UnitContext
{
    public const int DefaultUnit = 1;
}

/// <summary>Keys of the system_configs rows that stock movements read.</summary>
public static class SystemConfigKeys
{
    public const string SellWithoutStock = "SellWithoutStock";
}

/// <summary>Direction label of a stock movement line.</summary>
public static class StockMovementDirection
{
    public const string Out = "Out";
}
