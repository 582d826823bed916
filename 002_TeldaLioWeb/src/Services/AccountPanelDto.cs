using System.Data.Common;
using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// Server-side seed for the target selector right pane: one account + its recent invoices.
/// </summary>
public sealed record AccountPanelDto(int AccountID, string AccountCode, string AccountName, string AccountType,
    decimal Balance, string CurrencyCode, IReadOnlyList<AccountPanelInvoice> RecentInvoices);
