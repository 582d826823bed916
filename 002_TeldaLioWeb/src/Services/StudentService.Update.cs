/*
 * Checks whether admission code parts are still free and saves edits to one student inside a
 * transaction. Both availability checks count non-deleted students whose value, taken from the
 * student row or else from a joined non-deleted admission row, matches. They return true only when
 * nothing matched. The update loads the existing profile and splits the submitted serial into
 * parsed codes, one of which supplies the prefix and suffix. It rebuilds the enrollment number
 * through the numbering policy when needed, writes the row and its search key, syncs account
 * details, commits and reads the profile back. A database signal about a required permanent code
 * is rethrown as InvalidOperationException.
 */
#nullable enable

using System.Data;
using System.Data.Common;
using System.Globalization;
using System.ComponentModel.DataAnnotations;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>
/// خدمة قراءة الطلاب من قاعدة MariaDB.
/// </summary>
public sealed partial class StudentService
{
    public async Task<bool> IsAdmissionNumberPrefixAvailableAsync(
        string admissionNumberPrefix,
        CancellationToken cancellationToken = default)
    {
        // Normalizing may yield null; coalescing to empty lets the blank check below catch it, so
        // null, empty or whitespace input answers "not available" without querying.
        var normalized = StudentNumberingService.NormalizeAdmissionNumberPrefix(admissionNumberPrefix)
            ?? string.Empty;

        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        // NULLIF turns an empty student prefix into NULL so COALESCE falls back to the admission
        // row's prefix. A student with several admission rows can be counted more than once, but
        // only zero versus nonzero is used.
        const string sql = """
        SELECT COUNT(1)
        FROM students_students DIRECT_COL
        LEFT JOIN student_admissions ADMISSION_COL
          ON ADMISSION_COL.StudentID = DIRECT_COL.StudentID
         AND ADMISSION_COL.IsDeleted = 0
        WHERE DIRECT_COL.IsDeleted = 0
          AND COALESCE(NULLIF(DIRECT_COL.AdmissionNumberPrefix, ''), ADMISSION_COL.AdmissionNumberPrefix) = @admissionNumberPrefix
        """;

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand(sql);
        command.Parameters.AddWithValue("@admissionNumberPrefix", normalized);

        var count = Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken),
            CultureInfo.InvariantCulture);

        // True only when no non-deleted student holds the prefix.
        return count <= 0;
    }

    public async Task<bool> AreAdmissionSerialsAvailableAsync(
        IReadOnlyCollection<string> admissionSerials,
        CancellationToken cancellationToken = default)
    {
        // Blank results are dropped and duplicates removed ignoring case under the current
        // culture, so ["A1", "a1", " "] leaves one value to check.
        var normalized = admissionSerials
            .Select(StudentNumberingService.NormalizeAdmissionSerial)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // Returning here also keeps the IN list below from being empty, which would not be valid
        // SQL.
        if (normalized.Length == 0)
        {
            return false;
        }

        // One numbered placeholder per serial: three serials give "@admissionSerial0,
        // @admissionSerial1, @admissionSerial2". Only these names enter the SQL text, and the
        // values are bound below under the same indexes.
        var placeholders = new List<string>();

        for (var i = 0; i < normalized.Length; i++)
        {
            placeholders.Add("@admissionSerial" + i);
        }

        var sql = """
        SELECT COUNT(1)
        FROM students_students DIRECT_COL
        LEFT JOIN student_admissions ADMISSION_COL
          ON ADMISSION_COL.StudentID = DIRECT_COL.StudentID
         AND ADMISSION_COL.IsDeleted = 0
        WHERE DIRECT_COL.IsDeleted = 0
          AND COALESCE(NULLIF(DIRECT_COL.AdmissionSerial, ''), ADMISSION_COL.AdmissionSerial) IN (
        """
        + string.Join(", ", placeholders) + ")";

        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand(sql);

        for (var i = 0; i < normalized.Length; i++)
        {
            command.Parameters.AddWithValue("@admissionSerial" + i, normalized[i]);
        }

        var count = Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken),
            CultureInfo.InvariantCulture);

        // True only when none of the given serials belongs to a non-deleted student.
        return count <= 0;
    }


    /// <summary>
    /// Returns null, writing nothing, when the student is missing, the numbering policy is
    /// disabled, or the serial is blank while the number must be rebuilt. Otherwise it returns the
    /// profile as read after the commit.
    /// </summary>
    public async Task<StudentProfile?> UpdateStudentAsync(
        int id,
        UpdateStudentRequest request,
        int? userId = null)
    {
        await using var connection = await OpenConnectionAsync();
        DbTransaction? transaction = null;
        StudentProfile? existing = null;

        try
        {
            transaction = await connection.BeginTransactionAsync();

            existing = await GetStudentProfileAsync(id);

            if (existing == null)
            {
                await transaction.RollbackAsync();
                return null;
            }

            var resolvedCurrentAcademicYearId = await ResolveCurrentAcademicYearIdAsync();

            var resolvedAdmissionGradeId = request.CurrentGradeId;
            var normalizedAdmissionSerial = StudentNumberingService.NormalizeAdmissionSerial(request.AdmissionSerial);
            var normalizedEnrollmentYear = request.EnrollmentYear;
            var normalizedAdmissionNumberPrefix = StudentNumberingService.NormalizeAdmissionNumberPrefix(
                request.AdmissionNumberPrefix);

            // Compares the request's prefix with the stored one ignoring case. This is decided
            // before the prefix variable is replaced by the parsed code's prefix further down.
            var admissionNumberPrefixChanged = !string.Equals(
                normalizedAdmissionNumberPrefix,
                existing.AdmissionNumberPrefix,
                StringComparison.CurrentCultureIgnoreCase);

            // The serial may list several codes separated by '|': "A | B" gives two trimmed
            // entries. An entry that fails to parse becomes a part with both values null, and
            // Distinct drops repeats using the part type's equality.
            var parsedAdmissionProfiles = normalizedAdmissionSerial
                .Split(
                    '|',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(serial =>
                {
                    StudentNumberingService.TryParseAdmissionSerial(serial, out var parsed);
                    return parsed ?? new StudentNumberingParts(null, null);
                })
                .Distinct()
                .ToArray();

            var parsedAdmission = parsedAdmissionProfiles.FirstOrDefault() ?? new StudentNumberingParts(null, null);
            // With more than one parsed code, the request's SelectedAdmissionProfileIndex chooses
            // one, defaulting to the first. With one code or none, the first part or an all-null
            // part is used.
            var selectedAdmissionCode = parsedAdmissionProfiles.Length > 1
                ? parsedAdmissionProfiles[request.SelectedAdmissionProfileIndex ?? 0]
                : parsedAdmission;

            // From here on, the prefix saved is the selected code's prefix, not the raw value sent
            // in the request.
            normalizedAdmissionNumberPrefix = selectedAdmissionCode.AdmissionNumberPrefix;

            var normalizedEnrollmentNumberPrefix = request.EnrollmentNumberPrefix ?? string.Empty;
            var normalizedEnrollmentNumberSuffix = selectedAdmissionCode.AdmissionNumberSuffix;

            // The suffix is compared with the stored EnrollmentSerial because the update writes
            // the same suffix into that column.
            var admissionNumberSuffixChanged = !string.Equals(
                normalizedEnrollmentNumberSuffix,
                existing.EnrollmentSerial,
                StringComparison.CurrentCultureIgnoreCase);

            var willForceRecalculate =
                admissionNumberPrefixChanged ||
                admissionNumberSuffixChanged;

            // The number is rebuilt when none is stored, when the prefix or suffix changed, or
            // when the request explicitly unlocks admission. A null AdmissionLocked does not count
            // as unlocking.
            var shouldUpdateEnrollmentNumber =
                string.IsNullOrWhiteSpace(existing.EnrollmentNumber) ||
                admissionNumberPrefixChanged ||
                admissionNumberSuffixChanged ||
                request.AdmissionLocked == false;

            string? resolvedEnrollmentNumber;

            if (shouldUpdateEnrollmentNumber)
            {
                var policy = await numberingService.LoadPolicyAsync(connection, transaction);

                // A disabled policy aborts the whole update, so no field is saved either.
                if (!policy.Enabled)
                {
                    await transaction.RollbackAsync();
                    return null;
                }

                if (string.IsNullOrWhiteSpace(normalizedAdmissionSerial))
                {
                    await transaction.RollbackAsync();
                    return null;
                }

                // An enrollment year of 2023 gives 1 September 2023 as the date for numbering.
                // Zero or a negative year falls back to today.
                var resolvedEnrollmentDate = normalizedEnrollmentYear > 0
                    ? new DateTime(normalizedEnrollmentYear, 9, 1)
                    : DateTime.Today;

                resolvedEnrollmentNumber = numberingService.BuildAdmissionNumber(
                    policy,
                    resolvedEnrollmentDate,
                    resolvedAdmissionGradeId,
                    normalizedEnrollmentNumberPrefix,
                    normalizedEnrollmentNumberSuffix);
            }
            else
            {
                // With nothing changed and admission still locked, the stored number is kept as it
                // is.
                resolvedEnrollmentNumber = existing.EnrollmentNumber;
            }

            // The requested grade is stored, and the grade and academic year are kept when none is
            // given; class and section links stay. Archive fields are reset, so saving also
            // unarchives the student.
            const string updateSql = """
                UPDATE students_students
                SET
                    StudentCode = @studentCode,
                    FullNameAr = @fullNameAr,
                    Phone = @phone,
                    Address = @address,
                    Gender = @gender,
                    BirthDate = @birthDate,
                    AdmissionSerial = @admissionSerial,
                    AdmissionNumberPrefix = @admissionNumberPrefix,
                    AdmissionNumberSuffix = @admissionNumberSuffix,
                    EnrollmentYear = @enrollmentYear,
                    EnrollmentNumber = @enrollmentNumber,
                    EnrollmentNumberPrefix = @enrollmentNumberPrefix,
                    EnrollmentSerial = @enrollmentSerial,
                    EnrollmentNumberSuffix = @enrollmentNumberSuffix,
                    EnrollmentSequence = @enrollmentSequence,
                    AdmissionGradeId = COALESCE(@currentGradeId, AdmissionGradeId),
                    CurrentAcademicYearId = COALESCE(@yearIdResolved, CurrentAcademicYearId),
                    CurrentGradeId = COALESCE(@currentGradeId, CurrentGradeId),
                    Status = @status,
                    IsArchived = 0,
                    ArchivedAt = NULL,
                    ArchivedByUserID = NULL,
                    ArchiveReason = NULL,
                    ExamNumber = @examNumber,
                    RegistryNumber = @registryNumber,
                    BirthPlace = @birthPlace,
                    PhotoPath = @photoPath,
                    MotherName = @motherName,
                    NationalIdDocPath = @nationalIdDocPath,
                    ResidenceDocPath = @residenceDocPath,
                    PassportDocPath = @passportDocPath,
                    EducationApprovalDocPath = @educationApprovalDocPath,
                    AdmissionLocked = @admissionLocked
                WHERE StudentID = @id;
                """;

            // The mother's name is resolved from the request alone, with no guardian to fall back
            // on.
            var mother = ResolveMotherDisplayName(
                request.MotherName,
                selectedGuardian: null);

            await using var command = connection.CreateCommand(updateSql, transaction);

            // Missing optional text values are stored as empty strings. Gender falls back to
            // "Unknown", and status falls back to Active further down.
            command.Parameters.AddWithValue("@studentCode", request.StudentCode ?? string.Empty);
            command.Parameters.AddWithValue("@fullNameAr", request.FullNameAr);
            command.Parameters.AddWithValue("@phone", request.Phone ?? string.Empty);
            command.Parameters.AddWithValue("@address", request.Address ?? string.Empty);
            command.Parameters.AddWithValue("@gender", request.Gender ?? "Unknown");
            command.Parameters.AddWithValue("@birthDate", request.BirthDate);
            command.Parameters.AddWithValue("@admissionSerial", normalizedAdmissionSerial);
            command.Parameters.AddWithValue("@admissionNumberPrefix", normalizedAdmissionNumberPrefix);
            command.Parameters.AddWithValue("@admissionNumberSuffix", normalizedEnrollmentNumberSuffix);
            command.Parameters.AddWithValue("@enrollmentYear", normalizedEnrollmentYear);
            command.Parameters.AddWithValue("@enrollmentNumber", resolvedEnrollmentNumber);
            command.Parameters.AddWithValue("@enrollmentNumberPrefix", normalizedEnrollmentNumberPrefix);
            command.Parameters.AddWithValue("@enrollmentSerial", normalizedEnrollmentNumberSuffix);
            command.Parameters.AddWithValue("@enrollmentNumberSuffix", normalizedEnrollmentNumberSuffix);
            // The sequence is the suffix read as a number, so "007" is stored as 7. An empty
            // suffix stores 0.
            command.Parameters.AddWithValue("@enrollmentSequence", normalizedEnrollmentNumberSuffix.Length > 0
                ? int.Parse(normalizedEnrollmentNumberSuffix, CultureInfo.InvariantCulture)
                : 0);
            // A null grade here lets the COALESCE in the SQL keep the stored grades, and a null
            // year keeps the stored year.
            command.Parameters.AddWithValue("@currentGradeId", request.CurrentGradeId);
            command.Parameters.AddWithValue("@yearIdResolved", resolvedCurrentAcademicYearId);
            command.Parameters.AddWithValue("@status", request.Status ?? StudentStatus.Active);
            command.Parameters.AddWithValue("@examNumber", request.ExamNumber ?? string.Empty);
            command.Parameters.AddWithValue("@registryNumber", request.RegistryNumber ?? string.Empty);
            command.Parameters.AddWithValue("@birthPlace", request.BirthPlace ?? string.Empty);
            command.Parameters.AddWithValue("@photoPath", request.PhotoPath ?? string.Empty);
            command.Parameters.AddWithValue("@motherName", mother);
            command.Parameters.AddWithValue("@nationalIdDocPath", request.NationalIdDocPath ?? string.Empty);
            command.Parameters.AddWithValue("@residenceDocPath", request.ResidenceDocPath ?? string.Empty);
            command.Parameters.AddWithValue("@passportDocPath", request.PassportDocPath ?? string.Empty);
            command.Parameters.AddWithValue("@educationApprovalDocPath", request.EducationApprovalDocPath ?? string.Empty);
            // Every save writes the lock as set, whatever the request sent. A later save therefore
            // rebuilds the number only on a change or an explicit unlock.
            command.Parameters.AddWithValue("@admissionLocked", 1);
            command.Parameters.AddWithValue("@id", id);

            await command.ExecuteNonQueryAsync();
            // The search text the create path keeps follows the new name and code.
            await using (var key = connection.CreateCommand("UPDATE students SET search_key = @key WHERE id = @id", transaction))
            {
                // The key joins the new name, the new code and the guardian name taken from the
                // profile loaded before the update, then normalizes the Arabic text.
                key.Parameters.AddWithValue("@key", NormalizeArabicText($"{request.FullNameAr} {request.StudentCode} {((Dictionary<string, object?>)existing.Student)["guardian_name"]}"));
                key.Parameters.AddWithValue("@id", id);
                await key.ExecuteNonQueryAsync();
            }

            // The profile is read back after the update to confirm the student still exists.
            var profile = await GetStudentProfileAsync(id);

            if (profile != null)
            {
                // Account personal details are written on the same connection and transaction, so
                // they commit or roll back together with the student update.
                await ApplyAccountStudentPersonalInfoAsync(connection, transaction, profile);
            }

            await transaction.CommitAsync();

            // Read again after the commit: the read above runs on its own connection and cannot see
            // the uncommitted update.
            return await GetStudentProfileAsync(id);
        }
        catch (MySqlException ex) when (
            ex.SqlState == "45000" &&
            ex.Message.Contains("permanent admission code is required", StringComparison.OrdinalIgnoreCase))
        {
            if (transaction is not null)
            {
                await transaction.RollbackAsync();
            }

            // The original exception stays attached as the inner exception, and the Arabic message
            // is what callers receive.
            throw new InvalidOperationException(
                "لا يمكن تجاهل الكود الدائم بعد قفله. لا يمكن تغيير القسم الدراسي أو السنة الحالية بدون تعديل الكود الدائم أولاً.",
                ex);
        }
    }

    /// <summary>
    /// Takes the absolute value, pads it to at least three digits and keeps the last three. So 7
    /// gives "007", -42 gives "042", 12345 gives "345", and null gives null.
    /// </summary>
    private static string? CleanSuffixDigits(int? value)
    {
        if (value is null)
        {
            return null;
        }

        var digits = Math.Abs(value.Value).ToString("000", CultureInfo.InvariantCulture);
        return digits.Length <= 3 ? digits : digits[^3..];
    }

}
