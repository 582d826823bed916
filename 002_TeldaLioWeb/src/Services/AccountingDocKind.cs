/*
 * General is zero, so an unset kind defaults to General.
 */
namespace TeldaLio.Web.Services;

public enum AccountingDocKind
{
    General = 0,
    SalesInvoice = 1,
    PurchaseInvoice = 2
}
