-- Settings and platform: client devices, print agents and print settings, branding, backup,
-- institution settings, money format.

CREATE TABLE IF NOT EXISTS client_devices (
  DeviceID INT AUTO_INCREMENT PRIMARY KEY,
  DeviceToken VARCHAR(64) NOT NULL UNIQUE,
  DeviceName VARCHAR(200) NULL,
  Status VARCHAR(20) NOT NULL DEFAULT 'Pending',
  UserAgent VARCHAR(400) NULL,
  LastIPAddress VARCHAR(64) NULL,
  IsServerConsole TINYINT(1) NOT NULL DEFAULT 0,
  FirstSeenAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  LastSeenAt DATETIME NULL,
  ApprovedAt DATETIME NULL,
  ApprovedBy INT NULL,
  BlockedAt DATETIME NULL,
  BlockedBy INT NULL,
  Notes VARCHAR(500) NULL
);

CREATE TABLE IF NOT EXISTS print_clients (
  ClientID INT AUTO_INCREMENT PRIMARY KEY,
  AgentKeyHash CHAR(64) NOT NULL UNIQUE,
  DisplayName VARCHAR(120) NULL,
  MachineName VARCHAR(120) NULL,
  WindowsUser VARCHAR(120) NULL,
  AgentVersion VARCHAR(30) NULL,
  DefaultPrinter VARCHAR(255) NULL,
  IsActive TINYINT(1) NOT NULL DEFAULT 1,
  FirstSeenAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  LastSeenAt DATETIME NULL,
  PrintersJson MEDIUMTEXT NULL
);

CREATE TABLE IF NOT EXISTS print_settings (
  PrintSettingID INT AUTO_INCREMENT PRIMARY KEY,
  UserKey INT NOT NULL DEFAULT 0,
  ClientKey INT NOT NULL DEFAULT 0,
  DocumentType VARCHAR(60) NOT NULL,
  PrinterName VARCHAR(255) NULL,
  PaperSize VARCHAR(40) NULL,
  Copies INT NOT NULL DEFAULT 1,
  Language VARCHAR(10) NOT NULL DEFAULT 'ar',
  TemplateName VARCHAR(60) NOT NULL DEFAULT 'default',
  ShowLogo TINYINT(1) NOT NULL DEFAULT 1,
  ShowSignatures TINYINT(1) NOT NULL DEFAULT 1,
  MarginTop DECIMAL(8,2) NOT NULL DEFAULT 10,
  MarginBottom DECIMAL(8,2) NOT NULL DEFAULT 10,
  MarginLeft DECIMAL(8,2) NOT NULL DEFAULT 10,
  MarginRight DECIMAL(8,2) NOT NULL DEFAULT 10,
  Orientation VARCHAR(20) NOT NULL DEFAULT 'Portrait',
  HeaderTemplate TEXT NULL,
  FooterTemplate TEXT NULL,
  TemplateVariant VARCHAR(60) NULL,
  AccentColor VARCHAR(20) NULL,
  ShowStamp TINYINT(1) NOT NULL DEFAULT 1,
  ShowAmountInWords TINYINT(1) NOT NULL DEFAULT 1,
  ShowPaymentType TINYINT(1) NOT NULL DEFAULT 1,
  TotalsMode VARCHAR(20) NOT NULL DEFAULT 'auto',
  TotalsFields VARCHAR(200) NOT NULL DEFAULT 'subtotal,discount,expenses,tax,net,paid,remaining',
  FooterNote VARCHAR(500) NULL,
  ColorMode VARCHAR(20) NULL,
  PrintMode VARCHAR(20) NULL,
  OptionsJson TEXT NULL,
  UpdatedAt DATETIME NULL,
  UNIQUE KEY UX_print_settings_level (UserKey, ClientKey, DocumentType)
);

CREATE TABLE IF NOT EXISTS print_custom_profiles (
  ProfileKey VARCHAR(60) PRIMARY KEY,
  BaseDocType VARCHAR(60) NOT NULL,
  NameAr VARCHAR(120) NOT NULL,
  IsActive TINYINT(1) NOT NULL DEFAULT 1,
  CreatedBy INT NULL,
  CreatedAt DATETIME NULL
);

CREATE TABLE IF NOT EXISTS settings_branding_file (
  k VARCHAR(60) PRIMARY KEY,
  bytes LONGBLOB NOT NULL,
  mime VARCHAR(100) NOT NULL,
  content_hash VARCHAR(64) NOT NULL,
  size_bytes INT NOT NULL,
  uploaded_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  updated_by_user_id INT NULL
);

-- Backup: retention counts (u6), the server version the dump tool is checked against (q_15), and
-- the account table whose rows a dump is checked for (n_51).
CREATE TABLE IF NOT EXISTS u6 (q8 VARCHAR(100) PRIMARY KEY, `Value` VARCHAR(100) NULL);
CREATE OR REPLACE VIEW q_15 AS SELECT VERSION() AS `Value`;
CREATE TABLE IF NOT EXISTS n_51 (_id_ INT AUTO_INCREMENT PRIMARY KEY, UserName VARCHAR(100) NOT NULL, mW VARCHAR(20) NOT NULL DEFAULT 'active');

ALTER TABLE CompanyInfo
  ADD COLUMN IF NOT EXISTS CompanyNameEn VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS Website VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS TaxNumber VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS FinanceOfficerName VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS DefaultAcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS DefaultFiscalYearID INT NULL,
  ADD COLUMN IF NOT EXISTS DefaultLanguage VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS PrintHeaderAr TEXT NULL,
  ADD COLUMN IF NOT EXISTS PrintHeaderEn TEXT NULL,
  ADD COLUMN IF NOT EXISTS PrintFooterAr TEXT NULL,
  ADD COLUMN IF NOT EXISTS PrintFooterEn TEXT NULL,
  ADD COLUMN IF NOT EXISTS Facebook VARCHAR(300) NULL,
  ADD COLUMN IF NOT EXISTS Instagram VARCHAR(300) NULL,
  ADD COLUMN IF NOT EXISTS Telegram VARCHAR(300) NULL,
  ADD COLUMN IF NOT EXISTS WhatsApp VARCHAR(300) NULL,
  ADD COLUMN IF NOT EXISTS TikTok VARCHAR(300) NULL,
  ADD COLUMN IF NOT EXISTS YouTube VARCHAR(300) NULL,
  ADD COLUMN IF NOT EXISTS FooterQrValue VARCHAR(500) NULL,
  ADD COLUMN IF NOT EXISTS CommercialRegistrationNumber VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS SchoolCustomLabel VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS LogoType VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS LogoFileName VARCHAR(260) NULL,
  ADD COLUMN IF NOT EXISTS LogoMimeType VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS LogoContent LONGBLOB NULL,
  ADD COLUMN IF NOT EXISTS LogoUrl VARCHAR(500) NULL;
-- The header logo's URL, that a logo upload mirrors here and the company info reads.
CREATE OR REPLACE VIEW settings_session AS SELECT CompanyID AS id, LogoUrl AS logo_url FROM CompanyInfo;


-- The institution profile: the company row that first setup and company-info write (no country is kept).
CREATE OR REPLACE VIEW CurrentProfileData AS
  SELECT CompanyID AS CurrentProfileID, CompanyName, CAST(NULL AS CHAR(100)) AS Country, BaseCurrencyName AS Currency,
         DefaultLanguage AS Language, InstitutionType, LogoType, AddressAr AS Address, Phone, Email, BaseCurrencyID
  FROM CompanyInfo;
-- The school's name as the installment reminders sign with it: the company name that first setup writes.
CREATE OR REPLACE VIEW school_SchoolInfo AS SELECT CompanyID AS SchoolInfoID, CompanyName AS SchoolName FROM CompanyInfo;
-- The type profile the profile's type matches: the type that setup or company-info wrote.
CREATE OR REPLACE VIEW InstitutionTypeProfiles AS SELECT DISTINCT InstitutionType AS ProfileKey, LogoType AS DefaultLogoType FROM CompanyInfo;
-- A user's cash box as the users list names it: the cash account (api/cashboxes) that the user's CashBoxID holds.
CREATE OR REPLACE VIEW cash_boxes AS SELECT id AS ID, account_name AS Title FROM cash_accounts;
-- The vouchers a user made (api/accounting/vouchers writes its user as EnterrorCode).
CREATE OR REPLACE VIEW vouchers AS SELECT ShCode AS ID, EnterrorCode AS CreatedBy FROM shomarehhesabdari;

-- Demo data marker.
CREATE TABLE IF NOT EXISTS sch_system_settings (
  SettingKey VARCHAR(120) PRIMARY KEY,
  SettingValue TEXT NULL,
  UpdatedBy INT NULL,
  UpdatedAt DATETIME NULL DEFAULT CURRENT_TIMESTAMP
);

-- Money display format: MoneyFormatService reads the currency view (10-accounting). Before lowering the
-- decimals it counts the stored amounts finer than the new decimals (tjoin gives 1 for such an amount):
-- fee installments and their payments, payroll lines and items, course packages, the salary scale.
DROP FUNCTION IF EXISTS tjoin;
CREATE FUNCTION tjoin(amount DECIMAL(38,10), decimals INT) RETURNS INT DETERMINISTIC RETURN amount <> TRUNCATE(amount, decimals);
CREATE OR REPLACE VIEW payments AS SELECT PaidAmount AS amount FROM FeeInstallments;
CREATE OR REPLACE VIEW fees AS SELECT PayableAmount AS amount FROM FeeInstallments;
CREATE OR REPLACE VIEW teacher_payroll AS SELECT NetSalary AS amount FROM PayrollRunLine;
CREATE OR REPLACE VIEW teacher_adjustments AS SELECT Amount AS amount FROM PayrollRunItem;
CREATE OR REPLACE VIEW package_payments AS SELECT PaidAmount AS amountPaid FROM LearningEnrollments;
CREATE OR REPLACE VIEW teacher_badge_history AS SELECT Nominal AS rateAtLevel FROM salary_scale;
-- No job records changes of amounts by an administrator.
CREATE TABLE IF NOT EXISTS admin_amount_changes (old_amount DECIMAL(18,4) NULL, new_amount DECIMAL(18,4) NULL);

-- The institution-profiles wizard reads each grade's Arabic name beside its code.
ALTER TABLE Grades ADD COLUMN IF NOT EXISTS GradeNameAr VARCHAR(120) AS (Name) VIRTUAL;

-- ── Demo data (DemoDataSeedService): the sample set's own tables, cleared through the DEMO- prefix ──
CREATE TABLE IF NOT EXISTS sch_fiscal_years (FiscalYearID INT AUTO_INCREMENT PRIMARY KEY, FiscalYearName VARCHAR(100) NOT NULL,
  StartDate DATE NOT NULL, EndDate DATE NOT NULL, IsClosed TINYINT(1) NOT NULL DEFAULT 0, IsCurrent TINYINT(1) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS sch_academic_years (AcademicYearID INT AUTO_INCREMENT PRIMARY KEY, AcademicYearName VARCHAR(100) NOT NULL,
  StartDate DATE NOT NULL, EndDate DATE NOT NULL, IsCurrent TINYINT(1) NOT NULL DEFAULT 0, CreatedBy INT NULL);
-- Its grades, classes and sections are the school's structure: the seed looks its twelve grades up by code
-- (G01-G12, the grade code the structure keeps) and writes its classes and sections through these views.
CREATE OR REPLACE VIEW sch_grades AS SELECT GradeID, GradeTypeKey AS GradeCode, Name AS GradeName, StageID FROM Grades;
CREATE OR REPLACE VIEW sch_classes AS
  SELECT ClassID, ClassCode, Name AS ClassName, GradeID, AcademicYearID, Status AS IsActive, CreatedBy, NULL AS SectionID, Capacity
  FROM Classes;
CREATE OR REPLACE VIEW sch_sections AS SELECT SectionID, SectionCode, Name AS SectionName, ClassID, CreatedBy FROM Sections;
CREATE TABLE IF NOT EXISTS sch_subjects (SubjectID INT AUTO_INCREMENT PRIMARY KEY, SubjectCode VARCHAR(20) NOT NULL UNIQUE,
  SubjectName VARCHAR(200) NOT NULL, IsActive TINYINT(1) NOT NULL DEFAULT 1, CreatedBy INT NULL);
CREATE TABLE IF NOT EXISTS sch_staff (StaffID INT AUTO_INCREMENT PRIMARY KEY, StaffCode VARCHAR(50) NOT NULL UNIQUE,
  FullName VARCHAR(200) NOT NULL, StaffType VARCHAR(40) NULL, Phone VARCHAR(30) NULL, Status VARCHAR(20) NULL,
  Specialization VARCHAR(120) NULL, JobTitle VARCHAR(120) NULL, AccountID INT NULL, CreatedBy INT NULL);
CREATE TABLE IF NOT EXISTS sch_students (StudentID INT AUTO_INCREMENT PRIMARY KEY, StudentCode VARCHAR(50) NOT NULL UNIQUE,
  FullName VARCHAR(200) NOT NULL, FullNameNormalized VARCHAR(200) NULL, BirthCertificateCodeNormalized VARCHAR(100) NULL,
  Gender VARCHAR(20) NULL, DateOfBirth DATE NULL, Address VARCHAR(300) NULL, AccountID INT NULL, CreatedBy INT NULL);
CREATE TABLE IF NOT EXISTS sch_guardians (GuardianID INT AUTO_INCREMENT PRIMARY KEY, GuardianCode VARCHAR(50) NOT NULL,
  GuardianName VARCHAR(200) NOT NULL, Phone VARCHAR(30) NULL, RelationType VARCHAR(30) NULL, Occupation VARCHAR(100) NULL,
  Address VARCHAR(300) NULL, StudentID INT NULL, CreatedBy INT NULL);
CREATE TABLE IF NOT EXISTS sch_student_academic (StudentID INT NOT NULL, AcademicYearID INT NOT NULL, ClassID INT NOT NULL,
  SectionID INT NULL, EnrollmentDate DATE NULL, CreatedBy INT NULL, PRIMARY KEY (StudentID, AcademicYearID));
CREATE TABLE IF NOT EXISTS sch_expense_items (FeeItemID INT AUTO_INCREMENT PRIMARY KEY, FeeItemCode VARCHAR(20) NOT NULL,
  FeeItemName VARCHAR(200) NOT NULL, IsActive TINYINT(1) NOT NULL DEFAULT 1, CreatedBy INT NULL);
CREATE OR REPLACE VIEW sch_currencies AS SELECT CurrencyID, IsBase FROM currencies;
-- The sample set's chart: IHNO code, IHLinkID parent, IHType account type, IHAdditionType debit/credit side.
CREATE TABLE IF NOT EXISTS sch_books (IHID INT AUTO_INCREMENT PRIMARY KEY, IHNO VARCHAR(50) NOT NULL, IHLevel INT NOT NULL DEFAULT 0,
  IHName VARCHAR(300) NOT NULL, IHLinkID INT NULL, IHType VARCHAR(40) NOT NULL DEFAULT '1', IHAdditionType INT NOT NULL DEFAULT 0,
  CatID INT NULL, Notes TEXT NULL, IsActive TINYINT(1) NOT NULL DEFAULT 1, DisableLayers TINYINT(1) NOT NULL DEFAULT 0,
  IsSystem TINYINT(1) NOT NULL DEFAULT 0, IsParty TINYINT(1) NOT NULL DEFAULT 0, NumberOfLayers INT NOT NULL DEFAULT 0,
  DepNo INT NOT NULL DEFAULT 0, CenterNo INT NOT NULL DEFAULT 0, IsLoanable TINYINT(1) NOT NULL DEFAULT 0);
-- The parents the seed opens student (1211) and staff (2311-2314) accounts under.
INSERT INTO sch_books (IHNO, IHLevel, IHName, IHType, IHAdditionType, IsSystem)
  SELECT v.c, 2, v.n, v.t, v.d, 1 FROM (SELECT '1211' c, 'Student receivables' n, '1' t, 0 d UNION ALL SELECT '2311', 'Teacher payables', '2', 1
    UNION ALL SELECT '2312', 'Administrative staff payables', '2', 1 UNION ALL SELECT '2313', 'Driver payables', '2', 1
    UNION ALL SELECT '2314', 'Other staff payables', '2', 1) v
  WHERE NOT EXISTS (SELECT 1 FROM sch_books b WHERE b.IHNO = v.c);
CREATE TABLE IF NOT EXISTS sch_contracts (ContractID INT AUTO_INCREMENT PRIMARY KEY, ContractCode VARCHAR(50) NOT NULL, StudentID INT NOT NULL,
  GradeID INT NULL, AcademicYearID INT NULL, CurrencyID INT NULL, TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  RevenuePolicyCode VARCHAR(30) NULL, ContractDate DATE NULL, Status VARCHAR(20) NULL, CreatedBy INT NULL);
CREATE TABLE IF NOT EXISTS sch_regs (RegID INT AUTO_INCREMENT PRIMARY KEY, RegNo BIGINT NULL, ReceiptNumber VARCHAR(50) NULL,
  ReferenceNo VARCHAR(50) NULL, RegType VARCHAR(30) NULL, RegDate DATE NULL, CenterID INT NULL, Narration VARCHAR(500) NULL,
  CurrencyID INT NULL, FiscalYearID INT NULL, ContractID INT NULL, CreatedBy INT NULL);
CREATE TABLE IF NOT EXISTS sch_entries (EntryID INT AUTO_INCREMENT PRIMARY KEY, RegID INT NOT NULL, IHID INT NOT NULL, CenterID INT NULL,
  Narration VARCHAR(500) NULL, CurrencyID INT NULL, Debit DECIMAL(18,4) NOT NULL DEFAULT 0, Credit DECIMAL(18,4) NOT NULL DEFAULT 0, EntryNo INT NULL);
CREATE TABLE IF NOT EXISTS sch_fee_installments (InstallmentID INT AUTO_INCREMENT PRIMARY KEY, ContractID INT NULL, StudentID INT NOT NULL,
  FeeItemID INT NULL, InstallmentTermNo INT NULL, DueDate DATE NULL, Amount DECIMAL(18,4) NOT NULL DEFAULT 0, Status VARCHAR(20) NULL, CreatedBy INT NULL);
CREATE TABLE IF NOT EXISTS sch_fee_contract_schedule (ScheduleID INT AUTO_INCREMENT PRIMARY KEY, ContractID INT NOT NULL,
  RevenueAccrualRegID INT NULL, RevenueReversalRegID INT NULL);
CREATE TABLE IF NOT EXISTS sch_receipt_installment_allocations (AllocationID INT AUTO_INCREMENT PRIMARY KEY, ReceiptRegID INT NOT NULL, FeeInstallmentID INT NOT NULL);
CREATE TABLE IF NOT EXISTS sch_receipt_invoice_installments (AllocationID INT AUTO_INCREMENT PRIMARY KEY, FeeInstallmentID INT NOT NULL);
CREATE TABLE IF NOT EXISTS sch_receipt_voucher_invoice_allocations (AllocationID INT AUTO_INCREMENT PRIMARY KEY, ReceiptRegID INT NOT NULL);
CREATE TABLE IF NOT EXISTS sch_receipt_voucher_allocations (AllocationID INT AUTO_INCREMENT PRIMARY KEY, ReceiptRegID INT NOT NULL, PartyAccountID INT NULL);
CREATE TABLE IF NOT EXISTS sch_payment_allocations (AllocationID INT AUTO_INCREMENT PRIMARY KEY, PaymentHeadID INT NOT NULL);
CREATE TABLE IF NOT EXISTS sch_reg_lines_fees (RegLineFeesID INT AUTO_INCREMENT PRIMARY KEY, RegID INT NOT NULL);
CREATE TABLE IF NOT EXISTS sch_reg_lines_parties (RegLinePartyID INT AUTO_INCREMENT PRIMARY KEY, RegLineFeesID INT NOT NULL);
CREATE TABLE IF NOT EXISTS sch_invoices (InvoiceID INT AUTO_INCREMENT PRIMARY KEY, ContractID INT NULL);
CREATE TABLE IF NOT EXISTS sch_invoice_lines (InvoiceLineID INT AUTO_INCREMENT PRIMARY KEY, InvoiceID INT NOT NULL);
CREATE TABLE IF NOT EXISTS sch_timetable_periods (PeriodID INT AUTO_INCREMENT PRIMARY KEY, StaffID INT NULL);
CREATE TABLE IF NOT EXISTS sch_audit_log (AuditID INT AUTO_INCREMENT PRIMARY KEY, UserID INT NULL, Details VARCHAR(500) NULL);

-- Institution settings: the operations that HasOperationsAsync counts before a type or level change
-- (invoice kinds 1 purchase, 2 sale; an invoice whose status is not 1 is deleted).
CREATE OR REPLACE VIEW SalesInvoices AS
    SELECT invoiceID AS InvoiceID, sts1_status <> 1 AS Deleted FROM invoice_credit_debit WHERE invoice_type = 2;
CREATE OR REPLACE VIEW PurchaseInvoices AS
    SELECT invoiceID AS InvoiceID, sts1_status <> 1 AS Deleted FROM invoice_credit_debit WHERE invoice_type = 1;
ALTER TABLE students ADD COLUMN IF NOT EXISTS Deleted TINYINT(1) AS (IsDeleted) VIRTUAL;

-- Notifications bell and summary: students' open installments (sch_student_installments, 30-students.sql),
-- new admission applications and pending balance transfers (no job of this program writes the last two yet).
CREATE TABLE IF NOT EXISTS sch_admissions (AdmissionID INT AUTO_INCREMENT PRIMARY KEY, Status VARCHAR(20) NOT NULL DEFAULT 'New');
CREATE TABLE IF NOT EXISTS sch_balance_transfers (TransferID INT AUTO_INCREMENT PRIMARY KEY, Status VARCHAR(20) NOT NULL DEFAULT 'Pending');

-- Regression tests: the registry of tests and their findings, and the test intakes (cohorts) of a year and grade.
CREATE TABLE IF NOT EXISTS regression_tests (TestID INT PRIMARY KEY, Name VARCHAR(200) NULL, Status VARCHAR(50) NULL,
  Passed TINYINT(1) NULL);
CREATE TABLE IF NOT EXISTS regression_test_cohorts (CandidateID INT AUTO_INCREMENT PRIMARY KEY, CohortID INT NULL,
  AcademicYearID INT NOT NULL, GradeID INT NOT NULL, CandidateCount INT NULL);
-- The run looks for the demo seed's people (sch_students) before seeding, and for an active grade,
-- class and section.
CREATE OR REPLACE VIEW persons AS SELECT StudentID AS id, FullName AS name FROM sch_students;
ALTER TABLE grades ADD COLUMN IF NOT EXISTS is_active TINYINT(1) AS (IsActive) VIRTUAL;
ALTER TABLE classes ADD COLUMN IF NOT EXISTS is_active TINYINT(1) AS (IsActive) VIRTUAL;
ALTER TABLE sections ADD COLUMN IF NOT EXISTS is_active TINYINT(1) AS (IsActive) VIRTUAL;
-- The regression tests' student listing reads the student code as the student number.
ALTER TABLE students ADD COLUMN IF NOT EXISTS StudentNumber VARCHAR(50) AS (student_code) VIRTUAL;

-- School profitability reports (SchoolProfitabilityService): the contracts, stages, fee items and
-- ledger under the names the reports read. A fee item's category is its fee type's number in the fee
-- item screen's list of types (0 for another type).
CREATE OR REPLACE VIEW sch_student_fee_contracts AS
  SELECT ContractID AS FeeContractID, StudentID, EnrollmentID, AcademicYearID,
         COALESCE(ContractDate, DATE(IssueDate), DATE(CreatedAt)) AS ContractDate,
         IF(IsDeleted = 0 AND Active = 1, 'Active', 'Cancelled') AS Status
  FROM FeeContracts;
CREATE OR REPLACE VIEW sch_stages AS SELECT StageID, COALESCE(StageName, Name) AS StageName FROM Stages;
CREATE OR REPLACE VIEW sch_fee_items AS
  SELECT FeeItemID, FeeName,
         FIELD(FeeType, 'شهریه', 'ثبت‌نام', 'کتاب', 'بارکی', 'تکمیل ظرفیت', 'باش مدرسه', 'جریمه غیبت', 'جریمه دیر آمد', 'سایر') AS CategoryCode
  FROM fin_fee_item;
ALTER TABLE sch_academic_years ADD COLUMN IF NOT EXISTS YearID INT AS (AcademicYearID) VIRTUAL;
CREATE OR REPLACE VIEW acc_vouchers AS
  SELECT RegHeadID AS VoucherID, RegHeadDate AS VoucherDate, COALESCE(SourceDocType, DocType) AS DocType,
         IF(IsPosted = 1, 'POSTED', 'DRAFT') AS Status, FiscalYearID
  FROM RegHead;
CREATE OR REPLACE VIEW acc_voucher_lines AS
  SELECT RegBodyID AS LineID, RegHeadID AS VoucherID, AccountID, DebitBC AS DebitAmount, CreditBC AS CreditAmount,
         CostCenterID
  FROM RegBody WHERE IsVoided = 0;
CREATE OR REPLACE VIEW acc_account_balances_monthly AS
  SELECT b.AccountID, DATE_FORMAT(h.RegHeadDate, '%Y-%m-01') AS PeriodMonth, h.FiscalYearID,
         CAST(DATE_FORMAT(h.RegHeadDate, '%Y-%m-01') AS DATE) AS EntryDate, h.DocType,
         SUM(b.DebitBC) AS DebitAmount, SUM(b.CreditBC) AS CreditAmount
  FROM RegBody b JOIN RegHead h ON h.RegHeadID = b.RegHeadID
  WHERE b.IsVoided = 0 AND h.IsPosted = 1
  GROUP BY b.AccountID, DATE_FORMAT(h.RegHeadDate, '%Y-%m-01'), h.FiscalYearID, h.DocType;
