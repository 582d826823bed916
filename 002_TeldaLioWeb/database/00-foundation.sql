-- Foundation: users, roles and their permissions, sign-in attempts, password recovery, the audit
-- log, settings, and the rows that first setup writes (institution, fiscal year, academic year,
-- fee items and plans, courses). Where the code reads these under another name, that name is a
-- view of the written table or a generated column of it. Tables that later files also fill are
-- created here with the columns this file uses; their files add theirs with ADD COLUMN IF NOT EXISTS.

-- ---------------------------------------------------------------- roles and users
CREATE TABLE IF NOT EXISTS roles (RoleID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE roles
  ADD COLUMN IF NOT EXISTS RoleName VARCHAR(100) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS IsSystem TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Id INT AS (RoleID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Name VARCHAR(100) AS (RoleName) VIRTUAL;

-- The system administrator role that first setup gives its admin (SetupSql.FindAdminRole); the
-- guard knows it as RoleID 1 named Admin.
INSERT INTO roles (RoleID, RoleName, IsSystem)
SELECT 1, 'Admin', 1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM roles WHERE RoleID = 1);
-- RoleID 7 is the legacy role that the roles list leaves out (UsersManagementService.GetRolesAsync); it is
-- kept here so that no role a school makes is given that id.
INSERT INTO roles (RoleID, RoleName)
SELECT 7, 'Legacy' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM roles WHERE RoleID = 7);

CREATE TABLE IF NOT EXISTS users (UserID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE users
  ADD COLUMN IF NOT EXISTS UserName VARCHAR(100) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS FullName VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS PasswordHash VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS RoleID INT NULL,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS IsSystem TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS CashBoxID INT NULL,
  ADD COLUMN IF NOT EXISTS DefaultCostCenterID INT NULL,
  ADD COLUMN IF NOT EXISTS DefaultBankAccountId INT NULL,
  ADD COLUMN IF NOT EXISTS StaffId INT NULL,
  ADD COLUMN IF NOT EXISTS MustChangePassword TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS PasswordChangePolicy TINYINT(1) NULL,
  ADD COLUMN IF NOT EXISTS LastForcedLogoutAt BIGINT NULL,
  ADD COLUMN IF NOT EXISTS CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  ADD COLUMN IF NOT EXISTS Id INT AS (UserID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS staff_id INT AS (StaffId) VIRTUAL,
  ADD COLUMN IF NOT EXISTS role_id INT AS (RoleID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS is_active TINYINT(1) AS (IsActive) VIRTUAL,
  ADD COLUMN IF NOT EXISTS password_hash VARCHAR(100) AS (PasswordHash) VIRTUAL,
  -- The scope of a system account is the admin's; other accounts have no category of their own.
  ADD COLUMN IF NOT EXISTS role_category VARCHAR(40) AS (IF(IsSystem = 1, 'admin', NULL)) VIRTUAL,
  ADD UNIQUE KEY IF NOT EXISTS ux_users_username (UserName);

CREATE OR REPLACE VIEW v_roles_with_users AS
  SELECT r.RoleID, r.RoleName, r.IsSystem, (SELECT COUNT(*) FROM users u WHERE u.RoleID = r.RoleID) AS UsersCount
  FROM roles r;

-- A system account, or a member of a system role, is a system administrator.
CREATE OR REPLACE VIEW user_user AS
  SELECT u.UserID AS _infoid, CAST(u.IsSystem = 1 OR COALESCE(r.IsSystem, 0) = 1 AS SIGNED) AS is_admin_user, 0 AS isdelete
  FROM users u LEFT JOIN roles r ON r.RoleID = u.RoleID;

-- The account guard's names: the system account is the owner, a user's role is its one role.
CREATE OR REPLACE VIEW XUserMaster AS
  SELECT UserID AS ID, IsSystem AS XActiveSystemAdmin, IsActive AS XActive, RoleID AS XRoleID FROM users;
CREATE OR REPLACE VIEW XUserRole AS
  SELECT UserID AS XUserID, RoleID AS XRoleID, IsActive AS XActive FROM users WHERE RoleID IS NOT NULL;
CREATE OR REPLACE VIEW XRole AS
  SELECT RoleID AS ID, RoleName AS Name, IsSystem AS XSystemRole FROM roles;

-- ---------------------------------------------------------------- permissions
-- A role's grants per form, as the users-management screen saves them.
CREATE TABLE IF NOT EXISTS role_permissions (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  RoleID INT NOT NULL,
  form_name VARCHAR(150) NOT NULL,
  can_view TINYINT NOT NULL DEFAULT 0,
  can_add TINYINT NOT NULL DEFAULT 0,
  can_edit TINYINT NOT NULL DEFAULT 0,
  can_delete TINYINT NOT NULL DEFAULT 0,
  can_print TINYINT NOT NULL DEFAULT 0,
  can_export TINYINT NOT NULL DEFAULT 0,
  can_review TINYINT NOT NULL DEFAULT 0,
  can_cancel TINYINT NOT NULL DEFAULT 0,
  can_approve TINYINT NOT NULL DEFAULT 0,
  can_post TINYINT NOT NULL DEFAULT 0,
  can_void TINYINT NOT NULL DEFAULT 0,
  UNIQUE KEY ux_role_permissions (RoleID, form_name)
);

-- The session guard's names: the account, its role's grants, and the class grant every role's
-- sessions hold (a user without a role is in role 0).
CREATE OR REPLACE VIEW dbo_users AS
  SELECT UserID AS Id, COALESCE(RoleID, 0) AS Role, PasswordHash, PasswordChangePolicy, MustChangePassword, IsActive FROM users;
CREATE OR REPLACE VIEW dbo_panelCoursePermissions AS
  SELECT RoleID AS Role, form_name AS FormName FROM role_permissions;
CREATE OR REPLACE VIEW dbo_panelClassPermissions AS
  SELECT DISTINCT Role, 1 AS CanShowImplementerToStudent FROM dbo_users;

-- Menu entries; a new role gets a row in role_permissions for each menu form.
CREATE TABLE IF NOT EXISTS menus (
  MenuID INT AUTO_INCREMENT PRIMARY KEY,
  menu_key VARCHAR(150) NOT NULL,
  form_name VARCHAR(150) NULL
);

-- The matrix columns (PermissionColumns.All): NULL in a user's row means "as the role has it".
CREATE TABLE IF NOT EXISTS form_permissions (
  UserId INT NOT NULL,
  FormName VARCHAR(150) NOT NULL,
  -- The user's own grants from the users screen (NULL: as the role has it).
  can_view TINYINT NULL, can_add TINYINT NULL, can_edit TINYINT NULL, can_delete TINYINT NULL, can_print TINYINT NULL,
  can_export TINYINT NULL, can_review TINYINT NULL, can_cancel TINYINT NULL, can_approve TINYINT NULL,
  CanCommentOnBlog TINYINT NULL,
  CanRateBlog TINYINT NULL,
  CanSubmitFeedback TINYINT NULL,
  CanReceiveMessages TINYINT NULL,
  CanAccessHelpCenter TINYINT NULL,
  CanEditProfile TINYINT NULL,
  CanManageClassStudents TINYINT NULL,
  CanDownloadCertificatesAndDocuments TINYINT NULL,
  CanGrantStudentStoryPermission TINYINT NULL,
  CanDownloadSalarySlips TINYINT NULL,
  CanRespondToMessages TINYINT NULL,
  CanManageCommercialInvoices TINYINT NULL,
  CanAccessServicesPortal TINYINT NULL,
  CanViewCommercialReports TINYINT NULL,
  CanManagePromotions TINYINT NULL,
  CanManageStudentPayments TINYINT NULL,
  CanManageAllLevels TINYINT NULL,
  CanEditLowerLevelPhases TINYINT NULL,
  CanRevertToCounseling TINYINT NULL,
  CanEditInventory TINYINT NULL,
  CanCreateProducts TINYINT NULL,
  CanSearchProducts TINYINT NULL,
  CanEvaluateCounselingRequests TINYINT NULL,
  CanManageInventoryRequests TINYINT NULL,
  CanShowImplementerToStudent TINYINT NULL,
  CanEditInvoiceSubscription TINYINT NULL,
  PRIMARY KEY (UserId, FormName)
);

CREATE TABLE IF NOT EXISTS role_form_permissions (
  RoleId INT NOT NULL,
  FormName VARCHAR(150) NOT NULL,
  CanCommentOnBlog TINYINT NOT NULL DEFAULT 0,
  CanRateBlog TINYINT NOT NULL DEFAULT 0,
  CanSubmitFeedback TINYINT NOT NULL DEFAULT 0,
  CanReceiveMessages TINYINT NOT NULL DEFAULT 0,
  CanAccessHelpCenter TINYINT NOT NULL DEFAULT 0,
  CanEditProfile TINYINT NOT NULL DEFAULT 0,
  CanManageClassStudents TINYINT NOT NULL DEFAULT 0,
  CanDownloadCertificatesAndDocuments TINYINT NOT NULL DEFAULT 0,
  CanGrantStudentStoryPermission TINYINT NOT NULL DEFAULT 0,
  CanDownloadSalarySlips TINYINT NOT NULL DEFAULT 0,
  CanRespondToMessages TINYINT NOT NULL DEFAULT 0,
  CanManageCommercialInvoices TINYINT NOT NULL DEFAULT 0,
  CanAccessServicesPortal TINYINT NOT NULL DEFAULT 0,
  CanViewCommercialReports TINYINT NOT NULL DEFAULT 0,
  CanManagePromotions TINYINT NOT NULL DEFAULT 0,
  CanManageStudentPayments TINYINT NOT NULL DEFAULT 0,
  CanManageAllLevels TINYINT NOT NULL DEFAULT 0,
  CanEditLowerLevelPhases TINYINT NOT NULL DEFAULT 0,
  CanRevertToCounseling TINYINT NOT NULL DEFAULT 0,
  CanEditInventory TINYINT NOT NULL DEFAULT 0,
  CanCreateProducts TINYINT NOT NULL DEFAULT 0,
  CanSearchProducts TINYINT NOT NULL DEFAULT 0,
  CanEvaluateCounselingRequests TINYINT NOT NULL DEFAULT 0,
  CanManageInventoryRequests TINYINT NOT NULL DEFAULT 0,
  CanShowImplementerToStudent TINYINT NOT NULL DEFAULT 0,
  CanEditInvoiceSubscription TINYINT NOT NULL DEFAULT 0,
  PRIMARY KEY (RoleId, FormName)
);

-- A user's permission rows: the grants of the user's role per form (cv…cap), the user's own grants
-- as the overrides (NULL: as the role has it), and the grants that result (can_view…can_void).
CREATE OR REPLACE VIEW user_permissions AS
  SELECT rp.ID AS id, u.UserID AS user_id, k.form_name,
         CAST(COALESCE(rp.can_view, 0) AS SIGNED) AS cv, CAST(COALESCE(rp.can_add, 0) AS SIGNED) AS ca,
         CAST(COALESCE(rp.can_edit, 0) AS SIGNED) AS ce, CAST(COALESCE(rp.can_delete, 0) AS SIGNED) AS cd,
         CAST(COALESCE(rp.can_print, 0) AS SIGNED) AS cp, CAST(COALESCE(rp.can_export, 0) AS SIGNED) AS cx,
         CAST(COALESCE(rp.can_review, 0) AS SIGNED) AS cr, CAST(COALESCE(rp.can_cancel, 0) AS SIGNED) AS cl,
         CAST(COALESCE(rp.can_approve, 0) AS SIGNED) AS cap,
         fp.can_view AS can_view_vouchers, fp.can_add AS can_add_vouchers, fp.can_edit AS can_edit_vouchers,
         fp.can_delete AS can_delete_vouchers, fp.can_print AS can_print_vouchers, fp.can_export AS can_export_vouchers,
         fp.can_review AS can_review_vouchers, fp.can_cancel AS can_cancel_vouchers, fp.can_approve AS can_approve_vouchers,
         COALESCE(fp.can_view, rp.can_view) AS can_view, COALESCE(fp.can_add, rp.can_add) AS can_add,
         COALESCE(fp.can_edit, rp.can_edit) AS can_edit, COALESCE(fp.can_delete, rp.can_delete) AS can_delete,
         COALESCE(fp.can_print, rp.can_print) AS can_print, COALESCE(fp.can_export, rp.can_export) AS can_export,
         COALESCE(fp.can_review, rp.can_review) AS can_review, COALESCE(fp.can_cancel, rp.can_cancel) AS can_cancel,
         COALESCE(fp.can_approve, rp.can_approve) AS can_approve, rp.can_post, rp.can_void
  FROM (SELECT u.UserID, rp.form_name FROM users u JOIN role_permissions rp ON rp.RoleID = u.RoleID
        UNION SELECT UserId, FormName FROM form_permissions WHERE COALESCE(can_view, can_add, can_edit, can_delete,
          can_print, can_export, can_review, can_cancel, can_approve) IS NOT NULL) k
  JOIN users u ON u.UserID = k.UserID
  LEFT JOIN role_permissions rp ON rp.RoleID = u.RoleID AND rp.form_name = k.form_name
  LEFT JOIN form_permissions fp ON fp.UserId = u.UserID AND fp.FormName = k.form_name;

-- The grants that the permission checks read: one row per user and form, from the user's role and
-- own grants (user_permissions for the allow_ columns, role_form_permissions for the matrix columns)
-- and the user's own matrix row, whose 0 over a role's 1 is a minus (is_minus_allow_<column> = 1).
CREATE OR REPLACE VIEW user_permissions_master AS
SELECT k.userid, k.id_form,
  CAST(COALESCE(rp.can_view, 0) AS SIGNED) AS allow_show,
  CAST(COALESCE(rp.can_add, 0) AS SIGNED) AS allow_add,
  CAST(COALESCE(rp.can_edit, 0) AS SIGNED) AS allow_edit,
  CAST(COALESCE(rp.can_delete, 0) AS SIGNED) AS allow_del,
  CAST(COALESCE(rp.can_print OR rp.can_export, 0) AS SIGNED) AS allow_print,
  CAST(COALESCE(rp.can_view AND rp.can_add AND rp.can_edit AND rp.can_delete, 0) AS SIGNED) AS allow_all,
  CAST(COALESCE(rp.can_post, 0) AS SIGNED) AS allow_pay,
  CAST(COALESCE(rp.can_cancel OR rp.can_void, 0) AS SIGNED) AS allow_lock,
  CAST(COALESCE(rp.can_approve, 0) AS SIGNED) AS allow_year_change,
  CAST(COALESCE(rp.can_view, 0) AS SIGNED) AS allow_main_menu,
  CAST(COALESCE(rp.can_review OR rp.can_approve OR rp.can_post OR rp.can_cancel OR rp.can_void, 0) AS SIGNED) AS allow_validation,
  0 AS is_minus_allow_allow_show,
  0 AS is_minus_allow_allow_add,
  0 AS is_minus_allow_allow_edit,
  0 AS is_minus_allow_allow_del,
  0 AS is_minus_allow_allow_print,
  0 AS is_minus_allow_allow_all,
  0 AS is_minus_allow_allow_pay,
  0 AS is_minus_allow_allow_lock,
  0 AS is_minus_allow_allow_year_change,
  0 AS is_minus_allow_allow_main_menu,
  0 AS is_minus_allow_allow_validation,
  CAST(GREATEST(COALESCE(rfp.CanCommentOnBlog, 0), COALESCE(fp.CanCommentOnBlog, 0)) AS SIGNED) AS CanCommentOnBlog,
  CAST(GREATEST(COALESCE(rfp.CanRateBlog, 0), COALESCE(fp.CanRateBlog, 0)) AS SIGNED) AS CanRateBlog,
  CAST(GREATEST(COALESCE(rfp.CanSubmitFeedback, 0), COALESCE(fp.CanSubmitFeedback, 0)) AS SIGNED) AS CanSubmitFeedback,
  CAST(GREATEST(COALESCE(rfp.CanReceiveMessages, 0), COALESCE(fp.CanReceiveMessages, 0)) AS SIGNED) AS CanReceiveMessages,
  CAST(GREATEST(COALESCE(rfp.CanAccessHelpCenter, 0), COALESCE(fp.CanAccessHelpCenter, 0)) AS SIGNED) AS CanAccessHelpCenter,
  CAST(GREATEST(COALESCE(rfp.CanEditProfile, 0), COALESCE(fp.CanEditProfile, 0)) AS SIGNED) AS CanEditProfile,
  CAST(GREATEST(COALESCE(rfp.CanManageClassStudents, 0), COALESCE(fp.CanManageClassStudents, 0)) AS SIGNED) AS CanManageClassStudents,
  CAST(GREATEST(COALESCE(rfp.CanDownloadCertificatesAndDocuments, 0), COALESCE(fp.CanDownloadCertificatesAndDocuments, 0)) AS SIGNED) AS CanDownloadCertificatesAndDocuments,
  CAST(GREATEST(COALESCE(rfp.CanGrantStudentStoryPermission, 0), COALESCE(fp.CanGrantStudentStoryPermission, 0)) AS SIGNED) AS CanGrantStudentStoryPermission,
  CAST(GREATEST(COALESCE(rfp.CanDownloadSalarySlips, 0), COALESCE(fp.CanDownloadSalarySlips, 0)) AS SIGNED) AS CanDownloadSalarySlips,
  CAST(GREATEST(COALESCE(rfp.CanRespondToMessages, 0), COALESCE(fp.CanRespondToMessages, 0)) AS SIGNED) AS CanRespondToMessages,
  CAST(GREATEST(COALESCE(rfp.CanManageCommercialInvoices, 0), COALESCE(fp.CanManageCommercialInvoices, 0)) AS SIGNED) AS CanManageCommercialInvoices,
  CAST(GREATEST(COALESCE(rfp.CanAccessServicesPortal, 0), COALESCE(fp.CanAccessServicesPortal, 0)) AS SIGNED) AS CanAccessServicesPortal,
  CAST(GREATEST(COALESCE(rfp.CanViewCommercialReports, 0), COALESCE(fp.CanViewCommercialReports, 0)) AS SIGNED) AS CanViewCommercialReports,
  CAST(GREATEST(COALESCE(rfp.CanManagePromotions, 0), COALESCE(fp.CanManagePromotions, 0)) AS SIGNED) AS CanManagePromotions,
  CAST(GREATEST(COALESCE(rfp.CanManageStudentPayments, 0), COALESCE(fp.CanManageStudentPayments, 0)) AS SIGNED) AS CanManageStudentPayments,
  CAST(GREATEST(COALESCE(rfp.CanManageAllLevels, 0), COALESCE(fp.CanManageAllLevels, 0)) AS SIGNED) AS CanManageAllLevels,
  CAST(GREATEST(COALESCE(rfp.CanEditLowerLevelPhases, 0), COALESCE(fp.CanEditLowerLevelPhases, 0)) AS SIGNED) AS CanEditLowerLevelPhases,
  CAST(GREATEST(COALESCE(rfp.CanRevertToCounseling, 0), COALESCE(fp.CanRevertToCounseling, 0)) AS SIGNED) AS CanRevertToCounseling,
  CAST(GREATEST(COALESCE(rfp.CanEditInventory, 0), COALESCE(fp.CanEditInventory, 0)) AS SIGNED) AS CanEditInventory,
  CAST(GREATEST(COALESCE(rfp.CanCreateProducts, 0), COALESCE(fp.CanCreateProducts, 0)) AS SIGNED) AS CanCreateProducts,
  CAST(GREATEST(COALESCE(rfp.CanSearchProducts, 0), COALESCE(fp.CanSearchProducts, 0)) AS SIGNED) AS CanSearchProducts,
  CAST(GREATEST(COALESCE(rfp.CanEvaluateCounselingRequests, 0), COALESCE(fp.CanEvaluateCounselingRequests, 0)) AS SIGNED) AS CanEvaluateCounselingRequests,
  CAST(GREATEST(COALESCE(rfp.CanManageInventoryRequests, 0), COALESCE(fp.CanManageInventoryRequests, 0)) AS SIGNED) AS CanManageInventoryRequests,
  CAST(GREATEST(COALESCE(rfp.CanShowImplementerToStudent, 0), COALESCE(fp.CanShowImplementerToStudent, 0)) AS SIGNED) AS CanShowImplementerToStudent,
  CAST(GREATEST(COALESCE(rfp.CanEditInvoiceSubscription, 0), COALESCE(fp.CanEditInvoiceSubscription, 0)) AS SIGNED) AS CanEditInvoiceSubscription,
  CAST(COALESCE(rfp.CanCommentOnBlog = 1 AND fp.CanCommentOnBlog = 0, 0) AS SIGNED) AS is_minus_allow_CanCommentOnBlog,
  CAST(COALESCE(rfp.CanRateBlog = 1 AND fp.CanRateBlog = 0, 0) AS SIGNED) AS is_minus_allow_CanRateBlog,
  CAST(COALESCE(rfp.CanSubmitFeedback = 1 AND fp.CanSubmitFeedback = 0, 0) AS SIGNED) AS is_minus_allow_CanSubmitFeedback,
  CAST(COALESCE(rfp.CanReceiveMessages = 1 AND fp.CanReceiveMessages = 0, 0) AS SIGNED) AS is_minus_allow_CanReceiveMessages,
  CAST(COALESCE(rfp.CanAccessHelpCenter = 1 AND fp.CanAccessHelpCenter = 0, 0) AS SIGNED) AS is_minus_allow_CanAccessHelpCenter,
  CAST(COALESCE(rfp.CanEditProfile = 1 AND fp.CanEditProfile = 0, 0) AS SIGNED) AS is_minus_allow_CanEditProfile,
  CAST(COALESCE(rfp.CanManageClassStudents = 1 AND fp.CanManageClassStudents = 0, 0) AS SIGNED) AS is_minus_allow_CanManageClassStudents,
  CAST(COALESCE(rfp.CanDownloadCertificatesAndDocuments = 1 AND fp.CanDownloadCertificatesAndDocuments = 0, 0) AS SIGNED) AS is_minus_allow_CanDownloadCertificatesAndDocuments,
  CAST(COALESCE(rfp.CanGrantStudentStoryPermission = 1 AND fp.CanGrantStudentStoryPermission = 0, 0) AS SIGNED) AS is_minus_allow_CanGrantStudentStoryPermission,
  CAST(COALESCE(rfp.CanDownloadSalarySlips = 1 AND fp.CanDownloadSalarySlips = 0, 0) AS SIGNED) AS is_minus_allow_CanDownloadSalarySlips,
  CAST(COALESCE(rfp.CanRespondToMessages = 1 AND fp.CanRespondToMessages = 0, 0) AS SIGNED) AS is_minus_allow_CanRespondToMessages,
  CAST(COALESCE(rfp.CanManageCommercialInvoices = 1 AND fp.CanManageCommercialInvoices = 0, 0) AS SIGNED) AS is_minus_allow_CanManageCommercialInvoices,
  CAST(COALESCE(rfp.CanAccessServicesPortal = 1 AND fp.CanAccessServicesPortal = 0, 0) AS SIGNED) AS is_minus_allow_CanAccessServicesPortal,
  CAST(COALESCE(rfp.CanViewCommercialReports = 1 AND fp.CanViewCommercialReports = 0, 0) AS SIGNED) AS is_minus_allow_CanViewCommercialReports,
  CAST(COALESCE(rfp.CanManagePromotions = 1 AND fp.CanManagePromotions = 0, 0) AS SIGNED) AS is_minus_allow_CanManagePromotions,
  CAST(COALESCE(rfp.CanManageStudentPayments = 1 AND fp.CanManageStudentPayments = 0, 0) AS SIGNED) AS is_minus_allow_CanManageStudentPayments,
  CAST(COALESCE(rfp.CanManageAllLevels = 1 AND fp.CanManageAllLevels = 0, 0) AS SIGNED) AS is_minus_allow_CanManageAllLevels,
  CAST(COALESCE(rfp.CanEditLowerLevelPhases = 1 AND fp.CanEditLowerLevelPhases = 0, 0) AS SIGNED) AS is_minus_allow_CanEditLowerLevelPhases,
  CAST(COALESCE(rfp.CanRevertToCounseling = 1 AND fp.CanRevertToCounseling = 0, 0) AS SIGNED) AS is_minus_allow_CanRevertToCounseling,
  CAST(COALESCE(rfp.CanEditInventory = 1 AND fp.CanEditInventory = 0, 0) AS SIGNED) AS is_minus_allow_CanEditInventory,
  CAST(COALESCE(rfp.CanCreateProducts = 1 AND fp.CanCreateProducts = 0, 0) AS SIGNED) AS is_minus_allow_CanCreateProducts,
  CAST(COALESCE(rfp.CanSearchProducts = 1 AND fp.CanSearchProducts = 0, 0) AS SIGNED) AS is_minus_allow_CanSearchProducts,
  CAST(COALESCE(rfp.CanEvaluateCounselingRequests = 1 AND fp.CanEvaluateCounselingRequests = 0, 0) AS SIGNED) AS is_minus_allow_CanEvaluateCounselingRequests,
  CAST(COALESCE(rfp.CanManageInventoryRequests = 1 AND fp.CanManageInventoryRequests = 0, 0) AS SIGNED) AS is_minus_allow_CanManageInventoryRequests,
  CAST(COALESCE(rfp.CanShowImplementerToStudent = 1 AND fp.CanShowImplementerToStudent = 0, 0) AS SIGNED) AS is_minus_allow_CanShowImplementerToStudent,
  CAST(COALESCE(rfp.CanEditInvoiceSubscription = 1 AND fp.CanEditInvoiceSubscription = 0, 0) AS SIGNED) AS is_minus_allow_CanEditInvoiceSubscription
FROM (
  SELECT u.UserID AS userid, rp.form_name AS id_form FROM users u JOIN role_permissions rp ON rp.RoleID = u.RoleID
  UNION SELECT u.UserID, rfp.FormName FROM users u JOIN role_form_permissions rfp ON rfp.RoleId = u.RoleID
  UNION SELECT fp.UserId, fp.FormName FROM form_permissions fp
) k
JOIN users u ON u.UserID = k.userid
LEFT JOIN user_permissions rp ON rp.user_id = k.userid AND rp.form_name = k.id_form
LEFT JOIN role_form_permissions rfp ON rfp.RoleId = u.RoleID AND rfp.FormName = k.id_form
LEFT JOIN form_permissions fp ON fp.UserId = k.userid AND fp.FormName = k.id_form;

-- The role-copy guard reads a role's matrix grants here.
CREATE OR REPLACE VIEW XPermission AS
  SELECT RoleId AS XRoleID, FormName, 1 AS XActive, CanCommentOnBlog, CanRateBlog, CanSubmitFeedback, CanReceiveMessages, CanAccessHelpCenter, CanEditProfile, CanManageClassStudents, CanDownloadCertificatesAndDocuments, CanGrantStudentStoryPermission, CanDownloadSalarySlips, CanRespondToMessages, CanManageCommercialInvoices, CanAccessServicesPortal, CanViewCommercialReports, CanManagePromotions, CanManageStudentPayments, CanManageAllLevels, CanEditLowerLevelPhases, CanRevertToCounseling, CanEditInventory, CanCreateProducts, CanSearchProducts, CanEvaluateCounselingRequests, CanManageInventoryRequests, CanShowImplementerToStudent, CanEditInvoiceSubscription
  FROM role_form_permissions;

-- ---------------------------------------------------------------- sign-in and recovery
CREATE TABLE IF NOT EXISTS login_attempts (
  id INT AUTO_INCREMENT PRIMARY KEY,
  username VARCHAR(200) NOT NULL,
  ipAddress VARCHAR(64) NOT NULL,
  userId INT NULL,
  attemptCount INT NOT NULL DEFAULT 0,
  firstAttempt DATETIME NOT NULL,
  lastAttempt DATETIME NOT NULL,
  UNIQUE KEY ux_login_attempts (username, ipAddress)
);

CREATE TABLE IF NOT EXISTS PasswordRecoveryQuestions (
  QuestionID INT AUTO_INCREMENT PRIMARY KEY,
  UserID INT NOT NULL,
  Question VARCHAR(300) NOT NULL,
  AnswerHash VARCHAR(100) NOT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_recovery_user (UserID)
);

-- ---------------------------------------------------------------- audit log
CREATE TABLE IF NOT EXISTS audit_logs (
  id INT AUTO_INCREMENT PRIMARY KEY,
  user_id INT NULL,
  user_name VARCHAR(100) NULL,
  action_name VARCHAR(100) NOT NULL,
  entity_name VARCHAR(100) NOT NULL,
  entity_id VARCHAR(100) NULL,
  reference_no VARCHAR(200) NULL,
  old_values LONGTEXT NULL,
  new_values LONGTEXT NULL,
  ip_address VARCHAR(64) NULL,
  user_agent VARCHAR(500) NULL,
  severity VARCHAR(20) NULL,
  notes VARCHAR(1000) NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_audit_logs_created (created_at)
);

-- ---------------------------------------------------------------- settings
CREATE TABLE IF NOT EXISTS system_settings (
  SettingKey VARCHAR(120) PRIMARY KEY,
  SettingValue TEXT NULL,
  UpdatedBy INT NULL,
  UpdatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS setting (
  key_name VARCHAR(120) PRIMARY KEY,
  value TEXT NULL,
  updated_by INT NULL
);

CREATE TABLE IF NOT EXISTS global_settings (
  id INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(120) NOT NULL,
  value TEXT NULL,
  updated_by INT NULL,
  institution_type VARCHAR(40) NULL,
  UNIQUE KEY ux_global_settings_name (name)
);

-- The forms that have a settings row; start-up lists the catalogue aliases missing from it.
CREATE TABLE IF NOT EXISTS `form-settings` (FormName VARCHAR(150) PRIMARY KEY);

CREATE TABLE IF NOT EXISTS app_sequences (
  sequence_name VARCHAR(100) PRIMARY KEY,
  next_val BIGINT NOT NULL DEFAULT 1
);

-- ---------------------------------------------------------------- what first setup writes
CREATE TABLE IF NOT EXISTS CompanyInfo (CompanyID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE CompanyInfo
  ADD COLUMN IF NOT EXISTS CompanyName VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS AddressAr VARCHAR(500) NULL,
  ADD COLUMN IF NOT EXISTS Phone VARCHAR(50) NULL,
  ADD COLUMN IF NOT EXISTS Email VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS BaseCurrencyID INT NULL,
  ADD COLUMN IF NOT EXISTS BaseCurrencyName VARCHAR(100) NULL,
  ADD COLUMN IF NOT EXISTS InstitutionType VARCHAR(40) NULL,
  ADD COLUMN IF NOT EXISTS InstitutionTypeTitle VARCHAR(200) NULL,
  ADD COLUMN IF NOT EXISTS InstallationCompleted TINYINT(1) NOT NULL DEFAULT 0;

CREATE TABLE IF NOT EXISTS FiscalYear (FiscalYearID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE FiscalYear
  ADD COLUMN IF NOT EXISTS Name VARCHAR(100) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS StartDate DATE NULL,
  ADD COLUMN IF NOT EXISTS EndDate DATE NULL;

CREATE TABLE IF NOT EXISTS sch_academic_year (
  id INT AUTO_INCREMENT PRIMARY KEY,
  year_name VARCHAR(100) NOT NULL,
  start_date DATE NULL,
  end_date DATE NULL,
  is_active TINYINT(1) NOT NULL DEFAULT 1,
  is_closed TINYINT(1) NOT NULL DEFAULT 0,
  notes VARCHAR(500) NULL,
  created_by INT NULL,
  created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  is_deleted TINYINT(1) NOT NULL DEFAULT 0,
  is_visible TINYINT(1) NOT NULL DEFAULT 1,
  closed_at DATETIME NULL,
  closed_by INT NULL
);

-- The revenue recognition policy: one row.
CREATE TABLE IF NOT EXISTS SGT_FeeRevenuePolicy (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  Policy VARCHAR(30) NOT NULL,
  CreatedBy INT NULL,
  CreatedAt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS fin_fee_item (FeeItemID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE fin_fee_item
  ADD COLUMN IF NOT EXISTS FeeCode VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS FeeName VARCHAR(200) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS DefaultAmount DECIMAL(18,2) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS UpdatedByUserID INT NULL;

CREATE TABLE IF NOT EXISTS FeePlan (FeePlanID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE FeePlan
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS PlanName VARCHAR(200) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS IsDefault TINYINT(1) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS IsActive TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL;

CREATE TABLE IF NOT EXISTS FeePlanLine (FeePlanLineID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE FeePlanLine
  ADD COLUMN IF NOT EXISTS FeePlanID INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS FeeItemID INT NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
  ADD COLUMN IF NOT EXISTS InstallmentCount INT NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS DuePolicy VARCHAR(50) NULL;

CREATE TABLE IF NOT EXISTS CoursesCatalog (CourseID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE CoursesCatalog
  ADD COLUMN IF NOT EXISTS AcademicYearID INT NULL,
  ADD COLUMN IF NOT EXISTS CourseCode VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS CourseName VARCHAR(200) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS CreatedBy INT NULL;

-- ---------------------------------------------------------------- a user's accounting defaults
-- Cost centres, the system cash rule and the accounts it points at, cash boxes and bank accounts
-- as a user's defaults show them (its cash box, and the vouchers that keep a user from being deleted,
-- are views over the accounting tables, in 60-settings.sql).
CREATE TABLE IF NOT EXISTS Cost_Centers (Cost_Center_ID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE Cost_Centers
  ADD COLUMN IF NOT EXISTS Cost_Center_Code VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS Cost_Center_Name VARCHAR(200) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS Is_Active TINYINT(1) NOT NULL DEFAULT 1,
  ADD COLUMN IF NOT EXISTS Cost_Center_Type VARCHAR(30) NULL,
  ADD COLUMN IF NOT EXISTS ID INT AS (Cost_Center_ID) VIRTUAL,
  ADD COLUMN IF NOT EXISTS Title VARCHAR(200) AS (Cost_Center_Name) VIRTUAL;

CREATE TABLE IF NOT EXISTS tbl_mg_accmain (AccMainID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE tbl_mg_accmain
  ADD COLUMN IF NOT EXISTS AccCode VARCHAR(50) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS AccountName VARCHAR(200) NOT NULL DEFAULT '';

CREATE TABLE IF NOT EXISTS posting_account_rule_master (PostingAccountRuleMasterID INT AUTO_INCREMENT PRIMARY KEY);
ALTER TABLE posting_account_rule_master
  ADD COLUMN IF NOT EXISTS RuleKey VARCHAR(100) NOT NULL DEFAULT '',
  ADD COLUMN IF NOT EXISTS DefaultAccountID INT NULL,
  ADD COLUMN IF NOT EXISTS OverrideAccountID INT NULL,
  ADD COLUMN IF NOT EXISTS IsEnabled TINYINT(1) NOT NULL DEFAULT 1;

CREATE TABLE IF NOT EXISTS bank_accounts (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  BankName VARCHAR(200) NOT NULL DEFAULT '',
  BranchName VARCHAR(200) NULL
);
