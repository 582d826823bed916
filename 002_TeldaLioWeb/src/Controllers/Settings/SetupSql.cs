using TeldaLio.Web.Services.Institutions;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Controllers.Settings;

/// <summary>The statements of first setup, on the tables that the rest of the program reads.</summary>
internal static class SetupSql
{
    /// <summary>The tables setup reports on, and the alias its grade lookup is scoped by.</summary>
    internal static class Schema
    {
        public const string AppConfig = "system_settings";
        public const string CompanyInfo = "CompanyInfo";
        public const string AcademicYear = "sch_academic_year";
        public const string FiscalYear = "FiscalYear";
        public const string Grade = "g";
    }

    public const string False = "0";
    public const string DefaultCurrencyName = "دينار عراقي";
    public const string SchoolLevelKey = SchoolLevels.SettingKey;
    public const string SectionCodePrefix = "SEC";
    public const string SectionCodeFormat = "00";
    public static readonly string[] SectionNames =
        ["أ", "ب", "ج", "د", "هـ", "و", "ز", "ح", "ط", "ي", "ك", "ل", "م", "ن", "س", "ع", "ف", "ص", "ق", "ر"];

    public const string ReadSetupCompleted =
        "SELECT SettingValue FROM system_settings WHERE SettingKey = '" + SettingKeys.FirstSetupCompleted + "'";
    public const string CheckSetupCompleted = ReadSetupCompleted;
    public const string MarkSetupCompleted =
        "INSERT INTO system_settings (SettingKey, SettingValue, UpdatedBy) VALUES ('" + SettingKeys.FirstSetupCompleted + "', '1', @createdby) " +
        "ON DUPLICATE KEY UPDATE SettingValue = '1', UpdatedBy = @createdby; " +
        "UPDATE CompanyInfo SET InstallationCompleted = 1;";
    public const string CheckCompanyInfo = "SELECT COUNT(*) FROM CompanyInfo WHERE COALESCE(CompanyName, '') <> ''";
    public const string CheckAcademicYears = "SELECT COUNT(*) FROM sch_academic_year WHERE is_deleted = 0";
    public const string CheckFiscalYears = "SELECT COUNT(*) FROM FiscalYear";

    public const string FindAdminUser = "SELECT UserID FROM users WHERE IsSystem = 1 ORDER BY UserID LIMIT 1";
    public const string UpdateAdminUser =
        "UPDATE users SET UserName = @UserName, FullName = @FullName, PasswordHash = @Password, IsActive = 1 WHERE UserID = @createdby";
    public const string FindAdminRole = "SELECT RoleID FROM roles WHERE IsSystem = 1 ORDER BY RoleID LIMIT 1";
    public const string CreateAdminUser =
        "INSERT INTO users (UserName, FullName, PasswordHash, RoleID, IsActive, IsSystem) VALUES (@UserName, @FullName, @Password, @roleId, 1, 1); " +
        "SELECT LAST_INSERT_ID();";
    public const string FindFallbackUserId = "SELECT UserID FROM users WHERE IsActive = 1 ORDER BY IsSystem DESC, UserID LIMIT 1";

    public const string SelectCurrencyName = "SELECT CurrencyName FROM Currencies WHERE CurrencyID = @id";
    public const string SelectDefaultCurrency = "SELECT CurrencyID, CurrencyName FROM Currencies ORDER BY IsBase DESC, CurrencyID LIMIT 1";

    public const string UpdateCompanyInfo =
        "INSERT INTO CompanyInfo (CompanyID, CompanyName, AddressAr, Phone, Email, BaseCurrencyID, BaseCurrencyName, InstitutionType, InstitutionTypeTitle) " +
        "VALUES (1, @name, @Address, @Phone, @Email, @BaseCurrencyID, @BaseCurrencyName, @InstitutionType, @InstitutionTypeTitle) " +
        "ON DUPLICATE KEY UPDATE CompanyName = @name, AddressAr = @Address, Phone = @Phone, Email = @Email, BaseCurrencyID = @BaseCurrencyID, " +
        "BaseCurrencyName = @BaseCurrencyName, InstitutionType = @InstitutionType, InstitutionTypeTitle = @InstitutionTypeTitle";

    public const string UpdateFiscalYear = "UPDATE FiscalYear SET StartDate = @start, EndDate = @end WHERE Name = @name";
    public const string InsertFiscalYear = "INSERT INTO FiscalYear (Name, StartDate, EndDate) VALUES (@name, @start, @end)";

    public const string InsertAcademicYear =
        "INSERT INTO sch_academic_year (year_name, start_date, end_date, is_active, is_closed, created_by) VALUES (@academicyearname, @start, @end, 1, 0, @createdby)";
    public const string FindAcademicYearByName =
        "SELECT id FROM sch_academic_year WHERE year_name = @name AND is_deleted = 0 ORDER BY id DESC LIMIT 1";
    public const string UpdateAcademicYearRevenuePolicy =
        "DELETE FROM SGT_FeeRevenuePolicy; INSERT INTO SGT_FeeRevenuePolicy (Policy, CreatedBy) VALUES (@policy, @createdby)";

    public const string SetArchiveRoot =
        "INSERT INTO setting (key_name, value, updated_by) VALUES ('School.ArchiveRoot', @root, @createdby) " +
        "ON DUPLICATE KEY UPDATE value = @root, updated_by = @createdby";
    public const string SetSuppliesEnabled =
        "INSERT INTO global_settings (name, value, updated_by) VALUES ('supplies_enabled', @val, @createdby) " +
        "ON DUPLICATE KEY UPDATE value = @val, updated_by = @createdby";
    public const string UpsertAppConfig =
        "INSERT INTO sch_school_settings (SettingKey, SettingValue, UpdatedBy) VALUES (@key, @value, @createdby) " +
        "ON DUPLICATE KEY UPDATE SettingValue = @value, UpdatedBy = @createdby";

    public const string SelectCourseCodes = "SELECT CourseCode FROM CoursesCatalog WHERE CourseCode IS NOT NULL";
    public const string CheckCourseInfoByName = "SELECT COUNT(*) FROM CoursesCatalog WHERE CourseName = @name";
    public const string InsertCourseInfo =
        "INSERT INTO CoursesCatalog (AcademicYearID, CourseCode, CourseName, CreatedBy) VALUES (@ayId, @code, @name, @createdby)";

    public const string SelectAcademicYearClassCode =
        "SELECT class_code FROM sch_class WHERE academic_year_id = @ayId AND class_code IS NOT NULL";
    public const string FindClassByName =
        "SELECT id FROM sch_class WHERE academic_year_id = @ayId AND class_name = @name AND is_deleted = 0 LIMIT 1";
    public const string SelectGradeIdByCode = "SELECT id FROM sch_grade WHERE grade_code = @code AND is_deleted = 0 ORDER BY id LIMIT 1";
    /// <summary>The grade with its stage's institution type and parent type, which the stage scope reads.</summary>
    public const string SelectGradeIdByName =
        "SELECT g.id FROM (SELECT gr.*, st.InstitutionType, st.ParentType FROM sch_grade gr LEFT JOIN sch_stage st ON st.id = gr.stage_id) g " +
        "WHERE g.grade_name = @name AND g.is_deleted = 0";
    public const string GradeScopeOrder = " ORDER BY g.id LIMIT 1";
    public const string InsertClass =
        "INSERT INTO Classes (AcademicYearID, GradeID, ClassCode, Name, Capacity, CreatedBy) VALUES (@ayId, @gradeId, @code, @name, @capacity, @createdby); " +
        "SELECT LAST_INSERT_ID();";
    public const string InsertDivision =
        "INSERT INTO Sections (ClassID, SectionCode, Name, Capacity, CreatedBy) VALUES (@classId, @code, @name, @capacity, @createdby)";

    public const string SelectFeeItemCodes = "SELECT FeeCode FROM fin_fee_item WHERE FeeCode IS NOT NULL";
    public const string FindFeeItemByName = "SELECT FeeItemID FROM fin_fee_item WHERE FeeName = @name LIMIT 1";
    public const string InsertFeeItem =
        "INSERT INTO fin_fee_item (FeeCode, FeeName, DefaultAmount, IsActive, UpdatedByUserID) VALUES (@code, @name, @amount, 1, @createdby); " +
        "SELECT LAST_INSERT_ID();";
    public const string UpdateFeeItemAmount = "UPDATE fin_fee_item SET DefaultAmount = @amount WHERE FeeItemID = @id";
    public const string CheckBillSetupByName = "SELECT COUNT(*) FROM FeePlan WHERE AcademicYearID = @ayId AND PlanName = @name";
    public const string InsertBillSetup =
        "INSERT INTO FeePlan (AcademicYearID, PlanName, IsDefault, IsActive, CreatedBy) VALUES (@ayId, @name, 0, 1, @createdby); " +
        "SELECT LAST_INSERT_ID();";
    public const string InsertBillSetupLine =
        "INSERT INTO FeePlanLine (FeePlanID, FeeItemID, Amount, InstallmentCount, DuePolicy) VALUES (@billSetupId, @feeItemId, @amount, @installments, @policy)";
}
