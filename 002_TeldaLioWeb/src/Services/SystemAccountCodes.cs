namespace TeldaLio.Web.Services;

/// <summary>The postingrules keys that invoice entries resolve their accounts by.</summary>
public static class SystemAccountCodes
{
    public const string INVENTORY = "INVENTORY";
    public const string SALES = "SALES";
    public const string COGS = "COGS";
    public const string INCOMING_TAX = "INCOMING_TAX";
    public const string OUTGOING_TAX = "OUTGOING_TAX";
    public const string SALES_DISCOUNT = "SALES_DISCOUNT";
    public const string SALES_DISCOUNT_LEGACY = "SALES_DISCOUNT_LEGACY";
    public const string PURCHASE_PRICE_VARIANCE = "PURCHASE_PRICE_VARIANCE";
}
