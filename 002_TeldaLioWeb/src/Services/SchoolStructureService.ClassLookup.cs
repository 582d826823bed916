/*
 * Two private static helpers run single-row lookups on a connection the caller supplies. One maps
 * a row of the vw_school_classes view into a ClassListItem, and the other throws if an academic
 * year is flagged as closed. Each disposes its own command and reader but leaves the connection
 * open.
 */
using System.Data.Common;
using System;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class SchoolStructureService
{
    /// <summary>
    /// Returns a single class list item from an existing connection.
    /// </summary>
    private static async Task<ClassListItem> GetClassByIdAsync(DbConnection connection, int id)
    {
        await using var command = connection.CreateCommand("""
            SELECT id, academic_year_id, year_name,
                   grade_level_number, grade_name_text, education_level_text,
                   school_shift_name, max_students, is_active,
                   student_count, subject_trio_count
            FROM vw_school_classes
            WHERE id = @id
            LIMIT 1
            """);

        command.Parameters.AddWithValue("@id", id);

        await using var reader = await command.ExecuteReaderAsync();

        // A missing id throws InvalidOperationException rather than returning null, so callers
        // always receive an item.
        if (!await reader.ReadAsync())
        {
            throw new InvalidOperationException("کلاس موردنظر در نمای جامع سال تحصیلی یافت نشد.");
        }

        // grade_level_number and max_students are checked with IsDBNull because they may be NULL.
        // is_active counts as true only when it equals exactly 1.
        return new ClassListItem(
            reader.Int("id"),
            reader.Int("academic_year_id"),
            reader.Text("year_name"),
            reader.IsDBNull(reader.GetOrdinal("grade_level_number")) ? null : reader.Int("grade_level_number"),
            reader.Text("grade_name_text"),
            reader.Text("education_level_text"),
            reader.Text("school_shift_name"),
            reader.IsDBNull(reader.GetOrdinal("max_students")) ? null : reader.Int("max_students"),
            reader.Int("is_active") == 1,
            reader.Int("student_count"),
            reader.Int("subject_trio_count"));
    }

    private static async Task EnsureYearNotClosedAsync(DbConnection connection, int academicYearId)
    {
        await using var command = connection.CreateCommand("""
            SELECT year_name, is_closed
            FROM academic_years
            WHERE id = @yearId
            LIMIT 1
            """);

        command.Parameters.AddWithValue("@yearId", academicYearId);

        await using var reader = await command.ExecuteReaderAsync();
        // A year that is not found passes without error. Only is_closed equal to 1 throws, so a
        // value of 0 or no row returns normally.
        if (await reader.ReadAsync() && reader.Int("is_closed") == 1)
        {
            // The name is read before CloseAsync because the reader's values cannot be read once
            // it is closed.
            var yearName = reader.Text("year_name");
            await reader.CloseAsync();
            throw new InvalidOperationException("سال تحصیلی '" + yearName + "' بسته است و قابل ویرایش نیست. ابتدا آن را باز کنید.");
        }

        await reader.CloseAsync();
    }
}
