/*
 * Deletes a student inside a transaction and works out where a new student's enrollment belongs:
 * academic year, educational year level, grade, class and section. DeleteAsync runs one delete
 * command and commits only when it affected at least one row. ResolveEnrollmentAsync trusts the
 * most specific choice in the request. A section decides the class, year and level. Failing that,
 * a class decides them. Otherwise the request's year and grade are used, with a default year when
 * none is given. All of its queries run on the caller's connection and transaction.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;

namespace TeldaLio.Web.Services
{
    public sealed partial class StudentService
    {
        public async Task<DeleteStudentResult> DeleteAsync(int studentId, int? userId)
        {
            await using var _connection = await OpenConnectionAsync();
            await using var transaction = await _connection.BeginTransactionAsync();

            int affected;
            await using (var command = _connection.CreateCommand(DeleteStudentCommandText, transaction))
            {
                command.Parameters.AddWithValue("@studentID", studentId);
                affected = await command.ExecuteNonQueryAsync();
            }

            // When no row was affected, the method returns before committing, so the transaction
            // is disposed without a commit.
            if (affected <= 0)
                return DeleteStudentResult.NotFound;

            await transaction.CommitAsync();
            return DeleteStudentResult.Deleted;
        }

        /// <summary>
        /// The caller owns the connection and transaction. InvalidOperationException is thrown when
        /// the chosen section or class has no row, or when the section belongs to a different class
        /// than the one requested.
        /// </summary>
        private async Task<EnrollmentData> ResolveEnrollmentAsync(CreateStudentRequest request, DbConnection connection, DbTransaction transaction)
        {
            int? academicYearId = request.AcademicYearID;
            int? gradeId = request.GradeID;
            int? classId = request.ClassID;
            int? sectionId = request.SectionID;

            if (sectionId.HasValue)
            {
                await using var sectionCommand = connection.CreateCommand(ResolveEnrollmentBySectionSql, transaction);
                sectionCommand.Parameters.AddWithValue("@sectionId", sectionId);
                await using var sectionReader = await sectionCommand.ExecuteReaderAsync();

                if (!await sectionReader.ReadAsync())
                    throw new InvalidOperationException(InvalidSectionSelectionMessage);

                int sectionClassId = sectionReader.Int("ClassID");
                // For example, a request with ClassID 5 and a section whose row says class 7
                // throws. A request with no ClassID takes 7.
                if (classId.HasValue && classId.Value != sectionClassId)
                    throw new InvalidOperationException(SectionClassMismatchMessage);

                classId = sectionClassId;
                // The year check comes before the ??= so that a year given in the request is
                // compared with the section's year before the section's year fills a missing one.
                EnsureSameYear(academicYearId, sectionReader.Int("AcademicYearID"));
                academicYearId ??= sectionReader.Int("AcademicYearID");

                // The grade is checked only when the section row has a YearLevelId. Otherwise the
                // request's grade is kept as it is.
                if (!sectionReader.IsDBNull(sectionReader.GetOrdinal("YearLevelId")))
                    gradeId = EnsureSameGrade(gradeId, sectionReader.Int("YearLevelId"));

                // The educational year level comes only from the row, never from the request.
                int? sectionEducationalYearLevelId = sectionReader.IsDBNull(sectionReader.GetOrdinal("EducationalYearLevelId"))
                    ? null
                    : sectionReader.Int("EducationalYearLevelId");

                return new EnrollmentData(academicYearId, sectionEducationalYearLevelId, gradeId, classId, sectionId);
            }
            else if (classId.HasValue)
            {
                // This branch mirrors the section branch. Here sectionId is null, so there is no
                // class mismatch to check.
                await using var classCommand = connection.CreateCommand(ResolveEnrollmentByClassSql, transaction);
                classCommand.Parameters.AddWithValue("@classId", classId);
                await using var classReader = await classCommand.ExecuteReaderAsync();

                if (!await classReader.ReadAsync())
                    throw new InvalidOperationException(InvalidClassSelectionMessage);

                EnsureSameYear(academicYearId, classReader.Int("AcademicYearID"));
                academicYearId ??= classReader.Int("AcademicYearID");

                if (!classReader.IsDBNull(classReader.GetOrdinal("YearLevelId")))
                    gradeId = EnsureSameGrade(gradeId, classReader.Int("YearLevelId"));

                int? classEducationalYearLevelId = classReader.IsDBNull(classReader.GetOrdinal("EducationalYearLevelId"))
                    ? null
                    : classReader.Int("EducationalYearLevelId");

                return new EnrollmentData(academicYearId, classEducationalYearLevelId, gradeId, classId, sectionId);
            }

            // If no year provided, use the default academic year
            if (academicYearId == null)
                academicYearId = await GetDefaultAcademicYearAsync(connection, transaction);

            // Reached only when neither a section nor a class was given.
            int? educationalYearLevelId = null;

            if (gradeId.HasValue)
            {
                await using var yearLevelCommand = connection.CreateCommand(ResolveYearLevelSql, transaction);
                yearLevelCommand.Parameters.AddWithValue("@yearLevelId", gradeId);
                object? yearLevelValue = await yearLevelCommand.ExecuteScalarAsync();
                // No row, or a null column, leaves the level null. Any other value goes through
                // Convert.ToInt32, so a scalar 3 becomes 3.
                educationalYearLevelId = yearLevelValue is null or DBNull ? null : Convert.ToInt32(yearLevelValue);
            }

            return new EnrollmentData(academicYearId, educationalYearLevelId, gradeId, classId, sectionId);
        }
    }
}
