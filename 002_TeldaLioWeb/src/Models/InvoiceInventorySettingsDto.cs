/*
 * Immutable positional record grouping five invoice inventory flags with ExpiryWarningDays, which
 * nothing here range-checks.
 */
namespace TeldaLio.Web.Models;

public sealed record InvoiceInventorySettingsDto(
    bool AutoSelectExpiryBatch,
    bool AllowManualBatchSelection,
    bool BlockExpiredBatchSale,
    bool RequireSerialSelectionOnSale,
    bool AllowNegativeStock,
    int ExpiryWarningDays);
