using System;
using System.Collections.Generic;

namespace TeldaLio.Web.Models
{
    /// <summary>
    /// مدل آیتم موجودی انبار
    /// </summary>
    public sealed record StockBalanceItem(
        int ItemID,
        string ItemName,
        string? ItemCode,
        int ItemUnitID,
        string? UnitName,
        int StoreID,
        string? StoreName,
        decimal AvailableQty,
        decimal? AvgCost
    );

    /// <summary>
    /// درخواست واریز/برداشت موجودی
    /// </summary>
    public sealed record StockAdjustmentRequest(
        int StoreID,
        int? CenterID,
        DateTime AdjustmentDate,
        string? Notes,
        List<StockAdjustmentLine> Lines
    );

    /// <summary>
    /// ردیف واریز/برداشت موجودی
    /// </summary>
    public sealed record StockAdjustmentLine(
        int ItemUnitID,
        decimal Qty,
        decimal Cost,
        string? Notes
    );

    /// <summary>
    /// درخواست انتقال بین انبارها
    /// </summary>
    public sealed record CreateStoreTransferRequest(
        int SourceStoreID,
        int DestStoreID,
        DateTime TransferDate,
        string? Notes,
        List<StoreTransferLine> Lines
    );

    /// <summary>
    /// ردیف انتقال بین انبارها
    /// </summary>
    public sealed record StoreTransferLine(
        int ItemUnitID,
        decimal Qty,
        decimal Cost,
        string? Notes
    );
}
