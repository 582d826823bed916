-- Accounting: currencies, cost centres, fiscal years, the chart of accounts and the one
-- journal (RegHead / RegBody) that every form posts to and every report reads. The forms spell
-- these tables under many names; each such name is a view of the table here, its columns aliased.


ALTER TABLE app_sequences ADD COLUMN IF NOT EXISTS Prefix VARCHAR(100) NULL;

CREATE TABLE IF NOT EXISTS SchoolSettings (SettingID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE SchoolSettings
  ADD COLUMN IF NOT EXISTS SettingKey VARCHAR(120) NOT NULL UNIQUE,
  ADD COLUMN IF NOT EXISTS SettingValue TEXT NULL,
  ADD COLUMN IF NOT EXISTS SettingGroup VARCHAR(60) NULL,
  ADD COLUMN IF NOT EXISTS Description VARCHAR(500) NULL,
  ADD COLUMN IF NOT EXISTS IsSystem TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL;
-- The setup wizard and the stage scope keep the school level under this name, the settings page in SchoolSettings.
CREATE OR REPLACE VIEW sch_school_settings AS SELECT SettingKey, SettingValue, UpdatedBy FROM SchoolSettings;

-- ── Currencies and exchange rates ───────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS currency (CurrencyID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE currency
  ADD COLUMN IF NOT EXISTS CurrencyCode VARCHAR(10) NOT NULL,
  ADD COLUMN IF NOT EXISTS CurrencyName VARCHAR(100) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS decimals INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Symbol VARCHAR(20) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS RateToBase DECIMAL(18,8) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsBase TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsOperationalEnabled TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS DisplayOrder INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(1) AS (IF(IsActive = 1, '1', '0')) VIRTUAL;
-- First setup names currency 1 as the base currency.
INSERT IGNORE INTO currency (CurrencyID, CurrencyCode, CurrencyName, Symbol, decimals, IsBase)
VALUES (1, 'IQD', 'دينار عراقي', 'د.ع', 0, 1);
CREATE OR REPLACE VIEW tblCurrency AS
    SELECT CurrencyID, CurrencyCode, CurrencyName, Symbol, decimals AS DecimalPlaces, RateToBase, IsBase, IsActive,
           IsOperationalEnabled, DisplayOrder, IsDeleted, UpdatedBy, UpdatedAt
    FROM currency;

CREATE TABLE IF NOT EXISTS acc_exchangerates (RateID BIGINT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE acc_exchangerates
  ADD COLUMN IF NOT EXISTS FromCurrencyID INT NOT NULL,
  ADD COLUMN IF NOT EXISTS ToCurrencyID INT NOT NULL,
  ADD COLUMN IF NOT EXISTS Rate DECIMAL(18,8) NOT NULL,
  ADD COLUMN IF NOT EXISTS RateDate DATE NOT NULL,
  ADD COLUMN IF NOT EXISTS ComputationType VARCHAR(20) NOT NULL DEFAULT 'SPOT',
  ADD COLUMN IF NOT EXISTS CurrencyEntitiesPairingKind VARCHAR(20) NOT NULL DEFAULT 'SPOT',
  ADD COLUMN IF NOT EXISTS RateSource VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP;

-- First setup reads the currencies under this name (an earlier file may have made a table of it).
DROP TABLE IF EXISTS Currencies;
CREATE OR REPLACE VIEW Currencies AS
    SELECT CurrencyID, CurrencyCode, CurrencyName, IsBase FROM currency;
CREATE OR REPLACE VIEW tbl_mg_currency AS
    SELECT CurrencyID, CurrencyCode, Symbol AS CurrencySymbol, CurrencyName FROM tblCurrency;
CREATE OR REPLACE VIEW acc_currency AS
    SELECT CurrencyID, CurrencyCode, CurrencyName, IsBase FROM tblCurrency;
CREATE OR REPLACE VIEW ac_currency AS
    SELECT CurrencyID, CurrencyCode, CurrencyName, IsBase, DecimalPlaces AS Decimals FROM tblCurrency;
CREATE OR REPLACE VIEW Currency_Details AS
    SELECT CurrencyID AS ID, CurrencyName AS Name, CurrencyCode AS Code FROM tblCurrency;
-- The base currency setting is the currency marked as base.
CREATE OR REPLACE VIEW tblSettings AS
    SELECT 'BaseCurrencyCode' AS SettingKey, CurrencyCode AS SettingValue FROM tblCurrency WHERE IsBase = 1
    UNION ALL SELECT SettingKey, SettingValue FROM SchoolSettings WHERE SettingKey <> 'BaseCurrencyCode';
CREATE OR REPLACE VIEW Public_Settings AS
    SELECT 'AccountsMainInfo' AS GroupName, 'BaseCurrencyId' AS `Key`, CurrencyCode AS Value FROM tblCurrency WHERE IsBase = 1;
CREATE OR REPLACE VIEW tenant_pref AS
    SELECT 1 AS id, (SELECT CurrencyCode FROM tblCurrency WHERE IsBase = 1 LIMIT 1) AS basemoney;

ALTER TABLE Cost_Centers
  ADD COLUMN IF NOT EXISTS Parent_Cost_Center_ID INT NULL,
  ADD COLUMN IF NOT EXISTS Notes TEXT NULL,
  ADD COLUMN IF NOT EXISTS CostCenterID INT AS (Cost_Center_ID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS CostCenterCode VARCHAR(50) AS (Cost_Center_Code) VIRTUAL,
  ADD COLUMN IF NOT EXISTS CostCenterName VARCHAR(200) AS (Cost_Center_Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Name VARCHAR(200) AS (Cost_Center_Name) VIRTUAL;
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
CREATE TABLE IF NOT EXISTS Helpers_Data (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Helpers_Data
  ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
CREATE TABLE IF NOT EXISTS Cost_Center_Payments (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Cost_Center_Payments
  ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
CREATE TABLE IF NOT EXISTS Cost_Center_Assets (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Cost_Center_Assets
  ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
CREATE TABLE IF NOT EXISTS Cost_Center_Receipts (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Cost_Center_Receipts
  ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
CREATE TABLE IF NOT EXISTS Cost_Center_Items (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Cost_Center_Items
  ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
CREATE TABLE IF NOT EXISTS Agents (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Agents
  ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
CREATE TABLE IF NOT EXISTS Support_Tickets (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Support_Tickets
  ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
ALTER TABLE System_Settings
  ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;
CREATE TABLE IF NOT EXISTS Petty_Cash_Boxes (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Petty_Cash_Boxes
  ADD COLUMN IF NOT EXISTS Cost_Center_ID INT NULL;

ALTER TABLE FiscalYear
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
CREATE TABLE IF NOT EXISTS tbl_mg_accmaincat (AccMainCatID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE tbl_mg_accmaincat
  ADD COLUMN IF NOT EXISTS CatIDNm VARCHAR(100) NOT NULL,
  ADD COLUMN IF NOT EXISTS ParentCatID INT NULL,
  ADD COLUMN IF NOT EXISTS CatLevel INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS CatCode INT NOT NULL DEFAULT 0;
INSERT IGNORE INTO tbl_mg_accmaincat (AccMainCatID, CatIDNm, CatLevel, CatCode) VALUES
    (1, 'دارایی‌ها', 0, 1), (2, 'بدهی‌ها و حقوق صاحبان سهام', 0, 2), (3, 'هزینه‌ها', 0, 3), (4, 'درآمدها', 0, 4);

CREATE TABLE IF NOT EXISTS accounts (AccountID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE accounts
  ADD COLUMN IF NOT EXISTS AccountCode VARCHAR(50) NOT NULL,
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
  ADD COLUMN IF NOT EXISTS AccID INT AS (AccountID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS AcctCode VARCHAR(50) AS (AccountCode) VIRTUAL,
  ADD COLUMN IF NOT EXISTS id INT AS (AccountID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS fixedCode VARCHAR(50) AS (AccountCode) VIRTUAL,
  ADD COLUMN IF NOT EXISTS AccountTitle VARCHAR(200) AS (AccountName) VIRTUAL,
  ADD COLUMN IF NOT EXISTS IsGroup TINYINT(1) AS (IsMainAccount) VIRTUAL,
  ADD COLUMN IF NOT EXISTS CurrencyID INT AS (DefaultCurrencyID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Level VARCHAR(10) AS (CAST(AccLevel AS CHAR)) VIRTUAL;
-- The account tree's own name for the chart (a view of accounts; first setup's schema may have
-- made an empty placeholder table of it, which the view replaces).
DROP TABLE IF EXISTS tbl_mg_accmain;
CREATE OR REPLACE VIEW tbl_mg_accmain AS
    SELECT AccountID AS AccMainID, AccountCode AS AccCode, AccLevel, AccountName, ParentAccountID, AccountType, DMType, AccountCatID, Notes, IsMainAccount, IsSystemAccount, IsActive, OpeningBalance, EnteredAt, CurrencyPolicy, DefaultCurrencyID, IsMonetary, AllowRevaluation, CreditLimit, Phone, Email, Address, ContactPerson, PriceLevel, PriceLevelID, PartnerPersonID, CreateUser, ModifyUser, CreatedAt, UpdatedAt, InsertDate, InsertTime, CloseCode, AccGroupID, StatusChangedAt, AccountStatus, MainOK, LedgerSubType, ChildCount, LowLedgerChildCount, HasPostings,
           AccID AS AccountID, AcctCode AS AccountCode, CurrencyID, Level
    FROM accounts;
-- Partners hang their share accounts under account 2328, an equity account at level 0; quick
-- accounts file their regulators and branches under 2060002 and 2050000. These parents stand
-- outside the tree the chart form numbers (parent 0), so its root codes still start at 1.
INSERT INTO accounts (AccountCode, AccLevel, AccountName, ParentAccountID, AccountType, DMType, AccountCatID, IsMainAccount, IsSystemAccount)
SELECT * FROM (SELECT '2328', 0, 'سهم سهامداران', 0 AS p, 'حقوق صاحبان سهام', 1, 2, 1 AS m, 1 AS s UNION ALL
               SELECT '2060002', 3, 'تنظیم کنندگان', 0, 'حساب‌های تفصیلی', 0, 1, 1, 1 UNION ALL
               SELECT '2050000', 3, 'شعبه‌ها', 0, 'حساب‌های تفصیلی', 1, 2, 1, 1) seed
WHERE NOT EXISTS (SELECT 1 FROM accounts);

CREATE TABLE IF NOT EXISTS tbl_mg_generalparams (ParamesInCode VARCHAR(100) NOT NULL PRIMARY KEY);
ALTER TABLE tbl_mg_generalparams
  ADD COLUMN IF NOT EXISTS ParamesInDesc VARCHAR(200) NULL;
CREATE TABLE IF NOT EXISTS tbl_mg_userpricelevels (PriceLevelID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE tbl_mg_userpricelevels
  ADD COLUMN IF NOT EXISTS PriceLevelNameLst VARCHAR(100) NULL;
CREATE TABLE IF NOT EXISTS tbl_mg_userpersons (PersonID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE tbl_mg_userpersons
  ADD COLUMN IF NOT EXISTS PersonNameLst VARCHAR(200) NULL;
CREATE OR REPLACE VIEW tbl_mg_users AS
    SELECT UserID, COALESCE(FullName, UserName) AS UserFName, '' AS UserLName FROM users;

-- One view per name the forms give the chart; each account column appears once so the forms can
-- write through them.
CREATE OR REPLACE VIEW acc_accounts AS
    SELECT AccountID, AccountCode, AccountName, AccountType,
           IsSystemAccount AS IsSystem, IsActive AS is_active, ParentAccountID AS ParentID
    FROM accounts;
CREATE OR REPLACE VIEW clsAccount AS
    SELECT AccountID, AccountCode, ParentAccountID AS ParentID, AccLevel, AccountName,
           AccountType, DMType, AccountCatID, CreateUser AS USER_ID, InsertDate AS INSERT_DATE,
           UpdatedAt AS UPDATE_DATE, InsertTime AS INSERT_TIME, Notes AS Note, CloseCode, AccGroupID AS ACC_GROUP_ID
    FROM accounts;
CREATE OR REPLACE VIEW tblhesabdaricheh AS
    SELECT AccountID, AccountCode, AccountName, ParentAccountID, AccLevel, AccountType,
           DMType, AccountCatID, Phone, Address, ContactPerson, Notes, AccountStatus,
           CreatedAt, UpdatedAt, StatusChangedAt, MainOK AS mainok
    FROM accounts;
-- Year-end closing knows revenue accounts as type P.
CREATE OR REPLACE VIEW account AS
    SELECT AccountID, AccountCode, AccountCode AS Code, AccountName, AccountName AS Name,
           AccountType, IF(AccountType = 'M', 'P', AccountType) AS Type, DMType AS DmType, AccLevel, IsActive, (1 - IsMainAccount) AS IsPostable,
           OpeningBalance, EnteredAt, AccountCatID, IF(IsMainAccount = 1, 'group', 'regular') AS MetaKey
    FROM accounts;
CREATE OR REPLACE VIEW tblAccount AS
    SELECT AccountID, AccountCode, AccountName, (1 - IsMainAccount) AS IsPostable
    FROM accounts;
CREATE OR REPLACE VIEW ac_account AS
    SELECT a.AccountID, a.AccountCode, a.AccountName,
           CASE a.AccountType WHEN 'E' THEN 'Expense' WHEN 'M' THEN 'Revenue' ELSE a.AccountType END AS Nature,
           a.IsMainAccount AS IsGroup, a.IsActive,
           (a.IsMainAccount = 0 AND (a.AccountName LIKE '%صندوق%' OR a.AccountName LIKE '%بانک%')) AS IsCashBox
    FROM accounts a;
CREATE OR REPLACE VIEW cash_accounts AS
    SELECT AccountID AS id, AccountName AS account_name FROM accounts
    WHERE IsMainAccount = 0 AND (AccountName LIKE '%صندوق%' OR AccountName LIKE '%بانک%'
          OR AccountName LIKE '%کوتاه مدت%' OR AccountName LIKE '%کوتاهمدت%');
CREATE OR REPLACE VIEW ac_accounts AS
    SELECT AccountID, ParentAccountID, AccLevel, AccountType, DMType, IsMainAccount AS IsMain,
           COALESCE(OpeningBalance, 0) AS Opening
    FROM accounts;
CREATE OR REPLACE VIEW baseentitiesvalues AS
    SELECT AccountID AS AccountEntID, AccountCode AS FieldValue, AccountName AS FieldDesc FROM accounts;
CREATE OR REPLACE VIEW Accounts_Main2 AS
    SELECT AccountID AS ID, AccountCode AS accMainCode, AccountName AS NameArab, AccountName AS Name,
           AccountType AS GroupCode, DMType AS DMSide, DefaultCurrencyID AS CurrencyID, ParentAccountID AS ParentId
    FROM accounts;
CREATE OR REPLACE VIEW accountingtafsilitable AS
    SELECT AccountID AS id, AccountCode AS code, AccountName AS name, AccountCatID AS catid,
           COALESCE(OpeningBalance, 0) AS creditor_value
    FROM accounts;
CREATE OR REPLACE VIEW categoriestable AS
    SELECT AccMainCatID AS catid, ParentCatID AS parentid, CatLevel AS level, CatCode AS code, CatIDNm AS name
    FROM tbl_mg_accmaincat;
CREATE OR REPLACE VIEW acc_categories AS
    SELECT AccMainCatID AS CatCode, CatIDNm AS CatName, ParentCatID AS CatParentCode FROM tbl_mg_accmaincat;
CREATE OR REPLACE VIEW tafsilfi AS
    SELECT AccountID AS CodeTafsil, AccountName AS DocTitle FROM accounts;
CREATE OR REPLACE VIEW acc_accblock AS
    SELECT AccountID AS AccBlockID, AccountCode AS Code, AccountName AS Name FROM accounts;
CREATE OR REPLACE VIEW acc_financeaccounts AS
    SELECT AccountID AS FinanceAccountsCode_PK, AccountCode AS FinanceAccountCode, AccountName AS FinanceAccountName,
           COALESCE(AccountCatID, 0) AS FinanceAccounts_CategoryCode_FK, CAST(NULL AS SIGNED) AS FinanceAccountTafsilyCode,
           '' AS FinanceAccountTafsilyTitle, DMType AS FinanceAccountNatureBC,
           DefaultCurrencyID AS FinanceAccountCurrencyID_FK, (1 - IsActive) AS FinanceAccountDeactivated
    FROM accounts;
CREATE OR REPLACE VIEW frgroep AS
    SELECT AccMainCatID AS Number, CASE AccMainCatID WHEN 1 THEN 'A' WHEN 2 THEN 'L' WHEN 3 THEN 'X' ELSE 'R' END AS GroupCode
    FROM tbl_mg_accmaincat;
CREATE OR REPLACE VIEW DAFTAR_KOGHETOFAHOL AS
    SELECT AccountCode AS ACCOUNT_CODE, AccountName AS ACCOUNT_NAME FROM accounts;

-- Rows elsewhere that name an account; an account they name is only deactivated, not deleted.
CREATE TABLE IF NOT EXISTS acc_posting_slots (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE acc_posting_slots
  ADD COLUMN IF NOT EXISTS AccountID INT NULL;
CREATE TABLE IF NOT EXISTS acc_fee_profile_lines (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE acc_fee_profile_lines
  ADD COLUMN IF NOT EXISTS AccountID INT NULL;
CREATE TABLE IF NOT EXISTS acc_fee_profile_cash_lines (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE acc_fee_profile_cash_lines
  ADD COLUMN IF NOT EXISTS AccountID INT NULL;
CREATE TABLE IF NOT EXISTS acc_printer_buttons (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE acc_printer_buttons
  ADD COLUMN IF NOT EXISTS AccountID INT NULL;
CREATE TABLE IF NOT EXISTS acc_product_cash_lines (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE acc_product_cash_lines
  ADD COLUMN IF NOT EXISTS ProfitAccountID INT NULL;
CREATE TABLE IF NOT EXISTS acc_device_cash_lines (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE acc_device_cash_lines
  ADD COLUMN IF NOT EXISTS ProfitAccountID INT NULL;
CREATE TABLE IF NOT EXISTS acc_cash_balances (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE acc_cash_balances
  ADD COLUMN IF NOT EXISTS AccountID INT NULL;
CREATE TABLE IF NOT EXISTS acc_treasury_drawers (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE acc_treasury_drawers
  ADD COLUMN IF NOT EXISTS AccountID INT NULL;
CREATE TABLE IF NOT EXISTS acc_treasury_totals (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE acc_treasury_totals
  ADD COLUMN IF NOT EXISTS TreasuryAccountID INT NULL;
CREATE TABLE IF NOT EXISTS Accounts_CostCenters (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Accounts_CostCenters
  ADD COLUMN IF NOT EXISTS AccountID INT NULL,
  ADD COLUMN IF NOT EXISTS DMType INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS State INT NOT NULL DEFAULT 1;

-- ── The journal ─────────────────────────────────────────────────────────────────────────────
-- An entry counts in the ledger once posted: a posted or confirmed status, or (written without a
-- status) a posted status id or posting time.
CREATE TABLE IF NOT EXISTS RegHead (RegHeadID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE RegHead
  ADD COLUMN IF NOT EXISTS RegHeadRef BIGINT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS RegHeadCode VARCHAR(50) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS RegHeadDate DATETIME NULL,
  ADD COLUMN IF NOT EXISTS RegHeadType INT NOT NULL DEFAULT 3,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS StatusID INT NULL,
  ADD COLUMN IF NOT EXISTS Notes TEXT NULL,
  ADD COLUMN IF NOT EXISTS CurrencyID INT NULL,
  ADD COLUMN IF NOT EXISTS BaseCurrencyID INT NULL,
  ADD COLUMN IF NOT EXISTS ExchangeRate DECIMAL(18,8) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS RateDate DATE NULL,
  ADD COLUMN IF NOT EXISTS RateType VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS RateSource VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS ExchangeRateID BIGINT NULL,
  ADD COLUMN IF NOT EXISTS CostCenterID INT NULL,
  ADD COLUMN IF NOT EXISTS UserID INT NULL,
  ADD COLUMN IF NOT EXISTS FiscalYearID INT NULL,
  ADD COLUMN IF NOT EXISTS SourceDocType VARCHAR(60) NULL,
  ADD COLUMN IF NOT EXISTS SourceDocID BIGINT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS ParentDocID INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS ReversedByRegHeadID INT NULL,
  ADD COLUMN IF NOT EXISTS ReversedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS Deactivated TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS RegHeadCentralized TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsSystem TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsAutomatic TINYINT(1) NULL,
  ADD COLUMN IF NOT EXISTS PostedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP,
  ADD COLUMN IF NOT EXISTS ID INT AS (RegHeadID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS DocType VARCHAR(60) AS (SourceDocType) VIRTUAL,
  ADD COLUMN IF NOT EXISTS EntryDate DATETIME AS (RegHeadDate) VIRTUAL,
  ADD COLUMN IF NOT EXISTS IsPosted TINYINT(1) AS (Status IN ('Posted', 'Confirmed', 'Final')
        OR (Status IS NULL AND (StatusID = 1 OR PostedAt IS NOT NULL))) VIRTUAL,
  ADD KEY IF NOT EXISTS (RegHeadDate),
  ADD KEY IF NOT EXISTS (SourceDocType, SourceDocID);

CREATE TABLE IF NOT EXISTS RegBody (RegBodyID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE RegBody
  ADD COLUMN IF NOT EXISTS RegHeadID INT NOT NULL,
  ADD COLUMN IF NOT EXISTS AccountID INT NOT NULL,
  ADD COLUMN IF NOT EXISTS Notes TEXT NULL,
  ADD COLUMN IF NOT EXISTS NoPaper VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS CurrencyID INT NULL,
  ADD COLUMN IF NOT EXISTS BaseCurrencyID INT NULL,
  ADD COLUMN IF NOT EXISTS ExchangeRate DECIMAL(18,8) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS DebitBC DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS CreditBC DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS DebitFC DECIMAL(18,4) NULL,
  ADD COLUMN IF NOT EXISTS CreditFC DECIMAL(18,4) NULL,
  ADD COLUMN IF NOT EXISTS KindCode VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS SourceModule VARCHAR(60) NULL,
  ADD COLUMN IF NOT EXISTS LineNo INT NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS CostCenterID INT NULL,
  ADD COLUMN IF NOT EXISTS ContraAccountID INT NULL,
  ADD COLUMN IF NOT EXISTS FiscalYearID INT NULL,
  ADD COLUMN IF NOT EXISTS IsVoided TINYINT(1) NOT NULL DEFAULT 0,
  ADD KEY IF NOT EXISTS (RegHeadID),
  ADD KEY IF NOT EXISTS (AccountID);
-- A line carries its entry's fiscal year, whatever form wrote it.
CREATE OR REPLACE TRIGGER RegBody_FiscalYear BEFORE INSERT ON RegBody FOR EACH ROW
    SET NEW.FiscalYearID = COALESCE(NEW.FiscalYearID, (SELECT FiscalYearID FROM RegHead WHERE RegHeadID = NEW.RegHeadID));
-- An entry written without a status (opening, year-end) is posted: its status says so.
CREATE OR REPLACE TRIGGER RegHead_Status BEFORE INSERT ON RegHead FOR EACH ROW
    SET NEW.Status = COALESCE(NEW.Status, IF(NEW.StatusID = 1 OR NEW.PostedAt IS NOT NULL, 'Posted', NULL));
-- An account's HasPostings follows its journal lines (the chart's guards read it).
CREATE OR REPLACE TRIGGER RegBody_HasPostings AFTER INSERT ON RegBody FOR EACH ROW
    UPDATE accounts SET HasPostings = 1 WHERE AccountID = NEW.AccountID;
CREATE OR REPLACE TRIGGER RegBody_HasPostingsGone AFTER DELETE ON RegBody FOR EACH ROW
    UPDATE accounts SET HasPostings = EXISTS (SELECT 1 FROM RegBody WHERE AccountID = OLD.AccountID)
    WHERE AccountID = OLD.AccountID;
-- A year's closing entry marks the year as the closing list reads it, until the entry is deleted.
CREATE OR REPLACE TRIGGER RegHead_ClosingMark AFTER INSERT ON RegHead FOR EACH ROW
    INSERT IGNORE INTO app_sequences (sequence_name, Prefix)
    SELECT CONCAT('fiscalyear.closed.by.periodclose.', NEW.FiscalYearID), CONCAT('fiscalyear.closed.by.periodclose.', NEW.FiscalYearID)
    FROM DUAL WHERE NEW.SourceDocType = 'FISCAL_YEAR_CLOSING';
CREATE OR REPLACE TRIGGER RegHead_ClosingUnmark AFTER DELETE ON RegHead FOR EACH ROW
    DELETE FROM app_sequences
    WHERE OLD.SourceDocType = 'FISCAL_YEAR_CLOSING' AND sequence_name = CONCAT('fiscalyear.closed.by.periodclose.', OLD.FiscalYearID);

-- A year has an opening entry once an opening document is posted in it.
CREATE OR REPLACE VIEW tblFiscalYear AS
    SELECT y.FiscalYearID, y.StartDate, y.EndDate, y.IsClosed,
           (y.HasOpeningEntry = 1 OR EXISTS (SELECT 1 FROM RegHead h WHERE h.FiscalYearID = y.FiscalYearID
               AND h.IsPosted = 1 AND h.SourceDocType IN ('ACCOUNT_OPENING', 'FISCAL_YEAR_OPENING'))) AS HasOpeningEntry
    FROM FiscalYear y;

CREATE OR REPLACE VIEW frepc AS
    SELECT AccountID AS AccountNumber, AccountCatID AS AccountGroup,
           CASE WHEN AccountName LIKE '%صندوق%' OR AccountName LIKE '%بانک%' THEN 4 ELSE 0 END AS AccountType1,
           COALESCE(OpeningBalance, 0) AS OpeningBalance,
           (SELECT COALESCE(SUM(b.DebitBC - b.CreditBC), 0) FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID
             WHERE b.AccountID = accounts.AccountID AND h.IsPosted = 1 AND b.IsVoided = 0) AS NisyaKod,
           (1 - IsActive) AS Deleted
    FROM accounts;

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
CREATE TABLE IF NOT EXISTS journal_line_party (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE journal_line_party
  ADD COLUMN IF NOT EXISTS AccountID INT NOT NULL,
  ADD COLUMN IF NOT EXISTS FiscalYearID INT NULL,
  ADD COLUMN IF NOT EXISTS AmountDr DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS AmountCr DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsVoided TINYINT(1) NOT NULL DEFAULT 0;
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
    SELECT RegBodyID AS LineID, RegHeadID AS DocID, AccountID,
           Notes AS LineDesc, CurrencyID AS CurrID, ExchangeRate AS ExRate, DebitBC AS DrAmount, CreditBC AS CrAmount, LineNo AS LineOrder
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
CREATE TABLE IF NOT EXISTS Accounts_BankPayments (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Accounts_BankPayments
  ADD COLUMN IF NOT EXISTS AccDoc01ID INT NULL,
  ADD COLUMN IF NOT EXISTS BranchId INT NULL,
  ADD COLUMN IF NOT EXISTS YearId INT NULL,
  ADD COLUMN IF NOT EXISTS DocTypeId INT NULL,
  ADD COLUMN IF NOT EXISTS Number VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS ResidType INT NULL,
  ADD COLUMN IF NOT EXISTS TempGroupID BIGINT NULL;
CREATE TABLE IF NOT EXISTS Accounts_BankTransaction (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Accounts_BankTransaction
  ADD COLUMN IF NOT EXISTS Name VARCHAR(100) NULL;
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
-- The equity accounts' lines, on equity's own side: what raises equity (a credit) comes first,
-- so DEBIT - CREDIT is the equity balance the statement of changes adds the period's result to.
CREATE OR REPLACE VIEW DAFTAR_MOEN AS
    SELECT b.RegBodyID AS ID, b.RegHeadID AS KOL_ID, a.AccountCode AS ACCOUNT_CODE, b.CreditBC AS DEBIT, b.DebitBC AS CREDIT,
           0 AS OPENING_BALANCE
    FROM RegBody b JOIN accounts a ON a.AccountID = b.AccountID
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
    SELECT a.AccountCode AS DebitAccountTafsilyCode, CAST(NULL AS SIGNED) AS DebitAccountTafsilyCode1,
           b.CurrencyID AS DebitAccountCurrencyID_FK, CAST(NULL AS CHAR(50)) AS CreditAccountTafsilyCode,
           CAST(NULL AS SIGNED) AS CreditAccountTafsilyCode1, b.CurrencyID AS CreditAccountCurrencyID_FK,
           b.DebitBC AS Amount, COALESCE(b.DebitFC, 0) AS AmountFC
    FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID JOIN accounts a ON a.AccountID = b.AccountID
    WHERE h.IsPosted = 1 AND b.DebitBC > 0
    UNION ALL
    SELECT NULL, NULL, b.CurrencyID, a.AccountCode, NULL, b.CurrencyID, b.CreditBC, COALESCE(b.CreditFC, 0)
    FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID JOIN accounts a ON a.AccountID = b.AccountID
    WHERE h.IsPosted = 1 AND b.CreditBC > 0;
CREATE OR REPLACE VIEW AccountingAccounts AS
    SELECT AccountID, AccountCode AS Code, IsMainAccount, IsActive, COALESCE(LedgerSubType, '') AS LedgerSubType
    FROM accounts;
CREATE OR REPLACE VIEW AccountingCostCenters AS
    SELECT Cost_Center_ID AS CenterID, Is_Active AS IsActive FROM Cost_Centers;
CREATE TABLE IF NOT EXISTS Settings_CashRegister (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Settings_CashRegister
  ADD COLUMN IF NOT EXISTS AccountCode VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1;

ALTER TABLE posting_account_rule_master
  ADD COLUMN IF NOT EXISTS ModuleCode VARCHAR(50) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS CategoryName VARCHAR(100) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS RuleName VARCHAR(200) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS DefaultAccountCode VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS DefaultCostCenterID INT NULL,
  ADD COLUMN IF NOT EXISTS OverrideCostCenterID INT NULL,
  ADD COLUMN IF NOT EXISTS Notes TEXT NULL,
  ADD COLUMN IF NOT EXISTS IsRequired TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS SortOrder INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS PostingAccountRuleID INT AS (PostingAccountRuleMasterID) VIRTUAL,
  ADD UNIQUE KEY IF NOT EXISTS (RuleKey);
CREATE OR REPLACE VIEW v_posting_account_rule_resolution AS
    SELECT r.PostingAccountRuleMasterID, r.RuleKey, r.ModuleCode, r.CategoryName, r.RuleName,
           r.DefaultAccountID, COALESCE(da.AccountCode, r.DefaultAccountCode) AS DefaultAccountCode, da.AccountName AS DefaultAccountTitle,
           r.DefaultCostCenterID, dc.Cost_Center_Code AS DefaultCostCenterCode, dc.Cost_Center_Name AS DefaultCostCenterName,
           r.OverrideAccountID, oa.AccountCode AS OverrideAccountCode, oa.AccountName AS OverrideAccountTitle,
           r.OverrideCostCenterID, oc.Cost_Center_Code AS OverrideCostCenterCode, oc.Cost_Center_Name AS OverrideCostCenterName,
           r.Notes, r.IsRequired, r.IsEnabled, r.SortOrder,
           COALESCE(r.OverrideAccountID, r.DefaultAccountID) AS ResolvedAccountID
    FROM posting_account_rule_master r
    LEFT JOIN accounts da ON da.AccountID = r.DefaultAccountID
    LEFT JOIN accounts oa ON oa.AccountID = r.OverrideAccountID
    LEFT JOIN Cost_Centers dc ON dc.Cost_Center_ID = r.DefaultCostCenterID
    LEFT JOIN Cost_Centers oc ON oc.Cost_Center_ID = r.OverrideCostCenterID;
-- The rule an account is resolved by: the override when set, else the default.
CREATE OR REPLACE VIEW postingrules AS
    SELECT RuleKey AS ruleKey, COALESCE(OverrideAccountID, DefaultAccountID) AS accountId, DefaultAccountCode AS accountFixedCode
    FROM posting_account_rule_master WHERE IsEnabled = 1;
CREATE OR REPLACE VIEW ledger_rules AS
    SELECT RuleKey, COALESCE(OverrideAccountID, DefaultAccountID) AS AccountID
    FROM posting_account_rule_master WHERE IsEnabled = 1;
CREATE OR REPLACE VIEW SGT_Algorithms AS
    SELECT PostingAccountRuleMasterID AS AlgorithmID, RuleKey AS AlgorithmKey,
           COALESCE(OverrideAccountID, DefaultAccountID) AS ACID
    FROM posting_account_rule_master WHERE IsEnabled = 1;
CREATE OR REPLACE VIEW tblsanadhesabdari AS
    SELECT PostingAccountRuleMasterID AS ID, RuleKey AS SanadType,
           CAST(COALESCE(OverrideAccountID, DefaultAccountID) AS CHAR) AS TamarkodSanad, 1 - IsEnabled AS IsSanadInvalid
    FROM posting_account_rule_master;
CREATE OR REPLACE VIEW acc_posting_rule_lines AS
    SELECT PostingAccountRuleMasterID AS ID, DefaultAccountID AS AccountID, OverrideAccountID AS OppAccountID
    FROM posting_account_rule_master;

-- ── Partners and year-end appropriation ─────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS clsPartner (PartnerID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE clsPartner
  ADD COLUMN IF NOT EXISTS PartnerCode VARCHAR(20) NOT NULL,
  ADD COLUMN IF NOT EXISTS PartnerName VARCHAR(200) NOT NULL,
  ADD COLUMN IF NOT EXISTS SharePercent DECIMAL(9,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS AccountID INT NULL,
  ADD COLUMN IF NOT EXISTS NationalID VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS Phone VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS Notes TEXT NULL,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1;
CREATE OR REPLACE VIEW partners AS
    SELECT PartnerID, PartnerName AS Name, SharePercent AS Share, AccountID FROM clsPartner WHERE IsActive = 1;
CREATE TABLE IF NOT EXISTS fiscal_year_profit_appropriations (AppropriationID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE fiscal_year_profit_appropriations
  ADD COLUMN IF NOT EXISTS FiscalYearID INT NOT NULL,
  ADD COLUMN IF NOT EXISTS NetProfitBeforeTax DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS TaxRate DECIMAL(9,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS TaxAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS NetProfitAfterTax DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS LegalReserveRate DECIMAL(9,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS LegalReserveAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS DistributableProfit DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS DistributedAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS RetainedEarningsAfter DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS RetainedAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS TaxEntryID INT NULL,
  ADD COLUMN IF NOT EXISTS ClosingEntryID INT NULL,
  ADD COLUMN IF NOT EXISTS ReserveEntryID INT NULL,
  ADD COLUMN IF NOT EXISTS DistributionEntryID INT NULL,
  ADD COLUMN IF NOT EXISTS OpeningEntryID INT NULL,
  ADD COLUMN IF NOT EXISTS Notes TEXT NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP;
CREATE TABLE IF NOT EXISTS fiscal_year_profit_distribution_lines (LineID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE fiscal_year_profit_distribution_lines
  ADD COLUMN IF NOT EXISTS AppropriationID INT NOT NULL,
  ADD COLUMN IF NOT EXISTS FiscalYearID INT NULL,
  ADD COLUMN IF NOT EXISTS PartnerID INT NULL,
  ADD COLUMN IF NOT EXISTS PartnerName VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS SharePercent DECIMAL(9,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS DistributionAccountID INT NULL;
CREATE TABLE IF NOT EXISTS opening_entry_lines (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE opening_entry_lines
  ADD COLUMN IF NOT EXISTS FiscalYearID INT NULL,
  ADD COLUMN IF NOT EXISTS BaseKey INT NULL,
  ADD COLUMN IF NOT EXISTS Debit DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Credit DECIMAL(18,4) NOT NULL DEFAULT 0;
CREATE TABLE IF NOT EXISTS closed_periods (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE closed_periods
  ADD COLUMN IF NOT EXISTS StartDate DATE NULL,
  ADD COLUMN IF NOT EXISTS EndDate DATE NULL;
CREATE TABLE IF NOT EXISTS invoicepaymentsplits (ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE invoicepaymentsplits
  ADD COLUMN IF NOT EXISTS CashNumber INT NULL,
  ADD COLUMN IF NOT EXISTS Debit DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Credit DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS ModDate DATETIME NULL;
CREATE TABLE IF NOT EXISTS hcash (Number INT PRIMARY KEY);
ALTER TABLE hcash
  ADD COLUMN IF NOT EXISTS Repc INT NULL;

-- ── Statement notes ─────────────────────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS statement_notes (NoteKey VARCHAR(60) NOT NULL PRIMARY KEY);
ALTER TABLE statement_notes
  ADD COLUMN IF NOT EXISTS Title VARCHAR(200) NOT NULL,
  ADD COLUMN IF NOT EXISTS Body TEXT NULL,
  ADD COLUMN IF NOT EXISTS SortOrder INT NOT NULL DEFAULT 500,
  ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL;

-- ── Quick accounts and quick entries ────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS tblhesabdariaccountstafsili (accaccountid INT PRIMARY KEY);
ALTER TABLE tblhesabdariaccountstafsili
  ADD COLUMN IF NOT EXISTS sarsary INT NULL;
CREATE OR REPLACE VIEW view_takrif_booksanad AS
    SELECT b.RegBodyID AS ID, b.AccountID AS TafsiliHesabID, IF(b.DebitBC > 0, 0, 1) AS DebitOrCredit,
           IF(b.DebitBC > 0, b.DebitBC, b.CreditBC) AS Amount, IF(h.IsPosted = 1, 0, 1) AS IsSanadDeleted,
           h.SourceDocType AS DocType
    FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID;
CREATE TABLE IF NOT EXISTS ac_quick_type (TypeID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE ac_quick_type
  ADD COLUMN IF NOT EXISTS Kind VARCHAR(20) NOT NULL,
  ADD COLUMN IF NOT EXISTS TypeCode VARCHAR(50) NOT NULL,
  ADD COLUMN IF NOT EXISTS NameAr VARCHAR(120) NOT NULL,
  ADD COLUMN IF NOT EXISTS AccountID INT NULL,
  ADD COLUMN IF NOT EXISTS Icon VARCHAR(16) NULL,
  ADD COLUMN IF NOT EXISTS SortOrder INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsSystem TINYINT(1) NOT NULL DEFAULT 0;

-- Quick import of other equipment and materials: the items, categories, units and item units it writes.
CREATE TABLE IF NOT EXISTS تجهیزات_دسته (id INT AUTO_INCREMENT PRIMARY KEY, نام VARCHAR(150) NOT NULL);
CREATE TABLE IF NOT EXISTS واحدها (id INT AUTO_INCREMENT PRIMARY KEY, نام_واحد VARCHAR(100) NOT NULL);
CREATE TABLE IF NOT EXISTS تجهیزات (id INT AUTO_INCREMENT PRIMARY KEY, نام VARCHAR(200) NOT NULL, دسته_id INT NULL);
CREATE TABLE IF NOT EXISTS تجهیزات_واحدها (
    شمارۀ_سریال_ BIGINT PRIMARY KEY,
    تجهیزات_id INT NOT NULL,
    واحدها_id INT NOT NULL,
    توضیحات VARCHAR(500) NULL,
    موجودی_اولیه DECIMAL(18,4) NOT NULL DEFAULT 0,
    حداقل_موجودی DECIMAL(18,4) NOT NULL DEFAULT 0
);

-- ── Cash and bank vouchers ──────────────────────────────────────────────────────────────────
CREATE TABLE IF NOT EXISTS shomarehhesabdari (ShCode INT PRIMARY KEY);
ALTER TABLE shomarehhesabdari
  ADD COLUMN IF NOT EXISTS MonCode VARCHAR(50) NOT NULL,
  ADD COLUMN IF NOT EXISTS MDate DATE NOT NULL,
  ADD COLUMN IF NOT EXISTS ShType INT NOT NULL,
  ADD COLUMN IF NOT EXISTS ISBASECURRENCY INT NULL,
  ADD COLUMN IF NOT EXISTS EXCHANGE DECIMAL(18,8) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS BaseCurrencyID INT NULL,
  ADD COLUMN IF NOT EXISTS DocType VARCHAR(40) NULL,
  ADD COLUMN IF NOT EXISTS ShNoCash INT NULL,
  ADD COLUMN IF NOT EXISTS CentercostID INT NULL,
  ADD COLUMN IF NOT EXISTS Narr TEXT NULL,
  ADD COLUMN IF NOT EXISTS EnterrorCode INT NULL,
  ADD COLUMN IF NOT EXISTS EntrySource VARCHAR(40) NULL,
  ADD COLUMN IF NOT EXISTS InputDate DATE NULL,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS NoPaper VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS FISCALYEARID INT NULL,
  ADD COLUMN IF NOT EXISTS YEARID INT NULL,
  ADD COLUMN IF NOT EXISTS Enterror INT NULL,
  ADD COLUMN IF NOT EXISTS EntryError VARCHAR(500) NULL,
  ADD COLUMN IF NOT EXISTS CancelReason VARCHAR(500) NULL,
  ADD COLUMN IF NOT EXISTS IsQuickVoucher TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS QuickTypeID INT NULL,
  ADD COLUMN IF NOT EXISTS ReviewStatus VARCHAR(40) NOT NULL DEFAULT 'می‌توان ثبت متمرکز کرد',
  ADD COLUMN IF NOT EXISTS ReviewedBy INT NULL,
  ADD COLUMN IF NOT EXISTS ReviewedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS ReviewNotes VARCHAR(500) NULL;
-- A reversed voucher can no longer be reviewed.
CREATE OR REPLACE TRIGGER shomarehhesabdari_Cancelled BEFORE UPDATE ON shomarehhesabdari FOR EACH ROW
    SET NEW.ReviewStatus = IF(NEW.Status = 'reversed', 'ابطال شده', NEW.ReviewStatus);
CREATE TABLE IF NOT EXISTS shomarehhesabdarilist (NoLine INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE shomarehhesabdarilist
  ADD COLUMN IF NOT EXISTS Shomareh INT NOT NULL,
  ADD COLUMN IF NOT EXISTS Bed DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Bes DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS VAHED INT NULL,
  ADD COLUMN IF NOT EXISTS BaseCurrencyID INT NULL,
  ADD COLUMN IF NOT EXISTS EXCHANGE DECIMAL(18,8) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS CodeTafzil INT NOT NULL,
  ADD COLUMN IF NOT EXISTS CentercostID INT NULL,
  ADD COLUMN IF NOT EXISTS Narr TEXT NULL,
  ADD KEY IF NOT EXISTS (Shomareh);
-- Voucher types: 1 payment, 2 receipt.
CREATE TABLE IF NOT EXISTS shomarehkol_1 (ShCode INT PRIMARY KEY);
ALTER TABLE shomarehkol_1
  ADD COLUMN IF NOT EXISTS ShName VARCHAR(100) NOT NULL;
INSERT IGNORE INTO shomarehkol_1 (ShCode, ShName) VALUES (1, 'پرداخت'), (2, 'دریافت');
-- The journal entry each voucher posted.
CREATE OR REPLACE VIEW smahhesabdari_recive AS
    SELECT RegHeadID AS SmahHesabdariTableID, SourceDocType AS ReciveName, SourceDocID AS ReciveID,
           CreatedAt AS takedate, RegHeadCode
    FROM RegHead;
CREATE OR REPLACE VIEW ac_voucher AS
    SELECT ShCode AS ShID, MonCode AS ShCode, MDate AS VoucherDate, ShType, QuickTypeID, ShNoCash AS CashBoxAccountID,
           CentercostID AS CenterID, Narr AS Notes, NoPaper, EnterrorCode AS CreatedBy, CancelReason,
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
           CAST(sh.MDate AS DATETIME) AS sh_date, sh.ShType AS sh_type, COALESCE(cb.AccountName, '') AS tedad_sh_type,
           'OperationsVoucher' AS menba, COALESCE(sh.ShNoCash, 0) AS tedad_menba, sh.ReviewStatus AS status,
           (SELECT SUM(l.Bed) FROM shomarehhesabdarilist l WHERE l.Shomareh = sh.ShCode) AS rec_bed,
           (SELECT SUM(l.Bes) FROM shomarehhesabdarilist l WHERE l.Shomareh = sh.ShCode) AS rec_bes,
           COALESCE(c.CurrencyID, 0) AS moein_id, COALESCE(c.CurrencyCode, '') AS moein_name, sh.EXCHANGE AS mablagh,
           COALESCE(sh.Narr, '') AS toz_comp_name, CAST(NULL AS SIGNED) AS people_id, COALESCE(sh.NoPaper, '') AS people_name,
           COALESCE(u.UserName, '') AS hs_title, CAST(NULL AS SIGNED) AS hs_no,
           CAST(NULL AS SIGNED) AS so_id, CAST(NULL AS CHAR(100)) AS so_name, CAST(NULL AS CHAR(100)) AS origin_vi_name,
           ru.UserName AS confirm_user_name, sh.ReviewedAt AS confirm_date, sh.ReviewNotes AS confirm_desc,
           IF(sh.Status = 'reversed', u.UserName, NULL) AS cancel_user_name, CAST(NULL AS DATETIME) AS cancel_date,
           sh.CancelReason AS cancel_reason,
           sh.ShNoCash AS cash_box_id, sh.CentercostID AS origin_vi_id, sh.CentercostID AS cr_sa_in, sh.EnterrorCode AS cr_user
    FROM shomarehhesabdari sh
    LEFT JOIN accounts cb ON cb.AccountID = sh.ShNoCash
    LEFT JOIN tblCurrency c ON c.CurrencyID = (SELECT MAX(l.VAHED) FROM shomarehhesabdarilist l WHERE l.Shomareh = sh.ShCode)
    LEFT JOIN users u ON u.UserID = sh.EnterrorCode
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
SET @s = CONCAT('CREATE OR REPLACE VIEW melrolia_schooldb.coa_new AS SELECT AccountID AS ID, IsMainAccount AS IsTotal, DMType AS AccountType, 1 AS AllowDebit, 1 AS AllowCredit, 1 AS CurrencyType, DefaultCurrencyID AS CurrencyID FROM `', @db, '`.accounts');
PREPARE q FROM @s; EXECUTE q; DEALLOCATE PREPARE q;
SET @s = CONCAT('CREATE OR REPLACE VIEW melrolia_schooldb.coa_local AS SELECT AccountID AS ID, CAST(COALESCE(ParentAccountID, AccountID) AS CHAR) AS level3 FROM `', @db, '`.accounts');
PREPARE q FROM @s; EXECUTE q; DEALLOCATE PREPARE q;
