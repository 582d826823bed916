-- Staff, HR, payroll and attendance.
-- Tables other files also name are created only if missing and get their columns with
-- ADD COLUMN IF NOT EXISTS. Where the code reads one table under several column or table names,
-- generated columns and views join them to the table that is written.

-- StaffCode, Phone, Email, JobTitle and UserID come with the teacher dashboard's columns (40-academics).
ALTER TABLE staff
  ADD COLUMN IF NOT EXISTS DepartmentName VARCHAR(150) NULL,
  ADD COLUMN IF NOT EXISTS Qualification VARCHAR(150) NULL,
  ADD COLUMN IF NOT EXISTS HireDate DATE NULL,
  ADD COLUMN IF NOT EXISTS SalaryAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS AccountID INT NULL,
  ADD COLUMN IF NOT EXISTS PayrollStaffID VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS PayrollStaffCode VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS PayrollUnitCode VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS CostCenterID INT NULL,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(20) NOT NULL DEFAULT 'ACTIVE',
  ADD COLUMN IF NOT EXISTS Notes TEXT NULL,
  ADD COLUMN IF NOT EXISTS SpecialtySubjectID INT NULL,
  ADD COLUMN IF NOT EXISTS BirthDate DATE NULL,
  ADD COLUMN IF NOT EXISTS Gender VARCHAR(10) NULL,
  ADD COLUMN IF NOT EXISTS SchoolStartDate DATE NULL,
  ADD COLUMN IF NOT EXISTS Address VARCHAR(300) NULL,
  ADD COLUMN IF NOT EXISTS LeftDate DATE NULL,
  ADD COLUMN IF NOT EXISTS ContractEndDate DATE NULL,
  ADD COLUMN IF NOT EXISTS BankName VARCHAR(150) NULL,
  ADD COLUMN IF NOT EXISTS IBAN VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS BankAccountNo VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS HikvisionEmployeeNo VARCHAR(32) NULL,
  ADD COLUMN IF NOT EXISTS QrToken VARCHAR(64) NULL,
  ADD COLUMN IF NOT EXISTS PhotoPath VARCHAR(300) NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  ADD COLUMN IF NOT EXISTS ModifiedBy INT NULL,
  ADD COLUMN IF NOT EXISTS ModifiedDate DATETIME NULL,
  ADD COLUMN IF NOT EXISTS NationalID VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS ProfessionalGrade VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS GradeNo INT NULL,
  ADD COLUMN IF NOT EXISTS StepNo INT NULL,
  ADD COLUMN IF NOT EXISTS CertCode VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS ServiceYears DECIMAL(6,2) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS MaritalStatus VARCHAR(5) NULL,
  ADD COLUMN IF NOT EXISTS ChildrenCount INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS PositionAllowance DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS ProfessionalAllowancePercent DECIMAL(9,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS ServiceStartDate DATE NULL,
  ADD COLUMN IF NOT EXISTS LastIncrementDate DATE NULL,
  ADD COLUMN IF NOT EXISTS LastPromotionDate DATE NULL,
  ADD COLUMN IF NOT EXISTS IsPayrollActive TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS ChangedByUserId INT NULL,
  ADD COLUMN IF NOT EXISTS team_id INT NULL,
  ADD COLUMN IF NOT EXISTS position_id INT NULL,
  ADD COLUMN IF NOT EXISTS shift_name VARCHAR(100) NULL;
-- The same row under the names the device, board, report and legacy payroll code read.
ALTER TABLE staff
  ADD COLUMN IF NOT EXISTS id INT AS (StaffID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS STF_Id INT AS (StaffID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS STF_FullName VARCHAR(200) AS (FullName) VIRTUAL,
  ADD COLUMN IF NOT EXISTS STF_Status VARCHAR(20) AS (Status) VIRTUAL,
  ADD COLUMN IF NOT EXISTS STF_CardCode VARCHAR(32) AS (NULL) VIRTUAL,
  ADD COLUMN IF NOT EXISTS STF_Photo INT AS (PhotoPath IS NOT NULL) VIRTUAL,
  ADD COLUMN IF NOT EXISTS STF_FingerCount INT AS (0) VIRTUAL,
  ADD COLUMN IF NOT EXISTS STF_Finger VARCHAR(10) AS (NULL) VIRTUAL,
  ADD COLUMN IF NOT EXISTS STF_Job INT AS (1) VIRTUAL,
  ADD COLUMN IF NOT EXISTS first_name VARCHAR(200) AS (FullName) VIRTUAL,
  ADD COLUMN IF NOT EXISTS last_name VARCHAR(10) AS ('') VIRTUAL,
  ADD COLUMN IF NOT EXISTS FirstName VARCHAR(200) AS (FullName) VIRTUAL,
  ADD COLUMN IF NOT EXISTS LastName VARCHAR(10) AS ('') VIRTUAL,
  ADD COLUMN IF NOT EXISTS national_code VARCHAR(50) AS (NationalID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS employee_no VARCHAR(32) AS (HikvisionEmployeeNo) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Job VARCHAR(150) AS (JobTitle) VIRTUAL,
  ADD COLUMN IF NOT EXISTS ArchivedAt DATE AS (CASE WHEN Status = 'LEFT' THEN LeftDate END) VIRTUAL,
  ADD COLUMN IF NOT EXISTS SuspendDate DATE AS (CASE WHEN Status = 'SUSPENDED' THEN ModifiedDate END) VIRTUAL,
  ADD COLUMN IF NOT EXISTS ArabicFirstName VARCHAR(200) AS (FullName) VIRTUAL,
  ADD COLUMN IF NOT EXISTS ArabicFatherName VARCHAR(10) AS (NULL) VIRTUAL,
  ADD COLUMN IF NOT EXISTS ArabicGrandfatherName VARCHAR(10) AS (NULL) VIRTUAL,
  ADD COLUMN IF NOT EXISTS ArabicSurname VARCHAR(10) AS (NULL) VIRTUAL,
  ADD COLUMN IF NOT EXISTS SalaryDegree INT AS (GradeNo) VIRTUAL,
  ADD COLUMN IF NOT EXISTS SalaryStage INT AS (StepNo) VIRTUAL,
  ADD COLUMN IF NOT EXISTS IsActive INT AS (Status = 'ACTIVE') VIRTUAL,
  ADD COLUMN IF NOT EXISTS EmployeeCode VARCHAR(50) AS (StaffCode) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Position VARCHAR(150) AS (JobTitle) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Department VARCHAR(150) AS (DepartmentName) VIRTUAL,
  ADD COLUMN IF NOT EXISTS DefaultBaseSalary DECIMAL(18,4) AS (SalaryAmount) VIRTUAL,
  ADD COLUMN IF NOT EXISTS DefaultOvertimeType VARCHAR(10) AS (NULL) VIRTUAL;

-- The staff list a few readers name differently.
CREATE OR REPLACE VIEW staff_members AS SELECT StaffID, FullName, HireDate, LeftDate FROM staff;
CREATE OR REPLACE VIEW dqStaff AS
  SELECT StaffID, StaffCode, FullName, StaffType, DepartmentName AS Department, Phone, SpecialtySubjectID AS SpecialtyID,
         Email, HireDate, LeftDate AS LeaveDate, ContractEndDate AS ContractEnd, Notes, Status = 'ACTIVE' AS IsActive
  FROM staff;
-- A staff member's specialty is a subject (the staff record's SpecialtySubjectID).
CREATE OR REPLACE VIEW dqSubcollection AS SELECT SubjectID AS SpecialtyID, SubjectName AS SpecialtyName FROM subjects;
-- The staff load reads the subject assignments (per section, a section standing for a grade level
-- in a year, with its lessons on the timetable), the subjects and the years under dq* names.
CREATE OR REPLACE VIEW dqStaffAssignment AS
  SELECT cs.StaffID, cs.SubjectID, cs.SectionID AS GradeLevel, cs.IsActive AS CurrentFlag, cs.WeeklyHours,
         (SELECT COUNT(*) FROM school_schedule ss WHERE ss.StaffID = cs.StaffID AND ss.SubjectID = cs.SubjectID
            AND ss.SectionID = cs.SectionID AND ss.IsDeleted = 0) AS ScheduledHours
  FROM class_subjects cs WHERE cs.StaffID IS NOT NULL AND cs.SectionID IS NOT NULL;
CREATE OR REPLACE VIEW dqStudySubject AS
  SELECT SubjectID, 0 AS Tier, SubjectName, 0 AS PeriodsPerWeek, NULL AS SpecialtyID, IsActive AND NOT IsDeleted AS IsActive FROM subjects;
CREATE OR REPLACE VIEW dqGradeLevel AS
  SELECT se.SectionID AS GradeLevel, g.Name AS GradeName, c.AcademicYearID AS YearID, c.GradeID, se.Name AS SectionName
  FROM Sections se JOIN Classes c ON c.ClassID = se.ClassID LEFT JOIN Grades g ON g.GradeID = c.GradeID;
CREATE OR REPLACE VIEW dqAcademicYear AS SELECT id AS YearID, year_name AS YearName FROM sch_academic_year;
CREATE TABLE IF NOT EXISTS dqSystemSetting (SettingKey VARCHAR(100) PRIMARY KEY, SettingValue VARCHAR(500) NOT NULL DEFAULT '');

CREATE TABLE IF NOT EXISTS staff_subject (
  TeacherSubjectID INT AUTO_INCREMENT PRIMARY KEY, StaffID INT NOT NULL, SubjectID INT NOT NULL,
  AcademicYearID INT NULL, GradeID INT NULL, ClassID INT NULL, SectionID INT NULL,
  IsPrimary TINYINT(1) NOT NULL DEFAULT 0, CreatedBy INT NULL, ModifiedBy INT NULL);
CREATE TABLE IF NOT EXISTS staff_teams (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(100) NOT NULL);
CREATE TABLE IF NOT EXISTS staff_positions (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(100) NOT NULL);
ALTER TABLE roles
  ADD COLUMN IF NOT EXISTS TR_Id INT NULL,
  ADD COLUMN IF NOT EXISTS TR_Name VARCHAR(100) NULL;
-- The staff job the device roster joins on (staff.STF_Job is 1).
INSERT INTO roles (TR_Id, TR_Name, RoleName) SELECT 1, 'Staff', 'Staff' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM roles WHERE TR_Id = 1);

ALTER TABLE cost_centers ADD COLUMN IF NOT EXISTS CostCenterLabel VARCHAR(150) AS (Cost_Center_Name) VIRTUAL;
CREATE TABLE IF NOT EXISTS documentlines (DocumentLineID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE documentlines
  ADD COLUMN IF NOT EXISTS AccountID INT NULL,
  ADD COLUMN IF NOT EXISTS DebitAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS CreditAmount DECIMAL(18,4) NOT NULL DEFAULT 0;

ALTER TABLE accounts
  ADD COLUMN IF NOT EXISTS effect_of_account_on_balance INT NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS can_be_used_in_documents TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS frozen_status TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS status INT NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS MobileNo VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS PhoneNo VARCHAR(300) NULL,
  ADD COLUMN IF NOT EXISTS ContactName VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS NameEn VARCHAR(200) AS (AccountName) VIRTUAL;
INSERT IGNORE INTO accounts (AccountID, AccountCode, AccLevel, AccountName, ParentAccountID, AccountType, DMType, AccountCatID, IsMainAccount, can_be_used_in_documents) VALUES
  (11, '2111', 3, 'Staff payables', 0, 'Liability', 1, 2, 1, 0),
  (4457, '2112', 3, 'Teacher payables', 0, 'Liability', 1, 2, 1, 0),
  (31285, '2113', 3, 'Driver and owner payables', 0, 'Liability', 1, 2, 1, 0);
-- The payroll runs name the ledger's entries and accounts as JournalEntryHead and AccountHead; the
-- posting service writes them to RegHead and accounts (accounting part).
CREATE OR REPLACE VIEW JournalEntryHead AS SELECT RegHeadID AS EntryID, RegHeadCode AS EntryNo FROM RegHead;
CREATE OR REPLACE VIEW AccountHead AS SELECT AccountID, AccountName, AccountCode FROM accounts;
-- Direct children of each account with their code length, as staff account numbering reads them.
CREATE OR REPLACE VIEW accounts_hesabdari_tree AS
  SELECT c.ParentAccountID AS parentaccountid, c.AccountID AS childaccountid, 1 AS level,
         CHAR_LENGTH(c.AccountCode) - CHAR_LENGTH(p.AccountCode) AS child_accounts_total_code_length
  FROM accounts c JOIN accounts p ON p.AccountID = c.ParentAccountID;

-- ───────────────────────── attendance devices
CREATE TABLE IF NOT EXISTS sch_devices (
  DeviceID INT AUTO_INCREMENT PRIMARY KEY,
  DeviceName VARCHAR(100) NOT NULL, Location VARCHAR(150) NULL, Vendor VARCHAR(30) NOT NULL DEFAULT 'Hikvision',
  Host VARCHAR(100) NOT NULL, Port INT NOT NULL, UseHttps TINYINT(1) NOT NULL DEFAULT 0,
  UserName VARCHAR(64) NOT NULL, PasswordEnc TEXT NULL,
  Model VARCHAR(100) NULL, SerialNo VARCHAR(100) NULL, Firmware VARCHAR(100) NULL, MacAddress VARCHAR(50) NULL,
  IsEnabled TINYINT(1) NOT NULL DEFAULT 1, AutoSyncClock TINYINT(1) NOT NULL DEFAULT 1, PollMinutes INT NOT NULL DEFAULT 5,
  AcceptMinors VARCHAR(200) NULL,
  LastSeenAt DATETIME NULL, LastEventTime DATETIME NULL, LastSyncAt DATETIME NULL,
  LastError VARCHAR(500) NULL, LastErrorAt DATETIME NULL, AuthBlocked TINYINT(1) NOT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL, CreatedBy INT NULL, CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  ModifiedBy INT NULL, ModifiedAt DATETIME NULL);
CREATE OR REPLACE VIEW devices AS SELECT DeviceID AS D_Id, IsEnabled AS D_Driver FROM sch_devices;
CREATE OR REPLACE VIEW hikvision_devices AS SELECT DeviceID, DeviceName FROM sch_devices;

-- Who is enrolled on which device under which employee number, and how far the push got.
CREATE TABLE IF NOT EXISTS device_staff (
  SD_Id INT AUTO_INCREMENT PRIMARY KEY,
  SD_Device INT NOT NULL, SD_Staff INT NOT NULL, SD_EmployeeNo VARCHAR(32) NOT NULL,
  SD_Sync VARCHAR(20) NOT NULL DEFAULT 'new', SD_SyncError VARCHAR(300) NULL,
  SD_SyncedAt DATETIME(6) NULL, SD_PushedAt DATETIME(6) NULL,
  SD_PushCards INT NULL, SD_PushHasFace INT NULL, SD_CardNo VARCHAR(32) NULL, SD_AttendanceCode VARCHAR(32) NULL,
  SD_Fingerprint INT NULL, SD_User INT NULL, RSD_UserType VARCHAR(20) NULL,
  UNIQUE KEY ux_device_staff_emp (SD_Device, SD_EmployeeNo),
  UNIQUE KEY ux_device_staff_staff (SD_Device, SD_Staff));
CREATE OR REPLACE VIEW hikvision_users AS
  SELECT SD_Staff AS StaffID, SD_EmployeeNo AS EmployeeNo, SD_Device AS DeviceID,
         CASE WHEN SD_PushHasFace = 1 THEN 'uploaded' END AS FaceDataStatus
  FROM device_staff;

-- What the device itself reported holding.
CREATE TABLE IF NOT EXISTS device_remote_staff_user (
  RSD_Id INT AUTO_INCREMENT PRIMARY KEY,
  RSD_Device INT NOT NULL, RSD_Staff INT NULL, RSD_Employee VARCHAR(32) NOT NULL, RSD_Name VARCHAR(100) NULL,
  RSD_HasFace TINYINT(1) NOT NULL DEFAULT 0, RSD_FingerCount INT NOT NULL DEFAULT 0, RSD_CardCount INT NOT NULL DEFAULT 0,
  RSD_Enabled TINYINT(1) NOT NULL DEFAULT 1, RSD_Status VARCHAR(20) NOT NULL DEFAULT 'read',
  RSD_SeenAt DATETIME(6) NULL, RSD_Error VARCHAR(300) NULL,
  RSD_UserType VARCHAR(20) AS (RSD_Status) VIRTUAL);

-- Raw punches (manufacturer_id 55) share `attendance` with the student rows other pages read.
CREATE TABLE IF NOT EXISTS attendance (id BIGINT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE attendance
  ADD COLUMN IF NOT EXISTS StaffID INT NULL,
  ADD COLUMN IF NOT EXISTS device_id VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS punch_at DATETIME NULL,
  ADD COLUMN IF NOT EXISTS manufacturer_id INT NULL,
  ADD COLUMN IF NOT EXISTS MessageType INT NULL,
  ADD COLUMN IF NOT EXISTS last_employee_no VARCHAR(32) NULL,
  ADD COLUMN IF NOT EXISTS major_code INT NULL,
  ADD COLUMN IF NOT EXISTS minor_code INT NULL,
  ADD COLUMN IF NOT EXISTS device_name VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS camera_ip VARCHAR(64) NULL,
  ADD COLUMN IF NOT EXISTS attendance_note VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS source VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS matched_by_employee_no TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS major_event_type VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS list_name VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS match_reason VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS received_at DATETIME NULL,
  ADD COLUMN IF NOT EXISTS student_id INT NULL,
  ADD COLUMN IF NOT EXISTS academic_year_id INT NULL,
  ADD COLUMN IF NOT EXISTS status VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS attendance_date DATE NULL,
  ADD COLUMN IF NOT EXISTS AttDate DATE NULL;
ALTER TABLE attendance ADD UNIQUE KEY IF NOT EXISTS ux_attendance_punch (device_id, last_employee_no, punch_at, major_code, minor_code);
ALTER TABLE attendance ADD KEY IF NOT EXISTS ix_attendance_staff (StaffID, punch_at);
-- The raw feed and the unmatched queue read the device id; a QR punch's device 'QR' is none.
CREATE OR REPLACE VIEW staff_attendance_events AS
  SELECT id, StaffID AS last_staff_id, last_employee_no, major_code, minor_code, device_name, camera_ip,
         punch_at AS event_time, attendance_note, source, matched_by_employee_no, major_event_type, list_name,
         match_reason, received_at, NULLIF(device_id, 'QR') AS device_id
  FROM attendance WHERE manufacturer_id = 55;
CREATE OR REPLACE VIEW staff_unmatched_events AS
  SELECT StaffID AS last_staff_id, device_id, last_employee_no, MAX(device_name) AS device_name, MAX(camera_ip) AS camera_ip,
         MAX(list_name) AS list_name, COUNT(*) AS cnt, MIN(punch_at) AS first_at, MAX(punch_at) AS last_at
  FROM attendance
  WHERE manufacturer_id = 55 AND StaffID IS NULL AND last_employee_no IS NOT NULL AND MessageType IN (0, 1)
  GROUP BY device_id, last_employee_no, StaffID;

-- ───────────────────────── staff days
-- The day worked out from the punches (the deriver owns it).
CREATE TABLE IF NOT EXISTS staff_attendance_day (
  staff_id INT NOT NULL, att_date DATE NOT NULL, AcademicYearID INT NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'present', check_in DATETIME NULL, check_out DATETIME NULL, event_count INT NOT NULL DEFAULT 0,
  shift_id INT NULL, late_minutes INT NOT NULL DEFAULT 0, early_leave_minutes INT NOT NULL DEFAULT 0,
  excused_minutes INT NOT NULL DEFAULT 0, worked_minutes INT NULL, punch_source VARCHAR(20) NULL,
  missing_checkout TINYINT(1) NOT NULL DEFAULT 0, updated_by INT NULL,
  updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  StaffID INT AS (staff_id) VIRTUAL,
  PRIMARY KEY (staff_id, att_date));
-- The status entered by hand (day sheet, day close, absence review).
CREATE TABLE IF NOT EXISTS staff_attendance (
  StaffID INT NOT NULL, att_date DATE NOT NULL, AcademicYearID INT NULL,
  att_status VARCHAR(20) NULL, notes VARCHAR(500) NULL, shift_id INT NULL, close_source VARCHAR(20) NULL,
  updated_by INT NULL, updated_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
  PRIMARY KEY (StaffID, att_date));
CREATE TABLE IF NOT EXISTS staff_attendance_audit_log (
  id INT AUTO_INCREMENT PRIMARY KEY, StaffID INT NOT NULL, att_date DATE NOT NULL, action VARCHAR(30) NOT NULL,
  updated_by INT NULL, created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS attendance_manual_month_lock (
  att_year INT NOT NULL, att_month INT NOT NULL, key_num INT AS (att_year * 12 + att_month) PERSISTENT,
  PRIMARY KEY (att_year, att_month));
CREATE TABLE IF NOT EXISTS attendance_edit_window (id INT AUTO_INCREMENT PRIMARY KEY, date_from DATE NOT NULL, date_to DATE NOT NULL);
CREATE TABLE IF NOT EXISTS staff_payroll_sheet_staging (
  id INT AUTO_INCREMENT PRIMARY KEY, sheet_key_year INT NOT NULL, sheet_key_month INT NOT NULL, status VARCHAR(20) NOT NULL);
CREATE TABLE IF NOT EXISTS attendance_day_close (
  close_date DATE PRIMARY KEY, closed_at DATETIME NOT NULL, mode VARCHAR(20) NOT NULL,
  absent_count INT NOT NULL DEFAULT 0, pending_count INT NOT NULL DEFAULT 0, closed_by INT NULL, notes VARCHAR(500) NULL);
CREATE TABLE IF NOT EXISTS attendance_absence_review (
  ReviewID INT AUTO_INCREMENT PRIMARY KEY, StaffID INT NOT NULL, AbsenceDate DATE NOT NULL,
  Status VARCHAR(20) NOT NULL DEFAULT 'pending', DecisionNote VARCHAR(500) NULL, DecidedBy INT NULL, DecidedAt DATETIME NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, UNIQUE KEY ux_review_day (StaffID, AbsenceDate));

-- Shifts as AttendanceCalendar reads them; assignments, holidays, hourly permissions.
CREATE TABLE IF NOT EXISTS Shifts (
  ShiftID INT AUTO_INCREMENT PRIMARY KEY, ShiftName VARCHAR(100) NOT NULL, StartTime TIME NOT NULL, EndTime TIME NOT NULL,
  WorkDays VARCHAR(20) NOT NULL DEFAULT '', IsFlexible TINYINT(1) NOT NULL DEFAULT 0, GraceMinutes INT NULL, EarlyGraceMinutes INT NULL,
  IsDefault TINYINT(1) NOT NULL DEFAULT 0, IsActive TINYINT(1) NOT NULL DEFAULT 1, Holiday TINYINT(1) NOT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL, UpdatedBy INT NULL, UpdatedAt DATETIME NULL);
CREATE TABLE IF NOT EXISTS StaffShifts (
  AssignmentID INT AUTO_INCREMENT PRIMARY KEY, StaffID INT NOT NULL, ShiftID INT NOT NULL,
  EffectiveDateTimeStamp DATE NOT NULL, EndDate DATE NULL, Notes VARCHAR(500) NULL, CreatedBy INT NULL, CreatedAt DATETIME NULL);
CREATE TABLE IF NOT EXISTS Holidays (
  HolidayID INT AUTO_INCREMENT PRIMARY KEY, Title VARCHAR(150) NOT NULL, FromDate DATE NOT NULL, ToDate DATE NOT NULL,
  HolidayType VARCHAR(20) NOT NULL DEFAULT 'Official', Recurring TINYINT(1) NOT NULL DEFAULT 0, Notes VARCHAR(500) NULL, UpdatedBy INT NULL);
CREATE TABLE IF NOT EXISTS permission_slips (
  PermissionID INT AUTO_INCREMENT PRIMARY KEY, StaffID INT NOT NULL, slip_date DATE NOT NULL, slip_from TIME NOT NULL, slip_to TIME NOT NULL,
  Reason VARCHAR(500) NULL, CreatedBy INT NULL, CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);

-- ───────────────────────── leaves and advances
CREATE TABLE IF NOT EXISTS staff_leave_types (
  LeaveTypeID INT AUTO_INCREMENT PRIMARY KEY, LeaveCode VARCHAR(20) NOT NULL UNIQUE, LeaveName VARCHAR(100) NOT NULL,
  IsPaid TINYINT(1) NOT NULL DEFAULT 1, AnnualBalance INT NOT NULL DEFAULT 0);
-- A leave needs a type; these are the kinds the payroll tells apart (paid or not).
INSERT IGNORE INTO staff_leave_types (LeaveCode, LeaveName, IsPaid, AnnualBalance) VALUES
  ('ANNUAL', 'Annual leave', 1, 30), ('SICK', 'Sick leave', 1, 0), ('UNPAID', 'Unpaid leave', 0, 0);
CREATE TABLE IF NOT EXISTS staff_leaves (
  LeaveID INT AUTO_INCREMENT PRIMARY KEY, StaffID INT NOT NULL, LeaveTypeID INT NOT NULL, LeaveType VARCHAR(100) NOT NULL,
  DateFrom DATE NOT NULL, DateTo DATE NOT NULL, DaysCount INT NOT NULL, Status VARCHAR(20) NOT NULL DEFAULT 'Approved',
  Reason VARCHAR(500) NOT NULL DEFAULT '', CreatedBy INT NULL, CreatedAt DATETIME NULL);
CREATE TABLE IF NOT EXISTS StaffAdvance (
  AdvanceID INT AUTO_INCREMENT PRIMARY KEY, StaffID INT NOT NULL, GivenDate DATE NOT NULL,
  Amount DECIMAL(18,4) NOT NULL, InstallmentAmount DECIMAL(18,4) NOT NULL, RemainingAmount DECIMAL(18,4) NOT NULL,
  Status VARCHAR(20) NOT NULL DEFAULT 'Given', Reason VARCHAR(500) NOT NULL DEFAULT '', PaymentAccountID INT NULL,
  RegHeadID INT NULL, CreatedBy INT NULL, CreatedDate DATETIME NULL, UpdatedBy INT NULL, UpdatedDate DATETIME NULL,
  AmountGranted DECIMAL(18,4) AS (Amount) VIRTUAL);

-- ───────────────────────── payroll (national scale)
CREATE TABLE IF NOT EXISTS salary_scale (
  GradeNo INT NOT NULL, StepNo INT NOT NULL, Nominal DECIMAL(18,4) NOT NULL DEFAULT 0, TableCode VARCHAR(20) NULL,
  MaritalStatus VARCHAR(5) NULL, IsActive TINYINT(1) NOT NULL DEFAULT 1, PRIMARY KEY (GradeNo, StepNo));
CREATE TABLE IF NOT EXISTS salary_formula (Id INT AUTO_INCREMENT PRIMARY KEY, Code INT NOT NULL);
CREATE TABLE IF NOT EXISTS certificate_types (
  Code VARCHAR(30) PRIMARY KEY, Title VARCHAR(100) NOT NULL, Percent DECIMAL(9,4) NOT NULL DEFAULT 0,
  MasterGrade INT NULL, FormulaId INT NULL, IsActive TINYINT(1) NOT NULL DEFAULT 1);
-- The certificate kinds a service card names; the payroll page sets only their allowance percent.
INSERT IGNORE INTO certificate_types (Code, Title, Percent) VALUES
  ('PHD', 'Doctorate', 0), ('MSC', 'Master', 0), ('BSC', 'Bachelor', 0), ('DIP', 'Diploma', 0), ('SEC', 'Secondary', 0);
CREATE TABLE IF NOT EXISTS staff_service_card_setting (
  SettingKey VARCHAR(100) PRIMARY KEY, SettingValue VARCHAR(100) NOT NULL, ChangedByUserId INT NULL);
-- The payroll reads the settings the service-card page saves.
CREATE OR REPLACE VIEW hr_payroll_settings AS
  SELECT SettingKey AS setting_key, SettingValue AS setting_value FROM staff_service_card_setting;
CREATE TABLE IF NOT EXISTS PayrollAccountRule (RuleKey VARCHAR(50) PRIMARY KEY, AccountID INT NULL);
-- One table for the monthly runs, under the names of the national-scale and the legacy payroll.
CREATE TABLE IF NOT EXISTS PayrollRun (PayrollRunID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE PayrollRun
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS PayrollRunTitle VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS RunYear INT NULL,
  ADD COLUMN IF NOT EXISTS RunMonth INT NULL,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(20) NOT NULL DEFAULT 'Draft',
  ADD COLUMN IF NOT EXISTS WorkingDaysPerMonth INT NOT NULL DEFAULT 30,
  ADD COLUMN IF NOT EXISTS ExpenseAccountID INT NULL,
  ADD COLUMN IF NOT EXISTS Remarks TEXT NULL,
  ADD COLUMN IF NOT EXISTS TotalLines INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS TotalEarnings DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS TotalDeductions DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS NetToPay DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS EntryID INT NULL,
  ADD COLUMN IF NOT EXISTS PostedDate DATETIME NULL,
  ADD COLUMN IF NOT EXISTS PostedBy INT NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS CreatedDate DATETIME NULL,
  ADD COLUMN IF NOT EXISTS UpdatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS IsDeleted TINYINT(1) NOT NULL DEFAULT 0;
CREATE TABLE IF NOT EXISTS PayrollRunLine (
  PayrollRunLineID INT AUTO_INCREMENT PRIMARY KEY, PayrollRunID INT NOT NULL, StaffID INT NOT NULL, AccountID INT NULL,
  WorkingDays INT NOT NULL DEFAULT 0, AttendedDays INT NOT NULL DEFAULT 0, AbsentDays INT NOT NULL DEFAULT 0, HalfDays INT NOT NULL DEFAULT 0,
  NominalSalary DECIMAL(18,4) NOT NULL DEFAULT 0, AllowancesTotal DECIMAL(18,4) NOT NULL DEFAULT 0,
  TotalEarnings DECIMAL(18,4) NOT NULL DEFAULT 0, AbsenceDeduction DECIMAL(18,4) NOT NULL DEFAULT 0,
  LateMinutes INT NOT NULL DEFAULT 0, LateDeduction DECIMAL(18,4) NOT NULL DEFAULT 0,
  TotalDeductions DECIMAL(18,4) NOT NULL DEFAULT 0, NetSalary DECIMAL(18,4) NOT NULL DEFAULT 0,
  CONSTRAINT fk_payroll_line_run FOREIGN KEY (PayrollRunID) REFERENCES PayrollRun (PayrollRunID) ON DELETE CASCADE);
CREATE TABLE IF NOT EXISTS PayrollRunItem (
  PayrollRunItemID INT AUTO_INCREMENT PRIMARY KEY, PayrollRunLineID INT NOT NULL, Kind VARCHAR(20) NOT NULL,
  RuleKey VARCHAR(50) NOT NULL, ItemName VARCHAR(150) NOT NULL, Amount DECIMAL(18,4) NOT NULL DEFAULT 0,
  AccountID INT NULL, SortOrder INT NOT NULL DEFAULT 0,
  CONSTRAINT fk_payroll_item_line FOREIGN KEY (PayrollRunLineID) REFERENCES PayrollRunLine (PayrollRunLineID) ON DELETE CASCADE);
-- The month rule and the bank file read the runs and their lines under these names.
CREATE OR REPLACE VIEW tblPayrollRun AS
  SELECT PayrollRunID AS RunID, PayrollRunTitle AS Title, RunYear AS AccountingYear, RunMonth AS AccountingMonth,
         Status, IsDeleted
  FROM PayrollRun;
CREATE OR REPLACE VIEW tblPayrollRunItem AS
  SELECT l.PayrollRunID AS RunID, l.StaffID, s.StaffCode AS StaffCodeSnapshot, s.FullName AS FullNameSnapshot,
         s.BankName AS BankNameSnapshot, s.IBAN AS IBANSnapshot, s.BankAccountNo AS AccountNoSnapshot, l.NetSalary AS NetPayable
  FROM PayrollRunLine l JOIN staff s ON s.StaffID = l.StaffID;

-- Salary components (earnings and deductions a staff member carries every month).
CREATE TABLE IF NOT EXISTS salary_components (
  ComponentID INT AUTO_INCREMENT PRIMARY KEY, ComponentCode VARCHAR(30) NOT NULL, ComponentName VARCHAR(100) NOT NULL,
  ComponentType VARCHAR(20) NOT NULL, AccountID INT NULL, IsActive TINYINT(1) NOT NULL DEFAULT 1, SortOrder INT NOT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL, CreatedBy INT NULL);
CREATE TABLE IF NOT EXISTS staff_salary_components (
  StaffSalCompID INT AUTO_INCREMENT PRIMARY KEY, StaffID INT NOT NULL, ComponentID INT NOT NULL,
  Amount DECIMAL(18,4) NOT NULL DEFAULT 0, EffectiveFrom DATE NULL, Notes VARCHAR(500) NULL, CreatedBy INT NULL);
CREATE TABLE IF NOT EXISTS staff_bank_accounts (
  StaffBankAccountID INT AUTO_INCREMENT PRIMARY KEY, StaffID INT NOT NULL, AccountID INT NULL, CurrencyID INT NULL,
  IsDefault TINYINT(1) NOT NULL DEFAULT 1, IsActive TINYINT(1) NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS staffattendance (
  StaffID INT NOT NULL, AcademicYearID INT NULL, AttendanceDate DATE NOT NULL, Status VARCHAR(30) NOT NULL,
  Notes VARCHAR(500) NULL, PunchInAt DATETIME NULL, PunchOutAt DATETIME NULL, PunchSubject VARCHAR(100) NULL, CreatedBy INT NULL,
  PRIMARY KEY (StaffID, AttendanceDate));
CREATE TABLE IF NOT EXISTS staff_excuses (id INT AUTO_INCREMENT PRIMARY KEY, status VARCHAR(30) NOT NULL);
CREATE TABLE IF NOT EXISTS extra_works (id INT AUTO_INCREMENT PRIMARY KEY, status VARCHAR(30) NOT NULL);
CREATE TABLE IF NOT EXISTS employee_requests (id INT AUTO_INCREMENT PRIMARY KEY, status VARCHAR(30) NOT NULL);

-- Settings store of the device rules (SettingKey unique).
CREATE TABLE IF NOT EXISTS tblSetting (SettingKey VARCHAR(100) PRIMARY KEY);
ALTER TABLE tblSetting
  ADD COLUMN IF NOT EXISTS SettingValue TEXT NULL,
  ADD COLUMN IF NOT EXISTS ValueType VARCHAR(20) NULL,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL,
  ADD COLUMN IF NOT EXISTS ModifiedBy INT NULL;

CREATE OR REPLACE VIEW tbl_User AS SELECT UserID, FullName FROM users;
CREATE OR REPLACE VIEW tbl_SchoolAcademicYear AS SELECT id AS AcademicYearID, year_name AS Name FROM sch_academic_year;
-- A class with the school stage code its grade's stage carries (transport is for the primary stage).
CREATE OR REPLACE VIEW tbl_SchoolClass AS
  SELECT c.ClassID, c.Name AS ClassName, st.StageCode AS StageID
  FROM Classes c LEFT JOIN Grades g ON g.GradeID = c.GradeID LEFT JOIN Stages st ON st.StageID = g.StageID;
ALTER TABLE Classes
  ADD COLUMN IF NOT EXISTS class_id INT AS (ClassID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS class_name VARCHAR(120) AS (Name) VIRTUAL;
ALTER TABLE Sections
ADD COLUMN IF NOT EXISTS section_id INT AS (SectionID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS section_name VARCHAR(120) AS (Name) VIRTUAL,
  ADD COLUMN IF NOT EXISTS academic_year_id INT AS (AcademicYearID) VIRTUAL;

CREATE OR REPLACE VIEW general_prefs AS
  SELECT 'base_currency_id' AS setting_key,
         CAST(COALESCE((SELECT MAX(BaseCurrencyID) FROM CompanyInfo),
                       (SELECT MIN(CurrencyID) FROM tblCurrency WHERE IsBase = 1)) AS CHAR) AS setting_value
  FROM DUAL
  HAVING setting_value IS NOT NULL
  UNION ALL
  SELECT 'current_academic_year_id', CAST(MAX(id) AS CHAR) FROM sch_academic_year WHERE is_active = 1 AND is_deleted = 0 HAVING MAX(id) IS NOT NULL;

-- Classes and sections (academics) under the names the staff, letter and health pages read.
ALTER TABLE Sections ADD COLUMN IF NOT EXISTS SortOrder INT DEFAULT 0;
-- The classes are written to Classes; school_classes (an empty table in the academics file) becomes
-- a view of them, with the academics part's Id beside the names read here.
DROP TABLE IF EXISTS school_classes;
CREATE OR REPLACE VIEW school_classes AS
  SELECT ClassID, ClassID AS Id, GradeID, Name AS ClassName, ClassID AS class_id, Name AS class_name, SortOrder AS sort_order
  FROM Classes;
CREATE OR REPLACE VIEW class_sections AS
  SELECT SectionID, ClassID, Name AS Name_Ar, SectionID AS section_id, Name AS section_name, SortOrder AS sort_order,
         NULL AS SupervisorStaffID, IsDeleted
  FROM Sections;
CREATE OR REPLACE VIEW ref_sections AS SELECT SectionID, SectionCode, SectionName FROM Sections;
ALTER TABLE Grades ADD COLUMN IF NOT EXISTS ClassName VARCHAR(120) AS (Name) VIRTUAL;
-- Active enrolments as student attendance reads them.
CREATE OR REPLACE VIEW enrollments AS
  SELECT EnrollmentID, StudentID, AcademicYearID, ClassID, SectionID, Status,
         StudentID AS student_id, AcademicYearID AS academic_year_id, ClassID AS class_id, SectionID AS section_id
  FROM StudentEnrollments;

ALTER TABLE students
  ADD COLUMN IF NOT EXISTS FirstName VARCHAR(200) AS (full_name_ar) VIRTUAL,
  ADD COLUMN IF NOT EXISTS LastName VARCHAR(10) AS ('') VIRTUAL,
  ADD COLUMN IF NOT EXISTS first_name VARCHAR(200) AS (full_name_ar) VIRTUAL,
  ADD COLUMN IF NOT EXISTS last_name VARCHAR(10) AS ('') VIRTUAL,
  ADD COLUMN IF NOT EXISTS mobile_number VARCHAR(50) AS (guardian_phone) VIRTUAL,
  ADD COLUMN IF NOT EXISTS academic_year_id INT AS (enrolled_year_id) VIRTUAL;
CREATE OR REPLACE VIEW tbl_SchoolStudent AS
  SELECT s.id AS StudentID, s.full_name_ar AS FullNameArabic, s.student_code AS StudentNumber, s.enrolled_class_id AS CurrentClassID,
         (SELECT MIN(gs.GuardianID) FROM tbl_GuardianToStudent gs WHERE gs.StudentID = s.id AND gs.IsPrimary = 1) AS PrimaryGuardianID,
         s.birth_date AS BirthDate, s.gender AS Gender, COALESCE(s.status, 'Active') <> 'Withdrawn' AS IsActive,
         NULL AS ConsentStatus
  FROM students s;
CREATE OR REPLACE VIEW tbl_SchoolGuardian AS
  SELECT GuardianID, FullName, Phone1 AS PrimaryPhone, Phone2 AS SecondaryPhone, Phone1 AS WhatsAppPhone FROM tbl_GuardianProfiles;
-- The students with dues and their installments as the installment reminders read them (they tell an
-- overdue installment by its date: the 'Overdue' that the fee recalculation writes is an unpaid one to them).
CREATE OR REPLACE VIEW school_Students AS
  SELECT id AS StudentID, student_code AS StudentCode, full_name_ar AS StudentName, guardian_name AS FatherName,
         guardian_phone AS FatherPhone, CAST(NULL AS CHAR(30)) AS ParentPhone
  FROM students;
CREATE OR REPLACE VIEW school_Installments AS
  SELECT InstallmentID, StudentID, PayableAmount AS Amount, PaidAmount, DueDate, IF(Status = 'Overdue', 'Unpaid', Status) AS Status
  FROM FeeInstallments WHERE IsDeleted = 0;
CREATE OR REPLACE VIEW tbl_Staff AS SELECT StaffID, FullName FROM staff;

-- ───────────────────────── student attendance (sessions and lines)
CREATE TABLE IF NOT EXISTS attendance_sessions (
  attendance_session_id INT AUTO_INCREMENT PRIMARY KEY, academic_year_id INT NOT NULL, class_id INT NULL, section_id INT NULL,
  subject_id INT NULL, attendance_date DATE NOT NULL, class_teacher_id INT NOT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS attendance_lines (
  attendance_line_id INT AUTO_INCREMENT PRIMARY KEY, attendance_session_id INT NOT NULL, student_id INT NOT NULL,
  attendance_status VARCHAR(20) NOT NULL, notes VARCHAR(300) NULL,
  UNIQUE KEY ux_attendance_line (attendance_session_id, student_id),
  CONSTRAINT fk_attendance_line_session FOREIGN KEY (attendance_session_id) REFERENCES attendance_sessions (attendance_session_id) ON DELETE CASCADE);
-- The user who took a session, as the session list names the teacher.
CREATE OR REPLACE VIEW class_teachers AS SELECT UserID AS class_teacher_id, COALESCE(FullName, UserName) AS full_name FROM users;
ALTER TABLE subjects
  ADD COLUMN IF NOT EXISTS subject_id INT AS (SubjectID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS subject_name VARCHAR(150) AS (SubjectName) VIRTUAL,
  ADD COLUMN IF NOT EXISTS subject_code VARCHAR(50) AS (SubjectCode) VIRTUAL;
-- Today's student attendance (api/attendance/today) reads the lines that the QR scan and the class sessions write.
CREATE OR REPLACE VIEW studentattendance AS
  SELECT l.student_id AS StudentID, s.attendance_date AS AttendanceDate, l.attendance_status AS AttendanceType,
         l.notes AS AttendanceNote, s.created_at AS RecordedAt
  FROM attendance_lines l JOIN attendance_sessions s ON s.attendance_session_id = l.attendance_session_id;
-- The student profile's attendance tab reads the same lines, with the session's class and section.
CREATE OR REPLACE VIEW students_attendance AS
  SELECT l.attendance_line_id AS AttendanceID, l.student_id AS StudentID, s.section_id AS SectionID,
         s.attendance_date AS AttendanceDate, l.attendance_status AS StatusText, l.notes AS Note,
         c.Name AS ClassName, sc.Name AS SectionName, s.class_teacher_id AS CreatedBy, s.created_at AS CreatedAt, 0 AS IsDeleted
  FROM attendance_lines l JOIN attendance_sessions s ON s.attendance_session_id = l.attendance_session_id
  LEFT JOIN Classes c ON c.ClassID = s.class_id LEFT JOIN Sections sc ON sc.SectionID = s.section_id;
-- A student's hard delete, its summary and the archived list reach the same lines as dq_attendance.
CREATE OR REPLACE VIEW dq_attendance AS SELECT attendance_line_id AS id, student_id FROM attendance_lines;

-- ───────────────────────── transportation
CREATE TABLE IF NOT EXISTS tbl_SchoolBus (
  BusID INT AUTO_INCREMENT PRIMARY KEY, BusCode VARCHAR(30) NOT NULL, PlateNumber VARCHAR(30) NOT NULL,
  DriverName VARCHAR(100) NULL, DriverPhone VARCHAR(30) NULL, DriverStaffID INT NULL, Capacity INT NOT NULL DEFAULT 0,
  BusModel VARCHAR(60) NULL, BusYear INT NULL, IsActive TINYINT(1) NOT NULL DEFAULT 1, IsArchived TINYINT(1) NOT NULL DEFAULT 0,
  Notes VARCHAR(500) NULL);
CREATE TABLE IF NOT EXISTS tbl_SchoolTransportationRoute (
  RouteID INT AUTO_INCREMENT PRIMARY KEY, BusID INT NOT NULL, Name VARCHAR(100) NOT NULL,
  TripDepartureTime VARCHAR(10) NULL, TripArrivalTime VARCHAR(10) NULL, Direction VARCHAR(20) NOT NULL DEFAULT 'both',
  Fee DECIMAL(18,4) NOT NULL DEFAULT 0, IsActive TINYINT(1) NOT NULL DEFAULT 1, AcademicYearID INT NULL, Notes VARCHAR(500) NULL);
CREATE TABLE IF NOT EXISTS tbl_SchoolTransportationStop (
  StopID INT AUTO_INCREMENT PRIMARY KEY, RouteID INT NOT NULL, StopName VARCHAR(100) NOT NULL, StopOrder INT NOT NULL DEFAULT 0,
  Neighborhood VARCHAR(100) NULL, EstimatedTime VARCHAR(10) NULL);

-- ───────────────────────── student health
CREATE TABLE IF NOT EXISTS la_student_health (
  HealthID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL UNIQUE, BloodType VARCHAR(5) NULL, Allergies VARCHAR(500) NULL,
  ChronicConditions VARCHAR(500) NULL, Medications VARCHAR(500) NULL, Disabilities VARCHAR(500) NULL,
  EmergencyContact VARCHAR(100) NULL, EmergencyPhone VARCHAR(30) NULL, DoctorName VARCHAR(100) NULL, DoctorPhone VARCHAR(30) NULL,
  InsuranceNumber VARCHAR(50) NULL, Notes VARCHAR(500) NULL, UpdatedDate DATETIME NULL);
CREATE TABLE IF NOT EXISTS la_clinic_visits (
  VisitID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, VisitDate DATE NOT NULL, Complaint VARCHAR(500) NULL,
  Diagnosis VARCHAR(500) NULL, Treatment VARCHAR(500) NULL, Temperature DECIMAL(4,1) NULL, BloodPressure VARCHAR(20) NULL,
  SentHome TINYINT(1) NOT NULL DEFAULT 0, ParentNotified TINYINT(1) NOT NULL DEFAULT 0, RecordedBy VARCHAR(100) NULL,
  Notes VARCHAR(500) NULL, CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS la_vaccinations (
  VaccID INT AUTO_INCREMENT PRIMARY KEY, StudentID INT NOT NULL, VaccineName VARCHAR(100) NOT NULL, VaccDate DATE NOT NULL,
  DoseNumber INT NOT NULL DEFAULT 1, GivenBy VARCHAR(100) NULL, NextDoseDate DATE NULL, Notes VARCHAR(500) NULL,
  CreatedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);

-- ───────────────────────── notifications
CREATE TABLE IF NOT EXISTS notification_settings (setting_key VARCHAR(100) PRIMARY KEY, setting_value VARCHAR(1000) NULL);
CREATE TABLE IF NOT EXISTS notification (
  id INT AUTO_INCREMENT PRIMARY KEY, channel VARCHAR(20) NOT NULL, recipient VARCHAR(200) NOT NULL, student_id INT NULL,
  subject VARCHAR(300) NULL, body TEXT NOT NULL, status VARCHAR(20) NOT NULL, error_message TEXT NULL, provider_ref VARCHAR(100) NULL,
  sent_at DATETIME NULL ON UPDATE CURRENT_TIMESTAMP, trigger_type VARCHAR(50) NULL, created_by INT NULL, created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  deleted_at DATETIME NULL);
CREATE TABLE IF NOT EXISTS sms_settings (setting_key VARCHAR(100) PRIMARY KEY, setting_value VARCHAR(1000) NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS notification_log (
  id INT AUTO_INCREMENT PRIMARY KEY, notification_type VARCHAR(50) NOT NULL, student_id INT NULL, phone_number VARCHAR(50) NOT NULL,
  message_text TEXT NOT NULL, status VARCHAR(20) NOT NULL, sent_at DATETIME NULL, error_message TEXT NULL, reference_id INT NULL,
  created_by INT NULL, created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);

-- ───────────────────────── official letters
-- The school's title is the institution's name that first setup writes; no job keeps the two Arabic header lines.
CREATE OR REPLACE VIEW schools AS
  SELECT CompanyID AS id, CompanyName AS title, '' AS letterhead_header_ar_big, '' AS letterhead_header_ar_small FROM CompanyInfo;
-- The letterhead settings as the letters read them: the accounting part's settings view under
-- the letters' column names as well.
CREATE OR REPLACE VIEW app_settings AS
  SELECT SettingKey, SettingValue, SettingKey AS setting_key, SettingValue AS setting_value FROM SchoolSettings;
CREATE TABLE IF NOT EXISTS letter_templates (
  tpl_id INT AUTO_INCREMENT PRIMARY KEY, tpl_code VARCHAR(50) NOT NULL, tpl_name VARCHAR(150) NOT NULL, category VARCHAR(50) NOT NULL,
  default_subject VARCHAR(300) NULL, default_recipient VARCHAR(300) NULL, default_body TEXT NOT NULL DEFAULT '', design_key VARCHAR(30) NULL,
  short_code VARCHAR(20) NULL, sort_order INT NOT NULL DEFAULT 0, active TINYINT(1) NOT NULL DEFAULT 1, notes VARCHAR(500) NULL,
  target_kind VARCHAR(20) NOT NULL DEFAULT '', is_builtin TINYINT(1) NOT NULL DEFAULT 0, allow_multiple TINYINT(1) NOT NULL DEFAULT 0, InstitutionType VARCHAR(30) NULL,
  updated_by INT NULL);
CREATE TABLE IF NOT EXISTS letters (
  letterID INT AUTO_INCREMENT PRIMARY KEY, letterNo VARCHAR(50) NULL, seqNo INT NULL, shamsi_year INT NULL, letterDate DATE NOT NULL,
  tpl_id INT NULL, category VARCHAR(50) NOT NULL DEFAULT '', subject VARCHAR(300) NOT NULL DEFAULT '', recipient VARCHAR(300) NULL,
  body_text TEXT NULL, body_html MEDIUMTEXT NULL, list_mode VARCHAR(20) NULL, target_kind VARCHAR(20) NULL,
  status VARCHAR(20) NOT NULL DEFAULT 'pending', has_paper_attachment TINYINT(1) NOT NULL DEFAULT 0,
  paper_attachment_note VARCHAR(300) NULL, copy_to VARCHAR(500) NULL, notes VARCHAR(500) NULL, issued_type VARCHAR(20) NULL,
  created_by INT NULL, updated_by INT NULL, created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP);
CREATE TABLE IF NOT EXISTS letter_recipients (
  id INT AUTO_INCREMENT PRIMARY KEY, letterID INT NOT NULL, target_kind VARCHAR(20) NOT NULL, entity_id INT NULL, seq_no INT NOT NULL,
  member_name VARCHAR(200) NOT NULL, detail1 VARCHAR(200) NULL, detail2 VARCHAR(200) NULL);
CREATE TABLE IF NOT EXISTS letter_sequences (
  shamsi_year INT NOT NULL, term_code VARCHAR(20) NOT NULL DEFAULT '', last_seq INT NOT NULL DEFAULT 0, PRIMARY KEY (shamsi_year, term_code));
CREATE TABLE IF NOT EXISTS letter_inc_temporary (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(200) NOT NULL, phone VARCHAR(50) NULL);
-- Members as the letter recipients search reads them: staff and students of the school.
CREATE OR REPLACE VIEW members AS
  SELECT StaffID AS memberID, FullName AS name, '' AS family, '' AS fatherName, NationalID AS tazkira,
         FullName AS name_ere, '' AS family_ere, '' AS fatherName_ere, 'staff' AS member_type,
         CASE WHEN Status = 'LEFT' THEN 1 ELSE 0 END AS status, NULL AS student_status
  FROM staff
  UNION ALL
  SELECT 1000000 + id, full_name_ar, '', '', NULL, full_name_ar, '', '', 'student', 0, status FROM students;
CREATE OR REPLACE VIEW class_year_students AS
  SELECT 1000000 + StudentID AS memberID, ClassID AS class_id, SectionID AS section_id, AcademicYearID AS class_year_id
  FROM StudentEnrollments;

-- ───────────────────────── views over the days
-- The day board: every active staff member for every day of the last years, with the derived day.
CREATE OR REPLACE VIEW attendance_board_day AS
  SELECT s.StaffID AS staff_id, dd.on_date,
         d.check_in AS in_at, d.check_out AS out_at, COALESCE(d.worked_minutes, 0) AS worked_min,
         (SELECT MAX(ds.SD_Sync) FROM device_staff ds WHERE ds.SD_Staff = s.StaffID) AS device_status,
         EXISTS (SELECT 1 FROM staff_leaves l WHERE l.StaffID = s.StaffID AND dd.on_date BETWEEN l.DateFrom AND l.DateTo) AS on_leave,
         EXISTS (SELECT 1 FROM device_staff ds WHERE ds.SD_Staff = s.StaffID) AS has_punch,
         COALESCE(d.late_minutes, 0) AS late_min, COALESCE(d.early_leave_minutes, 0) AS early_min,
         COALESCE(d.excused_minutes, 0) AS late_grace_min, COALESCE(d.missing_checkout, 0) AS missing_checkout,
         EXISTS (SELECT 1 FROM attendance_absence_review r WHERE r.StaffID = s.StaffID AND r.AbsenceDate = dd.on_date AND r.Status = 'pending') AS pending_absence,
         a.att_status AS technical_note, COALESCE(a.att_status, d.status) AS status,
         CASE WHEN a.att_status IS NOT NULL THEN 'entered' ELSE 'device' END AS status_source,
         COALESCE(d.event_count, 0) AS punch_count, d.punch_source
  FROM staff s
  CROSS JOIN (SELECT CURDATE() - INTERVAL seq DAY AS on_date FROM seq_0_to_1500) dd
  LEFT JOIN staff_attendance_day d ON d.staff_id = s.StaffID AND d.att_date = dd.on_date
  LEFT JOIN staff_attendance a ON a.StaffID = s.StaffID AND a.att_date = dd.on_date
  WHERE s.Status = 'ACTIVE';
-- The report's view of the same days: derived day first, entered status where there is none.
CREATE OR REPLACE VIEW staff_attendance_daily AS
  SELECT d.staff_id AS StaffID, d.att_date AS `Date`, COALESCE(a.att_status, d.status) AS `Status`,
         CASE WHEN a.att_status IS NOT NULL THEN 'entered' ELSE 'device' END AS StatusSource,
         d.check_in AS `In`, d.check_out AS `Out`, d.late_minutes AS LateMinutes, d.early_leave_minutes AS EarlyMinutes,
         d.excused_minutes AS ExcusedMinutes, d.worked_minutes AS WorkedMinutes, d.missing_checkout AS IsMissing, a.notes AS Notes
  FROM staff_attendance_day d LEFT JOIN staff_attendance a ON a.StaffID = d.staff_id AND a.att_date = d.att_date
  UNION ALL
  SELECT a.StaffID, a.att_date, a.att_status, 'entered', NULL, NULL, 0, 0, 0, NULL, 0, a.notes
  FROM staff_attendance a
  WHERE a.att_status IS NOT NULL
    AND NOT EXISTS (SELECT 1 FROM staff_attendance_day d WHERE d.staff_id = a.StaffID AND d.att_date = a.att_date);
-- Staff with a working schedule: their own shift, or everyone while a default shift exists.
CREATE OR REPLACE VIEW staff_attendance_schedule AS
  SELECT s.StaffID FROM staff s
  WHERE EXISTS (SELECT 1 FROM StaffShifts ss WHERE ss.StaffID = s.StaffID)
     OR EXISTS (SELECT 1 FROM Shifts sh WHERE sh.IsDefault = 1 AND sh.IsActive = 1 AND sh.Holiday = 0);
-- Days whose check-out is still missing, as the report counts unmatched punches.
CREATE OR REPLACE VIEW staff_day_punches AS
  SELECT staff_id AS StaffID, att_date AS `Date`, NULL AS MatchGroup, 0 AS KindCode
  FROM staff_attendance_day WHERE missing_checkout = 1;

-- The school info form (academics) reads staff, approved leaves (status 4) in the year they start,
-- and leave types as settings items of group 't'.
CREATE OR REPLACE VIEW staffs AS
  SELECT StaffID AS staff_id, FullName AS staff_name, StaffType AS staff_type, JobTitle AS staff_job, Qualification AS staff_qualification,
         SpecialtySubjectID AS staff_specialty_subject_id, Phone AS staff_phone, BirthDate AS staff_birth_date, HireDate AS staff_first_appointment,
         SchoolStartDate AS staff_school_start_date, COALESCE(PhotoPath, '') AS staff_pic, Address AS staff_address, Gender AS staff_gender,
         (IsDeleted = 0 AND COALESCE(Status, 'Active') = 'Active') AS staff_is_active
  FROM Staff;
CREATE OR REPLACE VIEW staff_leave AS
  SELECT l.StaffID AS staff_id, l.DateFrom AS leave_date_from, l.DateTo AS leave_date_to, l.DaysCount AS leave_days, l.LeaveTypeID AS leave_type_id,
         IF(l.Status = 'Approved', 4, 0) AS leave_status, l.Reason AS leave_reason,
         (SELECT y.AcademicYearID FROM AcademicYears y WHERE l.DateFrom BETWEEN y.StartDate AND y.EndDate LIMIT 1) AS fiscal_year_id
  FROM staff_leaves l;
CREATE OR REPLACE VIEW system_settings_items AS SELECT LeaveTypeID AS item_id, 't' AS item_group, LeaveName AS item_name FROM staff_leave_types;

-- ───────────────────────── legacy payroll (api/school/payroll, PayrollRunService)
-- Its runs and lines are the same rows, under the legacy names; the columns it writes are its own.
ALTER TABLE PayrollRun
  ADD COLUMN IF NOT EXISTS PayrollMonth INT AS (RunMonth) VIRTUAL,
  ADD COLUMN IF NOT EXISTS PayrollYear INT AS (RunYear) VIRTUAL,
  ADD COLUMN IF NOT EXISTS RunTitle VARCHAR(200) AS (PayrollRunTitle) VIRTUAL,
  ADD COLUMN IF NOT EXISTS TotalGross DECIMAL(18,4) AS (TotalEarnings) VIRTUAL,
  ADD COLUMN IF NOT EXISTS TotalNet DECIMAL(18,4) AS (NetToPay) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Notes TEXT AS (Remarks) VIRTUAL,
  ADD COLUMN IF NOT EXISTS StaffCount INT AS (TotalLines) VIRTUAL,
  ADD COLUMN IF NOT EXISTS PostedByUserId INT NULL,
  ADD COLUMN IF NOT EXISTS LastModifiedByUserID INT NULL,
  ADD COLUMN IF NOT EXISTS LastModifiedDate DATETIME NULL;
ALTER TABLE PayrollRunLine
  ADD COLUMN IF NOT EXISTS ManualAdjustment DECIMAL(18,4) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Notes VARCHAR(500) NULL;
CREATE OR REPLACE VIEW payrolllines AS
  SELECT PayrollRunLineID AS PayrollLineID, PayrollRunID, StaffID, NULL AS DepartmentID, WorkingDays,
         AttendedDays AS PresentDays, AbsentDays, HalfDays, NominalSalary AS BaseSalary, AllowancesTotal AS AccrualsTotal,
         TotalEarnings AS GrossSalary, AbsenceDeduction AS AbsentDeductionTotal, TotalDeductions AS DeductionsTotal,
         ManualAdjustment, NetSalary, Notes, AccountID
  FROM PayrollRunLine;
ALTER TABLE staff ADD COLUMN IF NOT EXISTS PaymentMethod INT NULL;
-- The retired accrual engine's log, read by the legacy-run check; nothing writes it now.
CREATE TABLE IF NOT EXISTS postinglog (
  PostingLogID INT AUTO_INCREMENT PRIMARY KEY, SourceType VARCHAR(50) NOT NULL, SourceID INT NOT NULL, ActionType VARCHAR(30) NOT NULL);
-- Unposting a run looks for later posted payroll entries in journalentry under these names.
ALTER TABLE JournalEntry
  ADD COLUMN IF NOT EXISTS SourceType VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS SourceID INT NULL,
  ADD COLUMN IF NOT EXISTS Status VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS FiscalYear INT NULL,
  ADD COLUMN IF NOT EXISTS PeriodLabel INT NULL;
