using System.Data.Common;
using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// One available payment method for the settlement target selector: id, code, name and kind,
/// its settlement account, the optional fee account with its fee terms, and the per-method flags.
/// </summary>
public sealed record PaymentMethodDto(int PaymentMethodID, string MethodCode, string MethodName, string MethodKind,
    int SettlementAccountID, string SettlementAccountName, string SettlementAccountCode, int? FeeAccountID,
    decimal FeePercent, decimal FeeFixed, bool RequiresReference, bool RequiresTerminal, bool IsCashDrawer,
    bool AllowChangeReturn, int DisplayOrder);
