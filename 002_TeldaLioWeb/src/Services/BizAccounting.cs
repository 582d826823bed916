/*
 * Immutable monthly revenue, expenses and net income, plus ledger receivable and payable totals.
 */
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed record BizAccounting(
    decimal MonthRevenue,
    decimal MonthExpenses,
    decimal NetIncome,
    decimal LedgerReceivables,
    decimal LedgerPayables);
