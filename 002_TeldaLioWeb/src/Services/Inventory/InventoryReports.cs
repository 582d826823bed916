namespace TeldaLio.Web.Services.Inventory;

/// <summary>یک ردیف از دفتر گردش کالا: ورود یا خروج</summary>
public sealed record ItemMovementRow(
    string  TransDate,
    string  TransType,
    string  InvoiceNo,
    decimal InInQty,
    decimal OutQty,
    decimal RunningBalance,
    decimal UnitCost,
    decimal TotalCost);

/// <summary>داده‌های گزارش گردش یک کالا</summary>
public sealed record ItemMovementReport(
    int                     ItemID,
    string                  ItemName,
    string                  ItemCode,
    string                  UnitName,
    decimal                 OpeningBalance,
    IReadOnlyList<ItemMovementRow> Rows,
    decimal                 ClosingBalance);

/// <summary>یک ردیف از گزارش موجودی انبار</summary>
public sealed record StockCountRow(
    int      ItemID,
    string   ItemCode,
    string   ItemName,
    string   CategoryName,
    string   UnitName,
    int      StoreID,
    string   StoreName,
    decimal  QtyOnHand,
    decimal  AvgCost,
    decimal  TotalValue,
    decimal? MinQty,
    decimal? MaxQty,
    decimal? ReorderQty);
