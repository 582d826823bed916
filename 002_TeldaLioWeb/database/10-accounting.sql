-- Accounting (part 1): currencies, cost centres, fiscal years, the chart of accounts and the one
-- journal (RegHead / RegBody) that every form posts to and every report reads. The forms spell
-- these tables under many names; each such name is a view of the table here, its columns aliased.

-- ── The user columns the accounting forms read ──────────────────────────────────────────────
ALTER TABLE users ADD COLUMN IF NOT EXISTS UserName VARCHAR(100) NULL;
ALTER TABLE users ADD COLUMN IF NOT EXISTS FullName VARCHAR(200) NULL;
ALTER TABLE users ADD COLUMN IF NOT EXISTS CashBoxID INT NULL;
ALTER TABLE users ADD COLUMN IF NOT EXISTS DefaultCostCenterID INT NULL;

CREATE TABLE IF NOT EXISTS app_sequences (
    sequence_name VARCHAR(100) NOT NULL PRIMARY KEY,
    next_val BIGINT NOT NULL DEFAULT 1
);
-- columns of app_sequences for a table an earlier file creates
ALTER TABLE app_sequences
    ADD COLUMN IF NOT EXISTS next_val BIGINT NOT NULL DEFAULT 1;
ALTER TABLE app_sequences ADD COLUMN IF NOT EXISTS Prefix VARCHAR(100) NULL;

CREATE TABLE IF NOT EXISTS SchoolSettings (
    SettingKey VARCHAR(100) NOT NULL PRIMARY KEY,
    SettingValue TEXT NULL
);

-- ── Currencies and exchange rates ───────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS tblCurrency (
    CurrencyID INT AUTO_INCREMENT PRIMARY KEY,
    CurrencyCode VARCHAR(10) NOT NULL,
    CurrencyName VARCHAR(100) NOT NULL DEFAULT '',
    Symbol VARCHAR(20) NOT NULL DEFAULT '',
    DecimalPlaces INT NOT NULL DEFAULT 2,
    RateToBase DECIMAL(18,8) NOT NULL DEFAULT 1,
    IsBase TINYINT(1) NOT NULL DEFAULT 0,
    IsActive TINYINT(1) NOT NULL DEFAULT 1,
    IsOperationalEnabled TINYINT(1) NOT NULL DEFAULT 1,
    DisplayOrder INT NOT NULL DEFAULT 0,
    IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
    UpdatedBy INT NULL,
    UpdatedAt DATETIME NULL
);
-- First setup names currency 1 as the base currency.
INSERT IGNORE INTO tblCurrency (CurrencyID, CurrencyCode, CurrencyName, Symbol, DecimalPlaces, IsBase)
VALUES (1, 'IQD', 'دينار عراقي', 'د.ع', 2, 1);

CREATE TABLE IF NOT EXISTS acc_exchangerates (
    RateID BIGINT AUTO_INCREMENT PRIMARY KEY,
    FromCurrencyID INT NOT NULL,
    ToCurrencyID INT NOT NULL,
    Rate DECIMAL(18,8) NOT NULL,
    RateDate DATE NOT NULL,
    ComputationType VARCHAR(20) NOT NULL DEFAULT 'SPOT',
    CurrencyEntitiesPairingKind VARCHAR(20) NOT NULL DEFAULT 'SPOT',
    RateSource VARCHAR(100) NULL,
    CreatedBy INT NULL,
    CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE OR REPLACE VIEW tbl_mg_currency AS
    SELECT CurrencyID, CurrencyCode, Symbol AS CurrencySymbol, CurrencyName FROM tblCurrency;
CREATE OR REPLACE VIEW acc_currency AS
    SELECT CurrencyID, CurrencyCode, CurrencyName, IsBase FROM tblCurrency;
CREATE OR REPLACE VIEW ac_currency AS
    SELECT CurrencyID, CurrencyCode, CurrencyName, IsBase, DecimalPlaces AS Decimals FROM tblCurrency;
CREATE OR REPLACE VIEW Currency AS
    SELECT CurrencyID, CurrencyCode, CurrencyName, IF(IsActive = 1, '1', '0') AS Status, IsDeleted, DecimalPlaces AS decimals FROM tblCurrency;
-- First setup reads the currencies under this name.
DROP TABLE IF EXISTS Currencies;
CREATE OR REPLACE VIEW Currencies AS
    SELECT CurrencyID, CurrencyCode, CurrencyName, IsBase FROM tblCurrency;
CREATE OR REPLACE VIEW Currency_Details AS
    SELECT CurrencyID AS ID, CurrencyName AS Name, CurrencyCode AS Code FROM tblCurrency;
-- The base currency setting is the currency marked as base.
CREATE OR REPLACE VIEW tblSettings AS
    SELECT 'BaseCurrencyCode' AS SettingKey, CurrencyCode AS SettingValue FROM tblCurrency WHERE IsBase = 1
    UNION ALL SELECT SettingKey, SettingValue FROM SchoolSettings WHERE SettingKey <> 'BaseCurrencyCode';
CREATE OR REPLACE VIEW app_settings AS SELECT SettingKey, SettingValue FROM SchoolSettings;
CREATE OR REPLACE VIEW Public_Settings AS
    SELECT 'AccountsMainInfo' AS GroupName, 'BaseCurrencyId' AS `Key`, CurrencyCode AS Value FROM tblCurrency WHERE IsBase = 1;
CREATE OR REPLACE VIEW tenant_pref AS
    SELECT 1 AS id, (SELECT CurrencyCode FROM tblCurrency WHERE IsBase = 1 LIMIT 1) AS basemoney;

-- ── Cost centres ────────────────────────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS Cost_Centers (
    Cost_Center_ID INT AUTO_INCREMENT PRIMARY KEY,
    Cost_Center_Code VARCHAR(50) NOT NULL,
    Cost_Center_Name VARCHAR(200) NOT NULL,
    Parent_Cost_Center_ID INT NULL,
    Is_Active TINYINT(1) NOT NULL DEFAULT 1,
    Cost_Center_Type VARCHAR(30) NOT NULL DEFAULT 'Administrative',
    Notes TEXT NULL,
    ID INT AS (Cost_Center_ID) VIRTUAL,
    CostCenterID INT AS (Cost_Center_ID) VIRTUAL,
    Title VARCHAR(200) AS (Cost_Center_Name) VIRTUAL,
    CostCenterCode VARCHAR(50) AS (Cost_Center_Code) VIRTUAL,
    CostCenterName VARCHAR(200) AS (Cost_Center_Name) VIRTUAL
);
-- columns of Cost_Centers for a table an earlier file creates
ALTER TABLE Cost_Centers
    ADD COLUMN IF NOT EXISTS Cost_Center_Code VARCHAR(50) NOT NULL,
    ADD COLUMN IF NOT EXISTS Cost_Center_Name VARCHAR(200) NOT NULL,
    ADD COLUMN IF NOT EXISTS Parent_Cost_Center_ID INT NULL,
    ADD COLUMN IF NOT EXISTS Is_Active TINYINT(1) NOT NULL DEFAULT 1,
    ADD COLUMN IF NOT EXISTS Cost_Center_Type VARCHAR(30) NOT NULL DEFAULT 'Administrative',
    ADD COLUMN IF NOT EXISTS Notes TEXT NULL,
    ADD COLUMN IF NOT EXISTS ID INT AS (Cost_Center_ID) VIRTUAL,
    ADD COLUMN IF NOT EXISTS CostCenterID INT AS (Cost_Center_ID) VIRTUAL,
    ADD COLUMN IF NOT EXISTS Title VARCHAR(200) AS (Cost_Center_Name) VIRTUAL,
    ADD COLUMN IF NOT EXISTS CostCenterCode VARCHAR(50) AS (Cost_Center_Code) VIRTUAL,
    ADD COLUMN IF NOT EXISTS CostCenterName VARCHAR(200) AS (Cost_Center_Name) VIRTUAL;
CREATE OR REPLACE VIEW cost_center AS
    SELECT Cost_Center_ID AS CCID, Cost_Center_Code AS CCCode, Cost_Center_Name AS CCName,
           CAST(NULL AS CHAR(100)) AS BranchName, Is_Active AS IsActive, 0 AS SortOrder FROM Cost_Centers;
CREATE OR REPLACE VIEW tblCostCenters AS
    SELECT c.Cost_Center_ID AS ID, c.Is_Active AS IsActive,
           EXISTS (SELECT 1 FROM Cost_Centers k WHERE k.Parent_Cost_Center_ID = c.Cost_Center_ID) AS IsHeader,
           (c.Cost_Center_Type = 'Head') AS IsMainCenter
    FROM Cost_Centers c;
CREATE OR REPLACE VIEW ac_cost_center AS
    SELECT Cost_Center_ID AS CenterID, Cost_Center_Code AS CenterCode, Cost_Center_Name AS CenterName,
           Is_Active AS IsActive FROM Cost_Centers;
CREATE OR REPLACE VIEW centercost AS
    SELECT Cost_Center_ID AS ShCode, Cost_Center_Name AS ShName FROM Cost_Centers;
CREATE OR REPLACE VIEW CostCenter AS
    SELECT Cost_Center_ID AS ID, 1 - Is_Active AS IsDeleted,
           IF(EXISTS (SELECT 1 FROM Cost_Centers k WHERE k.Parent_Cost_Center_ID = c.Cost_Center_ID), 'گروه', '') AS TYPE
    FROM Cost_Centers c;
-- Rows elsewhere that name a cost centre; a centre they name is kept.
CREATE TABLE IF NOT EXISTS Helpers_Data (ID INT AUTO_INCREMENT PRIMARY KEY, Cost_Center_ID INT NULL);
CREATE TABLE IF NOT EXISTS Cost_Center_Payments (ID INT AUTO_INCREMENT PRIMARY KEY, Cost_Center_ID INT NULL);
CREATE TABLE IF NOT EXISTS Cost_Center_Assets (ID INT AUTO_INCREMENT PRIMARY KEY, Cost_Center_ID INT NULL);
CREATE TABLE IF NOT EXISTS Cost_Center_Receipts (ID INT AUTO_INCREMENT PRIMARY KEY, Cost_Center_ID INT NULL);
CREATE TABLE IF NOT EXISTS Agents (ID INT AUTO_INCREMENT PRIMARY KEY, Cost_Center_ID INT NULL);
CREATE TABLE IF NOT EXISTS Support_Tickets (ID INT AUTO_INCREMENT PRIMARY KEY, Cost_Center_ID INT NULL);
CREATE TABLE IF NOT EXISTS System_Settings (ID INT AUTO_INCREMENT PRIMARY KEY, Cost_Center_ID INT NULL);
-- columns of System_Settings for a table an earlier file creates
ALTER TABLE System_Settings
    ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
CREATE TABLE IF NOT EXISTS Petty_Cash_Boxes (ID INT AUTO_INCREMENT PRIMARY KEY, Cost_Center_ID INT NULL);
ALTER TABLE Agents ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
ALTER TABLE Support_Tickets ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
ALTER TABLE System_Settings ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;

-- ── Fiscal years ────────────────────────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS FiscalYear (
    FiscalYearID INT AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(100) NOT NULL,
    StartDate DATE NOT NULL,
    EndDate DATE NOT NULL,
    IsClosed TINYINT(1) NOT NULL DEFAULT 0,
    IsSoftClosed TINYINT(1) NOT NULL DEFAULT 0,
    IsReadOnly TINYINT(1) NOT NULL DEFAULT 0,
    HasOpeningEntry TINYINT(1) NOT NULL DEFAULT 0,
    PeriodType VARCHAR(20) NULL,
    ArchivedBackupFile VARCHAR(260) NULL,
    ClosedPostingReason VARCHAR(500) NULL
);
-- columns of FiscalYear for a table an earlier file creates
ALTER TABLE FiscalYear
    ADD COLUMN IF NOT EXISTS Name VARCHAR(100) NOT NULL,
    ADD COLUMN IF NOT EXISTS StartDate DATE NOT NULL,
    ADD COLUMN IF NOT EXISTS EndDate DATE NOT NULL,
    ADD COLUMN IF NOT EXISTS IsClosed TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS IsSoftClosed TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS IsReadOnly TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS HasOpeningEntry TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS PeriodType VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS ArchivedBackupFile VARCHAR(260) NULL,
    ADD COLUMN IF NOT EXISTS ClosedPostingReason VARCHAR(500) NULL;
CREATE OR REPLACE VIEW acc_fiscalyear AS
    SELECT FiscalYearID, Name AS FiscalYearName, StartDate AS FiscalYearDateFrom, EndDate AS FiscalYearDateTo, IsClosed
    FROM FiscalYear;
CREATE OR REPLACE VIEW fiscal_year AS
    SELECT FiscalYearID, Name AS FiscalYearName, StartDate, EndDate, IsReadOnly, IsClosed,
           (CURDATE() BETWEEN StartDate AND EndDate) AS IsCurrent, ArchivedBackupFile, ClosedPostingReason
    FROM FiscalYear;
CREATE OR REPLACE VIEW tblFiscalYear AS
    SELECT FiscalYearID, StartDate, EndDate, IsClosed, HasOpeningEntry FROM FiscalYear;
CREATE OR REPLACE VIEW Accounting_FiscalYear AS
    SELECT FiscalYearID, Name, StartDate, EndDate, IsClosed FROM FiscalYear;
CREATE OR REPLACE VIEW accounting_fiscalyear_status AS
    SELECT FiscalYearID, IsClosed FROM FiscalYear;
CREATE OR REPLACE VIEW mfyear AS
    SELECT FiscalYearID AS FISCALYEARID, IsClosed AS YearStatus FROM FiscalYear;
CREATE OR REPLACE VIEW treasury_sanad_fy_con AS
    SELECT FiscalYearID AS fy_id, IsClosed AS is_closed FROM FiscalYear;

-- ── Chart of accounts ───────────────────────────────────────────────────────────────────────
-- Root categories: 1 assets, 2 liabilities and equity, 3 expenses, 4 revenues.
CREATE TABLE IF NOT EXISTS tbl_mg_accmaincat (
    AccMainCatID INT AUTO_INCREMENT PRIMARY KEY,
    CatIDNm VARCHAR(100) NOT NULL,
    ParentCatID INT NULL,
    CatLevel INT NOT NULL DEFAULT 0,
    CatCode INT NOT NULL DEFAULT 0
);
INSERT IGNORE INTO tbl_mg_accmaincat (AccMainCatID, CatIDNm, CatLevel, CatCode) VALUES
    (1, 'دارایی‌ها', 0, 1), (2, 'بدهی‌ها و حقوق صاحبان سهام', 0, 2), (3, 'هزینه‌ها', 0, 3), (4, 'درآمدها', 0, 4);

CREATE TABLE IF NOT EXISTS tbl_mg_accmain (
    AccMainID INT AUTO_INCREMENT PRIMARY KEY,
    AccCode VARCHAR(50) NOT NULL,
    AccLevel INT NOT NULL DEFAULT 1,
    AccountName VARCHAR(200) NOT NULL,
    ParentAccountID INT NULL,
    AccountType VARCHAR(40) NOT NULL DEFAULT 'A',
    DMType INT NOT NULL DEFAULT 0,
    AccountCatID INT NULL,
    Notes TEXT NULL,
    IsMainAccount TINYINT(1) NOT NULL DEFAULT 0,
    IsSystemAccount TINYINT(1) NOT NULL DEFAULT 0,
    IsActive TINYINT(1) NOT NULL DEFAULT 1,
    OpeningBalance DECIMAL(18,4) NULL,
    EnteredAt DATETIME NULL,
    CurrencyPolicy VARCHAR(20) NOT NULL DEFAULT 'Free',
    DefaultCurrencyID INT NULL,
    IsMonetary TINYINT(1) NOT NULL DEFAULT 0,
    AllowRevaluation TINYINT(1) NOT NULL DEFAULT 0,
    CreditLimit DECIMAL(18,4) NULL,
    Phone VARCHAR(50) NULL,
    Email VARCHAR(100) NULL,
    Address VARCHAR(300) NULL,
    ContactPerson VARCHAR(100) NULL,
    PriceLevel VARCHAR(50) NULL,
    PriceLevelID INT NULL,
    PartnerPersonID INT NULL,
    CreateUser INT NULL,
    ModifyUser INT NULL,
    CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt DATETIME NULL,
    InsertDate DATE NULL,
    InsertTime TIME NULL,
    CloseCode INT NOT NULL DEFAULT 0,
    AccGroupID INT NOT NULL DEFAULT 1,
    StatusChangedAt DATETIME NULL,
    AccountStatus INT NOT NULL DEFAULT 0,
    MainOK TINYINT(1) NOT NULL DEFAULT 1,
    LedgerSubType VARCHAR(20) NULL,
    ChildCount INT NOT NULL DEFAULT 0,
    LowLedgerChildCount INT NOT NULL DEFAULT 0,
    HasPostings TINYINT(1) NOT NULL DEFAULT 0,
    AccountID INT AS (AccMainID) VIRTUAL,
    AccountCode VARCHAR(50) AS (AccCode) VIRTUAL,
    CurrencyID INT AS (DefaultCurrencyID) VIRTUAL,
    Level VARCHAR(10) AS (CAST(AccLevel AS CHAR)) VIRTUAL
);
-- columns of tbl_mg_accmain for a table an earlier file creates
ALTER TABLE tbl_mg_accmain
    ADD COLUMN IF NOT EXISTS AccCode VARCHAR(50) NOT NULL,
    ADD COLUMN IF NOT EXISTS AccLevel INT NOT NULL DEFAULT 1,
    ADD COLUMN IF NOT EXISTS AccountName VARCHAR(200) NOT NULL,
    ADD COLUMN IF NOT EXISTS ParentAccountID INT NULL,
    ADD COLUMN IF NOT EXISTS AccountType VARCHAR(40) NOT NULL DEFAULT 'A',
    ADD COLUMN IF NOT EXISTS DMType INT NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS AccountCatID INT NULL,
    ADD COLUMN IF NOT EXISTS Notes TEXT NULL,
    ADD COLUMN IF NOT EXISTS IsMainAccount TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS IsSystemAccount TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1,
    ADD COLUMN IF NOT EXISTS OpeningBalance DECIMAL(18,4) NULL,
    ADD COLUMN IF NOT EXISTS EnteredAt DATETIME NULL,
    ADD COLUMN IF NOT EXISTS CurrencyPolicy VARCHAR(20) NOT NULL DEFAULT 'Free',
    ADD COLUMN IF NOT EXISTS DefaultCurrencyID INT NULL,
    ADD COLUMN IF NOT EXISTS IsMonetary TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS AllowRevaluation TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS CreditLimit DECIMAL(18,4) NULL,
    ADD COLUMN IF NOT EXISTS Phone VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS Email VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS Address VARCHAR(300) NULL,
    ADD COLUMN IF NOT EXISTS ContactPerson VARCHAR(100) NULL,
    ADD COLUMN IF NOT EXISTS PriceLevel VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS PriceLevelID INT NULL,
    ADD COLUMN IF NOT EXISTS PartnerPersonID INT NULL,
    ADD COLUMN IF NOT EXISTS CreateUser INT NULL,
    ADD COLUMN IF NOT EXISTS ModifyUser INT NULL,
    ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL,
    ADD COLUMN IF NOT EXISTS InsertDate DATE NULL,
    ADD COLUMN IF NOT EXISTS InsertTime TIME NULL,
    ADD COLUMN IF NOT EXISTS CloseCode INT NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS AccGroupID INT NOT NULL DEFAULT 1,
    ADD COLUMN IF NOT EXISTS StatusChangedAt DATETIME NULL,
    ADD COLUMN IF NOT EXISTS AccountStatus INT NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS MainOK TINYINT(1) NOT NULL DEFAULT 1,
    ADD COLUMN IF NOT EXISTS LedgerSubType VARCHAR(20) NULL,
    ADD COLUMN IF NOT EXISTS ChildCount INT NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS LowLedgerChildCount INT NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS HasPostings TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS AccountID INT AS (AccMainID) VIRTUAL,
    ADD COLUMN IF NOT EXISTS AccountCode VARCHAR(50) AS (AccCode) VIRTUAL,
    ADD COLUMN IF NOT EXISTS CurrencyID INT AS (DefaultCurrencyID) VIRTUAL,
    ADD COLUMN IF NOT EXISTS Level VARCHAR(10) AS (CAST(AccLevel AS CHAR)) VIRTUAL;
-- Partners hang their share accounts under account 2328, an equity account at level 0.
-- Quick accounts file their regulators and branches under 2060002 and 2050000.
INSERT IGNORE INTO tbl_mg_accmain (AccMainID, AccCode, AccLevel, AccountName, AccountType, DMType, AccountCatID, IsMainAccount, IsSystemAccount)
VALUES (1, '2328', 0, 'سهم سهامداران', 'حقوق صاحبان سهام', 1, 2, 1, 1),
       (2, '2060002', 3, 'تنظیم کنندگان', 'حساب‌های تفصیلی', 0, 1, 1, 1),
       (3, '2050000', 3, 'شعبه‌ها', 'حساب‌های تفصیلی', 1, 2, 1, 1);

CREATE TABLE IF NOT EXISTS tbl_mg_generalparams (
    ParamesInCode VARCHAR(100) NOT NULL PRIMARY KEY,
    ParamesInDesc VARCHAR(200) NULL
);
CREATE TABLE IF NOT EXISTS tbl_mg_userpricelevels (PriceLevelID INT AUTO_INCREMENT PRIMARY KEY, PriceLevelNameLst VARCHAR(100) NULL);
CREATE TABLE IF NOT EXISTS tbl_mg_userpersons (PersonID INT AUTO_INCREMENT PRIMARY KEY, PersonNameLst VARCHAR(200) NULL);
CREATE OR REPLACE VIEW tbl_mg_users AS
    SELECT UserID, COALESCE(FullName, UserName) AS UserFName, '' AS UserLName FROM users;
CREATE OR REPLACE VIEW sys_user AS
    SELECT UserID, COALESCE(FullName, UserName) AS FullName, CashBoxID AS CashBoxAccountID FROM users;

-- One view per name the forms give the chart; each account column appears once so the forms can
-- write through them.
CREATE OR REPLACE VIEW acc_accounts AS
    SELECT AccMainID AS AccountID, AccCode AS AccountCode, AccountName, AccountType,
           IsSystemAccount AS IsSystem, IsActive AS is_active, ParentAccountID AS ParentID
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW clsAccount AS
    SELECT AccMainID AS AccountID, AccCode AS AccountCode, ParentAccountID AS ParentID, AccLevel, AccountName,
           AccountType, DMType, AccountCatID, CreateUser AS USER_ID, InsertDate AS INSERT_DATE,
           UpdatedAt AS UPDATE_DATE, InsertTime AS INSERT_TIME, Notes AS Note, CloseCode, AccGroupID AS ACC_GROUP_ID
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW tblhesabdaricheh AS
    SELECT AccMainID AS AccountID, AccCode AS AccountCode, AccountName, ParentAccountID, AccLevel, AccountType,
           DMType, AccountCatID, Phone, Address, ContactPerson, Notes, AccountStatus,
           CreatedAt, UpdatedAt, StatusChangedAt, MainOK AS mainok
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW accounts AS
    SELECT AccMainID AS AccountID, AccCode AS AccountCode, AccountName AS AccountTitle, ParentAccountID,
           IsMainAccount AS IsGroup, AccountType, IsActive
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW account AS
    SELECT AccMainID AS AccountID, AccCode AS AccountCode, AccCode AS Code, AccountName, AccountName AS Name,
           AccountType, AccountType AS Type, DMType AS DmType, IsActive, (1 - IsMainAccount) AS IsPostable,
           OpeningBalance, EnteredAt, AccountCatID, IF(IsMainAccount = 1, 'group', 'regular') AS MetaKey
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW ACC AS
    SELECT AccMainID AS AccountID, AccCode AS AccountCode, AccountName, (1 - IsMainAccount) AS IsLeaf,
           (1 - IsActive) AS IsInactive, ChildCount AS DLCount
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW tblAccount AS
    SELECT AccMainID AS AccountID, AccCode AS AccountCode, AccountName, (1 - IsMainAccount) AS IsPostable
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW ac_account AS
    SELECT a.AccMainID AS AccountID, a.AccCode AS AccountCode, a.AccountName, a.DMType AS Nature,
           a.IsMainAccount AS IsGroup, a.IsActive,
           (a.IsMainAccount = 0 AND (a.AccountName LIKE '%صندوق%' OR a.AccountName LIKE '%بانک%')) AS IsCashBox
    FROM tbl_mg_accmain a;
CREATE OR REPLACE VIEW cash_accounts AS
    SELECT AccMainID AS id, AccountName AS account_name FROM tbl_mg_accmain
    WHERE IsMainAccount = 0 AND (AccountName LIKE '%صندوق%' OR AccountName LIKE '%بانک%'
          OR AccountName LIKE '%کوتاه مدت%' OR AccountName LIKE '%کوتاهمدت%');
CREATE OR REPLACE VIEW ac_accounts AS
    SELECT AccMainID AS AccountID, ParentAccountID, AccLevel, AccountType, DMType, IsMainAccount AS IsMain,
           COALESCE(OpeningBalance, 0) AS Opening
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW baseentitiesvalues AS
    SELECT AccMainID AS AccountEntID, AccCode AS FieldValue, AccountName AS FieldDesc FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW Accounts_Main2 AS
    SELECT AccMainID AS ID, AccCode AS accMainCode, AccountName AS NameArab, AccountName AS Name,
           AccountType AS GroupCode, DMType AS DMSide, DefaultCurrencyID AS CurrencyID
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW accountingtafsilitable AS
    SELECT AccMainID AS id, AccCode AS code, AccountName AS name, AccountCatID AS catid,
           COALESCE(OpeningBalance, 0) AS creditor_value
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW categoriestable AS
    SELECT AccMainCatID AS catid, ParentCatID AS parentid, CatLevel AS level, CatCode AS code, CatIDNm AS name
    FROM tbl_mg_accmaincat;
CREATE OR REPLACE VIEW acc_categories AS
    SELECT AccMainCatID AS CatCode, CatIDNm AS CatName, ParentCatID AS CatParentCode FROM tbl_mg_accmaincat;
CREATE OR REPLACE VIEW tafsilfi AS
    SELECT AccMainID AS CodeTafsil, AccountName AS DocTitle FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW acc_accblock AS
    SELECT AccMainID AS AccBlockID, AccCode AS Code, AccountName AS Name FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW acc_financeaccounts AS
    SELECT AccMainID AS FinanceAccountsCode_PK, AccCode AS FinanceAccountCode, AccountName AS FinanceAccountName,
           COALESCE(AccountCatID, 0) AS FinanceAccounts_CategoryCode_FK, CAST(NULL AS SIGNED) AS FinanceAccountTafsilyCode,
           '' AS FinanceAccountTafsilyTitle, DMType AS FinanceAccountNatureBC,
           DefaultCurrencyID AS FinanceAccountCurrencyID_FK, (1 - IsActive) AS FinanceAccountDeactivated
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW frepc AS
    SELECT AccMainID AS AccountNumber, AccountCatID AS AccountGroup,
           CASE WHEN AccountName LIKE '%صندوق%' OR AccountName LIKE '%بانک%' THEN 4 ELSE 0 END AS AccountType1,
           COALESCE(OpeningBalance, 0) AS OpeningBalance, 0 AS NisyaKod, (1 - IsActive) AS Deleted
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW frgroep AS
    SELECT AccMainCatID AS Number, CASE AccMainCatID WHEN 1 THEN 'A' WHEN 2 THEN 'L' WHEN 3 THEN 'X' ELSE 'R' END AS GroupCode
    FROM tbl_mg_accmaincat;
CREATE OR REPLACE VIEW DAFTAR_KOGHETOFAHOL AS
    SELECT AccCode AS ACCOUNT_CODE, AccountName AS ACCOUNT_NAME FROM tbl_mg_accmain;

-- Rows elsewhere that name an account; an account they name is only deactivated, not deleted.
CREATE TABLE IF NOT EXISTS acc_posting_slots (ID INT AUTO_INCREMENT PRIMARY KEY, AccountID INT NULL);
CREATE TABLE IF NOT EXISTS acc_fee_profile_lines (ID INT AUTO_INCREMENT PRIMARY KEY, AccountID INT NULL);
CREATE TABLE IF NOT EXISTS acc_fee_profile_cash_lines (ID INT AUTO_INCREMENT PRIMARY KEY, AccountID INT NULL);
CREATE TABLE IF NOT EXISTS acc_printer_buttons (ID INT AUTO_INCREMENT PRIMARY KEY, AccountID INT NULL);
CREATE TABLE IF NOT EXISTS acc_product_cash_lines (ID INT AUTO_INCREMENT PRIMARY KEY, ProfitAccountID INT NULL);
CREATE TABLE IF NOT EXISTS acc_device_cash_lines (ID INT AUTO_INCREMENT PRIMARY KEY, ProfitAccountID INT NULL);
CREATE TABLE IF NOT EXISTS acc_cash_balances (ID INT AUTO_INCREMENT PRIMARY KEY, AccountID INT NULL);
CREATE TABLE IF NOT EXISTS acc_treasury_drawers (ID INT AUTO_INCREMENT PRIMARY KEY, AccountID INT NULL);
CREATE TABLE IF NOT EXISTS acc_treasury_totals (ID INT AUTO_INCREMENT PRIMARY KEY, TreasuryAccountID INT NULL);
CREATE TABLE IF NOT EXISTS Accounts_CostCenters (ID INT AUTO_INCREMENT PRIMARY KEY, AccountID INT NULL, DMType INT NOT NULL DEFAULT 0, State INT NOT NULL DEFAULT 1);

-- ── The journal ─────────────────────────────────────────────────────────────────────────────
-- An entry counts in the ledger once posted: a posted or confirmed status, or (written without a
-- status) a posted status id or posting time.
CREATE TABLE IF NOT EXISTS RegHead (
    RegHeadID INT AUTO_INCREMENT PRIMARY KEY,
    RegHeadRef BIGINT NOT NULL DEFAULT 0,
    RegHeadCode VARCHAR(50) NOT NULL DEFAULT '',
    RegHeadDate DATETIME NOT NULL,
    RegHeadType INT NOT NULL DEFAULT 3,
    Status VARCHAR(20) NULL,
    StatusID INT NULL,
    Notes TEXT NULL,
    CurrencyID INT NULL,
    BaseCurrencyID INT NULL,
    ExchangeRate DECIMAL(18,8) NOT NULL DEFAULT 1,
    RateDate DATE NULL,
    RateType VARCHAR(20) NULL,
    RateSource VARCHAR(100) NULL,
    ExchangeRateID BIGINT NULL,
    CostCenterID INT NULL,
    UserID INT NULL,
    FiscalYearID INT NULL,
    SourceDocType VARCHAR(60) NULL,
    SourceDocID BIGINT NOT NULL DEFAULT 0,
    ParentDocID INT NOT NULL DEFAULT 0,
    ReversedByRegHeadID INT NULL,
    ReversedAt DATETIME NULL,
    Deactivated TINYINT(1) NOT NULL DEFAULT 0,
    RegHeadCentralized TINYINT(1) NOT NULL DEFAULT 0,
    IsSystem TINYINT(1) NOT NULL DEFAULT 0,
    IsAutomatic TINYINT(1) NULL,
    PostedAt DATETIME NULL,
    CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
    ID INT AS (RegHeadID) VIRTUAL,
    DocType VARCHAR(60) AS (SourceDocType) VIRTUAL,
    EntryDate DATETIME AS (RegHeadDate) VIRTUAL,
    IsPosted TINYINT(1) AS (Status IN ('Posted', 'Confirmed', 'Final')
        OR (Status IS NULL AND (StatusID = 1 OR PostedAt IS NOT NULL))) VIRTUAL,
    KEY (RegHeadDate), KEY (SourceDocType, SourceDocID)
);

CREATE TABLE IF NOT EXISTS RegBody (
    RegBodyID INT AUTO_INCREMENT PRIMARY KEY,
    RegHeadID INT NOT NULL,
    AccountID INT NOT NULL,
    Notes TEXT NULL,
    NoPaper VARCHAR(100) NULL,
    CurrencyID INT NULL,
    BaseCurrencyID INT NULL,
    ExchangeRate DECIMAL(18,8) NOT NULL DEFAULT 1,
    DebitBC DECIMAL(18,4) NOT NULL DEFAULT 0,
    CreditBC DECIMAL(18,4) NOT NULL DEFAULT 0,
    DebitFC DECIMAL(18,4) NULL,
    CreditFC DECIMAL(18,4) NULL,
    KindCode VARCHAR(20) NULL,
    SourceModule VARCHAR(60) NULL,
    LineNo INT NOT NULL DEFAULT 1,
    CostCenterID INT NULL,
    ContraAccountID INT NULL,
    FiscalYearID INT NULL,
    IsVoided TINYINT(1) NOT NULL DEFAULT 0,
    LineAccountID INT AS (AccountID) VIRTUAL,
    KEY (RegHeadID), KEY (AccountID)
);
-- A line carries its entry's fiscal year, whatever form wrote it.
CREATE OR REPLACE TRIGGER RegBody_FiscalYear BEFORE INSERT ON RegBody FOR EACH ROW
    SET NEW.FiscalYearID = COALESCE(NEW.FiscalYearID, (SELECT FiscalYearID FROM RegHead WHERE RegHeadID = NEW.RegHeadID));

-- Journal-entry form.
CREATE OR REPLACE VIEW jour_reghead AS
    SELECT RegHeadID, RegHeadRef, RegHeadCode, RegHeadDate, RegHeadType, Status AS RegHeadStatus,
           Notes AS RegHeadDescription, UserID AS RegHeadUserID_FK, CostCenterID AS RegCostCenterID_FK,
           FiscalYearID, Deactivated, RegHeadCentralized, CurrencyID, BaseCurrencyID, ExchangeRate,
           RateType, RateSource, SourceDocType
    FROM RegHead;
CREATE OR REPLACE VIEW jour_regline AS
    SELECT RegBodyID AS RegLineID, RegHeadID, RegHeadID AS RegLineRegHeadID_FK, LineNo AS RowNo,
           AccountID AS RegLine_FinanceAccountsRelatedID_FK, DebitBC AS RegLineAmountTotalBC,
           CreditBC AS RegLineAmountDiscountBC, DebitFC, CreditFC, CurrencyID AS RegLineCurrencyID_FK,
           CostCenterID AS Acc_CostCenterID_FK, Notes AS Description, NoPaper, KindCode AS ExchangeRateKindCode
    FROM RegBody;

-- Opening balances.
CREATE OR REPLACE VIEW journal_entry AS
    SELECT RegHeadID AS EntryID, RegHeadRef AS EntryCode, RegHeadCode AS ReferenceNo, RegHeadDate AS EntryDate,
           Notes AS Description, BaseCurrencyID, SourceDocType AS SourceType, SourceDocID AS SourceID,
           UserID AS PostedByUserID, PostedAt, FiscalYearID
    FROM RegHead;
CREATE OR REPLACE VIEW journal_line_base AS
    SELECT RegBodyID AS LineID, RegHeadID AS EntryID, AccountID, CurrencyID, DebitBC AS AmountDebitBase,
           CreditBC AS AmountCreditBase, LineNo, ExchangeRate AS DeclaredRate, ContraAccountID, FiscalYearID, IsVoided
    FROM RegBody;
CREATE TABLE IF NOT EXISTS journal_line_party (
    ID INT AUTO_INCREMENT PRIMARY KEY,
    AccountID INT NOT NULL,
    FiscalYearID INT NULL,
    AmountDr DECIMAL(18,4) NOT NULL DEFAULT 0,
    AmountCr DECIMAL(18,4) NOT NULL DEFAULT 0,
    IsVoided TINYINT(1) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS opening_balance (
    FiscalYearID INT NOT NULL,
    AccountID INT NOT NULL,
    AmountDr DECIMAL(18,4) NOT NULL DEFAULT 0,
    AmountCr DECIMAL(18,4) NOT NULL DEFAULT 0,
    EnteredByUserID INT NULL,
    EnteredAt DATETIME NULL,
    PRIMARY KEY (FiscalYearID, AccountID)
);

-- Year-end closing.
CREATE OR REPLACE VIEW acc_accountdoc AS
    SELECT RegHeadID AS DocID, RegHeadRef AS RegRef, RegHeadCode AS DocCode, RegHeadDate AS RegDate,
           Notes AS DocDesc, CurrencyID AS CurrID, StatusID, UserID, CreatedAt AS CreateDate, FiscalYearID,
           SourceDocType AS DocType, ParentDocID, SourceDocID
    FROM RegHead;
CREATE OR REPLACE VIEW acc_accountdoclines AS
    SELECT RegBodyID AS LineID, RegHeadID AS DocID, AccountID AS AccID, LineAccountID AS AccountID,
           Notes AS LineDesc, ExchangeRate AS ExRate, DebitBC AS DrAmount, CreditBC AS CrAmount, LineNo AS LineOrder
    FROM RegBody;
CREATE OR REPLACE VIEW acc_accountdoclog AS
    SELECT RegHeadID AS DocID, IF(IsPosted = 1, 'P', 'D') AS DocStatus FROM RegHead;

-- Posted lines, as the trial balance, ledger, statements and guards read them.
CREATE OR REPLACE VIEW ac_documentsheader AS
    SELECT RegHeadID AS DocumentSerial, RegHeadDate AS DocumentDate, RegHeadDate AS EntryDate, FiscalYearID,
           SourceDocType AS DocType
    FROM RegHead;
CREATE OR REPLACE VIEW ac_documentsdetails AS
    SELECT b.RegBodyID AS DocumentDetailID, b.RegHeadID AS DocumentSerial, b.AccountID AS DestSnd,
           b.DebitBC AS DebitValue, b.CreditBC AS CreditValue, b.CostCenterID AS BranchLockValue,
           (h.IsPosted = 1 AND b.IsVoided = 0) AS Valid
    FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID;
CREATE OR REPLACE VIEW Accounts_AccDoc01 AS
    SELECT RegHeadID AS ID, 1 AS BranchId, COALESCE(FiscalYearID, 0) AS YearId, RegHeadDate AS DocDate,
           RegHeadDate AS EntryDate, FiscalYearID, RegHeadCode AS Number, RegHeadType AS DocTypeID,
           SourceDocType AS DocType, Notes AS Tozihat, SourceDocID AS ReferenceID, 1 AS IsConfirmed
    FROM RegHead WHERE IsPosted = 1;
CREATE OR REPLACE VIEW Accounts_AccDoc01Detail AS
    SELECT RegBodyID AS ID, RegHeadID AS AccDoc01ID, 1 AS BranchId, COALESCE(FiscalYearID, 0) AS YearId, AccountID,
           DebitBC AS Value, CreditBC AS ValueM, DebitBC - CreditBC AS Amount, CostCenterID AS CostCenterId,
           CurrencyID AS CurrencyId, COALESCE(DebitFC, 0) - COALESCE(CreditFC, 0) AS ForeignAmount
    FROM RegBody WHERE IsVoided = 0;
CREATE OR REPLACE VIEW Accounts_VoucherMaster AS
    SELECT DISTINCT RegHeadType AS Id, CAST(NULL AS CHAR(50)) AS ManualAccountingNumber FROM RegHead;
CREATE OR REPLACE VIEW Accounts_DocTypes AS
    SELECT DISTINCT RegHeadType AS ID, CAST(RegHeadType AS CHAR) AS Code, CAST(RegHeadType AS CHAR) AS Name FROM RegHead;
CREATE OR REPLACE VIEW Accounts_AccDocType AS
    SELECT DISTINCT RegHeadType AS ID, CAST(RegHeadType AS CHAR) AS Name FROM RegHead;
CREATE TABLE IF NOT EXISTS Accounts_BankPayments (
    ID INT AUTO_INCREMENT PRIMARY KEY, AccDoc01ID INT NULL, BranchId INT NULL, YearId INT NULL, DocTypeId INT NULL,
    Number VARCHAR(50) NULL, ResidType INT NULL, TempGroupID BIGINT NULL
);
CREATE TABLE IF NOT EXISTS Accounts_BankTransaction (ID INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(100) NULL);
CREATE OR REPLACE VIEW factortable AS
    SELECT RegHeadID AS invoiceid, RegHeadDate AS date, RegHeadDate AS EntryDate, FiscalYearID,
           SourceDocType AS DocType, IF(IsPosted = 1, 1, 0) AS invoicestatus
    FROM RegHead;
CREATE OR REPLACE VIEW factordatatable AS
    SELECT RegBodyID AS id, RegHeadID AS invoiceid, AccountID AS tafsilid, DebitBC AS creditor_value,
           CreditBC AS debtor_value, CAST(NULL AS DECIMAL(18,4)) AS amount, CAST(NULL AS DECIMAL(18,4)) AS value,
           CAST(NULL AS SIGNED) AS invoicetype
    FROM RegBody WHERE IsVoided = 0;
CREATE OR REPLACE VIEW DAFTAR_KOL AS
    SELECT RegHeadID AS ID, RegHeadDate AS DOC_DATE, RegHeadDate AS EntryDate, FiscalYearID, SourceDocType AS DocType
    FROM RegHead WHERE IsPosted = 1;
-- The equity accounts' lines.
CREATE OR REPLACE VIEW DAFTAR_MOEN AS
    SELECT b.RegBodyID AS ID, b.RegHeadID AS KOL_ID, a.AccCode AS ACCOUNT_CODE, b.DebitBC AS DEBIT, b.CreditBC AS CREDIT,
           0 AS OPENING_BALANCE
    FROM RegBody b JOIN tbl_mg_accmain a ON a.AccMainID = b.AccountID
    WHERE a.AccountType = 'Q' AND b.IsVoided = 0;
CREATE OR REPLACE VIEW dj AS
    SELECT b.RegBodyID AS ID, b.AccountID AS AccountNumber, b.DebitBC AS Debit, b.CreditBC AS Credit,
           h.RegHeadDate AS DMY, COALESCE(h.Notes, '') AS JournalDescription,
           COALESCE((SELECT u.UserName FROM users u WHERE u.UserID = h.UserID), '') AS ModUserID,
           (h.SourceDocType = 'FISCAL_YEAR_CLOSING') AS IsClosingEntry
    FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID
    WHERE h.IsPosted = 1 AND b.IsVoided = 0;
CREATE OR REPLACE VIEW tblHsbknDocumentHeader AS
    SELECT RegHeadID AS DocHeaderID, RegHeadDate AS EntryDate, FiscalYearID, SourceDocType AS DocType
    FROM RegHead WHERE IsPosted = 1;
CREATE OR REPLACE VIEW tblHsbknDocumentDetail AS
    SELECT RegBodyID AS DocDetailID, RegHeadID AS DocHeaderID, AccountID, DebitBC AS DebitAmount, CreditBC AS CreditAmount
    FROM RegBody WHERE IsVoided = 0;
CREATE OR REPLACE VIEW folTransact AS
    SELECT RegBodyID AS TransID, AccountID FROM RegBody;
CREATE OR REPLACE VIEW acc_document_lines AS
    SELECT RegBodyID AS ID, AccountID FROM RegBody;
CREATE OR REPLACE VIEW cash_transactions AS
    SELECT b.RegBodyID AS id, b.AccountID AS cash_account_id, b.DebitBC AS cash_in, b.CreditBC AS cash_out
    FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID
    WHERE h.IsPosted = 1 AND b.IsVoided = 0;
CREATE OR REPLACE VIEW acc_financeentrylines AS
    SELECT a.AccCode AS DebitAccountTafsilyCode, CAST(NULL AS SIGNED) AS DebitAccountTafsilyCode1,
           b.CurrencyID AS DebitAccountCurrencyID_FK, CAST(NULL AS CHAR(50)) AS CreditAccountTafsilyCode,
           CAST(NULL AS SIGNED) AS CreditAccountTafsilyCode1, b.CurrencyID AS CreditAccountCurrencyID_FK,
           b.DebitBC AS Amount, COALESCE(b.DebitFC, 0) AS AmountFC
    FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID JOIN tbl_mg_accmain a ON a.AccMainID = b.AccountID
    WHERE h.IsPosted = 1 AND b.DebitBC > 0
    UNION ALL
    SELECT NULL, NULL, b.CurrencyID, a.AccCode, NULL, b.CurrencyID, b.CreditBC, COALESCE(b.CreditFC, 0)
    FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID JOIN tbl_mg_accmain a ON a.AccMainID = b.AccountID
    WHERE h.IsPosted = 1 AND b.CreditBC > 0;
CREATE OR REPLACE VIEW AccountingAccounts AS
    SELECT AccMainID AS AccountID, AccCode AS Code, IsMainAccount, IsActive, COALESCE(LedgerSubType, '') AS LedgerSubType
    FROM tbl_mg_accmain;
CREATE OR REPLACE VIEW AccountingCostCenters AS
    SELECT Cost_Center_ID AS CenterID, Is_Active AS IsActive FROM Cost_Centers;
CREATE TABLE IF NOT EXISTS Settings_CashRegister (
    ID INT AUTO_INCREMENT PRIMARY KEY, AccountCode VARCHAR(50) NULL, IsActive TINYINT(1) NOT NULL DEFAULT 1
);

-- ── Posting rules ───────────────────────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS posting_account_rule_master (
    PostingAccountRuleMasterID INT AUTO_INCREMENT PRIMARY KEY,
    RuleKey VARCHAR(100) NOT NULL,
    ModuleCode VARCHAR(50) NOT NULL DEFAULT '',
    CategoryName VARCHAR(100) NOT NULL DEFAULT '',
    RuleName VARCHAR(200) NOT NULL DEFAULT '',
    DefaultAccountID INT NULL,
    DefaultAccountCode VARCHAR(50) NULL,
    DefaultCostCenterID INT NULL,
    OverrideAccountID INT NULL,
    OverrideCostCenterID INT NULL,
    Notes TEXT NULL,
    IsRequired TINYINT(1) NOT NULL DEFAULT 0,
    IsEnabled TINYINT(1) NOT NULL DEFAULT 1,
    SortOrder INT NOT NULL DEFAULT 0,
    UNIQUE KEY (RuleKey)
);
-- columns of posting_account_rule_master for a table an earlier file creates
ALTER TABLE posting_account_rule_master
    ADD COLUMN IF NOT EXISTS RuleKey VARCHAR(100) NOT NULL,
    ADD COLUMN IF NOT EXISTS ModuleCode VARCHAR(50) NOT NULL DEFAULT '',
    ADD COLUMN IF NOT EXISTS CategoryName VARCHAR(100) NOT NULL DEFAULT '',
    ADD COLUMN IF NOT EXISTS RuleName VARCHAR(200) NOT NULL DEFAULT '',
    ADD COLUMN IF NOT EXISTS DefaultAccountID INT NULL,
    ADD COLUMN IF NOT EXISTS DefaultAccountCode VARCHAR(50) NULL,
    ADD COLUMN IF NOT EXISTS DefaultCostCenterID INT NULL,
    ADD COLUMN IF NOT EXISTS OverrideAccountID INT NULL,
    ADD COLUMN IF NOT EXISTS OverrideCostCenterID INT NULL,
    ADD COLUMN IF NOT EXISTS Notes TEXT NULL,
    ADD COLUMN IF NOT EXISTS IsRequired TINYINT(1) NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS IsEnabled TINYINT(1) NOT NULL DEFAULT 1,
    ADD COLUMN IF NOT EXISTS SortOrder INT NOT NULL DEFAULT 0;
CREATE OR REPLACE VIEW v_posting_account_rule_resolution AS
    SELECT r.PostingAccountRuleMasterID, r.RuleKey, r.ModuleCode, r.CategoryName, r.RuleName,
           r.DefaultAccountID, COALESCE(da.AccCode, r.DefaultAccountCode) AS DefaultAccountCode, da.AccountName AS DefaultAccountTitle,
           r.DefaultCostCenterID, dc.Cost_Center_Code AS DefaultCostCenterCode, dc.Cost_Center_Name AS DefaultCostCenterName,
           r.OverrideAccountID, oa.AccCode AS OverrideAccountCode, oa.AccountName AS OverrideAccountTitle,
           r.OverrideCostCenterID, oc.Cost_Center_Code AS OverrideCostCenterCode, oc.Cost_Center_Name AS OverrideCostCenterName,
           r.Notes, r.IsRequired, r.IsEnabled, r.SortOrder,
           COALESCE(r.OverrideAccountID, r.DefaultAccountID) AS ResolvedAccountID
    FROM posting_account_rule_master r
    LEFT JOIN tbl_mg_accmain da ON da.AccMainID = r.DefaultAccountID
    LEFT JOIN tbl_mg_accmain oa ON oa.AccMainID = r.OverrideAccountID
    LEFT JOIN Cost_Centers dc ON dc.Cost_Center_ID = r.DefaultCostCenterID
    LEFT JOIN Cost_Centers oc ON oc.Cost_Center_ID = r.OverrideCostCenterID;
-- The rule an account is resolved by: the override when set, else the default.
CREATE OR REPLACE VIEW postingrules AS
    SELECT RuleKey AS ruleKey, COALESCE(OverrideAccountID, DefaultAccountID) AS accountId, DefaultAccountCode AS accountFixedCode
    FROM posting_account_rule_master WHERE IsEnabled = 1;
CREATE OR REPLACE VIEW ledger_rules AS
    SELECT RuleKey, COALESCE(OverrideAccountID, DefaultAccountID) AS AccountID
    FROM posting_account_rule_master WHERE IsEnabled = 1;
CREATE OR REPLACE VIEW tblsanadhesabdari AS
    SELECT PostingAccountRuleMasterID AS ID, RuleKey AS SanadType,
           CAST(COALESCE(OverrideAccountID, DefaultAccountID) AS CHAR) AS TamarkodSanad, 1 - IsEnabled AS IsSanadInvalid
    FROM posting_account_rule_master;
CREATE OR REPLACE VIEW acc_posting_rule_lines AS
    SELECT PostingAccountRuleMasterID AS ID, DefaultAccountID AS AccountID, OverrideAccountID AS OppAccountID
    FROM posting_account_rule_master;

-- ── Partners and year-end appropriation ─────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS clsPartner (
    PartnerID INT AUTO_INCREMENT PRIMARY KEY,
    PartnerCode VARCHAR(20) NOT NULL,
    PartnerName VARCHAR(200) NOT NULL,
    SharePercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    AccountID INT NULL,
    NationalID VARCHAR(50) NULL,
    Phone VARCHAR(50) NULL,
    Notes TEXT NULL,
    IsActive TINYINT(1) NOT NULL DEFAULT 1
);
CREATE OR REPLACE VIEW partners AS
    SELECT PartnerID, PartnerName AS Name, SharePercent AS Share, AccountID FROM clsPartner WHERE IsActive = 1;
CREATE TABLE IF NOT EXISTS fiscal_year_profit_appropriations (
    AppropriationID INT AUTO_INCREMENT PRIMARY KEY,
    FiscalYearID INT NOT NULL,
    NetProfitBeforeTax DECIMAL(18,4) NOT NULL DEFAULT 0,
    TaxRate DECIMAL(9,4) NOT NULL DEFAULT 0,
    TaxAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    NetProfitAfterTax DECIMAL(18,4) NOT NULL DEFAULT 0,
    LegalReserveRate DECIMAL(9,4) NOT NULL DEFAULT 0,
    LegalReserveAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    DistributableProfit DECIMAL(18,4) NOT NULL DEFAULT 0,
    DistributedAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    RetainedEarningsAfter DECIMAL(18,4) NOT NULL DEFAULT 0,
    RetainedAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    TaxEntryID INT NULL, ClosingEntryID INT NULL, ReserveEntryID INT NULL, DistributionEntryID INT NULL, OpeningEntryID INT NULL,
    Notes TEXT NULL,
    CreatedBy INT NULL,
    CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS fiscal_year_profit_distribution_lines (
    LineID INT AUTO_INCREMENT PRIMARY KEY,
    AppropriationID INT NOT NULL,
    FiscalYearID INT NULL,
    PartnerID INT NULL,
    PartnerName VARCHAR(200) NULL,
    SharePercent DECIMAL(9,4) NOT NULL DEFAULT 0,
    Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
    DistributionAccountID INT NULL
);
CREATE TABLE IF NOT EXISTS opening_entry_lines (
    ID INT AUTO_INCREMENT PRIMARY KEY, FiscalYearID INT NULL, BaseKey INT NULL,
    Debit DECIMAL(18,4) NOT NULL DEFAULT 0, Credit DECIMAL(18,4) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS closed_periods (ID INT AUTO_INCREMENT PRIMARY KEY, StartDate DATE NULL, EndDate DATE NULL);
CREATE TABLE IF NOT EXISTS invoicepaymentsplits (
    ID INT AUTO_INCREMENT PRIMARY KEY, CashNumber INT NULL, Debit DECIMAL(18,4) NOT NULL DEFAULT 0,
    Credit DECIMAL(18,4) NOT NULL DEFAULT 0, ModDate DATETIME NULL
);
CREATE TABLE IF NOT EXISTS hcash (Number INT PRIMARY KEY, Repc INT NULL);

-- ── Statement notes ─────────────────────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS statement_notes (
    NoteKey VARCHAR(60) NOT NULL PRIMARY KEY,
    Title VARCHAR(200) NOT NULL,
    Body TEXT NULL,
    SortOrder INT NOT NULL DEFAULT 500,
    UpdatedAt DATETIME NULL
);

-- ── Quick accounts and quick entries ────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS tblhesabdariaccountstafsili (accaccountid INT PRIMARY KEY, sarsary INT NULL);
CREATE OR REPLACE VIEW view_takrif_booksanad AS
    SELECT b.RegBodyID AS ID, b.AccountID AS TafsiliHesabID, IF(b.DebitBC > 0, 0, 1) AS DebitOrCredit,
           IF(b.DebitBC > 0, b.DebitBC, b.CreditBC) AS Amount, IF(h.IsPosted = 1, 0, 1) AS IsSanadDeleted,
           h.SourceDocType AS DocType
    FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID;
CREATE TABLE IF NOT EXISTS ac_quick_type (
    TypeID INT AUTO_INCREMENT PRIMARY KEY,
    Kind VARCHAR(20) NOT NULL,
    TypeCode VARCHAR(50) NOT NULL,
    NameAr VARCHAR(120) NOT NULL,
    AccountID INT NULL,
    Icon VARCHAR(16) NULL,
    SortOrder INT NOT NULL DEFAULT 0,
    IsActive TINYINT(1) NOT NULL DEFAULT 1,
    IsSystem TINYINT(1) NOT NULL DEFAULT 0
);

-- ── Cash and bank vouchers ──────────────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS shomarehhesabdari (
    ShCode INT PRIMARY KEY,
    MonCode VARCHAR(50) NOT NULL,
    MDate DATE NOT NULL,
    ShType INT NOT NULL,
    ISBASECURRENCY INT NULL,
    EXCHANGE DECIMAL(18,8) NOT NULL DEFAULT 1,
    BaseCurrencyID INT NULL,
    DocType VARCHAR(40) NULL,
    ShNoCash INT NULL,
    CentercostID INT NULL,
    Narr TEXT NULL,
    EnterrorCode INT NULL,
    EntrySource VARCHAR(40) NULL,
    InputDate DATE NULL,
    Status VARCHAR(20) NULL,
    NoPaper VARCHAR(100) NULL,
    FISCALYEARID INT NULL,
    YEARID INT NULL,
    Enterror INT NULL,
    EntryError VARCHAR(500) NULL,
    CancelReason VARCHAR(500) NULL,
    IsQuickVoucher TINYINT(1) NOT NULL DEFAULT 0,
    QuickTypeID INT NULL,
    ReviewStatus VARCHAR(40) NOT NULL DEFAULT 'می‌توان ثبت متمرکز کرد',
    ReviewedBy INT NULL,
    ReviewedAt DATETIME NULL,
    ReviewNotes VARCHAR(500) NULL
);
-- A reversed voucher can no longer be reviewed.
CREATE OR REPLACE TRIGGER shomarehhesabdari_Cancelled BEFORE UPDATE ON shomarehhesabdari FOR EACH ROW
    SET NEW.ReviewStatus = IF(NEW.Status = 'reversed', 'ابطال شده', NEW.ReviewStatus);
CREATE TABLE IF NOT EXISTS shomarehhesabdarilist (
    NoLine INT AUTO_INCREMENT PRIMARY KEY,
    Shomareh INT NOT NULL,
    Bed DECIMAL(18,4) NOT NULL DEFAULT 0,
    Bes DECIMAL(18,4) NOT NULL DEFAULT 0,
    VAHED INT NULL,
    BaseCurrencyID INT NULL,
    EXCHANGE DECIMAL(18,8) NOT NULL DEFAULT 1,
    CodeTafzil INT NOT NULL,
    CentercostID INT NULL,
    Narr TEXT NULL,
    KEY (Shomareh)
);
-- Voucher types: 1 payment, 2 receipt.
CREATE TABLE IF NOT EXISTS shomarehkol_1 (ShCode INT PRIMARY KEY, ShName VARCHAR(100) NOT NULL);
INSERT IGNORE INTO shomarehkol_1 (ShCode, ShName) VALUES (1, 'پرداخت'), (2, 'دریافت');
-- The journal entry each voucher posted.
CREATE OR REPLACE VIEW smahhesabdari_recive AS
    SELECT RegHeadID AS SmahHesabdariTableID, SourceDocType AS ReciveName, SourceDocID AS ReciveID,
           CreatedAt AS takedate, RegHeadCode
    FROM RegHead;
CREATE OR REPLACE VIEW ac_voucher AS
    SELECT ShCode AS ShID, MonCode AS ShCode, MDate AS VoucherDate, ShType, QuickTypeID, ShNoCash AS CashBoxAccountID,
           CentercostID AS CenterID, Narr AS Notes, NoPaper, Enterror AS CreatedBy, CancelReason,
           IF(Status = 'reversed', 'Cancelled', 'Posted') AS Status,
           (SELECT COALESCE(SUM(l.Bes), 0) FROM shomarehhesabdarilist l WHERE l.Shomareh = ShCode) AS Amount
    FROM shomarehhesabdari;
CREATE OR REPLACE VIEW Accountings_Sh AS
    SELECT ShCode AS ShID, Status, ShType, EntrySource AS Source, FISCALYEARID AS FiscalYearID FROM shomarehhesabdari;
-- Voucher review: the manual vouchers with their review state.
CREATE OR REPLACE VIEW treasury_sanad_head AS
    SELECT ShCode AS sh_id, ReviewStatus AS status, FISCALYEARID AS fy_id,
           'OperationsVoucher' AS menba, ReviewedBy AS confirm_uid, ReviewedAt AS confirm_date, ReviewNotes AS confirm_desc
    FROM shomarehhesabdari;
CREATE OR REPLACE VIEW v_voucher_review_all AS
    SELECT sh.ShCode AS sh_id, CAST(sh.ShCode AS SIGNED) AS sh_factor_number, sh.MonCode AS sh_factor_desc,
           CAST(sh.MDate AS DATETIME) AS sh_date, sh.ShType AS sh_type, COALESCE(k.ShName, '') AS tedad_sh_type,
           'OperationsVoucher' AS menba, COALESCE(sh.ShNoCash, 0) AS tedad_menba, sh.ReviewStatus AS status,
           (SELECT SUM(l.Bed) FROM shomarehhesabdarilist l WHERE l.Shomareh = sh.ShCode) AS rec_bed,
           (SELECT SUM(l.Bes) FROM shomarehhesabdarilist l WHERE l.Shomareh = sh.ShCode) AS rec_bes,
           COALESCE(sh.ISBASECURRENCY, 0) AS moein_id, COALESCE(c.CurrencyCode, '') AS moein_name, sh.EXCHANGE AS mablagh,
           COALESCE(sh.Narr, '') AS toz_comp_name, CAST(NULL AS SIGNED) AS people_id, COALESCE(sh.NoPaper, '') AS people_name,
           COALESCE(u.UserName, '') AS hs_title, CAST(NULL AS SIGNED) AS hs_no,
           CAST(NULL AS SIGNED) AS so_id, CAST(NULL AS CHAR(100)) AS so_name, CAST(NULL AS CHAR(100)) AS origin_vi_name,
           ru.UserName AS confirm_user_name, sh.ReviewedAt AS confirm_date, sh.ReviewNotes AS confirm_desc,
           IF(sh.Status = 'reversed', u.UserName, NULL) AS cancel_user_name, CAST(NULL AS DATETIME) AS cancel_date,
           sh.CancelReason AS cancel_reason,
           sh.ShNoCash AS cash_box_id, sh.CentercostID AS origin_vi_id, sh.CentercostID AS cr_sa_in, sh.Enterror AS cr_user
    FROM shomarehhesabdari sh
    LEFT JOIN shomarehkol_1 k ON k.ShCode = sh.ShType
    LEFT JOIN tblCurrency c ON c.CurrencyID = sh.ISBASECURRENCY
    LEFT JOIN users u ON u.UserID = sh.Enterror
    LEFT JOIN users ru ON ru.UserID = sh.ReviewedBy;

-- ── The same tables under other databases' names ────────────────────────────────────────────
-- Journal validation reads fiscal periods, rates and the chart through these three schemas.
CREATE DATABASE IF NOT EXISTS melrolia_coredb;
CREATE DATABASE IF NOT EXISTS melrolia_corepg;
CREATE DATABASE IF NOT EXISTS melrolia_schooldb;
SET @db = DATABASE();
SET @s = CONCAT('CREATE OR REPLACE VIEW melrolia_coredb.FiscalPeriods AS SELECT FiscalYearID AS ID, Name AS NAME, StartDate, EndDate, IsClosed AS Status, 0 AS IsDeleted FROM `', @db, '`.FiscalYear');
PREPARE q FROM @s; EXECUTE q; DEALLOCATE PREPARE q;
SET @s = CONCAT('CREATE OR REPLACE VIEW melrolia_corepg.Rate AS SELECT FromCurrencyID, ToCurrencyID, RateDate, Rate FROM `', @db, '`.acc_exchangerates WHERE ComputationType = ''SPOT''');
PREPARE q FROM @s; EXECUTE q; DEALLOCATE PREPARE q;
SET @s = CONCAT('CREATE OR REPLACE VIEW melrolia_schooldb.coa_new AS SELECT AccMainID AS ID, IsMainAccount AS IsTotal, DMType AS AccountType, 1 AS AllowDebit, 1 AS AllowCredit, 1 AS CurrencyType, DefaultCurrencyID AS CurrencyID FROM `', @db, '`.tbl_mg_accmain');
PREPARE q FROM @s; EXECUTE q; DEALLOCATE PREPARE q;
SET @s = CONCAT('CREATE OR REPLACE VIEW melrolia_schooldb.coa_local AS SELECT AccMainID AS ID, CAST(COALESCE(ParentAccountID, AccMainID) AS CHAR) AS level3 FROM `', @db, '`.tbl_mg_accmain');
PREPARE q FROM @s; EXECUTE q; DEALLOCATE PREPARE q;
