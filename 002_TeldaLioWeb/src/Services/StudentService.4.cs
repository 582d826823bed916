using TeldaLio.Web.Models;
using MySqlConnector;
using System.Text.Json;

namespace TeldaLio.Web.Services
{
    public sealed partial class StudentService
    {
        /// <summary>
        /// Every placement field is nullable, so a student may be enrolled with any of year, stage,
        /// grade, class or section still unset.
        /// </summary>
        private sealed record EnrollmentData(
            int? AcademicYearID,
            int? StageID,
            int? GradeID,
            int? ClassID,
            int? SectionID);
        /// <summary>
        /// AccountID and AccountCode are required, while AccountCatID may be null.
        /// </summary>
        private sealed record AccountParent(
            int AccountID,
            string AccountCode,
            int AccLevel,
            string AccountType,
            int DMType,
            int? AccountCatID);
        internal sealed record StudentAccount(
            int AccountID,
            string AccountCode);
    }
}
