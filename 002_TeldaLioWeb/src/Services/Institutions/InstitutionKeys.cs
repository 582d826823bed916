namespace TeldaLio.Web.Services.Institutions;

/// <summary>Institution type keys, as the registry looks profiles up by them.</summary>
public static class InstitutionTypeKeys
{
    public const string School = InstitutionProfileRegistry.DefaultKey;
    public const string Kindergarten = "kindergarten";
    public const string AccountingOffice = "accounting_office";
}

/// <summary>The institution types that other code compares against.</summary>
public static class InstitutionTypes
{
    public const string School = InstitutionTypeKeys.School;
    public const string SimpleSchool = InstitutionTypeKeys.School;
}

/// <summary>Module keys every institution gets (each value is its own name).</summary>
public static class ModuleKeysConstants
{
    public const string Students = "Students";
    public const string Attendance = "Attendance";
    public const string Exams = "Exams";
    public const string Reports = "Reports";
    public const string Certificates = "Certificates";
    public const string Announcements = "Announcements";
    public const string Messages = "Messages";
    public const string Files = "Files";
    public const string Tasks = "Tasks";
    public const string ParentPortal = "ParentPortal";
    public const string StudentPortal = "StudentPortal";
    public const string ImportExport = "ImportExport";
    public const string VisualRollCall = "VisualRollCall";
    public const string Gamification = "Gamification";
    public const string IntegrityChecks = "IntegrityChecks";
}

/// <summary>Feature keys that profiles add to the core (each value is its own name).</summary>
public static class FeatureKeys
{
    public const string Academic = "Academic";
    public const string Accounting = "Accounting";
    public const string Assignments = "Assignments";
    public const string Attendance = "Attendance";
    public const string Competitions = "Competitions";
    public const string Curriculum = "Curriculum";
    public const string Detention = "Detention";
    public const string Finance = "Finance";
    public const string FinancialMovements = "FinancialMovements";
    public const string Gradebook = "Gradebook";
    public const string Health = "Health";
    public const string Homework = "Homework";
    public const string LessonPlans = "LessonPlans";
    public const string Payroll = "Payroll";
    public const string ProjectWorkLog = "ProjectWorkLog";
    public const string Recruitment = "Recruitment";
    public const string SchoolCatalog = "SchoolCatalog";
    public const string Staff = "Staff";
    public const string Students = "Students";
    public const string SupplementaryClasses = "SupplementaryClasses";
}

/// <summary>School level keys (each value is its own name, as SchoolLevels.DefaultKey).</summary>
public static class SchoolLevelKeys
{
    public const string KindergartenOnly = "KindergartenOnly";
    public const string KindergartenWithPrimary = "KindergartenWithPrimary";
    public const string IntermediateOnly = "IntermediateOnly";
    public const string KindergartenPrimaryAndIntermediate = "KindergartenPrimaryAndIntermediate";
    public const string SecondaryOnly = "SecondaryOnly";
}

/// <summary>The school stage codes that stages carry in ParentType.</summary>
public static class SchoolStageCodes_
{
    public const string Kindergarten = "KG";
    public const string Primary = "PRIMARY";
    public const string Progressive = "INTERMEDIATE";
    public const string Preparatory = "PREPARATORY";
}

/// <summary>Terminology keys that profiles give their own words for.</summary>
public static class T
{
    public const string Grade = "grade";
    public const string Term = "term";
    public const string Staff = "staff";
    public const string Mentor = "mentor";
    public const string Institution = "institution";
    public const string Education = "education";
    public const string Course = "course";
    public const string Tuition = "tuition";
    public const string Account = "account";
    public const string Receipt = "receipt";
    public const string NewEmployee = "new_employee";
}

/// <summary>The wizard's structure kind under which classes are made as courses.</summary>
public static class InstitutionStructureKind
{
    public const string FlatClasses = WizardStructureKind.Courses;
}

/// <summary>Revenue recognition policies other than accrual.</summary>
public static class RevenuePolicies
{
    public const string Term = "PerTerm";
}
