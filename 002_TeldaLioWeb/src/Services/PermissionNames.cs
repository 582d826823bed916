namespace TeldaLio.Web.Services;

/// <summary>Action names the accounting screens check by; PermissionService maps each to its grant column.</summary>
public static class PermissionCols
{
    public const string CanView = "CanView", CanAdd = "CanAdd", CanEdit = "CanEdit", CanDelete = "CanDelete",
        CanCancel = "CanCancel", CanPrint = "CanPrint";
    public const string View = "View", Add = "Add", Edit = "Edit", Delete = "Delete", Print = "Print",
        Review = "Review", Register = "Post", Lock = "Lock", History = "View", Admin = "All";
}

/// <summary>The same action names, as the journal and closing forms spell them.</summary>
public static class FormPermissionCols
{
    public const string CanView = PermissionCols.CanView, CanAdd = PermissionCols.CanAdd, CanEdit = PermissionCols.CanEdit,
        CanDelete = PermissionCols.CanDelete, CanPrint = PermissionCols.CanPrint;
}

/// <summary>The same action names, short form.</summary>
public static class Col
{
    public const string CanView = PermissionCols.CanView, CanAdd = PermissionCols.CanAdd, CanEdit = PermissionCols.CanEdit,
        CanDelete = PermissionCols.CanDelete, CanCancel = PermissionCols.CanCancel;
}

/// <summary>Forms that may search the chart of accounts besides the chart itself.</summary>
public static class CommonForms
{
    public const string CashBankAccounting = "Accounting.Vouchers";
    public const string CashReceipt = QuickEntryService.RevenueForm;
    public const string CashPayment = QuickEntryService.ExpenseForm;
    public const string BankReceipt = "FrmBankReceipt";
    public const string BankPayment = "FrmBankPayment";
    public const string TransferReceivePayment = "FrmTransferReceivePayment";
    public const string SalesInvoiceBasic = "FrmSalesInvoice";
    public const string PurchaseInvoiceBasic = "FrmPurchaseInvoice";
}

/// <summary>Permission module names and action names of the catalog forms.</summary>
public static class PermissionCatalog
{
    public const string ModuleName = "Finance";
    public const string ViewAction = PermissionCols.View, InsertAction = PermissionCols.Add,
        UpdateAction = PermissionCols.Edit, DeleteAction = PermissionCols.Delete;

    public static class Modules
    {
        public const string Tuition = "Tuition";
    }
}

/// <summary>What an audit row is about.</summary>
public enum ActivityType { FinancialAccount, OpeningBalance }

/// <summary>Audit event and result names.</summary>
public static class AuditEvents
{
    public const string Create = "Create", Cancel = "Cancel";
}

public static class AuditEvent
{
    public const string Create = AuditEvents.Create;
}

public static class AuditResults
{
    public const string Success = "Success";
}
