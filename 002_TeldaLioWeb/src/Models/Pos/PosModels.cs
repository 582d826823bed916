using System;

namespace TeldaLio.Web.Models.Pos
{
    // درخواست باز کردن شیفت
    public sealed record PosOpenShiftRequest(
        int CashBoxAccountID,
        decimal OpeningCash,
        string? MachineName,
        string? TerminalDisplayName,
        string? Notes,
        bool ConfirmOpeningDifference = false);

    // اطلاعات یک شیفت فروشگاه
    public sealed record PosShiftDto(
        long ShiftID,
        int UserID,
        string UserName,
        int CashBoxAccountID,
        string? CashBoxCode,
        string? CashBoxName,
        int? PosID,
        string? PosName,
        DateTime OpenedAt,
        DateTime? ClosedAt,
        decimal OpeningCash,
        decimal ExpectedCash,
        decimal? CountedCash,
        decimal? CashDifference,
        string Status,
        string? Notes);

    // خلاصه فروش یک شیفت
    public sealed record PosShiftTotalsDto(
        int InvoiceCount,
        decimal SalesTotal,
        int ReturnCount,
        decimal ReturnsTotal,
        decimal NetSales,
        decimal CashCollected,
        decimal NonCashCollected,
        int HeldCount);
}
