-- Inventory, invoices and POS. The tables the jobs write, and, where another file reads
-- the same rows under another name, a view of the written table.

-- ---------------------------------------------------------------- units, categories, stores
CREATE TABLE IF NOT EXISTS units (
    UnitID INT AUTO_INCREMENT PRIMARY KEY,
    UnitName VARCHAR(100) NOT NULL,
    UnitsID INT AS (UnitID) VIRTUAL,
    UnitsName VARCHAR(100) AS (UnitName) VIRTUAL
);

CREATE TABLE IF NOT EXISTS item_categories (
    category_id INT AUTO_INCREMENT PRIMARY KEY,
    category_name VARCHAR(150) NOT NULL
);

CREATE TABLE IF NOT EXISTS stores (
    StoreID INT AUTO_INCREMENT PRIMARY KEY,
    StoreName VARCHAR(150) NOT NULL,
    StoreAddress VARCHAR(300) NULL,
    StoreKeeperName VARCHAR(150) NULL,
    Phone VARCHAR(50) NULL,
    IsDefault TINYINT(1) NOT NULL DEFAULT 0,
    is_active TINYINT(1) NOT NULL DEFAULT 1,
    id INT AS (StoreID) VIRTUAL
);

-- ---------------------------------------------------------------- items
CREATE TABLE IF NOT EXISTS items (
    ItemID INT AUTO_INCREMENT PRIMARY KEY,
    ItemCode VARCHAR(50) NULL,
    ItemName VARCHAR(200) NOT NULL,
    ItemNameLatin VARCHAR(200) NULL,
    UseLatinNameAsDefault TINYINT(1) NOT NULL DEFAULT 0,
    CategoryID INT NULL,
    ItemType INT NOT NULL DEFAULT 0,
    IsActive TINYINT(1) NOT NULL DEFAULT 1,
    ItemImagePath VARCHAR(300) NULL,
    id INT AS (ItemID) VIRTUAL,
    is_active TINYINT(1) AS (IsActive) VIRTUAL,
    category_id INT AS (CategoryID) VIRTUAL
);

CREATE TABLE IF NOT EXISTS item_units (
    ItemUnitID INT PRIMARY KEY,
    ItemID INT NOT NULL,
    UnitID INT NOT NULL,
    UnitFactory DECIMAL(18,4) NOT NULL DEFAULT 1,
    Barcode VARCHAR(100) NULL,
    Color VARCHAR(50) NULL,
    Size VARCHAR(50) NULL,
    SalePrice1 DECIMAL(18,4) NULL,
    SalePrice2 DECIMAL(18,4) NULL,
    SalePrice3 DECIMAL(18,4) NULL,
    SalePrice4 DECIMAL(18,4) NULL,
    PurPrice DECIMAL(18,4) NULL,
    IsDefault TINYINT(1) NOT NULL DEFAULT 0,
    Notes VARCHAR(500) NULL,
    TrackExpiry TINYINT(1) NOT NULL DEFAULT 0,
    RequireBatchNo TINYINT(1) NOT NULL DEFAULT 0,
    RequireSerial TINYINT(1) NOT NULL DEFAULT 0,
    DefaultShelfLifeDays INT NULL,
    is_active TINYINT(1) NOT NULL DEFAULT 1,
    id INT AS (ItemUnitID) VIRTUAL,
    item_id INT AS (ItemID) VIRTUAL
);

CREATE TABLE IF NOT EXISTS item_barcodes (
    ItemUnitBarcodeID INT AUTO_INCREMENT PRIMARY KEY,
    ItemUnitID INT NOT NULL,
    Barcode VARCHAR(100) NOT NULL,
    IsPrimary TINYINT(1) NOT NULL DEFAULT 0,
    IsActive TINYINT(1) NOT NULL DEFAULT 1,
    Notes VARCHAR(300) NULL
);

CREATE TABLE IF NOT EXISTS item_unit_prices (
    PriceID BIGINT AUTO_INCREMENT PRIMARY KEY,
    ItemUnitID INT NOT NULL,
    CurrencyID INT NOT NULL,
    PriceTier INT NOT NULL DEFAULT 1,
    UnitPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    EffectiveFrom DATE NULL,
    EffectiveTo DATE NULL,
    IsDefault TINYINT(1) NOT NULL DEFAULT 0,
    Notes VARCHAR(300) NULL
);

CREATE TABLE IF NOT EXISTS item_unit_prices_history (
    HistoryID BIGINT AUTO_INCREMENT PRIMARY KEY,
    ItemUnitID INT NOT NULL,
    UnitPrice DECIMAL(18,4) NULL,
    ChangedAt DATETIME NULL
);

CREATE TABLE IF NOT EXISTS item_account_settings (
    ItemAccountSettingID INT AUTO_INCREMENT PRIMARY KEY,
    ItemID INT NOT NULL,
    DefaultRevenueAccID INT NULL,
    DefaultExpenseAccID INT NULL,
    DefaultCostCenterID INT NULL,
    Notes VARCHAR(300) NULL,
    IsActive TINYINT(1) NOT NULL DEFAULT 1,
    UseDirectExpenseOnPurchase TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS item_stock_levels (
    ItemUnitID INT NOT NULL,
    StoreID INT NOT NULL,
    MinQty DECIMAL(18,4) NOT NULL DEFAULT 0,
    MaxQty DECIMAL(18,4) NOT NULL DEFAULT 0,
    ReorderQty DECIMAL(18,4) NOT NULL DEFAULT 0
);

-- The user columns the stock and POS screens read, over the accounting part's users columns.
ALTER TABLE users ADD COLUMN IF NOT EXISTS DefaultCashBoxID INT AS (CashBoxID) VIRTUAL;
ALTER TABLE users ADD COLUMN IF NOT EXISTS title VARCHAR(200) AS (FullName) VIRTUAL;

-- The account rules that stock postings resolve (posting_account_rule_master of the posting-rules screen).
CREATE OR REPLACE VIEW VoucherAccountRules AS
SELECT RuleKey, COALESCE(OverrideAccountID, DefaultAccountID) AS AccountId, DefaultAccountCode AS AccountCode,
       IsEnabled AS IsActive
FROM posting_account_rule_master;

-- The currency row the movement services take as base (customers of type 'ارز').
CREATE TABLE IF NOT EXISTS customers (
    customerId INT AUTO_INCREMENT PRIMARY KEY,
    customerType VARCHAR(50) NULL,
    IsDefault TINYINT(1) NOT NULL DEFAULT 0,
    IsActive TINYINT(1) NOT NULL DEFAULT 1
);

-- Settings rows that inventory reads by key.
CREATE TABLE IF NOT EXISTS app_setting (
    setting_key VARCHAR(100) PRIMARY KEY,
    setting_value VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS system_configs (
    `key` VARCHAR(100) PRIMARY KEY,
    value VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS system_data_setting (
    SettingKey VARCHAR(100) PRIMARY KEY,
    SettingValue VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS AccountingGeneralSettings (
    UnitNo INT NOT NULL,
    GSNO INT NOT NULL,
    SettingValue VARCHAR(100) NULL,
    ModifiedBy INT NULL,
    Modifiedon DATETIME NULL
);
CREATE TABLE IF NOT EXISTS AccUnitGenSetting (
    UnitNo INT NOT NULL,
    GSNO INT NOT NULL,
    SettingKey VARCHAR(100) NOT NULL
);

-- ---------------------------------------------------------------- stock movements (writers)
-- Manual receipts and issues (movement "adjust").
CREATE TABLE IF NOT EXISTS StockAdjustmentHeader (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    Code VARCHAR(50) NULL,
    AdjustmentDate DATETIME NOT NULL,
    StoreID INT NOT NULL,
    Notes VARCHAR(500) NULL,
    TotalQty DECIMAL(18,4) NOT NULL DEFAULT 0,
    TotalCost DECIMAL(18,4) NOT NULL DEFAULT 0,
    CreatedBy INT NULL,
    FiscalYearID INT NULL,
    EntryDocumentID INT NULL,
    AdjustmentNo BIGINT NULL,
    CreatedAt DATETIME NULL,
    UpdatedAt DATETIME NULL,
    IsActive TINYINT(1) NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS StockAdjustmentLine (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    StockAdjustmentHeaderID INT NOT NULL,
    ItemUnitID INT NOT NULL,
    ItemID INT NULL,
    Qty DECIMAL(18,4) NOT NULL,
    UnitCost DECIMAL(18,7) NOT NULL DEFAULT 0,
    Notes VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS ItemMovement (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    ItemUnitID INT NOT NULL,
    StoreID INT NOT NULL,
    Qty DECIMAL(18,4) NOT NULL,
    Cost DECIMAL(18,7) NOT NULL DEFAULT 0,
    CurrencyID INT NULL,
    TotalCost DECIMAL(18,4) NOT NULL DEFAULT 0,
    IsIn TINYINT(1) NOT NULL,
    DocNo VARCHAR(50) NULL,
    DocRef INT NULL,
    MovementDate DATETIME NOT NULL,
    Notes VARCHAR(500) NULL,
    UserID INT NULL,
    CenterID INT NULL,
    StockAdjustmentHeaderID INT NULL,
    CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS JournalEntry (
    JournalEntryID INT AUTO_INCREMENT PRIMARY KEY,
    JournalID BIGINT NULL,
    EntryCode VARCHAR(50) NULL,
    EntryDate DATETIME NULL,
    SourceDocID INT NULL,
    Notes VARCHAR(500) NULL,
    CreatedAt DATETIME NULL,
    FiscalYearID INT NULL,
    CenterID INT NULL,
    CurrencyID INT NULL,
    UpdatedAt DATETIME NULL,
    UserID INT NULL,
    ApprovedMaker INT NULL,
    ReceiveBy INT NULL,
    IsPosted TINYINT(1) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS JournalEntryLine (
    JournalEntryLineID INT AUTO_INCREMENT PRIMARY KEY,
    JournalEntryID INT NOT NULL,
    AccountID INT NOT NULL,
    Notes VARCHAR(500) NULL,
    CurrencyID INT NULL,
    Debit DECIMAL(18,4) NOT NULL DEFAULT 0,
    Credit DECIMAL(18,4) NOT NULL DEFAULT 0,
    ItemNumber INT NULL,
    CenterID INT NULL
);

-- Write-off sheets (movement "destruction").
CREATE TABLE IF NOT EXISTS stock_destructions (
    id INT AUTO_INCREMENT PRIMARY KEY,
    code VARCHAR(50) NULL,
    destruction_date DATETIME NOT NULL,
    store_id INT NOT NULL,
    notes VARCHAR(500) NULL,
    total_items_qty DECIMAL(18,4) NOT NULL DEFAULT 0,
    total_cost_amount DECIMAL(18,4) NOT NULL DEFAULT 0,
    status VARCHAR(20) NULL,
    created_by INT NULL,
    fiscal_year_id INT NULL,
    beli_pad BIGINT NULL,
    journal_id INT NULL,
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS stock_destruction_items (
    id INT AUTO_INCREMENT PRIMARY KEY,
    destruction_id INT NOT NULL,
    item_unit_id INT NOT NULL,
    item_id INT NULL,
    qty DECIMAL(18,4) NOT NULL,
    cost DECIMAL(18,7) NOT NULL DEFAULT 0,
    notes VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS item_movements (
    id INT AUTO_INCREMENT PRIMARY KEY,
    item_unit_id INT NOT NULL,
    store_id INT NOT NULL,
    movement_date DATETIME NOT NULL,
    qty_in DECIMAL(18,4) NOT NULL DEFAULT 0,
    qty_out DECIMAL(18,4) NOT NULL DEFAULT 0,
    cost DECIMAL(18,7) NOT NULL DEFAULT 0,
    amount DECIMAL(18,4) NOT NULL DEFAULT 0,
    base_currency_id INT NULL,
    beli_pad BIGINT NULL,
    source_type VARCHAR(50) NULL,
    source_id INT NULL,
    note VARCHAR(500) NULL,
    center_id INT NULL,
    created_by INT NULL,
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS journals (
    id INT AUTO_INCREMENT PRIMARY KEY,
    beli_pad BIGINT NULL,
    journal_number VARCHAR(50) NULL,
    journal_date DATETIME NULL,
    status VARCHAR(20) NULL,
    note VARCHAR(500) NULL,
    created_by INT NULL,
    source_type VARCHAR(50) NULL,
    source_id INT NULL,
    fiscal_year_id INT NULL,
    center_id INT NULL,
    base_currency_id INT NULL
);
CREATE TABLE IF NOT EXISTS journal_lines (
    id INT AUTO_INCREMENT PRIMARY KEY,
    journal_id INT NOT NULL,
    row_no INT NOT NULL,
    account_id INT NOT NULL,
    description VARCHAR(500) NULL,
    debit DECIMAL(18,4) NOT NULL DEFAULT 0,
    credit DECIMAL(18,4) NOT NULL DEFAULT 0,
    center_id INT NULL,
    base_currency_id INT NULL
);

-- Opening balances (movement "opening"). The code names these tables in the inv and acct schemas;
-- they live here as inv_* and acct_* and the schemas hold views of them (further below), so they
-- go with this database.
CREATE TABLE IF NOT EXISTS inv_ii_header (
    IAH_ID INT AUTO_INCREMENT PRIMARY KEY,
    IAHCode VARCHAR(50) NULL,
    IAHType VARCHAR(20) NULL,
    IAHDate DATETIME NOT NULL,
    IAHV_ID BIGINT NULL,
    IAHStoreID INT NOT NULL,
    IAHNotes VARCHAR(500) NULL,
    IAHTotalQty DECIMAL(18,4) NOT NULL DEFAULT 0,
    IAHSumAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    IAHISActive TINYINT(1) NOT NULL DEFAULT 1,
    IAHCreateByUserID INT NULL,
    IAHUpdateByUserID INT NULL,
    IAHCreateDate DATETIME NULL,
    IAHUpdateDate DATETIME NULL,
    IAHFiscalYearID INT NULL,
    IAHOrigenType VARCHAR(20) NULL,
    IAHNeedCorrection TINYINT(1) NOT NULL DEFAULT 0,
    IAHAccDocumentID INT NULL
);
CREATE TABLE IF NOT EXISTS inv_ii_item_invoice (
    II_ID INT AUTO_INCREMENT PRIMARY KEY,
    IAH_ID INT NOT NULL,
    OItem_ID INT NOT NULL,
    Item_ID INT NULL,
    uQty DECIMAL(18,4) NOT NULL,
    Price DECIMAL(18,7) NOT NULL DEFAULT 0,
    IsEntry TINYINT(1) NOT NULL DEFAULT 1,
    Notes VARCHAR(500) NULL,
    AuthCode VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS inv_im_item_movement (
    IM_ID INT AUTO_INCREMENT PRIMARY KEY,
    TranType VARCHAR(50) NULL,
    TranID INT NULL,
    VoucherID BIGINT NULL,
    ItemUnitID INT NOT NULL,
    StoreID INT NOT NULL,
    DateH DATETIME NOT NULL,
    qOutput DECIMAL(18,4) NOT NULL DEFAULT 0,
    qInput DECIMAL(18,4) NOT NULL DEFAULT 0,
    Price DECIMAL(18,7) NOT NULL DEFAULT 0,
    Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
    CurrencyID INT NULL,
    Notes VARCHAR(500) NULL,
    CreatedBy INT NULL,
    CostCenterID INT NULL,
    CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS acct_acc_document_detail (
    id INT AUTO_INCREMENT PRIMARY KEY,
    detail_id BIGINT NULL,
    document_type VARCHAR(10) NULL,
    effective_date DATETIME NULL,
    fiscal_year_id INT NULL,
    status INT NULL,
    description VARCHAR(500) NULL,
    source_type VARCHAR(50) NULL,
    source_id INT NULL,
    currency_id INT NULL,
    base_currency_id INT NULL,
    pre_amount DECIMAL(18,4) NULL,
    pre_amount_type INT NULL,
    pre_amount_base DECIMAL(18,4) NULL,
    exchange_rate DECIMAL(18,7) NULL,
    post_group VARCHAR(50) NULL,
    post_sign INT NULL,
    is_manual_detail TINYINT(1) NULL,
    open_sign INT NULL,
    isdeleted TINYINT(1) NULL,
    created_at DATETIME NULL,
    created_by INT NULL,
    updated_at DATETIME NULL,
    updated_by INT NULL,
    print_count INT NULL,
    cost_center_id INT NULL
);
CREATE TABLE IF NOT EXISTS acct_acc_document_line (
    id INT AUTO_INCREMENT PRIMARY KEY,
    document_id INT NOT NULL,
    line_no INT NOT NULL,
    account_id INT NOT NULL,
    description VARCHAR(500) NULL,
    currency_id INT NULL,
    base_currency_id INT NULL,
    debit DECIMAL(18,4) NOT NULL DEFAULT 0,
    credit DECIMAL(18,4) NOT NULL DEFAULT 0,
    exchange_rate DECIMAL(18,7) NULL,
    amount_in_currency DECIMAL(18,4) NULL,
    amount_in_base_currency DECIMAL(18,4) NULL,
    cost_center_id INT NULL,
    created_at DATETIME NULL
);

-- Transfers between stores.
CREATE TABLE IF NOT EXISTS store_transfer (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    TransferNo VARCHAR(50) NULL,
    TransferDate DATETIME NOT NULL,
    SourceStoreID INT NOT NULL,
    DestStoreID INT NOT NULL,
    Notes VARCHAR(500) NULL,
    TotalQty DECIMAL(18,4) NOT NULL DEFAULT 0,
    TotalValue DECIMAL(18,4) NOT NULL DEFAULT 0,
    MovementRef VARCHAR(50) NULL,
    CreatedBy INT NULL,
    FiscalYearID INT NULL,
    CreatedAt DATETIME NULL,
    IsApproved TINYINT(1) NOT NULL DEFAULT 0,
    StoreIssueID INT NULL
);
CREATE TABLE IF NOT EXISTS store_transfer_item (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    TransferID INT NOT NULL,
    ItemUnitID INT NOT NULL,
    ItemID INT NULL,
    Qty DECIMAL(18,4) NOT NULL,
    Cost DECIMAL(18,7) NOT NULL DEFAULT 0,
    Notes VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS store_issue (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    IssueNo VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS base_unit_master (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(100) NULL
);
CREATE TABLE IF NOT EXISTS transactions (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    ItemUnitID INT NOT NULL,
    StoreID INT NOT NULL,
    Qty DECIMAL(18,4) NOT NULL,
    TransType VARCHAR(50) NULL,
    Expired DATE NULL,
    JustifyID INT NULL,
    FactorID INT NULL,
    TransDate DATETIME NOT NULL,
    Notes VARCHAR(500) NULL,
    UserID INT NULL,
    FiscalYearID INT NULL,
    CreatedAt DATETIME NULL,
    IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
    UnitPrice DECIMAL(18,7) NOT NULL DEFAULT 0
);

-- Invoice stock ledger (InvoiceInventoryService): one receipt or issue row per invoice line.
CREATE TABLE IF NOT EXISTS item_trans (
    ItemTransID INT AUTO_INCREMENT PRIMARY KEY,
    ItemUnitID INT NOT NULL,
    StoreID INT NOT NULL,
    QtyIn DECIMAL(18,4) NOT NULL DEFAULT 0,
    QtyOut DECIMAL(18,4) NOT NULL DEFAULT 0,
    UnitCost DECIMAL(18,7) NOT NULL DEFAULT 0,
    CurrencyID INT NULL,
    TotalCost DECIMAL(18,4) NOT NULL DEFAULT 0,
    IsSerial TINYINT(1) NOT NULL DEFAULT 0,
    TransType INT NULL,
    ItemHeaderID INT NULL,
    InvoiceDetailID INT NULL,
    ReferenceType BIGINT NULL,
    ReferenceID INT NULL,
    TransDate DATETIME NOT NULL,
    Notes VARCHAR(500) NULL,
    UserID INT NULL,
    CenterID INT NULL,
    CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS daiu_batch (
    BatchID INT AUTO_INCREMENT PRIMARY KEY,
    ItemUnitID INT NOT NULL,
    StoreID INT NULL,
    BatchNo VARCHAR(100) NULL,
    ProductionDate DATE NULL,
    ExpiryDate DATE NULL,
    CostPerUnit DECIMAL(18,7) NOT NULL DEFAULT 0,
    IsBatchOnly TINYINT(1) NOT NULL DEFAULT 0,
    CreatedAt DATETIME NULL,
    SourceRefType BIGINT NULL,
    SourceRefID INT NULL,
    Notes VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS daiu_batch_trans (
    BatchTransID INT AUTO_INCREMENT PRIMARY KEY,
    BatchID INT NOT NULL,
    ItemUnitID INT NOT NULL,
    StoreID INT NOT NULL,
    TransType INT NOT NULL,
    Qty DECIMAL(18,4) NOT NULL,
    UnitCost DECIMAL(18,7) NOT NULL DEFAULT 0,
    ReferenceType BIGINT NULL,
    ReferenceID INT NULL,
    TransDate DATETIME NULL,
    Notes VARCHAR(500) NULL,
    UserID INT NULL,
    CenterID INT NULL
);
CREATE TABLE IF NOT EXISTS item_batches (
    foid INT AUTO_INCREMENT PRIMARY KEY,
    fk_invoice_id INT NULL,
    invoicedetails_id INT NULL,
    trans_detail_id INT NULL,
    item_unit_id INT NULL,
    store_id INT NULL,
    batch_id INT NULL,
    batchno VARCHAR(100) NULL,
    expdate_ar DATE NULL,
    entrydate DATETIME NULL,
    notes VARCHAR(500) NULL,
    item_qty DECIMAL(18,4) NOT NULL DEFAULT 0,
    batchcost DECIMAL(18,7) NOT NULL DEFAULT 0,
    batchtotalcost DECIMAL(18,4) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS item_serial_numbers (
    itemSerialID INT AUTO_INCREMENT PRIMARY KEY,
    serialno VARCHAR(100) NOT NULL,
    item_unit_id INT NULL,
    store_id INT NULL,
    current_state VARCHAR(20) NOT NULL DEFAULT 'Available',
    status INT NOT NULL DEFAULT 0,
    invoice_id INT NULL,
    invoice_details_id INT NULL
);
CREATE TABLE IF NOT EXISTS item_serial_trans (
    SerialTransID INT AUTO_INCREMENT PRIMARY KEY,
    SerialID INT NOT NULL,
    ItemUnitID INT NULL,
    StoreID INT NULL,
    TransType INT NULL,
    ReferenceType BIGINT NULL,
    ReferenceID INT NULL,
    TransDate DATETIME NULL,
    Notes VARCHAR(500) NULL,
    UserID INT NULL,
    CenterID INT NULL
);

-- ---------------------------------------------------------------- the stock ledger
-- Every receipt and issue that the movement, opening, transfer and invoice jobs write, one row
-- each; the stock lists, reports and costing below read it.
CREATE OR REPLACE VIEW stock_ledger AS
SELECT 1 AS src, m.ID AS src_id, m.ItemUnitID AS item_unit_id, m.StoreID AS store_id,
       IF(m.IsIn = 1, m.Qty, 0) AS qty_in, IF(m.IsIn = 1, 0, m.Qty) AS qty_out,
       IF(m.Qty = 0, m.Cost, m.TotalCost / m.Qty) AS unit_cost, m.TotalCost AS amount, m.MovementDate AS move_date,
       NULL AS issue_id, 3 - m.IsIn AS movement_type_id, m.DocNo AS doc_no, m.UserID AS user_id,
       m.CreatedAt AS created_at, m.Notes AS notes
FROM ItemMovement m
UNION ALL
SELECT 2, d.id, d.item_unit_id, d.store_id, d.qty_in, d.qty_out, d.cost, d.amount, d.movement_date,
       IF(d.source_type = 'STOCK_DESTRUCTION', d.source_id, NULL), 4, d.source_id, d.created_by, d.created_at, d.note
FROM item_movements d
UNION ALL
SELECT 3, o.IM_ID, o.ItemUnitID, o.StoreID, o.qInput, o.qOutput, o.Price, o.Amount, o.DateH,
       NULL, IF(o.qInput > 0, 1, 2), o.TranID, o.CreatedBy, o.CreatedAt, o.Notes
FROM inv_im_item_movement o
UNION ALL
SELECT 4, t.ID, t.ItemUnitID, t.StoreID, GREATEST(t.Qty, 0), GREATEST(-t.Qty, 0), t.UnitPrice, ABS(t.Qty) * t.UnitPrice,
       t.TransDate, NULL, IF(t.Qty > 0, 5, 6), t.FactorID, t.UserID, t.CreatedAt, t.Notes
FROM transactions t WHERE t.IsDeleted = 0
UNION ALL
SELECT 5, i.ItemTransID, i.ItemUnitID, i.StoreID, i.QtyIn, i.QtyOut, i.UnitCost, i.TotalCost, i.TransDate,
       NULL, i.TransType, i.ItemHeaderID, i.UserID, i.CreatedAt, i.Notes
FROM item_trans i;

-- Signed quantities (+ in, - out) that the stock guard sums.
CREATE OR REPLACE VIEW stock_movements AS
SELECT item_unit_id, store_id, qty_in - qty_out AS quantity, move_date FROM stock_ledger;

-- ---------------------------------------------------------------- names other files read
CREATE OR REPLACE VIEW applications AS SELECT UnitID, ItemUnitID FROM item_units;
CREATE OR REPLACE VIEW unit AS SELECT UnitID, UnitID AS UNIT_ID, UnitName AS Name FROM units;
CREATE OR REPLACE VIEW tblunits AS SELECT UnitID AS id, UnitName AS title FROM units;
CREATE OR REPLACE VIEW category AS SELECT category_id AS CategoryID, category_name AS Name FROM item_categories;
CREATE OR REPLACE VIEW tblcategories AS SELECT category_id AS id, category_name AS title FROM item_categories;
CREATE OR REPLACE VIEW store AS SELECT StoreID AS ID, StoreID AS STORE_ID, StoreName AS Name FROM stores;
CREATE OR REPLACE VIEW tblstores AS SELECT StoreID AS id, StoreName AS title FROM stores;
CREATE OR REPLACE VIEW products AS SELECT ItemID AS PRODUCT_ID, ItemName AS NAMEE1, ItemCode FROM items;
CREATE OR REPLACE VIEW item AS
SELECT i.ItemID, i.ItemID AS ID, i.ItemName AS Name, i.ItemCode AS Code, i.ItemCode,
       i.UseLatinNameAsDefault AS HasExpireDate, i.ItemNameLatin AS Unit, i.CategoryID, i.ItemType AS Type,
       i.IsActive, i.ItemImagePath AS DescriptionText, 0 AS IsRandomWeight,
       (SELECT COUNT(*) FROM item_units u WHERE u.ItemID = i.ItemID) AS ExpireNotifyDays,
       (SELECT u.UnitID FROM item_units u WHERE u.ItemID = i.ItemID ORDER BY u.IsDefault DESC, u.ItemUnitID LIMIT 1) AS BaseUnitID,
       (SELECT u.UnitID FROM item_units u WHERE u.ItemID = i.ItemID ORDER BY u.IsDefault DESC, u.ItemUnitID LIMIT 1) AS UnitID,
       i.ItemName, 0 AS IsSys
FROM items i;
CREATE OR REPLACE VIEW itemunit AS
SELECT u.ItemUnitID, u.ItemID, u.UnitID, u.IsDefault, u.UnitFactory AS ConversionFactor, NULL AS CalcUnitID,
       u.PurPrice AS PurchasePrice, u.SalePrice1 AS SalesPrice, u.SalePrice2 AS MinSalesPrice,
       u.SalePrice3 AS ProfitPct, u.SalePrice4 AS BoxProfitPct, u.PurPrice AS MixProfitPct, 0 AS ManualProfit,
       u.RequireBatchNo AS ShowInSales, u.TrackExpiry AS ShowInPurchase, u.RequireSerial AS ShowInUsage,
       u.ItemUnitID AS ITEM_UNIT_ID, u.ItemID AS ITEM_ID, u.UnitID AS UNIT_ID, u.ItemUnitID AS ID,
       (SELECT un.UnitName FROM units un WHERE un.UnitID = u.UnitID) AS UnitName
FROM item_units u;
CREATE OR REPLACE VIEW item_unit AS SELECT ItemUnitID AS ID, ItemID FROM item_units;
CREATE DATABASE IF NOT EXISTS inv CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE DATABASE IF NOT EXISTS com CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
CREATE DATABASE IF NOT EXISTS acct CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
SET @v = CONCAT('CREATE OR REPLACE VIEW com.t_itemunit AS SELECT ItemUnitID, ItemID AS ITEM_ID FROM `', DATABASE(), '`.item_units');
PREPARE v FROM @v; EXECUTE v; DEALLOCATE PREPARE v;
SET @v = CONCAT('CREATE OR REPLACE VIEW inv.ii_header AS SELECT * FROM `', DATABASE(), '`.inv_ii_header');
PREPARE v FROM @v; EXECUTE v; DEALLOCATE PREPARE v;
SET @v = CONCAT('CREATE OR REPLACE VIEW inv.ii_item_invoice AS SELECT * FROM `', DATABASE(), '`.inv_ii_item_invoice');
PREPARE v FROM @v; EXECUTE v; DEALLOCATE PREPARE v;
SET @v = CONCAT('CREATE OR REPLACE VIEW inv.im_item_movement AS SELECT * FROM `', DATABASE(), '`.inv_im_item_movement');
PREPARE v FROM @v; EXECUTE v; DEALLOCATE PREPARE v;
SET @v = CONCAT('CREATE OR REPLACE VIEW acct.acc_document_detail AS SELECT * FROM `', DATABASE(), '`.acct_acc_document_detail');
PREPARE v FROM @v; EXECUTE v; DEALLOCATE PREPARE v;
SET @v = CONCAT('CREATE OR REPLACE VIEW acct.acc_document_line AS SELECT * FROM `', DATABASE(), '`.acct_acc_document_line');
PREPARE v FROM @v; EXECUTE v; DEALLOCATE PREPARE v;
CREATE OR REPLACE VIEW tblitems_units AS
SELECT u.ItemUnitID AS id, i.ItemName AS title, i.CategoryID AS tblCategory_id, u.ItemID AS item_id, i.ItemCode AS code,
       (SELECT MIN(l.MinQty) FROM item_stock_levels l WHERE l.ItemUnitID = u.ItemUnitID) AS min_qty,
       u.UnitID AS tblunits_id
FROM item_units u JOIN items i ON i.ItemID = u.ItemID;
CREATE OR REPLACE VIEW Stock AS
SELECT u.ItemID, l.store_id AS StoreID, l.item_unit_id AS ItemUnitID, SUM(l.qty_in - l.qty_out) AS Qty
FROM stock_ledger l JOIN item_units u ON u.ItemUnitID = l.item_unit_id
GROUP BY u.ItemID, l.store_id, l.item_unit_id;

-- Write-off sheets and stock rows as the stock list reads them.
CREATE OR REPLACE VIEW tblissues AS
SELECT d.id, d.code AS raw_id, d.destruction_date AS sana_date, d.store_id AS from_store_id, NULL AS to_store_id,
       d.total_items_qty AS total_amount_destruction, d.total_cost_amount AS total_amount, d.notes AS sts_note,
       d.created_by AS users_id, d.created_at AS m_created, _utf8mb4'destruction' COLLATE utf8mb4_unicode_ci AS stype
FROM stock_destructions d;
CREATE OR REPLACE VIEW t_issue_detail_store AS
SELECT l.src_id * 10 + l.src AS id, l.item_unit_id, l.store_id, l.qty_in, l.qty_out,
       l.item_unit_id AS s_issue_detail_id, l.item_unit_id AS t_issue_detail_id, l.item_unit_id AS r_issue_detail_id,
       l.issue_id AS tblissues_id, l.unit_cost AS price, l.amount AS total_amount, NULL AS id_ref,
       l.movement_type_id, l.src AS ref_type, NULL AS total_amount_manual, l.move_date AS trans_date,
       l.created_at AS create_date, l.move_date AS m_created, l.user_id AS created_user_id, NULL AS updated_user_id, l.notes
FROM stock_ledger l;
CREATE OR REPLACE VIEW m_average_in_store AS
SELECT item_unit_id, IF(SUM(qty_in) = 0, NULL, SUM(IF(qty_in > 0, amount, 0)) / SUM(qty_in)) AS Average_Avail,
       CAST('2000-01-01' AS DATETIME) AS created
FROM stock_ledger GROUP BY item_unit_id;

-- Opening balances as the opening list reads them.
CREATE OR REPLACE VIEW StartupSessions AS
SELECT h.IAH_ID AS StartupSessionId, h.IAHCode AS ReceiptRef, h.IAHDate AS ReceiptDate, h.IAHStoreID AS StoreID,
       h.IAHTotalQty AS TotalQty, h.IAHSumAmount AS TotalAmount, h.IAHNotes AS Notes, CAST(h.IAHAccDocumentID AS CHAR) AS DocumentRef,
       (SELECT u.FullName FROM users u WHERE u.UserID = h.IAHCreateByUserID) AS CreatedByName, h.IAHCreateDate AS CreatedAt, h.IAHISActive AS IsActive, _utf8mb4'افتتاحیه' COLLATE utf8mb4_unicode_ci AS EntryType
FROM inv_ii_header h WHERE h.IAHType = 'OPEN';
CREATE OR REPLACE VIEW StartupSessionDetails AS
SELECT l.II_ID AS StartupSessionDetailId, l.IAH_ID AS StartupSessionId, l.OItem_ID AS ItemUnitID, l.uQty AS Quantity,
       l.Price, NULL AS ExpirationDate, l.Notes AS Remarks, '' AS BeheaviourTypeColor, 1 AS IsActive
FROM inv_ii_item_invoice l;
CREATE TABLE IF NOT EXISTS FinancialDocumentDetails (
    FinancialDocumentDetailId INT AUTO_INCREMENT PRIMARY KEY,
    FinancialDocumentId INT NOT NULL,
    Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
    ApportionmentAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    CreatedBy VARCHAR(100) NULL
);

-- Stock, documents and categories as the inventory reports read them.
CREATE OR REPLACE VIEW inv_fiscal_stores AS
SELECT StoreID AS InventoryTurnOverStoreId, StoreName AS InventoryTurnOverStoreName FROM stores;
CREATE OR REPLACE VIEW inv_fiscal_categories AS
SELECT category_id AS fiscal_category_id, category_name FROM item_categories;
CREATE OR REPLACE VIEW inv_fiscal_item_category_map AS
SELECT u.ItemUnitID AS inventory_item_id, i.CategoryID AS fiscal_category_id
FROM item_units u JOIN items i ON i.ItemID = u.ItemID WHERE i.CategoryID IS NOT NULL;
CREATE OR REPLACE VIEW inv_fiscal_documents AS
SELECT CONCAT(src, _utf8mb4'-', src_id) COLLATE utf8mb4_unicode_ci AS retail_document_id, move_date AS inventory_date_local, doc_no AS document_number,
       1 AS rec_status
FROM stock_ledger;
CREATE OR REPLACE VIEW inv_fiscal_document_transactions AS
SELECT CONCAT(src, _utf8mb4'-', src_id) COLLATE utf8mb4_unicode_ci AS retail_document_id, 1 AS RetLinkId, item_unit_id AS InventoryItemId,
       store_id AS InventoryTurnOverStoreId, IF(qty_in > 0, 1, IF(src = 5 AND movement_type_id = 2, 2, 3)) AS InventoryItemHavaleTypeId,
       IF(qty_in > 0, qty_in, qty_out) AS InventoryItemHavaleCount_L, unit_cost AS InventoryItemPrice_L,
       amount AS InventoryItemAmount_L, 1 AS rec_status
FROM stock_ledger;
CREATE OR REPLACE VIEW inv_fiscal_inventory AS
-- The reports read item_name_fa as the item's code and item_name_en as its name.
SELECT l.item_unit_id, l.store_id AS InventoryTurnOverStoreId, i.ItemCode AS item_name_fa,
       i.ItemName AS item_name_en, un.UnitName AS unit_name_fa, i.IsActive AS is_active,
       SUM(l.qty_in - l.qty_out) AS InventoryItemCountInStore_L,
       IF(SUM(l.qty_in) = 0, 0, SUM(IF(l.qty_in > 0, l.amount, 0)) / SUM(l.qty_in)) AS InventoryItemLastPrice_Unit_L,
       (SELECT s.MinQty FROM item_stock_levels s WHERE s.ItemUnitID = l.item_unit_id AND s.StoreID = l.store_id LIMIT 1)
           AS InventoryItemMinCount_L,
       (SELECT s.MaxQty FROM item_stock_levels s WHERE s.ItemUnitID = l.item_unit_id AND s.StoreID = l.store_id LIMIT 1)
           AS InventoryItemMaxCount_L,
       (SELECT s.ReorderQty FROM item_stock_levels s WHERE s.ItemUnitID = l.item_unit_id AND s.StoreID = l.store_id LIMIT 1)
           AS InventoryItemReorderCount_L,
       u.UnitFactory AS InventoryItemJozCountFactor, u.SalePrice1 AS InventoryItemSaleLastPrice_Unit_L
FROM stock_ledger l
JOIN item_units u ON u.ItemUnitID = l.item_unit_id
JOIN items i ON i.ItemID = u.ItemID
LEFT JOIN units un ON un.UnitID = u.UnitID
GROUP BY l.item_unit_id, l.store_id, i.ItemCode, i.ItemName, un.UnitName, i.IsActive, u.UnitFactory, u.SalePrice1;

-- Book quantity and value per item unit and store, and the receipt layers and issues that FIFO
-- costing reads.
CREATE OR REPLACE VIEW system_data_document_inventory_valuation_basis AS
SELECT item_unit_id AS ItemUnitID, store_id AS StoreID, SUM(qty_in - qty_out) AS QtyBalance,
       SUM(qty_in - qty_out) AS TotalQty,
       SUM(IF(qty_in > 0, amount, 0)) - SUM(IF(qty_out > 0, amount, 0)) AS NetCostValue
FROM stock_ledger GROUP BY item_unit_id, store_id;
CREATE OR REPLACE VIEW daiu_inventory_movement AS
SELECT CONCAT(src, _utf8mb4'-', src_id) COLLATE utf8mb4_unicode_ci AS MovementID, item_unit_id AS ItemUnitID, store_id AS StoreID,
       IF(qty_in > 0, _utf8mb4'ReceiptPosting', _utf8mb4'ItemMovement') COLLATE utf8mb4_unicode_ci AS MovementType,
       IF(qty_in > 0, doc_no, _utf8mb4'__ISSUE_COSTING__') COLLATE utf8mb4_unicode_ci AS DocNo, move_date AS Date
FROM stock_ledger;
CREATE OR REPLACE VIEW daiu_inventory_movement_line_batch AS
SELECT CONCAT(src, _utf8mb4'-', src_id) COLLATE utf8mb4_unicode_ci AS MovementID, src_id * 10 + src AS MovementLineID, qty_in AS Qty,
       unit_cost AS UnitCost, NULL AS ExpiryDate
FROM stock_ledger WHERE qty_in > 0;
CREATE OR REPLACE VIEW daiu_inventory_movement_line AS
SELECT CONCAT(src, _utf8mb4'-', src_id) COLLATE utf8mb4_unicode_ci AS MovementID, qty_out AS ConsumedQty FROM stock_ledger WHERE qty_out > 0;
CREATE OR REPLACE VIEW daiu_item_batch AS
SELECT BatchID, ItemUnitID, StoreID,
       SUM(IF(TransType = 1, Qty, -Qty)) AS QtyBalance
FROM daiu_batch_trans GROUP BY BatchID, ItemUnitID, StoreID;
CREATE TABLE IF NOT EXISTS daiu_document (
    DocumentID INT AUTO_INCREMENT PRIMARY KEY,
    EditID INT NULL,
    StoreID INT NULL,
    IssueDate DATETIME NULL
);
CREATE TABLE IF NOT EXISTS daiu_ledger_line (
    LineID INT AUTO_INCREMENT PRIMARY KEY,
    DocumentID INT NOT NULL,
    ItemUnitID INT NOT NULL
);
CREATE TABLE IF NOT EXISTS daiu_cost_ledger (
    CostLedgerID INT AUTO_INCREMENT PRIMARY KEY,
    LineID INT NOT NULL,
    PostType INT NOT NULL,
    CostPerUnit DECIMAL(18,7) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS system_data_edit (
    EditID INT AUTO_INCREMENT PRIMARY KEY,
    StatusID INT NOT NULL DEFAULT 1
);
CREATE OR REPLACE VIEW InvStockLedger AS SELECT 1 AS UnitNo, item_unit_id, store_id FROM stock_ledger;

-- Items, barcodes and stock as the barcode-label screen reads them (StoreType n = store id n).
CREATE OR REPLACE VIEW tblItemsMaster AS
SELECT i.ItemID AS tblItemsID, i.ItemName, i.CategoryID, 1 - i.IsActive AS IsDeleted, 0 AS LOWPriority, 1 AS IsSell,
       (SELECT un.UnitName FROM item_units u JOIN units un ON un.UnitID = u.UnitID
         WHERE u.ItemID = i.ItemID ORDER BY u.IsDefault DESC, u.ItemUnitID LIMIT 1) AS Unit
FROM items i;
CREATE OR REPLACE VIEW tblitemaddinfo AS SELECT ItemID AS tblItemsID, ItemCode FROM items;
CREATE OR REPLACE VIEW tblCategory AS SELECT category_id AS categoryID, category_name AS name FROM item_categories;
CREATE OR REPLACE VIEW tblBarcode AS SELECT ItemUnitBarcodeID AS barID, Barcode AS barNum FROM item_barcodes;
CREATE OR REPLACE VIEW tblItemsBarcodeMapping AS
SELECT u.ItemID AS tblItemsID, b.ItemUnitBarcodeID AS barID
FROM item_barcodes b JOIN item_units u ON u.ItemUnitID = b.ItemUnitID;
CREATE OR REPLACE VIEW tblInventoryItem AS
SELECT u.ItemID, l.store_id AS StoreType, SUM(l.qty_in - l.qty_out) AS qtyCurrentBalance
FROM stock_ledger l JOIN item_units u ON u.ItemUnitID = l.item_unit_id
GROUP BY u.ItemID, l.store_id;

-- ---------------------------------------------------------------- invoices
-- The fiscal year as the invoice check reads it.
ALTER TABLE FiscalYear ADD COLUMN IF NOT EXISTS dbo_id INT AS (FiscalYearID) VIRTUAL;
ALTER TABLE FiscalYear ADD COLUMN IF NOT EXISTS fy_is_closed TINYINT(1) AS (IsClosed) VIRTUAL;
CREATE TABLE IF NOT EXISTS invoice_credit_debit (
    invoiceID INT AUTO_INCREMENT PRIMARY KEY,
    invoice_num VARCHAR(50) NULL,
    invoice_code VARCHAR(50) NULL,
    invoice_ref BIGINT NULL,
    invoice_scope_key VARCHAR(20) NULL,
    invoice_paytype INT NOT NULL DEFAULT 0,
    invoice_type INT NOT NULL,
    invoice_date_ar DATETIME NULL,
    currency_id INT NULL,
    defcurrency_id INT NULL,
    save_date DATETIME NULL,
    acc_id INT NULL,
    center_id INT NULL,
    CashID INT NULL,
    sub_total2 DECIMAL(18,4) NOT NULL DEFAULT 0,
    sub_all_descpercentage3 DECIMAL(18,4) NOT NULL DEFAULT 0,
    fees DECIMAL(18,4) NOT NULL DEFAULT 0,
    paid DECIMAL(18,4) NOT NULL DEFAULT 0,
    remained DECIMAL(18,4) NOT NULL DEFAULT 0,
    notes VARCHAR(500) NULL,
    Sts1_user_id INT NULL,
    branch_id INT NULL,
    ParentInvoiceID INT NULL,
    parent_invoice_id INT NULL,
    shift_id BIGINT NULL,
    pos_id INT NULL,
    sale_mode INT NULL,
    daily_order_no INT NULL,
    sale_date DATETIME NULL,
    is_draft TINYINT(1) NOT NULL DEFAULT 0,
    sts1_status INT NOT NULL DEFAULT 1,
    sts1_entity_id INT NULL,
    plan_id INT NULL
);
CREATE TABLE IF NOT EXISTS invoice_credit_debit_details (
    invoicedetails_id INT AUTO_INCREMENT PRIMARY KEY,
    fk_invoice_id INT NOT NULL,
    itemsunit_id INT NOT NULL,
    unitnames_id INT NULL,
    item_qty DECIMAL(18,4) NOT NULL DEFAULT 0,
    dep_qty DECIMAL(18,4) NOT NULL DEFAULT 0,
    cur_price DECIMAL(18,4) NOT NULL DEFAULT 0,
    item_descpercentage DECIMAL(18,4) NOT NULL DEFAULT 0,
    totle_cost DECIMAL(18,4) NOT NULL DEFAULT 0,
    avg_price DECIMAL(18,7) NOT NULL DEFAULT 0,
    totle_avg DECIMAL(18,4) NOT NULL DEFAULT 0,
    OriginalUnitCost DECIMAL(18,7) NULL,
    tostore_id INT NULL,
    currency_id INT NULL,
    defcurrency_id INT NULL,
    Sts2_invoice_details_no INT NULL,
    notes VARCHAR(500) NULL,
    item_batches VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS invoice_credit_debit_details_returned (
    id INT AUTO_INCREMENT PRIMARY KEY,
    orginal_invicedetails_id INT NOT NULL,
    qty DECIMAL(18,4) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS invoice_sequences (
    fiscal_year_id INT NOT NULL,
    invoice_type INT NOT NULL,
    scope_kind VARCHAR(20) NOT NULL,
    scope_user_id INT NULL,
    scope_pos_id INT NULL,
    year_code VARCHAR(10) NOT NULL,
    next_no BIGINT NOT NULL DEFAULT 1,
    UNIQUE KEY uq_invoice_sequences (fiscal_year_id, invoice_type, scope_kind, scope_user_id, scope_pos_id, year_code)
);
CREATE TABLE IF NOT EXISTS regitem (
    RegItemID INT AUTO_INCREMENT PRIMARY KEY,
    RegHeadRef INT NOT NULL,
    AccRef INT NOT NULL,
    Notes VARCHAR(500) NULL,
    BaseCurrency INT NULL,
    Debit DECIMAL(18,4) NOT NULL DEFAULT 0,
    Credit DECIMAL(18,4) NOT NULL DEFAULT 0,
    LineNo INT NULL,
    CentreID INT NULL
);
CREATE TABLE IF NOT EXISTS InvoiceSplit (
    InvoiceSplitID INT AUTO_INCREMENT PRIMARY KEY,
    InvoiceID INT NOT NULL,
    PaymentMethodID INT NULL,
    CashBoxID INT NULL,
    SettlementAccountID INT NULL,
    Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
    FeeAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    NetAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    Status VARCHAR(20) NULL,
    SettledAt DATETIME NULL,
    PosShiftID BIGINT NULL,
    MethodKind VARCHAR(30) NULL,
    IsCashDrawer TINYINT(1) NOT NULL DEFAULT 0,
    MethodName VARCHAR(100) NULL,
    ReferenceNo VARCHAR(100) NULL,
    TerminalNo VARCHAR(100) NULL,
    ChequeNo VARCHAR(100) NULL,
    ChequeDueDate DATE NULL,
    SourceForm VARCHAR(50) NULL
);
CREATE TABLE IF NOT EXISTS PaymentMethod (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(100) NOT NULL,
    Type VARCHAR(30) NULL,
    CashBoxID INT NULL,
    SettlementAccountID INT NULL,
    CommissionRate DECIMAL(9,4) NULL,
    CommissionFixed DECIMAL(18,4) NULL,
    IsCashDrawer TINYINT(1) NOT NULL DEFAULT 0,
    RequireExternalReference TINYINT(1) NOT NULL DEFAULT 0,
    IsActive TINYINT(1) NOT NULL DEFAULT 1
);

-- The same invoices, journal entries, accounts and items as the invoice screens and reports read them.
CREATE OR REPLACE VIEW register AS
SELECT RegHeadID AS registerid, RegHeadCode AS codefat, SourceDocType AS source_doc_type, SourceDocID AS source_doc_id
FROM RegHead;
CREATE OR REPLACE VIEW accounting_tree AS
SELECT AccMainID AS acc_id, AccountName AS acc_name, CreditLimit AS credit_limit, 0 AS RemainingDept, Phone AS phone, Address AS address
FROM tbl_mg_accmain;
ALTER TABLE accounts
    ADD COLUMN IF NOT EXISTS AcceptsEntry TINYINT(1) AS (1 - IsMainAccount) VIRTUAL,
    ADD COLUMN IF NOT EXISTS AccountTypeKey VARCHAR(40) AS (IF(AccountCatID = 1, 'Asset', AccountType)) VIRTUAL,
    ADD COLUMN IF NOT EXISTS AccName VARCHAR(200) AS (AccountName) VIRTUAL;
-- The accounting part's ACC view, with the AccID and AccName that the invoice reports read.
CREATE OR REPLACE VIEW ACC AS
    SELECT AccMainID AS AccountID, AccCode AS AccountCode, AccountName, (1 - IsMainAccount) AS IsLeaf,
           (1 - IsActive) AS IsInactive, ChildCount AS DLCount, AccMainID AS AccID, AccountName AS AccName
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW accountingstore AS SELECT StoreID, StoreName FROM stores;
CREATE OR REPLACE VIEW itemsproduct AS
SELECT ItemUnitID AS itemproduct_id, ItemUnitID AS unit_salls_id, ItemID AS itemcard_id FROM item_units;
CREATE OR REPLACE VIEW product_units AS SELECT ItemUnitID AS productunit_id, ItemUnitID AS product_name_id FROM item_units;
CREATE OR REPLACE VIEW product_names AS
SELECT u.ItemUnitID AS productName_id, i.ItemName AS product_name_ar, un.UnitName AS unitname_ar, i.ItemCode AS product_code
FROM item_units u JOIN items i ON i.ItemID = u.ItemID LEFT JOIN units un ON un.UnitID = u.UnitID;
CREATE OR REPLACE VIEW itemscard AS
SELECT i.ItemID AS itemcard_id, i.CategoryID AS itemsclass_id, i.ItemType AS itemtype_id,
       (SELECT MAX(u.RequireBatchNo) FROM item_units u WHERE u.ItemID = i.ItemID) AS reduce,
       (SELECT MAX(u.TrackExpiry) FROM item_units u WHERE u.ItemID = i.ItemID) AS AutoBatchSelection,
       _utf8mb4'None' COLLATE utf8mb4_unicode_ci AS TrackingMode
FROM items i;
CREATE OR REPLACE VIEW itemsclases AS SELECT category_id AS catid, category_name AS catname FROM item_categories;
CREATE OR REPLACE VIEW itemstype AS SELECT DISTINCT ItemType AS itemtype_id, CAST(ItemType AS CHAR) AS itemtype_name FROM items;
CREATE OR REPLACE VIEW invoiceheader AS
SELECT h.invoiceID AS InvoiceID, h.invoice_code AS InvoiceCode, h.invoice_type AS InvoiceType,
       h.invoice_date_ar AS InvoiceDate, h.acc_id AS AccID, NULL AS AccCode,
       h.sub_total2 - h.sub_all_descpercentage3 + h.fees AS TotalAmount, h.sub_all_descpercentage3 AS TotalDiscount,
       h.fees AS TaxAmount, h.paid AS PaidAmount, h.remained AS Rimining, h.invoice_paytype AS InvoicePayType,
       (SELECT MIN(d.tostore_id) FROM invoice_credit_debit_details d WHERE d.fk_invoice_id = h.invoiceID) AS StoreID,
       h.Sts1_user_id AS UserID
FROM invoice_credit_debit h WHERE h.sts1_status = 1 AND h.is_draft = 0;
CREATE OR REPLACE VIEW invoicedetail AS
SELECT d.fk_invoice_id AS Master_id, u.ItemID, d.item_qty AS Qty, d.totle_cost AS Price, d.cur_price AS UnitPrice, d.totle_avg AS Cost
FROM invoice_credit_debit_details d JOIN item_units u ON u.ItemUnitID = d.itemsunit_id;

-- ---------------------------------------------------------------- POS
CREATE TABLE IF NOT EXISTS pos_terminals (
    PosID INT AUTO_INCREMENT PRIMARY KEY,
    MachineName VARCHAR(100) NOT NULL UNIQUE,
    DisplayName VARCHAR(150) NULL,
    CashBoxAccountID INT NULL,
    UserID INT NULL,
    LastSeenAt DATETIME NULL
);
CREATE TABLE IF NOT EXISTS pos_cash_sources (
    PosCashSourceID INT AUTO_INCREMENT PRIMARY KEY,
    CashBoxAccountID INT NOT NULL,
    IsActive TINYINT(1) NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS pos_shifts (
    ShiftID BIGINT AUTO_INCREMENT PRIMARY KEY,
    UserID INT NOT NULL,
    MainCashBoxID INT NOT NULL,
    PosID INT NULL,
    OpenedAt DATETIME NOT NULL,
    ClosedAt DATETIME NULL,
    OpeningCash DECIMAL(18,4) NOT NULL DEFAULT 0,
    ExpectedCash DECIMAL(18,4) NOT NULL DEFAULT 0,
    CountedCash DECIMAL(18,4) NULL,
    CashDifference DECIMAL(18,4) NULL,
    Status INT NOT NULL DEFAULT 1,
    Notes VARCHAR(500) NULL,
    CreatedBy INT NULL,
    ClosedBy INT NULL,
    UserName VARCHAR(150) NULL,
    PosShiftID BIGINT AS (ShiftID) VIRTUAL,
    OpenedUserID INT AS (UserID) VIRTUAL,
    CashBoxAccountID INT AS (MainCashBoxID) VIRTUAL
);
CREATE TABLE IF NOT EXISTS pos_payment_methods (
    MethodID INT AUTO_INCREMENT PRIMARY KEY,
    MethodName VARCHAR(100) NOT NULL,
    MethodKey VARCHAR(50) NULL,
    RuleKey VARCHAR(100) NULL,
    SettlementAccountID INT NULL,
    IsCash TINYINT(1) NOT NULL DEFAULT 0,
    SortOrder INT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS pos_shift_cards (
    ShiftID BIGINT NOT NULL,
    MethodID INT NOT NULL
);
CREATE TABLE IF NOT EXISTS pos_shift_counts (
    PosShiftCountID INT AUTO_INCREMENT PRIMARY KEY,
    ShiftID BIGINT NOT NULL,
    MethodID INT NULL,
    SettlementAccountID INT NOT NULL,
    ExpectedAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    CountedAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    Difference DECIMAL(18,4) NOT NULL DEFAULT 0,
    Notes VARCHAR(500) NULL,
    DifferenceEntryID INT NULL
);
CREATE TABLE IF NOT EXISTS pos_bills (
    BillID INT AUTO_INCREMENT PRIMARY KEY,
    ShiftID BIGINT NOT NULL,
    NetPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    IsTotaling TINYINT(1) NOT NULL DEFAULT 1,
    PaySum DECIMAL(18,4) NOT NULL DEFAULT 0,
    PayCount INT NOT NULL DEFAULT 0,
    ChangeSum DECIMAL(18,4) NOT NULL DEFAULT 0,
    PaidDirect DECIMAL(18,4) NOT NULL DEFAULT 0,
    PaidCard DECIMAL(18,4) NOT NULL DEFAULT 0,
    PaidCheque INT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS pos_bill_payments (
    BillPaymentID INT AUTO_INCREMENT PRIMARY KEY,
    BillID INT NOT NULL,
    MethodID INT NOT NULL,
    Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
    Side VARCHAR(10) NULL
);
CREATE TABLE IF NOT EXISTS pos_account_rules (
    RuleKey VARCHAR(100) PRIMARY KEY,
    AccountID INT NOT NULL
);
CREATE TABLE IF NOT EXISTS journal_entries (EntryID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE journal_entries ADD COLUMN IF NOT EXISTS EntryCode VARCHAR(50) NULL;
CREATE TABLE IF NOT EXISTS pos_heldsale (
    HeldID BIGINT AUTO_INCREMENT PRIMARY KEY,
    ShiftID BIGINT NOT NULL,
    UserID INT NOT NULL,
    Label VARCHAR(100) NULL,
    PosSaleNo INT NULL,
    CustomerAccountID INT NULL,
    StoreID INT NOT NULL,
    PriceTier INT NOT NULL DEFAULT 1,
    HeaderDiscount DECIMAL(18,4) NOT NULL DEFAULT 0,
    LineCount INT NOT NULL DEFAULT 0,
    Total DECIMAL(18,4) NOT NULL DEFAULT 0,
    Notes VARCHAR(500) NULL,
    Created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS pos_heldsaleline (
    HeldLineID BIGINT AUTO_INCREMENT PRIMARY KEY,
    HeldID BIGINT NOT NULL,
    LineNo INT NOT NULL,
    ItemUnitID INT NOT NULL,
    StoreID INT NOT NULL,
    Quantity DECIMAL(18,4) NOT NULL,
    UnitPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    Discount DECIMAL(18,4) NOT NULL DEFAULT 0,
    Notes VARCHAR(500) NULL,
    FOREIGN KEY (HeldID) REFERENCES pos_heldsale (HeldID) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS ConditionPay (
    ConditionPayID INT AUTO_INCREMENT PRIMARY KEY,
    ConditionName VARCHAR(100) NOT NULL,
    Kind VARCHAR(20) NULL,
    IsSys TINYINT(1) NOT NULL DEFAULT 0,
    IsDefault TINYINT(1) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS melrolia_settings (
    SettingKey VARCHAR(100) PRIMARY KEY,
    SettingValue VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS terminal_machines (
    MachineID INT AUTO_INCREMENT PRIMARY KEY,
    MachineHostname VARCHAR(150) NULL
);
CREATE TABLE IF NOT EXISTS ItemAccounting (
    ItemAccountingID INT AUTO_INCREMENT PRIMARY KEY,
    Tablename VARCHAR(50) NULL,
    ForeignRowID INT NULL
);
CREATE TABLE IF NOT EXISTS InvoiceBatch (
    InvoiceBatchID INT AUTO_INCREMENT PRIMARY KEY,
    VoucherDetailID INT NOT NULL,
    BatchID INT NULL,
    Qty DECIMAL(18,4) NOT NULL DEFAULT 0,
    BatchNo VARCHAR(100) NULL,
    ExpiryDate DATE NULL
);

-- The shifts, users, items, prices, accounts and invoices as the POS sale and return screens read them.
CREATE OR REPLACE VIEW pos_shift AS
SELECT ShiftID, PosID, MainCashBoxID AS CashBoxAccountID, UserID, Status FROM pos_shifts;
CREATE OR REPLACE VIEW pos_defaultaccount AS SELECT RuleKey, AccountID FROM pos_account_rules;
CREATE OR REPLACE VIEW sec_user AS SELECT UserID, COALESCE(UserName, '') AS LoginName FROM users;
CREATE OR REPLACE VIEW ic_item AS SELECT ItemID, ItemName FROM items;
CREATE OR REPLACE VIEW ic_itemunit AS
SELECT u.ItemUnitID, u.ItemID, COALESCE(un.UnitName, '') AS UnitText
FROM item_units u LEFT JOIN units un ON un.UnitID = u.UnitID;
CREATE OR REPLACE VIEW ic_itemprice AS SELECT ItemUnitID, PriceTier AS PriceTierID, UnitPrice AS Price FROM item_unit_prices;
CREATE OR REPLACE VIEW acc_account AS SELECT AccMainID AS AccountID, AccountName FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW dlAccount AS SELECT AccMainID AS AccountID, AccountName AS Name FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW in_store AS SELECT StoreID, StoreName FROM stores;
CREATE OR REPLACE VIEW inv_invoicehead AS SELECT invoiceID AS InvoiceID, daily_order_no AS PosDailyNo FROM invoice_credit_debit;
CREATE OR REPLACE VIEW inv_invoicedetail AS
SELECT d.fk_invoice_id AS InvoiceID, u.ItemID, d.itemsunit_id AS ItemUnitID, d.item_qty AS Quantity,
       d.cur_price AS UnitPrice, d.item_descpercentage AS Discount
FROM invoice_credit_debit_details d JOIN item_units u ON u.ItemUnitID = d.itemsunit_id;
CREATE OR REPLACE VIEW dlVoucherHead AS
SELECT h.invoiceID AS InvoiceID, h.invoiceID AS VoucherID, h.invoice_code AS InvoiceCode, h.invoice_num AS InvoiceNum,
       h.invoice_date_ar AS InvoiceDate, h.acc_id AS AccountID, h.invoice_type AS VoucherTypeID,
       1 - h.sts1_status AS VoucherIsVoid, h.is_draft AS IsFinal, IF(h.sale_mode IN (7, 8), 1, 0) AS IsCashInvoice,
       NULL AS StatusDetailID, COALESCE(h.ParentInvoiceID, h.parent_invoice_id) AS ParentVoucherID,
       h.shift_id AS PosShiftID
FROM invoice_credit_debit h;
CREATE OR REPLACE VIEW dlVoucherDetail AS
SELECT d.invoicedetails_id AS VoucherDetailID, d.invoicedetails_id AS InvoiceDetailID, d.fk_invoice_id AS VoucherID,
       d.itemsunit_id AS ItemUnitID, d.item_qty AS QtyIn, 0 AS QtyOut, d.cur_price AS UnitPrice,
       d.item_descpercentage AS Discount, _utf8mb4'' COLLATE utf8mb4_unicode_ci AS CloseStatus, NULL AS Tag,
       NULL AS AccountID, 0 AS Debit, 0 AS Credit
FROM invoice_credit_debit_details d;

-- ---------------------------------------------------------------- purchase orders
CREATE TABLE IF NOT EXISTS purchaseorders (
    PoID BIGINT AUTO_INCREMENT PRIMARY KEY,
    PoCode VARCHAR(50) NOT NULL,
    PoType INT NOT NULL,
    PoDate DATETIME NOT NULL,
    Status INT NOT NULL DEFAULT 1,
    AccID INT NULL,
    StoreID INT NULL,
    FiscalYearID INT NULL,
    Notes VARCHAR(500) NULL,
    TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    TotalDiscount DECIMAL(18,4) NOT NULL DEFAULT 0,
    ConvertedInvoiceID BIGINT NULL,
    CreatedBy INT NULL,
    CreatedAt DATETIME NULL
);
CREATE TABLE IF NOT EXISTS purchaselines (
    PoLineID BIGINT AUTO_INCREMENT PRIMARY KEY,
    PoID BIGINT NOT NULL,
    ItemUnitID INT NOT NULL,
    Qty DECIMAL(18,4) NOT NULL,
    UnitCost DECIMAL(18,4) NOT NULL DEFAULT 0,
    Discount DECIMAL(18,4) NOT NULL DEFAULT 0,
    TotalPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    Notes VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS comboitems (
    ComboItemID INT AUTO_INCREMENT PRIMARY KEY,
    LookupTitle VARCHAR(100) NULL
);
CREATE OR REPLACE VIEW itemsunits AS SELECT ItemUnitID, ItemID, UnitID FROM item_units;
CREATE OR REPLACE VIEW invoices AS
SELECT h.invoiceID AS InvoiceID, h.invoice_code AS InvoiceCode,
       (SELECT MIN(d.tostore_id) FROM invoice_credit_debit_details d WHERE d.fk_invoice_id = h.invoiceID) AS StoreId
FROM invoice_credit_debit h;

-- ---------------------------------------------------------------- advanced reports
-- Journal lines (RegHead / RegBody) by invoice kind: 1 purchase, 2 sale, 3 purchase return, 4 sale
-- return. Only an entry's first line carries AccrualID, so the item comparison joins each item line once.
CREATE OR REPLACE VIEW melrolia_journal2 AS
SELECT b.RegBodyID AS ID, b.AccountID, h.RegHeadDate AS TransDate, b.DebitBC AS Debit, b.CreditBC AS Credit,
       IF(b.RegBodyID = (SELECT MIN(x.RegBodyID) FROM RegBody x WHERE x.RegHeadID = b.RegHeadID), h.RegHeadID, NULL) AS AccrualID,
       CASE h.RegHeadType WHEN 10 THEN 1 WHEN 8 THEN 2 WHEN 11 THEN 3 WHEN 9 THEN 4 ELSE 0 END AS JournalType
FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID;
CREATE OR REPLACE VIEW melrolia_journal1 AS
SELECT r.RegHeadID AS AccrualID, COALESCE(it.ItemName, '') AS ServiceName, d.item_qty AS Quantity, d.totle_cost AS Total
FROM RegHead r
JOIN invoice_credit_debit_details d ON d.fk_invoice_id = r.SourceDocID
LEFT JOIN item_units u ON u.ItemUnitID = d.itemsunit_id
LEFT JOIN items it ON it.ItemID = u.ItemID;
-- The accounts that invoices name (customers and suppliers); the top-accounts and ageing readers
-- take AccountMasterID as the account's invoice count. A return's remainder (types 3 and 4) lowers
-- the account's, as in the customer ageing.
CREATE OR REPLACE VIEW melrolia_account_numbered AS
SELECT a.AccMainID AS AccountNoID, a.AccountName, COUNT(*) AS AccountMasterID, SUM(h.paid) AS TotalPaid,
       SUM(IF(h.invoice_type IN (3, 4), -h.remained, h.remained)) AS TotalRemaining
FROM tbl_mg_accmain a JOIN invoice_credit_debit h ON h.acc_id = a.AccMainID AND h.sts1_status = 1 AND h.is_draft = 0
GROUP BY a.AccMainID, a.AccountName;
CREATE OR REPLACE VIEW melrolia_journal_summary AS
SELECT b.RegBodyID AS JournalID, b.AccountID, h.RegHeadDate AS DMDate, a.CreditLimit
FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID LEFT JOIN tbl_mg_accmain a ON a.AccMainID = b.AccountID;
