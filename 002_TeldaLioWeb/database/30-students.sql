-- Students and fees: students, guardians, enrolments, fee plans, fee contracts and installments,
-- receipts, discounts, refunds, distribution, lifecycle history, archive files.
-- One table holds each thing. Where the code spells the same thing under another table or column
-- name, the other name is a view of that table or a generated column of it.


CREATE TABLE IF NOT EXISTS Stages (
  StageID INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(120) NOT NULL
);
ALTER TABLE Stages
  ADD COLUMN IF NOT EXISTS SortOrder INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Status TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS StageName VARCHAR(120) AS (Name) VIRTUAL;

CREATE TABLE IF NOT EXISTS Grades (
  GradeID INT AUTO_INCREMENT PRIMARY KEY,
  StageID INT NULL,
  Name VARCHAR(120) NOT NULL
);
ALTER TABLE Grades
  ADD COLUMN IF NOT EXISTS SortOrder INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Status TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS InstitutionType VARCHAR(40) NULL,
  ADD COLUMN IF NOT EXISTS ParentType VARCHAR(40) NULL,
  ADD COLUMN IF NOT EXISTS GradeName VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS id INT AS (GradeID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS name_ar VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS stage_id INT AS (StageID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS SchoolLevelID INT AS (StageID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS sort_order INT AS (SortOrder) VIRTUAL,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) AS (Status) VIRTUAL;

CREATE TABLE IF NOT EXISTS Classes (
  ClassID INT AUTO_INCREMENT PRIMARY KEY,
  AcademicYearID INT NULL,
  GradeID INT NULL,
  Name VARCHAR(120) NOT NULL
);
ALTER TABLE Classes
  ADD COLUMN IF NOT EXISTS Capacity INT NULL,
  ADD COLUMN IF NOT EXISTS SortOrder INT DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Status TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS ClassName VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS id INT AS (ClassID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS grade_id INT AS (GradeID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS academic_year_id INT AS (AcademicYearID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS sort_order INT AS (SortOrder) VIRTUAL,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) AS (Status) VIRTUAL;

CREATE TABLE IF NOT EXISTS Sections (
  SectionID INT AUTO_INCREMENT PRIMARY KEY,
  ClassID INT NOT NULL,
  Name VARCHAR(120) NOT NULL
);
ALTER TABLE Sections
  ADD COLUMN IF NOT EXISTS Capacity INT NULL,
  ADD COLUMN IF NOT EXISTS Status TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS SectionName VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS id INT AS (SectionID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS name_ar VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS class_id INT AS (ClassID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS sort_order INT AS (SectionID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) AS (Status) VIRTUAL;

CREATE OR REPLACE VIEW GradeLevel AS SELECT StageID, Name AS StageName FROM Stages;
-- Fee plans read years and grades through their own views: 40-academics.sql redefines AcademicYear (timetable columns)
-- and Grade (one row per section), so the fee code keeps the shape it was written for here.
CREATE OR REPLACE VIEW FeeAcademicYear AS
  SELECT id AS AcademicYearID, year_name AS AcademicYearName, start_date AS StartDate, end_date AS EndDate,
         is_active AS IsActive, is_closed AS IsClosed
  FROM sch_academic_year WHERE is_deleted = 0;
CREATE OR REPLACE VIEW FeeGrade AS SELECT GradeID, Name AS GradeName, StageID AS SchoolLevelID, StageID AS GradeLevelID, StageID FROM Grades;

-- ---------------------------------------------------------------- students
CREATE TABLE IF NOT EXISTS students (
  id INT AUTO_INCREMENT PRIMARY KEY,
  student_code VARCHAR(50) NOT NULL,
  full_name_ar VARCHAR(150) NOT NULL,
  full_name_en VARCHAR(150) NULL,
  gender VARCHAR(20) NULL,
  birth_date DATE NULL,
  phone VARCHAR(30) NULL,
  email VARCHAR(150) NULL,
  address VARCHAR(300) NULL,
  guardian_phone VARCHAR(30) NULL,
  guardian_name VARCHAR(220) NULL,
  search_key VARCHAR(600) NULL,
  phone_normalized VARCHAR(30) NULL,
  guardian_phone_normalized VARCHAR(30) NULL,
  status VARCHAR(30) NOT NULL DEFAULT 'Active',
  IsArchived TINYINT(1) NOT NULL DEFAULT 0,
  ArchivedAt DATETIME NULL,
  ArchivedByUserID INT NULL,
  ArchiveReason VARCHAR(500) NULL,
  ArchiveStatus VARCHAR(30) NULL,
  is_active TINYINT(1) NOT NULL DEFAULT 1,
  is_enrolled TINYINT(1) NOT NULL DEFAULT 1,
  IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  deleted_at DATETIME NULL,
  enrolled_year_id INT NULL,
  enrolled_stage_id INT NULL,
  enrolled_grade_id INT NULL,
  enrolled_class_id INT NULL,
  enrolled_section_id INT NULL,
  enrolled_at DATETIME NULL,
  PrimaryPhotoPath VARCHAR(500) NULL,
  PrimaryPhotoAttachmentId INT NULL,
  background_id INT NULL,
  chronic_condition_id INT NULL,
  desired_title VARCHAR(150) NULL,
  notes TEXT NULL,
  ExamNumber VARCHAR(50) NULL,
  RegistryNumber VARCHAR(50) NULL,
  BirthPlace VARCHAR(150) NULL,
  MotherName VARCHAR(150) NULL,
  NationalID VARCHAR(50) NULL,
  NationalIdDocPath VARCHAR(500) NULL,
  ResidenceDocPath VARCHAR(500) NULL,
  PassportDocPath VARCHAR(500) NULL,
  EducationApprovalDocPath VARCHAR(500) NULL,
  AdmissionSerial VARCHAR(100) NULL,
  AdmissionNumberPrefix VARCHAR(50) NULL,
  AdmissionNumberSuffix VARCHAR(50) NULL,
  EnrollmentYear INT NOT NULL DEFAULT 0,
  EnrollmentNumber VARCHAR(100) NULL,
  EnrollmentNumberPrefix VARCHAR(50) NULL,
  EnrollmentSerial VARCHAR(50) NULL,
  EnrollmentNumberSuffix VARCHAR(50) NULL,
  EnrollmentSequence INT NOT NULL DEFAULT 0,
  AdmissionGradeId INT NULL,
  CurrentAcademicYearId INT NULL,
  CurrentGradeId INT NULL,
  CurrentClassId INT NULL,
  CurrentSectionId INT NULL,
  AdmissionLocked TINYINT(1) NOT NULL DEFAULT 0,
  account_id INT NULL,
  carried_balance DECIMAL(18,4) NOT NULL DEFAULT 0,
  user_id INT NULL,
  parent_id INT NULL,
  CreatedBy INT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  UNIQUE KEY uq_student_code (student_code)
);
ALTER TABLE students
ADD COLUMN IF NOT EXISTS StudentID INT AS (id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS student_id INT AS (id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS StudentCode VARCHAR(50) AS (student_code) VIRTUAL,
  ADD COLUMN IF NOT EXISTS FullName VARCHAR(150) AS (full_name_ar) VIRTUAL,
  ADD COLUMN IF NOT EXISTS FullNameAr VARCHAR(150) AS (full_name_ar) VIRTUAL,
  ADD COLUMN IF NOT EXISTS full_name VARCHAR(150) AS (full_name_ar) VIRTUAL,
  ADD COLUMN IF NOT EXISTS BirthDate DATE AS (birth_date) VIRTUAL,
  ADD COLUMN IF NOT EXISTS PhoneNumber VARCHAR(30) AS (phone) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Mobile VARCHAR(30) AS (phone) VIRTUAL,
  ADD COLUMN IF NOT EXISTS GuardianMobile VARCHAR(30) AS (guardian_phone) VIRTUAL,
  ADD COLUMN IF NOT EXISTS GuardianName VARCHAR(220) AS (guardian_name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) AS (is_active) VIRTUAL,
  ADD COLUMN IF NOT EXISTS AccountID INT AS (account_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS ReceivableAccountID INT AS (account_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS FinancialLedgerAccountID INT AS (account_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS BGL_AccountDetails INT AS (account_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS section_id INT AS (enrolled_section_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS class_id INT AS (enrolled_class_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS SectionID INT AS (enrolled_section_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS ClassID INT AS (enrolled_class_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS GradeID INT AS (enrolled_grade_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS admission_number VARCHAR(50) AS (student_code) VIRTUAL,
  ADD COLUMN IF NOT EXISTS FullNameEn VARCHAR(150) AS (full_name_en) VIRTUAL,
  ADD COLUMN IF NOT EXISTS NationalCode VARCHAR(50) AS (NationalID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Active TINYINT(1) AS (is_active) VIRTUAL,
  ADD COLUMN IF NOT EXISTS AcademicYear_id INT AS (enrolled_year_id) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Grade_id INT AS (enrolled_grade_id) VIRTUAL;

-- The same student under the names of the other screens; write paths map onto the real columns.
CREATE OR REPLACE VIEW Student AS SELECT * FROM students;
CREATE OR REPLACE VIEW S_T_UN AS
  SELECT id AS ID_STU, student_code AS StudentCode, 1 AS ID_CMP, account_id AS ID_HFS, PrimaryPhotoPath AS printpath
  FROM students;
CREATE OR REPLACE VIEW dq_students AS
  SELECT id, full_name_ar AS first_name, '' AS last_name, student_code, is_active, IsArchived AS is_archived, is_enrolled,
         ArchivedAt AS archived_at, ArchivedByUserID AS archived_by, ArchiveReason AS archive_reason,
         enrolled_class_id AS current_class_id, deleted_at, user_id
  FROM students;
CREATE OR REPLACE VIEW students_students AS
  SELECT id AS StudentID, student_code AS StudentCode, full_name_ar AS FullNameAr, phone AS Phone, address AS Address,
         gender AS Gender, birth_date AS BirthDate, AdmissionSerial, AdmissionNumberPrefix, AdmissionNumberSuffix,
         EnrollmentYear, EnrollmentNumber, EnrollmentNumberPrefix, EnrollmentSerial, EnrollmentNumberSuffix, EnrollmentSequence,
         AdmissionGradeId, CurrentAcademicYearId, CurrentGradeId, CurrentClassId, CurrentSectionId, status AS Status,
         IsArchived, ArchivedAt, ArchivedByUserID, ArchiveReason, ExamNumber, RegistryNumber, BirthPlace,
         PrimaryPhotoPath AS PhotoPath, MotherName, NationalIdDocPath, ResidenceDocPath, PassportDocPath,
         EducationApprovalDocPath, AdmissionLocked, IsDeleted
  FROM students;
CREATE TABLE IF NOT EXISTS student_admissions (
  id INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL,
  AdmissionNumberPrefix VARCHAR(50) NULL,
  AdmissionSerial VARCHAR(100) NULL,
  IsDeleted TINYINT(1) NOT NULL DEFAULT 0
);
CREATE OR REPLACE VIEW students_completion_data AS
  SELECT id AS StudentID, ExamNumber, RegistryNumber, BirthPlace, PrimaryPhotoPath AS PhotoPath, MotherName,
         NationalIdDocPath, ResidenceDocPath, PassportDocPath, EducationApprovalDocPath
  FROM students;

-- ---------------------------------------------------------------- enrolments
CREATE TABLE IF NOT EXISTS StudentEnrollments (
  EnrollmentID INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL
);
ALTER TABLE StudentEnrollments
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS ClassID INT NULL,
  ADD COLUMN IF NOT EXISTS SectionID INT NULL,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(20) NOT NULL DEFAULT 'Active',
  ADD COLUMN IF NOT EXISTS StageID INT NULL,
  ADD COLUMN IF NOT EXISTS GradeID INT NULL,
  ADD COLUMN IF NOT EXISTS FromClassID INT NULL,
  ADD COLUMN IF NOT EXISTS IsCurrent TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS RollNo INT NULL,
  ADD COLUMN IF NOT EXISTS EnteredAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  ADD COLUMN IF NOT EXISTS EnteredBy INT NULL,
  ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS ClosedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS ID INT AS (EnrollmentID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS StudentEnrollmentID INT AS (EnrollmentID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS student_id INT AS (StudentID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS academic_year_id INT AS (AcademicYearID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS grade_id INT AS (GradeID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS class_id INT AS (ClassID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS section_id INT AS (SectionID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS StatusCode VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS EnrollDate DATETIME NULL,
  ADD COLUMN IF NOT EXISTS updated_at DATETIME AS (COALESCE(UpdatedAt, EnteredAt)) VIRTUAL;

-- Status and StatusCode are one value that the lifecycle writes under the first name and promotion under the second.
-- EnrollDate is the date a course enrolment writes, else EnteredAt.
CREATE OR REPLACE TRIGGER StudentEnrollments_StatusCode_New BEFORE INSERT ON StudentEnrollments FOR EACH ROW
  SET NEW.StatusCode = NEW.Status, NEW.EnrollDate = COALESCE(NEW.EnrollDate, NEW.EnteredAt);
CREATE OR REPLACE TRIGGER StudentEnrollments_StatusCode BEFORE UPDATE ON StudentEnrollments FOR EACH ROW
  SET NEW.Status = IF(NEW.StatusCode <=> OLD.StatusCode, NEW.Status, NEW.StatusCode), NEW.StatusCode = NEW.Status;
CREATE OR REPLACE VIEW student_enrollments AS SELECT * FROM StudentEnrollments;
CREATE OR REPLACE VIEW Enrollment AS SELECT * FROM StudentEnrollments;
CREATE OR REPLACE VIEW daily_enrollments AS
  SELECT e.*, y.year_name FROM StudentEnrollments e LEFT JOIN sch_academic_year y ON y.id = e.AcademicYearID;

CREATE TABLE IF NOT EXISTS student_lifecycle_history (
  HistoryID INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL,
  ActionType VARCHAR(40) NOT NULL,
  FromDetails VARCHAR(300) NULL,
  ToDetails VARCHAR(300) NULL,
  Remarks VARCHAR(500) NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  CreatedBy INT NULL
);

-- ---------------------------------------------------------------- guardians
CREATE TABLE IF NOT EXISTS tbl_GuardianProfiles (
  GuardianID INT AUTO_INCREMENT PRIMARY KEY,
  FullName VARCHAR(220) NOT NULL,
  Phone1 VARCHAR(30) NULL,
  Phone2 VARCHAR(30) NULL,
  Phone1Normalized VARCHAR(30) NULL,
  RelationType VARCHAR(50) NULL,
  JobTitle VARCHAR(150) NULL,
  Address VARCHAR(300) NULL,
  AccountID INT NULL,
  Notes VARCHAR(1000) NULL,
  School_Code VARCHAR(50) NULL,
  Fuser_ID INT NULL,
  f_CDT DATETIME NULL,
  f_LDT DATETIME NULL,
  KEY ix_guardian_phone (Phone1Normalized)
);
ALTER TABLE tbl_GuardianProfiles
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS FullNameAr VARCHAR(220) AS (FullName) VIRTUAL;

CREATE TABLE IF NOT EXISTS tbl_GuardianToStudent (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL,
  GuardianID INT NOT NULL,
  Relation VARCHAR(50) NULL,
  IsPrimary TINYINT(1) NOT NULL DEFAULT 0,
  CanMessage TINYINT(1) NOT NULL DEFAULT 1,
  CanAlert TINYINT(1) NOT NULL DEFAULT 1,
  GS_Status TINYINT(1) NOT NULL DEFAULT 1,
  ID_CMP INT NOT NULL DEFAULT 1,
  FCDT DATETIME NULL,
  Fuser_ID INT NULL,
  UNIQUE KEY uq_guardian_student (StudentID, GuardianID)
);

CREATE OR REPLACE VIEW dq_guardians AS
  SELECT GuardianID AS id, FullName AS Name, Phone1 AS Phone, Phone1Normalized AS UserPhone, RelationType AS relationType
  FROM tbl_GuardianProfiles;
CREATE OR REPLACE VIEW guardians AS SELECT * FROM tbl_GuardianProfiles;
CREATE OR REPLACE VIEW guardian_phone_numbers AS
  SELECT GuardianID AS GuardianPhoneNumberID, GuardianID, Phone1 AS PhoneNumber, 'Guardian' AS PhoneType, IsDeleted
  FROM tbl_GuardianProfiles WHERE Phone1 IS NOT NULL;
CREATE OR REPLACE VIEW S_T_UTH_N AS
  SELECT ID AS ID_N_STL, StudentID AS ID_STU_N, GuardianID AS ID_STL, Relation AS F_STL, IsPrimary AS BOOL,
         FCDT AS F_ENT_TYM, ID_CMP
  FROM tbl_GuardianToStudent;
CREATE OR REPLACE VIEW dq_student_guardians AS
  SELECT ID AS id, StudentID AS studentID, GuardianID AS guardianID, Relation AS relationType, StudentID AS student_id
  FROM tbl_GuardianToStudent;
CREATE OR REPLACE VIEW student_guardians AS
  SELECT ID, StudentID, GuardianID, Relation AS RelationType, IsPrimary, GS_Status AS IsActive FROM tbl_GuardianToStudent;

CREATE OR REPLACE VIEW FeeItem AS SELECT * FROM fin_fee_item;

ALTER TABLE FeePlan
  ADD COLUMN IF NOT EXISTS StartDate DATE NULL,
  ADD COLUMN IF NOT EXISTS StageID INT NULL,
  ADD COLUMN IF NOT EXISTS GradeID INT NULL,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS DuePolicyRuleID INT NULL,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP;
ALTER TABLE FeePlanLine
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1;
CREATE OR REPLACE VIEW FeePlanInstallment AS SELECT FeePlanLineID AS FeePlanInstallmentID, FeePlanID FROM FeePlanLine;

CREATE TABLE IF NOT EXISTS FeeContracts (
  ContractID INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL,
  PlanID INT NULL,
  EnrollmentID INT NULL,
  AcademicYearID INT NULL,
  ContractNo VARCHAR(50) NULL,
  OriginalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ExemptionAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  NetAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  Balance DECIMAL(18,4) NOT NULL DEFAULT 0,
  PaidAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ScheduledTotal DECIMAL(18,4) NULL,
  RegistrationStatus VARCHAR(50) NULL,
  MainStatus VARCHAR(30) NOT NULL DEFAULT 'فعال',
  RevenuePolicy VARCHAR(30) NULL,
  Active TINYINT(1) NOT NULL DEFAULT 1,
  IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  IssueDate DATETIME NULL,
  SourceFormTag VARCHAR(50) NULL,
  AdjustmentPolicy VARCHAR(30) NULL,
  ProgramID INT NULL,
  CostRoleID INT NULL,
  PayerProviderID INT NULL,
  LastReviewedAt DATETIME NULL,
  LastReviewedByUserID INT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  CreatedBy INT NULL
);
ALTER TABLE FeeContracts
  ADD COLUMN IF NOT EXISTS FeeContractID INT AS (ContractID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS AccrualMode VARCHAR(30) AS (RevenuePolicy) VIRTUAL,
  ADD COLUMN IF NOT EXISTS ContractDate DATE AS (CAST(IssueDate AS DATE)) VIRTUAL,
  ADD COLUMN IF NOT EXISTS FeePlanID INT AS (PlanID) VIRTUAL;

CREATE OR REPLACE VIEW FeeContract AS
  SELECT ContractID AS FeeContractID, StudentID, AcademicYearID, EnrollmentID, RevenuePolicy AS AccrualMode, MainStatus,
         NetAmount AS TotalAmount, PaidAmount, NetAmount - PaidAmount AS RemainingAmount, 1 AS PackageCount, ScheduledTotal,
         PlanID AS AppliedFeePlanID, PlanID AS AppliedFeePackageID, LastReviewedAt, LastReviewedByUserID, IssueDate,
         DATE(IssueDate) AS ContractDate, IsDeleted
  FROM FeeContracts;
-- A contract's plan is its fee package, and the plan's due policy its payment term.
CREATE OR REPLACE VIEW FeePackage AS
  SELECT FeePlanID AS FeePackageID, PlanName, FeePlanID AS PolicyTermID, AcademicYearID, GradeID, StageID, IsActive FROM FeePlan;
CREATE OR REPLACE VIEW FeePackageItem AS SELECT FeePlanLineID AS FeePackageItemID, FeePlanID AS FeePackageID, FeePlanLineID AS SortOrder FROM FeePlanLine;
CREATE OR REPLACE VIEW FeeTerm AS
  SELECT p.FeePlanID AS FeeTermID,
         COALESCE((SELECT l.DuePolicy FROM FeePlanLine l WHERE l.FeePlanID = p.FeePlanID ORDER BY l.FeePlanLineID LIMIT 1), 'MONTHLY') AS Title
  FROM FeePlan p;
CREATE TABLE IF NOT EXISTS AccountingEntry (AccountingEntryID INT AUTO_INCREMENT PRIMARY KEY, ReversedByEntryID INT NULL);
CREATE TABLE IF NOT EXISTS FeeRevenueRelease (
  ID INT AUTO_INCREMENT PRIMARY KEY, ReleaseEntryID INT NOT NULL, SourceKind VARCHAR(60) NOT NULL, SourceID INT NOT NULL);

CREATE TABLE IF NOT EXISTS FeeInstallments (
  InstallmentID INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL,
  ContractID INT NULL,
  FeeItemID INT NULL,
  InstallmentNo INT NOT NULL DEFAULT 1,
  DueDate DATE NOT NULL,
  OriginalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  DiscountAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  PayableAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  PaidAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  SpentAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  RemainingAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  FineAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  WaivedAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  Status VARCHAR(30) NOT NULL DEFAULT 'Unpaid',
  InstallmentStatus VARCHAR(100) NULL,
  ExemptionStatus VARCHAR(300) NULL,
  status_code VARCHAR(20) NOT NULL DEFAULT 'unpaid',
  reversed_at DATETIME NULL,
  reversed_by INT NULL,
  WaivedAt DATETIME NULL,
  WaiveReason VARCHAR(300) NULL,
  WaivedByUserID INT NULL,
  Notes VARCHAR(1000) NULL,
  IsCounted TINYINT(1) NOT NULL DEFAULT 0,
  IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  IsDownPayment TINYINT(1) NOT NULL DEFAULT 0,
  ScheduleID INT NOT NULL DEFAULT 0,
  SourceFormTag VARCHAR(50) NULL,
  JournalEntryID INT NULL,
  ReceiptID INT NULL,
  AddedByUserID INT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  CreatedBy INT NULL,
  UpdatedAt DATETIME NULL,
  UpdatedByUserId INT NULL
);

CREATE OR REPLACE VIEW studentinstallments AS
  SELECT InstallmentID AS Id, InstallmentID, ContractID, StudentID, FeeItemID, InstallmentNo AS Order_,
         InstallmentNo AS InstallmentOrder, CONCAT('قسط ', InstallmentNo) AS InstallmentLabel, DueDate,
         PayableAmount AS Amount, OriginalAmount AS BaseAmount, PayableAmount AS AdjustedAmount, DiscountAmount,
         FineAmount, PayableAmount AS NetDue, PaidAmount, SpentAmount, RemainingAmount, Status, Status AS InstallmentState,
         IsCounted, IsDeleted, JournalEntryID, ReceiptID, SourceFormTag, IsDownPayment, ScheduleID, UpdatedAt, UpdatedByUserId
  FROM FeeInstallments;
CREATE OR REPLACE VIEW StudentFeeInstallment AS
  SELECT InstallmentID AS StudentFeeInstallmentID, StudentID, ContractID AS FeeContractID, FeeItemID AS StudentFeeItemID,
         InstallmentNo, DueDate, PayableAmount AS Amount, WaivedAmount, WaivedAt, WaiveReason, WaivedByUserID, Notes, AddedByUserID
  FROM FeeInstallments;
CREATE OR REPLACE VIEW dq_fee_charges AS
  SELECT InstallmentID AS id, StudentID AS student_id, status_code, reversed_at, reversed_by FROM FeeInstallments;

CREATE TABLE IF NOT EXISTS FeeContractExemptions (
  ExemptionID INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL,
  ContractID INT NOT NULL,
  ExemptionAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ApprovalStatus VARCHAR(100) NULL,
  Reason VARCHAR(500) NULL,
  RequestDate DATETIME NULL,
  CreatedAt DATETIME NULL,
  CreatedBy INT NULL
);
CREATE OR REPLACE VIEW StudentFeeExemptionApplication AS SELECT ExemptionID, ContractID AS FeeContractID FROM FeeContractExemptions;

-- Payments against installments: one row per receipt line allocated to an installment.
CREATE TABLE IF NOT EXISTS StudentReceipts (
  ReceiptID INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL,
  StudentInstallmentID INT NULL,
  ReceiptDate DATE NOT NULL,
  ReferenceNumber VARCHAR(50) NULL,
  ReceiptAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  PaymentMethod VARCHAR(50) NULL,
  OpenCredit TINYINT(1) NOT NULL DEFAULT 0,
  ReceiptState VARCHAR(30) NOT NULL DEFAULT 'Posted',
  Annulled TINYINT(1) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS StudentFeeInstallmentReceipt (
  StudentFeeInstallmentReceiptID INT AUTO_INCREMENT PRIMARY KEY,
  StudentFeeInstallmentID INT NOT NULL,
  ReceiptID INT NULL,
  Amount DECIMAL(18,4) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS StudentFeeInstallmentAdvanceApplication (
  ID INT AUTO_INCREMENT PRIMARY KEY, StudentFeeInstallmentID INT NOT NULL, Amount DECIMAL(18,4) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS StudentFeeRefund (
  ID INT AUTO_INCREMENT PRIMARY KEY, StudentFeeInstallmentID INT NOT NULL, Amount DECIMAL(18,4) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS StudentFeeInstallmentDueDatePin (
  ID INT AUTO_INCREMENT PRIMARY KEY, StudentFeeInstallmentID INT NOT NULL);
CREATE TABLE IF NOT EXISTS StudentFeePayment (
  ID INT AUTO_INCREMENT PRIMARY KEY, FeeContractID INT NULL, StudentFeeContractID INT NULL,
  Amount DECIMAL(18,4) NOT NULL DEFAULT 0, IsVoided TINYINT(1) NOT NULL DEFAULT 0);
CREATE OR REPLACE VIEW dq_fee_payments AS SELECT ReceiptID AS id, StudentID AS student_id, NULL AS order_id FROM StudentReceipts;
CREATE TABLE IF NOT EXISTS tuitiontransactions (
  Id INT AUTO_INCREMENT PRIMARY KEY, StudentInstallmentId INT NOT NULL, Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
  Discount DECIMAL(18,4) NOT NULL DEFAULT 0, IsCancelled TINYINT(1) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS sessions (Id INT AUTO_INCREMENT PRIMARY KEY, StudentInstallmentID INT NULL);
CREATE TABLE IF NOT EXISTS studentsessions (
  Id INT AUTO_INCREMENT PRIMARY KEY, SessionId INT NOT NULL, Cost DECIMAL(18,4) NOT NULL DEFAULT 0, RemovedAt DATETIME NULL);

-- A student's outstanding balance: payable less paid on the installments that are not withdrawn.
CREATE OR REPLACE VIEW vStudentBalance AS
  SELECT s.id AS StudentID, s.full_name_ar AS StudentName, s.IsArchived,
         COALESCE((SELECT SUM(i.PayableAmount - i.PaidAmount) FROM FeeInstallments i
                   WHERE i.StudentID = s.id AND i.IsDeleted = 0 AND i.status_code <> 'withdrawn' AND i.WaivedAt IS NULL), 0) AS Balance
  FROM students s;

-- ---------------------------------------------------------------- SQL Server spellings the fee-plan assignment uses
-- GETDATE() and SCOPE_IDENTITY() are functions of this database, and the Dbo.* names are views
-- in a database named dbo.
DROP FUNCTION IF EXISTS GETDATE;
CREATE FUNCTION GETDATE() RETURNS DATETIME NOT DETERMINISTIC RETURN NOW();
DROP FUNCTION IF EXISTS SCOPE_IDENTITY;
CREATE FUNCTION SCOPE_IDENTITY() RETURNS BIGINT NOT DETERMINISTIC RETURN LAST_INSERT_ID();
DROP FUNCTION IF EXISTS getCurrentUser;
CREATE FUNCTION getCurrentUser() RETURNS VARCHAR(100) NOT DETERMINISTIC RETURN CURRENT_USER();

CREATE DATABASE IF NOT EXISTS dbo;
CREATE OR REPLACE VIEW dbo.FeeContracts AS SELECT * FROM FeeContracts;
CREATE OR REPLACE VIEW dbo.FeeInstallments AS SELECT * FROM FeeInstallments;
CREATE OR REPLACE VIEW dbo.FeeContractExemptions AS SELECT * FROM FeeContractExemptions;
CREATE OR REPLACE VIEW dbo.Enrollment AS SELECT * FROM StudentEnrollments;
CREATE OR REPLACE VIEW dbo.FeePlans AS
  SELECT FeePlanID, AcademicYearID, PlanName AS PlanNumber, GradeID, StageID, IsDeleted, IsActive AS Active FROM FeePlan;
CREATE OR REPLACE VIEW dbo.FeeInstallmentPlans AS
  SELECT FeePlanLineID, FeePlanID, FeeItemID, Amount, InstallmentCount, DuePolicy, IsActive AS Active FROM FeePlanLine;
CREATE OR REPLACE VIEW dbo.Fee AS SELECT FeeItemID, FeeName, IsActive AS Active FROM fin_fee_item;
CREATE OR REPLACE VIEW dbo.Student AS SELECT * FROM students;
DROP FUNCTION IF EXISTS dbo.UfnGetOrCreateEnrollment;
DELIMITER //
CREATE FUNCTION dbo.UfnGetOrCreateEnrollment(p_student INT, p_year INT) RETURNS INT NOT DETERMINISTIC MODIFIES SQL DATA
BEGIN
  DECLARE v INT;
  SELECT MAX(EnrollmentID) INTO v FROM Enrollment WHERE StudentID = p_student AND AcademicYearID = p_year;
  IF v IS NULL THEN
    INSERT INTO Enrollment (StudentID, AcademicYearID, StageID, GradeID, ClassID, SectionID)
      SELECT id, p_year, enrolled_stage_id, enrolled_grade_id, enrolled_class_id, enrolled_section_id FROM Student WHERE id = p_student;
    SET v = LAST_INSERT_ID();
  END IF;
  RETURN v;
END//
DELIMITER ;

CREATE OR REPLACE VIEW AppSetting AS
  SELECT CASE SettingKey WHEN 'student_number_template' THEN 'School.StudentNumber.Template' ELSE SettingKey END AS SettingKey,
         SettingValue AS RawValue
  FROM SchoolSettings;
CREATE OR REPLACE VIEW AppSequence AS SELECT sequence_name AS SequenceKey, next_val + 1 AS NextValue FROM app_sequences;

-- ---------------------------------------------------------------- student ledger accounts
-- Each registered student gets an account under the seeded "الطلاب" (students) group account.
-- Registration opens the student's account in htinstit, the fee accrual and receipts post to it in
-- accounts: one account table under two names, so htinstit is a view of accounts (ID_HFS the parent).
ALTER TABLE accounts
  ADD COLUMN IF NOT EXISTS ID_CMP INT NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS isMain VARCHAR(1) NULL,
  ADD COLUMN IF NOT EXISTS operstat INT NULL,
  ADD COLUMN IF NOT EXISTS USER_NCRT VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS userEn VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS ST_NO VARCHAR(60) NULL,
  ADD COLUMN IF NOT EXISTS Acc_DeletedMark TINYINT(1) NOT NULL DEFAULT 0;
CREATE OR REPLACE VIEW htinstit AS
  SELECT AccountID AS ID, AccountCode AS AC_CD, AccountName AS htinstname, AccLevel, AccountType, DMType,
         ParentAccountID AS ID_HFS, AccountCatID AS ID_YPTP, ID_CMP, isMain, operstat, USER_NCRT, userEn, ST_NO,
         Phone AS F_TL, Address AS F_ADRS, ContactPerson AS F_CNP, CreatedAt AS F_ENT_TYM, UpdatedAt AS T_MD_TYM,
         Acc_DeletedMark
  FROM accounts;
INSERT INTO accounts (AccountCode, AccLevel, AccountName, ParentAccountID, AccountType, DMType, AccountCatID, IsMainAccount)
  SELECT '1103', 2, 'الطلاب', 0, 'A', 0, 1, 1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM accounts WHERE AccountCode = '1103');

CREATE OR REPLACE VIEW SCH_StudentHead AS SELECT id AS StudentID, account_id AS StudentHeadID FROM students;

CREATE TABLE IF NOT EXISTS ArchiveFile (
  id INT AUTO_INCREMENT PRIMARY KEY,
  student_id INT NOT NULL,
  storage_category VARCHAR(100) NULL,
  document_type VARCHAR(100) NULL,
  file_name VARCHAR(300) NOT NULL,
  relative_path VARCHAR(1000) NOT NULL,
  source_doc_type VARCHAR(50) NULL,
  source_doc_id BIGINT NULL,
  file_size BIGINT NOT NULL DEFAULT 0,
  notes VARCHAR(1000) NULL,
  is_cancelled TINYINT(1) NOT NULL DEFAULT 0,
  cancel_reason VARCHAR(500) NULL,
  created_by_user_id INT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_archive_student (student_id)
);

-- ---------------------------------------------------------------- what the student list and profile read beside the student row
CREATE OR REPLACE VIEW vw_account_balances AS
  SELECT 'student' AS AccountType, StudentID AS OwnerId, Balance AS BalanceAmount FROM vStudentBalance;
CREATE TABLE IF NOT EXISTS student_backgrounds (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(150) NOT NULL);
CREATE TABLE IF NOT EXISTS chronic_conditions (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(150) NOT NULL);
CREATE TABLE IF NOT EXISTS attachments (
  id INT AUTO_INCREMENT PRIMARY KEY,
  url VARCHAR(1000) NOT NULL,
  subject_type VARCHAR(50) NULL,
  subject_local_ids VARCHAR(500) COLLATE utf8mb4_general_ci NULL,
  is_primary TINYINT(1) NOT NULL DEFAULT 0,
  IsArchived TINYINT(1) NOT NULL DEFAULT 0,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS person_tags (id INT AUTO_INCREMENT PRIMARY KEY, NormalizedName VARCHAR(150) NOT NULL, name VARCHAR(150) NULL);
CREATE TABLE IF NOT EXISTS debt_invoices (id INT AUTO_INCREMENT PRIMARY KEY, invoice_no VARCHAR(50) NOT NULL, issue_date DATE NOT NULL);
CREATE TABLE IF NOT EXISTS debt_invoice_objects (
  id INT AUTO_INCREMENT PRIMARY KEY, debt_invoice_id INT NOT NULL, subject_local_id INT NOT NULL, amount DECIMAL(18,4) NOT NULL DEFAULT 0);
-- A student's receivables are the fee installments, with the status words the profile filters on.
CREATE OR REPLACE VIEW receivables AS
  SELECT InstallmentID AS id, StudentID AS social_id, ContractID AS contract_id, InstallmentNo AS installment_no, DueDate AS due_date,
         PayableAmount AS amount, PaidAmount AS paid_amount, PayableAmount - PaidAmount AS remaining_amount,
         CASE WHEN status_code = 'withdrawn' OR WaivedAt IS NOT NULL THEN 'ملغى'
              WHEN PaidAmount >= PayableAmount THEN 'مسدد' ELSE 'مستحق' END AS status
  FROM FeeInstallments WHERE IsDeleted = 0;

-- ---------------------------------------------------------------- movements and the records a hard delete clears
-- A student's movements: each enrolment, then each lifecycle change.
CREATE OR REPLACE VIEW S_T_STUS AS
  SELECT e.EnrollmentID AS ID_STATS, e.StudentID AS ID_STU, 1 AS ID_CMP, 'Enrolled' AS F_STUS, e.EnteredAt AS STDATE,
         NULL AS NOTES, 'StudentEnrollments' AS SRC_TBL, e.EnrollmentID AS SRC_ID, e.AcademicYearID AS FK_YEAR,
         e.GradeID AS GRADE_ID, e.SectionID AS SEC_ID
  FROM StudentEnrollments e
  UNION ALL
  SELECT h.HistoryID, h.StudentID, 1, h.ActionType, h.CreatedAt, h.Remarks, 'student_lifecycle_history', h.HistoryID, NULL, NULL, NULL
  FROM student_lifecycle_history h;

CREATE TABLE IF NOT EXISTS dq_evaluations (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_behavior_alerts (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_behavior_records (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
-- A pupil's class memberships are the enrolments (hard delete clears them under this name).
CREATE OR REPLACE VIEW dq_student_class_members AS SELECT EnrollmentID AS id, StudentID AS student_id FROM StudentEnrollments;
CREATE TABLE IF NOT EXISTS dq_direct_sale_items (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_order_headers (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_financial_actions (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_payment_allocations (id INT AUTO_INCREMENT PRIMARY KEY, order_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_student_scholarships (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_bus_routes (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_transport_passes (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_transport_pickups (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_student_cards (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE OR REPLACE VIEW dq_student_attachments AS SELECT id, student_id FROM ArchiveFile;
CREATE TABLE IF NOT EXISTS dq_student_referral_records (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_admissions_feedback (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_lms_notifications (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_lms_meeting_attendance (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_lms_recognitions (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_lms_portal_event_logs (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_guardian_comment_visits (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_guardian_messages (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_message_recipients (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_messaging (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_portal_announcement_recipients (id INT AUTO_INCREMENT PRIMARY KEY, student_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_security_sessions (id INT AUTO_INCREMENT PRIMARY KEY, user_id INT NOT NULL);
CREATE TABLE IF NOT EXISTS dq_users (id INT AUTO_INCREMENT PRIMARY KEY, user_id INT NULL, user_type_code VARCHAR(20) NULL);

-- Bus assignments end when a student leaves (the transport part's table, created here with that
-- part's definition when its file has not run yet).
CREATE TABLE IF NOT EXISTS tbl_PassengerAssignment (
  AssignmentID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, RouteID INT NOT NULL, StopID INT NULL,
  AcademicYearID INT NULL, Direction VARCHAR(20) NOT NULL DEFAULT 'both', MonthlyFee DECIMAL(18,4) NOT NULL DEFAULT 0,
  IsActive TINYINT(1) NOT NULL DEFAULT 1, Notes VARCHAR(500) NULL, TransportReferenceNo VARCHAR(50) NULL,
  CreatedByUserID INT NULL, UpdatedByUserID INT NULL, StartedAt DATETIME NULL, EndedAt DATETIME NULL, EndedByUserID INT NULL,
  EndedReason VARCHAR(200) NULL, TransferReason VARCHAR(200) NULL);

-- ---------------------------------------------------------------- the student profile's tabs
CREATE OR REPLACE VIEW studentinstallmentplan AS
  SELECT InstallmentID AS StudentInstallmentID, StudentID, ContractID AS GroupID, PayableAmount + DiscountAmount AS BillAmount,
         PaidAmount, DiscountAmount, PayableAmount - PaidAmount AS CurrentBalance, Status, DueDate AS CreatedAt, DueDate, IsDeleted
  FROM FeeInstallments;
CREATE OR REPLACE VIEW billinggroups AS
  SELECT c.ContractID AS GroupID, COALESCE(p.PlanName, CONCAT('عقد ', c.ContractID)) AS GroupName
  FROM FeeContracts c LEFT JOIN FeePlan p ON p.FeePlanID = c.PlanID;
CREATE OR REPLACE VIEW FinancialTransactions AS
  SELECT ReceiptID AS TransactionID, StudentInstallmentID, StudentID, ReceiptAmount AS AmountPaid, ReceiptDate AS CreatedAt, PaymentMethod,
         ReferenceNumber AS GroupName, Annulled AS IsDeleted
  FROM StudentReceipts;
CREATE OR REPLACE VIEW student_accounts AS
  SELECT id AS StudentAccountID, id AS StudentID, account_id AS AccountID, 1 AS IsActive, CreatedAt
  FROM students WHERE account_id IS NOT NULL;
CREATE OR REPLACE VIEW financial_accounts AS
  SELECT ID AS AccountID, AC_CD AS AccountCode, htinstname AS AccountName, 0 AS IsDeleted FROM htinstit;
ALTER TABLE Classes ADD COLUMN IF NOT EXISTS Name_Ar VARCHAR(120) AS (Name) VIRTUAL;
ALTER TABLE users
  ADD COLUMN IF NOT EXISTS FullNameAr VARCHAR(150) AS (FullName) VIRTUAL;
CREATE TABLE IF NOT EXISTS student_activity (
  ActivityID INT AUTO_INCREMENT PRIMARY KEY, Title VARCHAR(200) NOT NULL, ActivityDate DATE NULL, ClassID INT NULL, SectionID INT NULL,
  CreatedBy INT NULL, CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, IsActive TINYINT(1) NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS student_activity_items (
  ID INT AUTO_INCREMENT PRIMARY KEY, ActivityID INT NOT NULL, StudentID INT NOT NULL, IsActive TINYINT(1) NOT NULL DEFAULT 1);

-- ---------------------------------------------------------------- guardian accounts and linked pupils
-- Guardian ledger accounts are rows of the same account table as the students' accounts.
CREATE OR REPLACE VIEW tbl_Acc_Accounts AS
  SELECT ID AS AccountID, AC_CD AS Acc_AccountCode, htinstname AS Acc_AccountName, AccLevel AS Acc_Level,
         ID_HFS AS Acc_ParentAccountID, ID_YPTP AS Acc_AccountCatID, AccountType AS Acc_AccountType, DMType AS Acc_DocumentModeType,
         isMain AS Acc_IsMain, F_TL AS Acc_Mobile, F_ADRS AS Acc_Address, F_CNP AS Acc_HolderName,
         F_ENT_TYM AS f_CDT, T_MD_TYM AS f_LDT, Acc_DeletedMark
  FROM htinstit;
CREATE TABLE IF NOT EXISTS tbl_Acc_Permissions (ID INT AUTO_INCREMENT PRIMARY KEY, Acc_AccountID INT NOT NULL, Acc_DocCode INT NOT NULL);
CREATE TABLE IF NOT EXISTS tbl_Acc_Balances (
  ID INT AUTO_INCREMENT PRIMARY KEY, AccountID INT NOT NULL, Balances_Year INT NOT NULL,
  Bal_Carry DECIMAL(18,4) NOT NULL DEFAULT 0, Bal_Debit DECIMAL(18,4) NOT NULL DEFAULT 0, Bal_Credit DECIMAL(18,4) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS tbl_Acc_Transactions (ID INT AUTO_INCREMENT PRIMARY KEY, AccountID INT NOT NULL, Trans_DeletedMark TINYINT(1) NOT NULL DEFAULT 0);
CREATE OR REPLACE VIEW tbl_Students AS
  SELECT id AS StudentID, '' AS Lname, full_name_ar AS Name, '' AS Fname, student_code AS SCode, account_id AS AccountID,
         enrolled_section_id AS Sec_ID, enrolled_class_id AS Cls_ID
  FROM students;
CREATE OR REPLACE VIEW tbl_Sections AS SELECT SectionID, Name AS SName, ClassID FROM Sections;
CREATE OR REPLACE VIEW tbl_Classes AS SELECT ClassID, Name AS CName, GradeID FROM Classes;
CREATE OR REPLACE VIEW tbl_StudentGrade AS
  SELECT e.StudentID, g.Name AS Grd_Name, e.IsCurrent AS SG_Status, e.IsDeleted AS SG_DeletedMark
  FROM StudentEnrollments e LEFT JOIN Grades g ON g.GradeID = e.GradeID;

-- The fee plan screen counts a plan's contracts and its (not cancelled) installments under these names.
CREATE OR REPLACE VIEW TuitionContract AS SELECT ContractID, PlanID AS FeePlanID, StudentID, AcademicYearID FROM FeeContracts;
CREATE OR REPLACE VIEW TuitionFeeInvoice AS
  SELECT i.InstallmentID, c.PlanID AS FeePlanID, i.StudentID,
         CASE WHEN i.status_code = 'withdrawn' OR i.WaivedAt IS NOT NULL OR i.IsDeleted = 1 THEN 'Cancelled' ELSE i.Status END AS Status
  FROM FeeInstallments i JOIN FeeContracts c ON c.ContractID = i.ContractID;

ALTER TABLE SGT_FeeRevenuePolicy ADD COLUMN IF NOT EXISTS FeeRevPolID INT AS (ID) VIRTUAL;

-- ---------------------------------------------------------------- the student statement's other sources
CREATE TABLE IF NOT EXISTS StudentGroups (GroupID INT AUTO_INCREMENT PRIMARY KEY, FullName VARCHAR(150) NOT NULL);
CREATE TABLE IF NOT EXISTS Programs (ProgramID INT AUTO_INCREMENT PRIMARY KEY, ProgramName VARCHAR(150) NOT NULL);
CREATE TABLE IF NOT EXISTS FundingProviders (ProviderID INT AUTO_INCREMENT PRIMARY KEY, FullName VARCHAR(150) NOT NULL);
ALTER TABLE roles
  ADD COLUMN IF NOT EXISTS RoleNameFa VARCHAR(100) AS (RoleName) VIRTUAL;
CREATE TABLE IF NOT EXISTS SellingInvoices (
  ID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NULL, InvoiceNo VARCHAR(50) NOT NULL, IssueDate DATE NOT NULL,
  TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0, Direction VARCHAR(20) NOT NULL DEFAULT 'Sales');
ALTER TABLE students ADD COLUMN IF NOT EXISTS GroupID INT NULL, ADD COLUMN IF NOT EXISTS DefaultCurrencyCode VARCHAR(10) NULL;

-- ---------------------------------------------------------------- student refunds
CREATE TABLE IF NOT EXISTS SchoolStudentRefunds (
  ShID INT AUTO_INCREMENT PRIMARY KEY,
  ShNo BIGINT NULL, ShCode VARCHAR(50) NULL, RefNo VARCHAR(50) NULL, RefundDate DATE NOT NULL,
  StudentID INT NULL, CurrencyID INT NULL, ExchangeRate DECIMAL(18,6) NOT NULL DEFAULT 1, BaseCurrencyID INT NULL,
  TotalAmountFC DECIMAL(18,4) NOT NULL DEFAULT 0, TotalAmountBC DECIMAL(18,4) NOT NULL DEFAULT 0,
  CashBoxAccountID INT NULL, CostCenterID INT NULL, FiscalYearID INT NULL,
  RefundReasonCode VARCHAR(50) NULL, RefundReasonText VARCHAR(500) NULL, Notes VARCHAR(1000) NULL,
  IsCancelled CHAR(1) NOT NULL DEFAULT 'N', CancelReason VARCHAR(500) NULL, CancelledAt DATETIME NULL, CancelledBy INT NULL,
  ApprovedAt DATETIME NULL, ApprovedBy INT NULL, EntryNumber VARCHAR(50) NULL,
  SourceTable VARCHAR(60) NULL, CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, CreatedBy INT NULL);
CREATE TABLE IF NOT EXISTS SchoolStudentRefundLines (
  SHLID INT AUTO_INCREMENT PRIMARY KEY, ShID INT NOT NULL, StudentID INT NULL, InstallmentID INT NULL,
  OriginalReceiptID INT NULL, OriginalAllocationID INT NULL, RefundAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  RefundReasonCode VARCHAR(50) NULL, RefundReasonText VARCHAR(500) NULL, TreatmentMode VARCHAR(30) NULL,
  CreatedBy INT NULL, CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS SchoolStudentRefundAccounts (
  ID INT AUTO_INCREMENT PRIMARY KEY, ShID INT NOT NULL, AccountID INT NOT NULL, CurrencyID INT NULL, BaseCurrencyID INT NULL,
  ExchangeRate DECIMAL(18,6) NOT NULL DEFAULT 1, AmountFC DECIMAL(18,4) NOT NULL DEFAULT 0, AmountBC DECIMAL(18,4) NOT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL);
-- The student statement lists each refund with its net amount.
CREATE OR REPLACE VIEW StudentRefunds AS
  SELECT ShID AS RefundID, StudentID, RefundDate, TotalAmountBC AS NetRefundAmount,
         CASE WHEN RefundReasonCode = 'Withdrawal' THEN 'Full' ELSE 'Partial' END AS RefundType
  FROM SchoolStudentRefunds WHERE IsCancelled = 'N';
-- A refund reads its installments, the receipts' allocations to them, fee types and journal under these names;
-- receipts are StudentReceipts, not (inventory) transactions, so a line's receipt number reads empty.
CREATE OR REPLACE VIEW SchoolInstallments AS
  SELECT i.InstallmentID, IF(i.WaivedAt IS NULL AND i.IsDeleted = 0, 0, 1) AS IsCancelled, f.FeeCode AS FeeTypeCode,
         i.InstallmentNo, i.DueDate AS InstallmentDate, i.PayableAmount AS InstallmentPrice
  FROM FeeInstallments i LEFT JOIN fin_fee_item f ON f.FeeItemID = i.FeeItemID;
CREATE OR REPLACE VIEW SchoolReceiptAllocations AS
  SELECT StudentFeeInstallmentID AS InstallmentID, ReceiptID FROM StudentFeeInstallmentReceipt;
CREATE OR REPLACE VIEW SchoolFeeTypes AS SELECT FeeCode, FeeName AS ElementName FROM fin_fee_item;
CREATE OR REPLACE VIEW JournalEntries AS
  SELECT RegHeadID AS EntryID, RegHeadCode AS EntryNumber, SourceDocType AS SourceType, SourceDocID AS SourceID FROM RegHead;
ALTER TABLE transactions ADD COLUMN IF NOT EXISTS TransID INT NULL;
CREATE OR REPLACE VIEW BaseCurrency AS SELECT BaseCurrencyName AS Code FROM CompanyInfo WHERE BaseCurrencyName IS NOT NULL;

-- ---------------------------------------------------------------- the fees report's names
-- Each fee installment is an invoice of the fees report; withdrawn and waived installments are left
-- out. Its enrolment comes from the contract.
CREATE OR REPLACE VIEW fee_invoices AS
  SELECT i.InstallmentID AS InvoiceID, CONCAT(c.ContractID, '-', i.InstallmentNo) AS InvoiceNo,
         CONCAT(c.ContractID, '-', i.InstallmentNo) AS InvoiceNumber, i.StudentID, c.EnrollmentID,
         c.AcademicYearID, i.CreatedAt AS IssueDate, i.DueDate,
         i.PayableAmount + i.DiscountAmount AS AmountDue, i.PayableAmount + i.DiscountAmount AS AmountBeforeDiscount,
         i.DiscountAmount AS DiscountTotal, i.PaidAmount AS TotalPaid, i.PayableAmount - i.PaidAmount AS AmountRemaining,
         i.Status, i.FeeItemID
  FROM FeeInstallments i JOIN FeeContracts c ON c.ContractID = i.ContractID
  WHERE i.IsDeleted = 0 AND i.status_code <> 'withdrawn' AND i.WaivedAt IS NULL;
CREATE OR REPLACE VIEW fee_invoice_items AS
  SELECT InvoiceID, FeeItemID, 1 AS Quantity, AmountDue AS UnitPrice, DiscountTotal AS DiscountAmount FROM fee_invoices;
CREATE OR REPLACE VIEW fee_items AS
  SELECT FeeItemID, FeeName AS ItemName, FeeCode AS ItemCode, 'Tuition' AS Category FROM fin_fee_item;
CREATE OR REPLACE VIEW fee_payment_vouchers AS
  SELECT ReceiptID AS VoucherID, StudentID, ReceiptDate, ReceiptAmount AS Amount FROM StudentReceipts WHERE Annulled = 0;
CREATE OR REPLACE VIEW fee_payment_details AS
  SELECT StudentFeeInstallmentReceiptID AS DetailID, StudentFeeInstallmentID AS InvoiceID, ReceiptID AS VoucherID, Amount AS AmountApplied
  FROM StudentFeeInstallmentReceipt;
CREATE OR REPLACE VIEW sis_students AS SELECT * FROM students;
CREATE OR REPLACE VIEW sis_enrollment_history AS SELECT * FROM StudentEnrollments;
CREATE OR REPLACE VIEW sis_enrollments AS SELECT e.*, e.Status AS EnrollmentStatus FROM StudentEnrollments e;
CREATE OR REPLACE VIEW sch_enrollments AS SELECT e.*, e.Status AS EnrollmentStatus FROM StudentEnrollments e;
CREATE OR REPLACE VIEW sis_grades AS SELECT GradeID, Name AS GradeName, SortOrder AS GradeOrder, StageID FROM Grades;
CREATE OR REPLACE VIEW sis_sections AS SELECT SectionID, Name AS SectionName, ClassID FROM Sections;
CREATE OR REPLACE VIEW sis_stages AS SELECT StageID, Name AS StageName FROM Stages;
CREATE OR REPLACE VIEW sis_academic_years AS SELECT id AS AcademicYearID, year_name AS YearName FROM sch_academic_year;
CREATE OR REPLACE VIEW ClassInfo AS
  SELECT c.ClassID, c.AcademicYearID, c.GradeID, g.StageID, c.Name AS ClassName FROM Classes c LEFT JOIN Grades g ON g.GradeID = c.GradeID;
CREATE TABLE IF NOT EXISTS FeeDuePolicyRule (FeeDuePolicyRuleID INT AUTO_INCREMENT PRIMARY KEY, RuleName VARCHAR(100) NOT NULL);

-- ---------------------------------------------------------------- student discounts
-- A discount raises an installment's (and its contract's) discount; the payable and net amounts
-- follow it, whichever screen writes the discount.
ALTER TABLE FeeContracts
  ADD COLUMN IF NOT EXISTS DiscountAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS ImportBatchStatus VARCHAR(30) NULL;
DROP TRIGGER IF EXISTS trg_fee_installment_discount;
DROP TRIGGER IF EXISTS trg_fee_contract_discount;
DELIMITER //
CREATE TRIGGER trg_fee_installment_discount BEFORE UPDATE ON FeeInstallments FOR EACH ROW
BEGIN
  IF NEW.DiscountAmount <> OLD.DiscountAmount AND NEW.PayableAmount = OLD.PayableAmount THEN
    SET NEW.PayableAmount = OLD.PayableAmount - (NEW.DiscountAmount - OLD.DiscountAmount);
  END IF;
END//
CREATE TRIGGER trg_fee_contract_discount BEFORE UPDATE ON FeeContracts FOR EACH ROW
BEGIN
  IF NEW.DiscountAmount <> OLD.DiscountAmount AND NEW.NetAmount = OLD.NetAmount THEN
    SET NEW.NetAmount = OLD.NetAmount - (NEW.DiscountAmount - OLD.DiscountAmount),
        NEW.Balance = OLD.Balance - (NEW.DiscountAmount - OLD.DiscountAmount);
  END IF;
END//
DELIMITER ;

-- StudentDiscountService reads a contract's ImportBatchStatus as a string: a contract outside any import batch reads ''.
CREATE OR REPLACE VIEW SCH_FeeContract AS
  SELECT ContractID AS FeeContractID, StudentID, AcademicYearID AS FiscalYearID, ContractNo, OriginalAmount AS TotalAmount,
         DiscountAmount, Active AS IsActive, COALESCE(ImportBatchStatus, '') AS ImportBatchStatus, RevenuePolicy AS PostingMode
  FROM FeeContracts;
CREATE OR REPLACE VIEW SCH_FeeInstallment AS
  SELECT InstallmentID AS FeeInstallmentID, ContractID AS FeeContractID, StudentID, OriginalAmount AS TotalAmount,
         DiscountAmount, PaidAmount, UPPER(Status) AS Status, 1 - IsDeleted AS IsActive, DueDate
  FROM FeeInstallments;
CREATE TABLE IF NOT EXISTS SCH_StudentDiscount (
  DiscountID INT AUTO_INCREMENT PRIMARY KEY,
  StudentID INT NOT NULL, FeeContractID INT NOT NULL, FeeInstallmentID INT NULL,
  Reason VARCHAR(40) NOT NULL, Amount DECIMAL(18,4) NOT NULL DEFAULT 0, Percent DECIMAL(9,4) NULL, Notes VARCHAR(500) NULL,
  Status VARCHAR(20) NOT NULL DEFAULT 'PENDING', AppliedAmount DECIMAL(18,4) NULL, JournalID INT NULL,
  RequestedByUserID INT NULL, RequestedDate DATE NULL, ApprovedByUserID INT NULL, ApprovedDate DATE NULL,
  RejectedBy INT NULL, RejectedAt DATETIME NULL, RejectReason VARCHAR(500) NULL);
CREATE TABLE IF NOT EXISTS SCH_FeeInstallmentDiscount (
  ID INT AUTO_INCREMENT PRIMARY KEY, DiscountID INT NOT NULL, FeeInstallmentID INT NOT NULL, AppliedAmount DECIMAL(18,4) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS SCH_FundingApplication (
  ID INT AUTO_INCREMENT PRIMARY KEY, DiscountID INT NULL, FeeInstallmentID INT NOT NULL,
  AppliedAmount DECIMAL(18,4) NOT NULL DEFAULT 0, Status VARCHAR(20) NOT NULL DEFAULT 'APPLIED');
CREATE OR REPLACE VIEW PRS_Student AS
  SELECT id AS StudentID, full_name_ar AS FirstName, '' AS LastName, student_code AS StudentCode, account_id AS ReceivableAccountID,
         1 - is_active AS DeActive
  FROM students;
CREATE OR REPLACE VIEW SYS_User AS SELECT UserID, FullName, CashBoxID AS CashBoxAccountID FROM users;
CREATE OR REPLACE VIEW SYS_Setting AS SELECT SettingKey, SettingValue FROM SchoolSettings;
CREATE OR REPLACE VIEW SCH_Guardian AS SELECT GuardianID, FullName AS FirstName, '' AS LastName FROM tbl_GuardianProfiles;
CREATE OR REPLACE VIEW SCH_StudentGuardian AS
  SELECT GuardianID, StudentID, 0 AS IsSpecial, 1 - GS_Status AS DeActive FROM tbl_GuardianToStudent;

-- ---------------------------------------------------------------- fee items as FeeItemService writes and lists them
ALTER TABLE fin_fee_item
  ADD COLUMN IF NOT EXISTS FeeType VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS RevenueAccountID INT NULL,
  ADD COLUMN IF NOT EXISTS DeferredRevenueAccountID INT NULL,
  ADD COLUMN IF NOT EXISTS ReceivableAccountID INT NULL,
  ADD COLUMN IF NOT EXISTS DiscountAccountID INT NULL,
  ADD COLUMN IF NOT EXISTS FineRevenueAccountID INT NULL,
  ADD COLUMN IF NOT EXISTS UpdatedAt DATETIME NULL,
  ADD COLUMN IF NOT EXISTS InstitutionID INT NULL,
  ADD COLUMN IF NOT EXISTS OrgCode VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS InstitutionType VARCHAR(50) NULL;
CREATE OR REPLACE VIEW FeeItem AS SELECT * FROM fin_fee_item;
CREATE OR REPLACE VIEW fin_chart_account AS
  SELECT AccountID, AccountCode, AccountName, 1 - IsMainAccount AS IsPosting FROM accounts;
CREATE TABLE IF NOT EXISTS fin_invoice_line (LineID INT AUTO_INCREMENT PRIMARY KEY, FeeItemID INT NULL);
CREATE TABLE IF NOT EXISTS fin_posting_rule (RuleID INT AUTO_INCREMENT PRIMARY KEY, FeeItemID INT NULL);
-- Fee item save and first setup call this after inserting an item; setup says "a new fee gets its
-- category's default accounts", but no file keeps default accounts per category (nor a category on
-- fin_fee_item), so it fills nothing: the item keeps the accounts it was given, only UpdatedAt is stamped.
DROP PROCEDURE IF EXISTS sp_fee_item_init_default_accounts;
CREATE PROCEDURE sp_fee_item_init_default_accounts(IN p_id INT)
  UPDATE fin_fee_item SET UpdatedAt = NOW() WHERE FeeItemID = p_id;

-- ---------------------------------------------------------------- the fund head whose base currency the fee accrual reads
CREATE TABLE IF NOT EXISTS PRF_FundHead (
  FundHeadID INT AUTO_INCREMENT PRIMARY KEY, BaseCurrencyId INT NULL, IsDeleted TINYINT(1) NOT NULL DEFAULT 0);
CREATE OR REPLACE VIEW ACC_FiscalYears AS
  SELECT FiscalYearID AS FiscalYearId, StartDate, EndDate, 0 AS IsDeleted FROM FiscalYear;

-- ---------------------------------------------------------------- school receipt vouchers
-- The receipt header; the list's filters name its columns as a receipt row (Date, CashAmount, ...).
CREATE TABLE IF NOT EXISTS ac_shvouchers (
  ShID INT AUTO_INCREMENT PRIMARY KEY, SHCode VARCHAR(50) NOT NULL DEFAULT '', SHDate DATE NOT NULL,
  SHType INT NOT NULL DEFAULT 2, ChangeSHType INT NOT NULL DEFAULT 2, CustomerID INT NULL, BatchID INT NULL,
  AmountDC DECIMAL(18,4) NOT NULL DEFAULT 0, AmountBC DECIMAL(18,4) NULL, AmountFC DECIMAL(18,4) NULL, ExchangeRate DECIMAL(18,6) NULL,
  CashBoxAccID INT NULL, SH_IncomeCenterID INT NULL, SH_IsLocked TINYINT(1) NOT NULL DEFAULT 0,
  Status VARCHAR(20) NOT NULL DEFAULT 'Active', SH_Status VARCHAR(20) NOT NULL DEFAULT 'ACTIVE', RowVersion INT NOT NULL DEFAULT 0,
  FollowupCode VARCHAR(50) NULL, ExternalReference VARCHAR(100) NULL, Description VARCHAR(1000) NULL,
  CreatedBy INT NULL, CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  Date DATE AS (SHDate) VIRTUAL, LastUpdateUserID INT AS (CreatedBy) VIRTUAL, CashBoxAccountID INT AS (CashBoxAccID) VIRTUAL,
  CenterID INT AS (SH_IncomeCenterID) VIRTUAL, StatusID INT AS (IF(SH_IsLocked <> 0, 2, 1)) VIRTUAL,
  CashAmount DECIMAL(18,4) AS (AmountDC) VIRTUAL, ReceiptSerial VARCHAR(50) AS (SHCode) VIRTUAL,
  PaperNo VARCHAR(100) AS (ExternalReference) VIRTUAL, Notes VARCHAR(1000) AS (Description) VIRTUAL);
CREATE TABLE IF NOT EXISTS ac_shvoucherlines (
  ShLineID INT AUTO_INCREMENT PRIMARY KEY, ShID INT NOT NULL, StudentID INT NULL, AccountID INT NULL,
  Amount DECIMAL(18,4) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS sch_receipt_allocations (
  AllocationID INT AUTO_INCREMENT PRIMARY KEY, ShID INT NOT NULL, InstallmentID INT NULL, Amount DECIMAL(18,4) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS sch_receipt_invoice_allocations (
  AllocationID INT AUTO_INCREMENT PRIMARY KEY, ShID INT NOT NULL, InvoiceID INT NOT NULL, Amount DECIMAL(18,4) NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS student_credits (
  sm_student_credit INT AUTO_INCREMENT PRIMARY KEY, sm_student INT NOT NULL, credit_date DATE NOT NULL,
  amount DECIMAL(18,4) NOT NULL DEFAULT 0, remaining_amount DECIMAL(18,4) NOT NULL DEFAULT 0, is_deleted TINYINT(1) NOT NULL DEFAULT 0,
  sh_file INT NULL);
CREATE TABLE IF NOT EXISTS credit_usages (
  id INT AUTO_INCREMENT PRIMARY KEY, sm_student_credit INT NOT NULL, int_receipt_ref INT NOT NULL, used_amount DECIMAL(18,4) NOT NULL DEFAULT 0,
  used_ref VARCHAR(100) NULL, used_at DATETIME NULL, is_deleted TINYINT(1) NOT NULL DEFAULT 0);
-- Student invoices that receipts may also settle.
CREATE TABLE IF NOT EXISTS Invoice (
  InvoiceID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, PaymentTitle VARCHAR(200) NULL, DatCreateDat DATE NOT NULL,
  MonTotalPrice DECIMAL(18,4) NOT NULL DEFAULT 0, bit_InvoiceStatus TINYINT(1) NOT NULL DEFAULT 0);
CREATE OR REPLACE VIEW Customer AS SELECT id AS CustomerID, full_name_ar AS FullName FROM students;
-- The installments that plans write in FeeInstallments, under the receipt's and the notifications' names
-- (deleted ones left out; a waived one is removed when it was waived); a contract is their header.
CREATE OR REPLACE VIEW sch_student_installments AS
  SELECT InstallmentID AS id, InstallmentID, ContractID AS HeaderID, ContractID AS FeeContractID, StudentID, FeeItemID,
         CONCAT('قسط ', InstallmentNo) AS SetName, InstallmentNo AS SetNo, DueDate, PayableAmount AS Amount, PayableAmount AS NetAmount,
         0 AS DefermentAmount, 0 AS CreditAmount, PaidAmount, RemainingAmount, Status,
         WaivedAt AS RemovalDate, 0 AS IsPassTerm,
         OriginalAmount AS InstallmentAmount, DiscountAmount, IF(WaivedAt IS NULL, Status, 'WAIVED') AS PaymentStatus
  FROM FeeInstallments WHERE IsDeleted = 0;
CREATE OR REPLACE VIEW sch_student_installment_headers AS
  SELECT ContractID AS id, StudentID, CreatedAt AS SaveDate, IF(IsDeleted = 1, CreatedAt, NULL) AS RemovalDate FROM FeeContracts;
-- The student summary's names of students, their contracts (invoices), discounts, grades and sections.
CREATE OR REPLACE VIEW studioalstudents AS
  SELECT s.id AS StudentId, s.student_code AS StudentCode, '' AS StudentLastName, s.full_name_ar AS StudentFirstName,
         s.enrolled_grade_id AS StudentGradeId, s.enrolled_section_id AS StudentGradeSection,
         COALESCE((SELECT SUM(c.OriginalAmount) FROM FeeContracts c WHERE c.StudentID = s.id AND c.IsDeleted = 0), 0) AS PentPaymentAmount,
         COALESCE((SELECT SUM(c.NetAmount - c.PaidAmount) FROM FeeContracts c WHERE c.StudentID = s.id AND c.IsDeleted = 0), 0) AS LeasePaymentAmount,
         COALESCE((SELECT SUM(c.ExemptionAmount) FROM FeeContracts c WHERE c.StudentID = s.id AND c.IsDeleted = 0), 0) AS TotalDiscountAmount,
         COALESCE((SELECT SUM(c.PaidAmount) FROM FeeContracts c WHERE c.StudentID = s.id AND c.IsDeleted = 0), 0) AS TotalPaidAmount
  FROM students s;
CREATE OR REPLACE VIEW studioinvoice AS
  SELECT ContractID AS InvoiceNumber, StudentID, OriginalAmount AS InitialPrice, 1 AS InvoiceIsConfirmed, IsDeleted AS InvoiceIsDeleted
  FROM FeeContracts;
CREATE OR REPLACE VIEW studiongeneraldiscount AS
  SELECT DiscountID, StudentID, COALESCE(AppliedAmount, Amount) AS Amount, Status = 'APPROVED' AS IsConfirmed, 0 AS IsDeleted
  FROM SCH_StudentDiscount;
CREATE OR REPLACE VIEW studiogradetbl AS SELECT GradeID AS GradeId, Name AS GradeTitle FROM Grades;
CREATE OR REPLACE VIEW studiogradesectiontbl AS SELECT SectionID AS SectionId, Name AS SectionTitle FROM Sections;

-- ---------------------------------------------------------------- names refunds and profitability read the fiscal years and currencies under
CREATE OR REPLACE VIEW FiscalYears AS
  SELECT FiscalYearID, Name AS FiscalYearName, StartDate, EndDate, IsClosed FROM FiscalYear;
CREATE OR REPLACE VIEW acc_currencies AS SELECT CurrencyID, CurrencyCode, CurrencyName, IsBase FROM tblcurrency;
CREATE OR REPLACE VIEW CostCenters AS SELECT Cost_Center_ID AS CostCenterID, Cost_Center_Name AS CostCenterName FROM Cost_Centers;

-- School item distribution (api/school/distribution, SchoolDistributionService).
-- Names the service gives to existing tables become views of them:
CREATE OR REPLACE VIEW schoolstudent AS SELECT id AS StudentID, student_code AS StudentCode, full_name_ar AS StudentName,
    NationalID AS NationalCode, COALESCE(CurrentGradeId, enrolled_grade_id) AS GradeID,
    COALESCE(CurrentSectionId, enrolled_section_id) AS SectionID, COALESCE(CurrentClassId, enrolled_class_id) AS ClassID,
    COALESCE(IsArchived, 0) AS IsArchived, account_id AS AccountID, full_name_en AS FullNameEn FROM students;
CREATE OR REPLACE VIEW schoolgrade AS SELECT GradeID, COALESCE(GradeName, Name) AS GradeName FROM Grades;
CREATE OR REPLACE VIEW schoolsection AS SELECT SectionID, COALESCE(SectionName, Name) AS SectionName FROM Sections;
CREATE OR REPLACE VIEW schoolstore AS SELECT StoreID, StoreName FROM stores;
CREATE OR REPLACE VIEW schemaitemunit AS SELECT iu.ItemUnitID, iu.ItemID, u.UnitName,
    COALESCE(iu.RequireSerial, 0) AS IsSerialTracked, COALESCE(iu.RequireBatchNo, 0) AS IsBatchTracked
    FROM item_units iu LEFT JOIN units u ON u.UnitID = iu.UnitID;
CREATE OR REPLACE VIEW itemmaster AS SELECT ItemID, ItemCode, ItemName FROM items;
CREATE OR REPLACE VIEW chartofaccounts AS SELECT AccountID, AccountName FROM accounts;
CREATE OR REPLACE VIEW schoolacademicyear AS SELECT id AS AcademicYearID, year_name AS YearName FROM sch_academic_year;
-- The distribution's own tables:
CREATE TABLE IF NOT EXISTS schoolitemdistributionplan (
    DistributionPlanID INT AUTO_INCREMENT PRIMARY KEY,
    PlanName VARCHAR(200) NOT NULL,
    AcademicYearID INT NOT NULL DEFAULT 0,
    PlanType VARCHAR(30) NULL,
    DistributionMode VARCHAR(20) NOT NULL,
    MaxDistributions INT NOT NULL DEFAULT 1,
    AlertOnExceed TINYINT NOT NULL DEFAULT 0,
    RevenueAccID INT NULL,
    DefaultStoreID INT NULL,
    DefaultCashBoxID INT NULL,
    AppliesTo VARCHAR(30) NULL,
    GradeIDs VARCHAR(500) NULL,
    SectionIDs VARCHAR(500) NULL,
    Notes VARCHAR(1000) NULL,
    IsActive TINYINT NOT NULL DEFAULT 1,
    CreatedBy INT NULL,
    UpdatedBy INT NULL,
    CreateDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS schoolitemdistributionplanitem (
    DistributionPlanItemID INT AUTO_INCREMENT PRIMARY KEY,
    DistributionPlanID INT NOT NULL,
    ItemUnitID INT NOT NULL,
    QtyPerStudent DECIMAL(18,4) NOT NULL DEFAULT 0,
    UnitPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    DisplayName VARCHAR(200) NULL,
    StoreID INT NULL,
    LineNo INT NOT NULL DEFAULT 0,
    KEY (DistributionPlanID)
);
CREATE TABLE IF NOT EXISTS itemdistribution (
    DistributionID INT AUTO_INCREMENT PRIMARY KEY,
    DistributionPlanID INT NOT NULL,
    StudentID INT NOT NULL,
    AcademicYearID INT NULL,
    DistributionDate DATE NOT NULL,
    DistributionNo INT NOT NULL DEFAULT 1,
    ReceiptHeaderID INT NULL,
    ReceiptCode VARCHAR(50) NULL,
    TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    DistributionMode VARCHAR(20) NULL,
    AutoReceiptStatus VARCHAR(20) NULL,
    ReceivedBy VARCHAR(200) NULL,
    Notes VARCHAR(1000) NULL,
    CreatedBy INT NULL,
    CreateDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    KEY (DistributionPlanID, StudentID)
);
CREATE TABLE IF NOT EXISTS itemdistributionline (
    ItemDistributionLineID INT AUTO_INCREMENT PRIMARY KEY,
    ItemDistributionID INT NOT NULL,
    PlanItemID INT NULL,
    ItemUnitID INT NOT NULL,
    QtyPrepared DECIMAL(18,4) NOT NULL DEFAULT 0,
    QtyDistributed DECIMAL(18,4) NOT NULL DEFAULT 0,
    UnitPrice DECIMAL(18,4) NOT NULL DEFAULT 0,
    LineAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
    KEY (ItemDistributionID)
);

-- ---------------------------------------------------------------- student records (status report, class move, archive folder)
-- The status report (StudentStatusReportService) reads these names of students, classes and sections; it counts
-- genders by their short codes.
ALTER TABLE students
  ADD COLUMN IF NOT EXISTS student_fullname VARCHAR(150) AS (full_name_ar) VIRTUAL,
  ADD COLUMN IF NOT EXISTS student_birth_date VARCHAR(10) AS (DATE_FORMAT(birth_date, '%Y-%m-%d')) VIRTUAL,
  ADD COLUMN IF NOT EXISTS student_gender VARCHAR(20) AS (CASE gender WHEN 'Male' THEN 'M' WHEN 'Female' THEN 'F' ELSE gender END) VIRTUAL,
  ADD COLUMN IF NOT EXISTS archive_folder_relative_path VARCHAR(1000) NULL;
ALTER TABLE Classes
  ADD COLUMN IF NOT EXISTS class_ar_name VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS class_grade INT AS (GradeID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS class_sequence INT AS (SortOrder) VIRTUAL;
ALTER TABLE Sections ADD COLUMN IF NOT EXISTS section_ar_name VARCHAR(120) AS (Name) VIRTUAL;
-- The status report's enrolment events are the enrolments themselves; one ends when the pupil withdraws.
CREATE OR REPLACE VIEW enrollment_events AS
  SELECT StudentID AS student_id, AcademicYearID AS year_id, ClassID AS class_id, SectionID AS section_id,
         EnteredAt AS enroll_start_date, IF(Status = 'Withdrawn', COALESCE(ClosedAt, UpdatedAt), NULL) AS enroll_end_date,
         NULL AS enroll_notes
  FROM StudentEnrollments WHERE IsDeleted = 0;
-- Pupils transferred in from another school; the status report's "transferred" sheet reads it.
CREATE TABLE IF NOT EXISTS students_transfer (
  id INT AUTO_INCREMENT PRIMARY KEY,
  student_id INT NOT NULL,
  transfer_date DATE NULL,
  from_source VARCHAR(200) NULL,
  from_id VARCHAR(50) NULL,
  transfer_reason VARCHAR(500) NULL
);
-- StudentService.TransferStudentAsync names a class, its grade ("department") and stage ("section").
CREATE OR REPLACE VIEW dq_school_classes AS SELECT ClassID AS id, Name AS name, GradeID AS department_id FROM Classes;
CREATE OR REPLACE VIEW dq_school_departments AS SELECT GradeID AS id, StageID AS section_id, Name AS name FROM Grades;
CREATE OR REPLACE VIEW dq_school_sections AS SELECT StageID AS id, Name AS name FROM Stages;
-- StudentArchiveService reads the student's folder context through these names.
CREATE OR REPLACE VIEW Student AS SELECT s.*, s.NationalID AS national_id, s.full_name_ar AS name FROM students s;
ALTER TABLE StudentEnrollments ADD COLUMN IF NOT EXISTS enrolled_on DATETIME AS (EnteredAt) VIRTUAL;
-- Its enrolment's grade is a course grade (stage, grade and section): the enrolment's section, as in 40-academics.sql's Grade view.
CREATE OR REPLACE VIEW Enrollment AS
  SELECT EnrollmentID, AcademicYearID, GradeID, StageID, student_id, enrolled_on, SectionID AS grade_id FROM StudentEnrollments;
CREATE OR REPLACE VIEW academic_year AS SELECT id, year_name AS name FROM sch_academic_year;
CREATE OR REPLACE VIEW course_grade AS
  SELECT se.SectionID AS grade_id, st.Name AS stage, g.Name AS grade, se.Name AS section
  FROM Sections se JOIN Classes c ON c.ClassID = se.ClassID JOIN Grades g ON g.GradeID = c.GradeID
  LEFT JOIN Stages st ON st.StageID = g.StageID;
-- The transfer preview (FeeContractActionsService.TransferImpactAsync) reads a plan's total: the sum of its active lines.
ALTER TABLE FeePlan ADD COLUMN IF NOT EXISTS TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0;
CREATE OR REPLACE TRIGGER FeePlanLine_Total_New AFTER INSERT ON FeePlanLine FOR EACH ROW
  UPDATE FeePlan SET TotalAmount = (SELECT COALESCE(SUM(Amount), 0) FROM FeePlanLine WHERE FeePlanID = NEW.FeePlanID AND IsActive = 1) WHERE FeePlanID = NEW.FeePlanID;
CREATE OR REPLACE TRIGGER FeePlanLine_Total AFTER UPDATE ON FeePlanLine FOR EACH ROW
  UPDATE FeePlan SET TotalAmount = (SELECT COALESCE(SUM(Amount), 0) FROM FeePlanLine WHERE FeePlanID = NEW.FeePlanID AND IsActive = 1) WHERE FeePlanID = NEW.FeePlanID;
CREATE OR REPLACE TRIGGER FeePlanLine_Total_Gone AFTER DELETE ON FeePlanLine FOR EACH ROW
  UPDATE FeePlan SET TotalAmount = (SELECT COALESCE(SUM(Amount), 0) FROM FeePlanLine WHERE FeePlanID = OLD.FeePlanID AND IsActive = 1) WHERE FeePlanID = OLD.FeePlanID;

-- ---------------------------------------------------------------- discounts, refunds, guardians, contracts
-- Reschedule writes an installment through StudentFeeInstallment (Amount is PayableAmount); discounts and
-- the installment list read its original amount (SCH_FeeInstallment.TotalAmount, BaseAmount): it starts as the payable.
CREATE OR REPLACE TRIGGER trg_fee_installment_original BEFORE INSERT ON FeeInstallments FOR EACH ROW
  SET NEW.OriginalAmount = IF(NEW.OriginalAmount = 0, NEW.PayableAmount, NEW.OriginalAmount);
-- Refund validation (VoucherValidationService) and creation (StudentRefundService) read the plans' installments:
-- a waived or deleted installment is final; what is refundable is what was paid less refunds not cancelled.
CREATE OR REPLACE VIEW StudentPayment_Schedule AS
  SELECT InstallmentID, StudentID, PayableAmount AS NetAmount, IF(WaivedAt IS NULL AND IsDeleted = 0, 0, 1) AS IsFinalized, Status
  FROM FeeInstallments;
CREATE OR REPLACE VIEW SchoolStudentRefundable AS
  SELECT i.InstallmentID, i.StudentID,
         i.PaidAmount - COALESCE((SELECT SUM(l.RefundAmount) FROM SchoolStudentRefundLines l JOIN SchoolStudentRefunds x ON x.ShID = l.ShID
                                  WHERE l.InstallmentID = i.InstallmentID AND x.IsCancelled = 'N'), 0) AS RefundableAmount
  FROM FeeInstallments i WHERE i.IsDeleted = 0 AND i.WaivedAt IS NULL;
-- Refunds post discount lines to the school's discount head: the account the discount posting rule names.
CREATE OR REPLACE VIEW SchoolOptions AS
  SELECT 1 AS SchoolOptionID,
         (SELECT ACID FROM SGT_Algorithms WHERE AlgorithmKey = '300-تخفیفات-کاهنده-فروش' ORDER BY AlgorithmID LIMIT 1) AS HeadAccountID,
         (SELECT CurrencyID FROM tblcurrency WHERE IsBase = 1 LIMIT 1) AS SmallestCurrencyID;
CREATE OR REPLACE VIEW SchoolAccountingHeads AS
  SELECT AccountID AS AH_AccountingHeadID, AccountCode AS AP_Code, 1 AS ID_University, IsActive, 0 AS IsLocked FROM accounts;
-- Receipts (ReceiptVoucherService) read the dated rates and each currency's default rate under their own names, and keep batches.
CREATE OR REPLACE VIEW ac_exchange_rates AS
  SELECT RateID, FromCurrencyID, ToCurrencyID, Rate, RateDate, ComputationType AS RateType, COALESCE(RateSource, '') AS Source
  FROM acc_exchangerates;
CREATE OR REPLACE VIEW ac_currencies AS SELECT CurrencyID, RateToBase AS DefaultRate FROM currency;
CREATE TABLE IF NOT EXISTS sch_receipt_batches (
  BatchID INT AUTO_INCREMENT PRIMARY KEY, BatchCode VARCHAR(50) NOT NULL, BatchDate DATE NOT NULL, CashBoxAccID INT NULL,
  CurrencyID INT NULL, ExchangeRate DECIMAL(18,6) NULL, TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0, Description VARCHAR(500) NULL,
  CreatedBy INT NULL, CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);

-- ---------------------------------------------------------------- private institute (PrivateInstituteService)
-- The course catalogue's own fields; the course codes are looked up as sis_courses, and enrolments
-- join the catalogue as ActivityRecordTypes.
ALTER TABLE CoursesCatalog
  ADD COLUMN IF NOT EXISTS Level VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS DurationHours DECIMAL(9,2) NULL,
  ADD COLUMN IF NOT EXISTS SessionCount INT NULL,
  ADD COLUMN IF NOT EXISTS PricePerSession DECIMAL(18,4) NULL,
  ADD COLUMN IF NOT EXISTS PricePackage DECIMAL(18,4) NULL,
  ADD COLUMN IF NOT EXISTS Description TEXT NULL,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1;
CREATE OR REPLACE VIEW sis_courses AS SELECT CourseID AS id, CourseCode AS code, 0 AS Is_Deleted FROM CoursesCatalog;
CREATE OR REPLACE VIEW ActivityRecordTypes AS
  SELECT CourseID AS RecordTypeID, CourseName AS RecordTitle, CourseCode AS RecordCode, SessionCount FROM CoursesCatalog;
-- A learner's course enrolment, its sessions and its payment rows.
CREATE TABLE IF NOT EXISTS LearningEnrollments (
  LearningEnrollmentID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, RecordCategoryKey VARCHAR(30) NOT NULL,
  RecordTypeID INT NOT NULL, AcademicYearID INT NULL, TeacherID INT NULL, TraineeID INT NULL, EnrollDate DATE NOT NULL,
  StartDate DATE NULL, EndDate DATE NULL, PricingType VARCHAR(20) NOT NULL, TotalSessions INT NULL,
  SessionCount INT AS (TotalSessions) VIRTUAL, TotalAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  RemainingAmount DECIMAL(18,4) NOT NULL DEFAULT 0, PaidAmount DECIMAL(18,4) AS (TotalAmount - RemainingAmount) VIRTUAL,
  EnrollmentStatus VARCHAR(20) NOT NULL DEFAULT 'Enrolled', CompletedSessions INT NOT NULL DEFAULT 0,
  HoursCompleted DECIMAL(9,2) NOT NULL DEFAULT 0, CompletionPct DECIMAL(9,2) NOT NULL DEFAULT 0, CompletionDate DATE NULL,
  FinalGrade VARCHAR(50) NULL, Notes VARCHAR(1000) NULL, CreatedBy INT NULL, DateAdded DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS ActivityParticipationSessions (
  SessionID INT AUTO_INCREMENT PRIMARY KEY, EnrollID INT NOT NULL, CourseID INT NOT NULL, SessionNo INT NOT NULL,
  SessionDate DATE NOT NULL, StartTime VARCHAR(10) NULL, EndTime VARCHAR(10) NULL, TopicCovered VARCHAR(500) NULL,
  AttendanceStatus VARCHAR(20) NOT NULL, SessionFee DECIMAL(18,4) NOT NULL DEFAULT 0, IsPaid TINYINT(1) NOT NULL DEFAULT 0,
  PerformanceNote VARCHAR(1000) NULL, RecordedBy INT NULL);
CREATE TABLE IF NOT EXISTS StudentActivityPayments (
  PaymentID INT AUTO_INCREMENT PRIMARY KEY, EnrollID INT NOT NULL, StudentID INT NOT NULL, PaymentDate DATE NOT NULL,
  Amount DECIMAL(18,4) NOT NULL, PaymentType VARCHAR(20) NOT NULL, ReceiptCode VARCHAR(50) NULL, Notes VARCHAR(1000) NULL,
  RecordedBy INT NULL);
ALTER TABLE students ADD COLUMN IF NOT EXISTS StudentName VARCHAR(300) AS (full_name_ar) VIRTUAL;
-- The course's fee contract hangs off a school-wide enrolment row that carries the course and the
-- enrolment's registration number.
ALTER TABLE StudentEnrollments
  ADD COLUMN IF NOT EXISTS CourseID INT NULL,
  ADD COLUMN IF NOT EXISTS RegistrationNo VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS EnrollmentStatus VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL;
-- The contract and its installment are the fee contracts and installments the receipts and statements read.
ALTER TABLE FeeContracts
  ADD COLUMN IF NOT EXISTS TrainingTypeID VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL;
ALTER TABLE FeeInstallments ADD COLUMN IF NOT EXISTS IsAccrual TINYINT(1) NOT NULL DEFAULT 0;
CREATE OR REPLACE VIEW StudentFeeContracts AS
  SELECT ContractID AS FeeContractID, StudentID, EnrollmentID, AcademicYearID, TrainingTypeID, NetAmount AS TotalFee,
         IssueDate AS AgreedDate, RevenuePolicy, CreatedBy, UpdatedBy
  FROM FeeContracts;
CREATE OR REPLACE VIEW StudentTuitionInstallments AS
  SELECT InstallmentID, StudentID, ContractID, FeeItemID, DueDate, PayableAmount AS FeeAmount, IsAccrual, CreatedBy,
         UpdatedByUserId AS UpdatedBy, DiscountAmount AS DiscountApplied, WaivedAmount AS CreditsApplied,
         PaidAmount AS PaidTotal, Status AS InstallmentStatus
  FROM FeeInstallments;
CREATE OR REPLACE FUNCTION FeeContractPaidAmount(p_contract INT) RETURNS DECIMAL(18,4) READS SQL DATA
  RETURN (SELECT IFNULL(SUM(PaidAmount), 0) FROM FeeInstallments WHERE ContractID = p_contract);
-- The course fee item is the fee item whose code is CourseFee.
CREATE OR REPLACE VIEW FeeItems AS SELECT FeeItemID, FeeCode AS FeeItemKey FROM fin_fee_item;

-- ---------------------------------------------------------------- receipts: the student's finance row
-- ReceiptVoucherService reads a student's cost centre here (none when the row is missing) and, on void,
-- copies the totals of the receipt's int_item_mounting row into it; nothing else writes either table.
CREATE TABLE IF NOT EXISTS fin_students (
    sm_student INT PRIMARY KEY,
    cost_center_id INT NULL,
    total_debit DECIMAL(18,4) NOT NULL DEFAULT 0,
    total_credit DECIMAL(18,4) NOT NULL DEFAULT 0,
    balance DECIMAL(18,4) NOT NULL DEFAULT 0,
    is_deleted TINYINT(1) NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS int_item_mounting (
    sh_file INT PRIMARY KEY,
    brdr_sdebt DECIMAL(18,4) NOT NULL DEFAULT 0,
    brdr_scredit DECIMAL(18,4) NOT NULL DEFAULT 0,
    sdebtor_credit DECIMAL(18,4) NOT NULL DEFAULT 0
);

-- ---------------------------------------------------------------- school profitability reports
-- revenue-by-category's cash collected: the receipts' installment allocations, keyed by the receipt's journal
-- (posted with the receipt as its source, reversed under FIN_RECEIPT when the receipt is voided).
CREATE OR REPLACE VIEW acc_payment_allocations AS
  SELECT a.AllocationID, h.RegHeadID AS ReceiptVoucherID, a.InstallmentID, a.Amount AS AppliedAmount,
         IF(h.ReversedByRegHeadID IS NULL, 'APPLIED', 'REVERSED') AS AllocationStatus
  FROM sch_receipt_allocations a JOIN RegHead h ON h.SourceDocType = 'FIN_RECEIPT' AND h.SourceDocID = a.ShID;
-- contribution-margin: the staff the staff pages write are the employees; no job keeps a teacher's own grade or
-- position account, so teachers stand in their own table (the report's direct cost stays 0 until one is set).
CREATE TABLE IF NOT EXISTS staff (StaffID INT AUTO_INCREMENT PRIMARY KEY);
CREATE OR REPLACE VIEW hr_employees AS SELECT StaffID AS EmployeeID, NULL AS PosGradeID FROM staff;
CREATE TABLE IF NOT EXISTS sch_teachers (TeacherID INT AUTO_INCREMENT PRIMARY KEY, EmployeeID INT NULL,
  PosAccountID INT NULL, PrimaryGradeID INT NULL);
-- contribution-margin's teaching hours: each academic year's timetable and its lessons (school_schedule, 40-academics).
-- One lesson of the week: a section's subject with its teacher and room, on a day and period.
CREATE TABLE IF NOT EXISTS school_schedule (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  AcademicYearID INT NOT NULL,
  ClassID INT NULL,
  SectionID INT NULL,
  SubjectID INT NULL,
  StaffID INT NULL,
  RoomID INT NULL,
  DayOfWeekNo INT NOT NULL,
  PeriodID INT NOT NULL,
  IsLocked TINYINT(1) NOT NULL DEFAULT 0,
  RepeatWeeks INT NOT NULL DEFAULT 1,
  IsConfirmed TINYINT(1) NOT NULL DEFAULT 0,
  IsDeleted TINYINT(1) NOT NULL DEFAULT 0,
  CreatedByUserID INT NULL
);
CREATE OR REPLACE VIEW sch_timetables AS
  SELECT id AS TimetableID, IF(is_active = 1 AND is_deleted = 0, 'Active', 'Inactive') AS Status FROM sch_academic_year;
CREATE OR REPLACE VIEW sch_timetable_slots AS
  SELECT Id AS SlotID, AcademicYearID AS TimetableID, ClassID, IF(IsDeleted = 0, 'Active', 'Deleted') AS Status FROM school_schedule;
-- The receipt list's grade and section filter: a student's enrolment (its "class" is the section) and grade,
-- and the sections, as registration and the structure pages write them.
CREATE OR REPLACE VIEW tblstudentenrollments AS
  SELECT EnrollmentID, StudentID, EnrollmentID AS StudentGradeID, SectionID AS ClassID FROM StudentEnrollments WHERE IsDeleted = 0;
CREATE OR REPLACE VIEW tblstudentgrades AS SELECT EnrollmentID AS StudentGradeID, StudentID, GradeID FROM StudentEnrollments;
CREATE OR REPLACE VIEW tblschoolsections AS SELECT SectionID AS ClassID, ClassID AS ParentClassID, Name AS SectionName FROM Sections;
