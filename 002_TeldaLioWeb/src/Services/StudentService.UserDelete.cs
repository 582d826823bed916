/*
 * Deletes a student and the data tied to them in one transaction, after a few guard checks.
 * GetDeleteInfoByIdAsync loads the user's id, username, name and role flags. DeleteAsync uses that
 * row to refuse bad ids, missing users, the caller's own account and admin or inspector accounts.
 * It then clears the student's records, drops support groups left without other regular members,
 * and removes the student's memberships. Finally it deactivates the user and, if asked,
 * hard-deletes them; any exception rolls all of it back.
 */
using System.Globalization;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class StudentService
{
	/// <summary>
	/// Returns null when no users row matches. Because of the LEFT JOIN, full_name is null when
	/// there is no user_details row.
	/// </summary>
	public async Task<StudentDeleteInfo?> GetDeleteInfoByIdAsync(int id)
	{
		using var conn = await OpenConnectionAsync();

		await using var cmd = conn.CreateCommand();
		cmd.CommandText = @"
SELECT
  u.id,
  u.username,
  ud.full_name,
  u.is_admin,
  u.is_inspector
FROM users u
LEFT JOIN user_details ud ON ud.user_id = u.id
WHERE u.id = @id
LIMIT 1;";

		var idParameter = cmd.CreateParameter();
		idParameter.ParameterName = "@id";
		idParameter.Value = id;
		cmd.Parameters.Add(idParameter);

		await using var reader = await cmd.ExecuteReaderAsync();
		if (!await reader.ReadAsync())
		{
			return null;
		}

		// Convert.ToInt32 turns the flag columns into ints for the == 1 checks in DeleteAsync, and
		// it throws if a flag is NULL.
		return new StudentDeleteInfo
		{
			id = Convert.ToInt32(reader["id"], CultureInfo.InvariantCulture),
			username = reader["username"] as string ?? string.Empty,
			full_name = reader["full_name"] as string,
			is_admin = Convert.ToInt32(reader["is_admin"], CultureInfo.InvariantCulture),
			is_inspector = Convert.ToInt32(reader["is_inspector"], CultureInfo.InvariantCulture)
		};
	}

	/// <summary>
	/// The checks run in order: invalid id, unknown user, own account, privileged account. The
	/// first that applies returns a failure before any write happens.
	/// </summary>
	public async Task<DeleteStudentResult> DeleteAsync(int id, int currentUserId, bool deleteAccount)
	{
		if (id <= 0)
		{
			return new DeleteStudentResult
			{
				Ok = false,
				Message = "شناسه دانش‌آموز نامعتبر است."
			};
		}

		var info = await GetDeleteInfoByIdAsync(id);
		if (info is null)
		{
			return new DeleteStudentResult
			{
				Ok = false,
				Message = "دانش‌آموز یافت نشد."
			};
		}

		// A currentUserId of zero or less skips the self-deletion check.
		if (currentUserId > 0 && info.id == currentUserId)
		{
			return new DeleteStudentResult
			{
				Ok = false,
				Message = "امکان حذف حساب خودتان وجود ندارد."
			};
		}

		if (info.is_admin == 1 || info.is_inspector == 1)
		{
			return new DeleteStudentResult
			{
				Ok = false,
				Message = "این حساب دارای دسترسی مدیریتی/بازرسی است و حذف نمی‌شود."
			};
		}

		// The lookup above used its own connection, so the checks ran outside this transaction.
		using var conn = await OpenConnectionAsync();
		await using var transaction = await conn.BeginTransactionAsync();

		// The helper binds one int parameter and attaches the transaction. MySqlConnector rejects
		// commands on a connection with an active transaction unless Transaction is set.
		async Task<int> ExecuteAsync(string sql, string parameterName, int value)
		{
			await using var cmd = conn.CreateCommand();
			cmd.Transaction = transaction;
			cmd.CommandText = sql;

			var parameter = cmd.CreateParameter();
			parameter.ParameterName = parameterName;
			parameter.Value = value;
			cmd.Parameters.Add(parameter);

			return await cmd.ExecuteNonQueryAsync();
		}

		try
		{
			// حذف وابستگی‌های مربوط به ارزیابی‌های دانش‌آموز
			await ExecuteAsync(@"
DELETE rd
FROM observation_rubric_details rd
INNER JOIN observations o ON o.id = rd.observation_id
WHERE o.student_id = @id;

DELETE FROM observations
WHERE student_id = @id;", "@id", id);

			await ExecuteAsync(@"
DELETE FROM tarh_enzebati
WHERE user_id = @id
   OR evaluator_id = @id;", "@id", id);

			await ExecuteAsync(@"
DELETE FROM interviews
WHERE user_id = @id
   OR examiner_id = @id;", "@id", id);

			await ExecuteAsync(@"
DELETE FROM scores
WHERE user_id = @id
   OR teacher_id = @id;", "@id", id);

			// حذف گروه‌های پشتیبانی که فقط همین دانش‌آموز عضو بوده
			var supportGroupIds = new List<int>();
			await using (var groupCmd = conn.CreateCommand())
			{
				groupCmd.Transaction = transaction;
				// Runs before the student's own memberships are removed, so the student is excluded
				// explicitly. It selects the support groups the student belongs to that have no other
				// member who is neither admin nor inspector.
				groupCmd.CommandText = @"
SELECT g.id
FROM groups g
WHERE g.is_support = 1
  AND EXISTS (
    SELECT 1
    FROM user_groups sg
    WHERE sg.group_id = g.id
      AND sg.user_id = @id
  )
  AND NOT EXISTS (
    SELECT 1
    FROM user_groups ug
    INNER JOIN users u ON u.id = ug.user_id
    WHERE ug.group_id = g.id
      AND ug.user_id <> @id
      AND u.is_admin = 0
      AND u.is_inspector = 0
  );";

				var studentParameter = groupCmd.CreateParameter();
				studentParameter.ParameterName = "@id";
				studentParameter.Value = id;
				groupCmd.Parameters.Add(studentParameter);

				await using var groupReader = await groupCmd.ExecuteReaderAsync();
				while (await groupReader.ReadAsync())
				{
					// Ids are buffered because the reader must be closed before other commands run
					// on this connection. Example: a support group with the student and one admin
					// is selected, while a group with another regular student is kept.
					supportGroupIds.Add(Convert.ToInt32(groupReader.GetValue(0), CultureInfo.InvariantCulture));
				}
			}

			if (supportGroupIds.Count > 0)
			{
				foreach (var groupId in supportGroupIds)
				{
					// Memberships go before the group row so no user_groups row points at a
					// deleted group.
					await ExecuteAsync(@"
DELETE FROM user_groups
WHERE group_id = @groupId;

DELETE FROM groups
WHERE id = @groupId;", "@groupId", groupId);
				}
			}

			// مدیریت عضویت‌های دانش‌آموز در گروه‌های خودش
			await ExecuteAsync(@"
DELETE FROM user_groups
WHERE user_id = @id;", "@id", id);

			// حذف حساب کاربر/دانش‌آموز
			var deleteMode = "deactivate";
			// Deactivation always runs, and the repeated role conditions keep privileged rows
			// untouched. When deleteAccount is true, the hard delete below removes the same row in
			// this transaction.
			await ExecuteAsync(@"
UPDATE users
SET is_active = 0
WHERE id = @id
  AND is_admin = 0
  AND is_inspector = 0;", "@id", id);

			if (deleteAccount)
			{
				deleteMode = "hard-delete";

				await ExecuteAsync(@"
DELETE FROM user_details
WHERE user_id = @id;

DELETE FROM users
WHERE id = @id
  AND is_admin = 0
  AND is_inspector = 0;", "@id", id);
			}

			await transaction.CommitAsync();

			return new DeleteStudentResult
			{
				Ok = true,
				Message = deleteAccount
					? "دانش‌آموز به طور کامل حذف شد."
					: "حساب دانش‌آموز غیرفعال شد و داده فعالیت‌ها/امتیازات حذف شد.",
				StudentId = info.id,
				Username = info.username,
				FullName = info.full_name ?? string.Empty,
				DeleteMode = deleteMode
			};
		}
		catch (Exception ex)
		{
			// Rolls back every step above, so a failure leaves no partial deletion; the exception
			// text is returned to the caller.
			await transaction.RollbackAsync();

			Console.WriteLine("[DeleteStudentError] " + ex.GetType().Name + ": " + ex.Message);

			return new DeleteStudentResult
			{
				Ok = false,
				Message = "خطا در حذف/غیرفعال‌سازی دانش‌آموز: " + ex.Message
			};
		}
	}
}
