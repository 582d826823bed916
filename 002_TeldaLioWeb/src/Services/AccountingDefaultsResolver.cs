/*
 * Immutable records holding cash-account and cost-center defaults, one system-wide and one per
 * user.
 */
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed record SystemAccountingDefaults(
    int? CashAccountID,
    string? CashAccountCode,
    string? CashAccountName,
    int? CostCenterID,
    string? CostCenterName
);

/// <summary>
/// IDs and names are nullable, while each source label and change flag must be supplied.
/// </summary>
public sealed record UserAccountingContext(
    int UserID,
    int? CashAccountID,
    string CashSource,
    string? CashAccountCode,
    string? CashAccountName,
    int? CostCenterID,
    string CostCenterSource,
    string? CostCenterName,
    bool CanChangeCashAccount,
    bool CanChangeCostCenter
);
