/*
 * Holds a staff deletion decision: the action, a message, and hard-delete and financial-history
 * flags.
 */
using TeldaLio.Web.Data;
using System;

namespace TeldaLio.Web.Services
{
    public sealed record StaffDeleteInfo(string Action, string Message, bool CanHardDelete, bool HasFinancialHistory);
}
