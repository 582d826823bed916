namespace TeldaLio.Web.Services;

/// <summary>Reads behind an invoice form's defaults: the configured default store and the active stores.</summary>
public static class SalesInvoiceReadService
{
    public const string StoreDefaultSql = "SELECT setting_value FROM app_setting WHERE setting_key = 'Invoice.DefaultStoreID'";

    public const string OnlyActiveStoreSql = "SELECT StoreID FROM stores WHERE is_active = 1 ORDER BY StoreID";
}
