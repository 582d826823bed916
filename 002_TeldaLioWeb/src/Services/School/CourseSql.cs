namespace TeldaLio.Web.Services.School;

/// <summary>
/// The course-registration query that UniversityService reads with ReadRegRow: one row per
/// registration with its student, subject and year. Callers append the WHERE and ORDER BY; the
/// alias s is the student's placement in the registration's year (its GradeID filters by grade).
/// Columns are named by the CourseRegRow field ReadRegRow fills with them.
/// </summary>
internal static class CourseSql
{
    public const string Course =
        "SELECT cr.CourseRegID, cr.StudentID, st.FullName AS StudentName, st.StudentCode AS NationalCode, cr.SubjectID, " +
        "sub.SubjectName AS SubjectCode, sub.SubjectCode AS SubjectName, sub.SubjectType, cr.SemesterNo, cr.CreditHours, cr.RegistrationType, cr.Score, cr.LetterGrade, " +
        "cr.GradePoints, cr.IsPassed, cr.Notes, cr.AcademicYearID, ay.Name AS YearName " +
        "FROM courseregistrations cr " +
        "JOIN students st ON st.StudentID=cr.StudentID " +
        "JOIN subjects sub ON sub.SubjectID=cr.SubjectID " +
        "LEFT JOIN `grade year section` s ON s.StudentID=cr.StudentID AND s.AcademicYearID=cr.AcademicYearID " +
        "LEFT JOIN AcademicYears ay ON ay.AcademicYearID=cr.AcademicYearID";
}
