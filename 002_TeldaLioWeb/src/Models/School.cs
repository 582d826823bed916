namespace TeldaLio.Web.Models;

/// <summary>
/// Response DTO for multi-student receipt creation.
/// Contains the parent journal entry and all individual receipts created.
/// </summary>
/// <param name="ParentJournalEntryID">Parent JournalEntryID</param>
/// <param name="ParentJournalEntryNo">Public receipt number for the parent entry</param>
/// <param name="Receipts">List of individual student receipts created</param>
/// <param name="Message">Human-readable message (for error cases or confirmation)</param>
public sealed record MultiStudentReceiptResult(
    int ParentJournalEntryID,
    string ParentJournalEntryNo,
    List<IndividualReceiptDetail> Receipts,
    string Message);

// ═══════════════════════════════════════════════════════════════════════════════
// Inventory records (InventoryRecords)
// ═══════════════════════════════════════════════════════════════════════════════

/// <summary>
/// Unit of measurement
/// </summary>
/// <param name="UnitID">Unique identifier</param>
/// <param name="UnitName">Unit title</param>
public sealed record Unit(
    int UnitID,
    string UnitName);

/// <summary>
/// Request DTO for storing/updating a unit
/// </summary>
/// <param name="UnitName">Unit title</param>
public sealed record SaveUnitRequest(
    string UnitName);

/// <summary>
/// Warehouse
/// </summary>
/// <param name="StoreID">Unique identifier</param>
/// <param name="StoreName">Warehouse title</param>
/// <param name="StoreAddress">Warehouse address</param>
/// <param name="StoreKeeperName">Warehouse owner/operator</param>
/// <param name="Phone">Warehouse tel</param>
/// <param name="IsDefault">Is it the default warehouse</param>
public sealed record Store(
    int StoreID,
    string StoreName,
    string StoreAddress,
    string StoreKeeperName,
    string Phone,
    bool IsDefault);

/// <summary>
/// Request DTO for storing/updating a warehouse
/// </summary>
/// <param name="StoreName">Warehouse title</param>
/// <param name="StoreAddress">Warehouse address</param>
/// <param name="StoreKeeperName">Warehouse owner</param>
/// <param name="Phone">Warehouse tel</param>
/// <param name="IsDefault">Is it the default warehouse?</param>
public sealed record SaveStoreRequest(
    string StoreName,
    string StoreAddress,
    string StoreKeeperName,
    string Phone,
    bool IsDefault);
