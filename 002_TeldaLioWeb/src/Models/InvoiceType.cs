/*
 * Numbers invoice kinds 1 to 9, leaving zero, the default value, unassigned.
 */
using System.Text.Json.Serialization;

namespace TeldaLio.Web.Models;

public enum InvoiceType
{
    Purchase = 1,
    Sale = 2,
    PurchaseReturn = 3,
    SaleReturn = 4,
    OpeningBalance = 5,
    StockWithdrawal = 6,
    ServiceInvoice = 7,
    Order = 8,
    OrderReturn = 9
}
