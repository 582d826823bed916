/*
 * Declares the nested, immutable data records of the partial StudentService class, which group
 * enrollment placement, parent-account, list-filter and search-term values.
 */
using TeldaLio.Web.Models;
using MySqlConnector;
using System.Text.Json;

namespace TeldaLio.Web.Services
{
    public sealed partial class StudentService
    {
        /// <summary>
        /// Every placement field is nullable, so an unset year, stage, grade, class or section is
        /// null rather than zero.
        /// </summary>
        private sealed record EnrollmentData(
            int? AcademicYearID,
            int? StageID,
            int? GradeID,
            int? ClassID,
            int? SectionID);
        private sealed record AccountParent(
            int AccountID,
            string AccountCode,
            int AccLevel,
            string AccountType,
            int DMType,
            int? AccountCatID);
        /// <summary>
        /// As a record struct this is a value type with value equality, and its lowercase
        /// parameters become property names exactly as written.
        /// </summary>
        private record struct ListQuery(string? q, int? yearId, int? gradeId, int? classId, int? sectionId, string? status,
            DateTime? enrolledFrom, DateTime? enrolledTo);
        private record struct ListSearchShape(string[] searchTerms, string normCodeQ, string normPhoneQ);
        /// <summary>
        /// Unlike the private records here it is internal, so other code in the assembly can refer
        /// to StudentService.StudentAccount.
        /// </summary>
        internal sealed record StudentAccount(
            int AccountID,
            string AccountCode);
    }
}
