namespace TeldaLio.Web.Services;

/// <summary>
/// Queries and column names that ItemService.GetItemByIdAsync reads an item with: the item row and
/// the units, barcodes, prices, account settings and store levels that CreateItemAsync writes.
/// </summary>
internal static class ItemsSql
{
    public const string ParamItemId = "@id";

    public const string ColId = "ItemID";
    public const string ColCode = "ItemCode";
    public const string ColName = "ItemName";
    public const string ColNameLatin = "ItemNameLatin";
    public const string ColUseLatinNameAsDefault = "UseLatinNameAsDefault";
    public const string ColCategoryId = "CategoryID";
    public const string ColItemType = "ItemType";
    public const string ColIsActive = "IsActive";
    public const string ColImagePath = "ItemImagePath";

    public const string ColUnitId = "ItemUnitID";
    public const string ColUnitRef = "ItemUnitRef";
    public const string ColUnitUnitId = "UnitID";
    public const string ColUnitTitle = "UnitName";
    public const string ColUnitFactor = "UnitFactory";
    public const string ColUnitBarcode = "Barcode";
    public const string ColUnitColor = "Color";
    public const string ColUnitSize = "Size";
    public const string ColUnitSalePrice1 = "SalePrice1";
    public const string ColUnitSalePrice2 = "SalePrice2";
    public const string ColUnitSalePrice3 = "SalePrice3";
    public const string ColUnitSalePrice4 = "SalePrice4";
    public const string ColUnitPurPrice = "PurPrice";
    public const string ColUnitIsDefault = "IsDefault";
    public const string ColUnitDesc = "Notes";
    public const string ColUnitTrackExpiry = "TrackExpiry";
    public const string ColUnitRequireBatchNo = "RequireBatchNo";
    public const string ColUnitRequireSerial = "RequireSerial";
    public const string ColUnitDefaultShelfLifeDays = "DefaultShelfLifeDays";

    public const string ColBarcodeId = "ItemUnitBarcodeID";
    public const string ColBarcodeIsPrimary = "IsPrimary";

    public const string ColUnitPriceId = "PriceID";
    public const string ColUnitPriceCurrencyId = "CurrencyID";
    public const string ColCurrencyCode = "CurrencyCode";
    public const string ColPriceTier = "PriceTier";
    public const string ColUnitPriceValue = "UnitPrice";
    public const string ColUnitPriceFromDate = "EffectiveFrom";
    public const string ColUnitPriceToDate = "EffectiveTo";

    public const string ColItemAccSetId = "ItemAccountSettingID";
    public const string ColItemAccSetSalesAccId = "DefaultRevenueAccID";
    public const string ColItemAccSetSalesAccCode = "DefaultRevenueAccCode";
    public const string ColItemAccSetSalesAccName = "DefaultRevenueAccName";
    public const string ColItemAccSetExpenseAccId = "DefaultExpenseAccID";
    public const string ColItemAccSetExpenseAccCode = "DefaultExpenseAccCode";
    public const string ColItemAccSetExpenseAccName = "DefaultExpenseAccName";
    public const string ColItemAccSetCostCenterId = "DefaultCostCenterID";
    public const string ColItemAccSetCostCenterName = "DefaultCostCenterName";
    public const string ColItemAccSetUseDirectExpenseOnPurchase = "UseDirectExpenseOnPurchase";

    public const string ColStoreLevelStoreId = "StoreID";
    public const string ColStoreName = "StoreName";
    public const string ColStoreLevelMinimumQuantity = "MinQty";
    public const string ColStoreLevelMaximumQuantity = "MaxQty";
    public const string ColStoreLevelOrderQuantity = "ReorderQty";

    public const string Details = """
        SELECT ItemID, ItemCode, ItemName, ItemNameLatin, UseLatinNameAsDefault, CategoryID, ItemType, IsActive, ItemImagePath
        FROM items WHERE ItemID = @id
        """;

    public const string UnitsByItem = """
        SELECT iu.ItemUnitID, iu.ItemUnitID AS ItemUnitRef, iu.ItemID, iu.UnitID, u.UnitName, iu.UnitFactory, iu.Barcode,
               iu.Color, iu.Size, iu.SalePrice1, iu.SalePrice2, iu.SalePrice3, iu.SalePrice4, iu.PurPrice, iu.IsDefault,
               iu.Notes, iu.TrackExpiry, iu.RequireBatchNo, iu.RequireSerial, iu.DefaultShelfLifeDays
        FROM item_units iu LEFT JOIN units u ON u.UnitID = iu.UnitID
        WHERE iu.ItemID = @id ORDER BY iu.IsDefault DESC, iu.ItemUnitID
        """;

    public const string BarcodesByItem = """
        SELECT b.ItemUnitBarcodeID, b.ItemUnitID, b.Barcode, b.IsPrimary, b.IsActive, b.Notes
        FROM item_barcodes b JOIN item_units iu ON iu.ItemUnitID = b.ItemUnitID
        WHERE iu.ItemID = @id ORDER BY b.ItemUnitBarcodeID
        """;

    public const string UnitPricesByItem = """
        SELECT p.PriceID, p.ItemUnitID, p.CurrencyID, c.CurrencyCode, p.PriceTier, p.UnitPrice, p.EffectiveFrom,
               p.EffectiveTo, p.IsDefault, p.Notes
        FROM item_unit_prices p JOIN item_units iu ON iu.ItemUnitID = p.ItemUnitID
        LEFT JOIN tblCurrency c ON c.CurrencyID = p.CurrencyID
        WHERE iu.ItemID = @id ORDER BY p.PriceID
        """;

    public const string AccountSettingsByItem = """
        SELECT s.ItemAccountSettingID, s.ItemID, s.DefaultRevenueAccID, r.AccountCode AS DefaultRevenueAccCode,
               r.AccountName AS DefaultRevenueAccName, s.DefaultExpenseAccID, e.AccountCode AS DefaultExpenseAccCode,
               e.AccountName AS DefaultExpenseAccName, s.DefaultCostCenterID, cc.CostCenterName AS DefaultCostCenterName,
               s.Notes, s.IsActive, s.UseDirectExpenseOnPurchase
        FROM item_account_settings s
        LEFT JOIN account r ON r.AccountID = s.DefaultRevenueAccID
        LEFT JOIN account e ON e.AccountID = s.DefaultExpenseAccID
        LEFT JOIN cost_centers cc ON cc.CostCenterID = s.DefaultCostCenterID
        WHERE s.ItemID = @id ORDER BY s.ItemAccountSettingID DESC LIMIT 1
        """;

    public const string StoreLevelsByItem = """
        SELECT l.ItemUnitID, l.StoreID, s.StoreName, l.MinQty, l.MaxQty, l.ReorderQty
        FROM item_stock_levels l JOIN item_units iu ON iu.ItemUnitID = l.ItemUnitID
        LEFT JOIN stores s ON s.StoreID = l.StoreID
        WHERE iu.ItemID = @id
        """;
}
