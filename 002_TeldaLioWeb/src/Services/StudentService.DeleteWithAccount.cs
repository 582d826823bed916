/*
 * Deletes one student inside a single database transaction, after guard checks that can refuse the
 * delete, and can also delete the student's linked account. The checks run on the opened
 * connection before the transaction starts. Every delete and update after that shares tx, so they
 * commit or roll back together. Dependent rows are removed or detached before the students row
 * itself. The audit entry is written only after commit, and any exception inside the try block
 * triggers a rollback and is rethrown.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services.Settings;
using Microsoft.Extensions.Hosting;
using System;
using System.Data.Common;
using System.Threading.Tasks;

namespace TeldaLio.Web.Services
{
    public sealed partial class StudentService
    {
        /// <summary>
        /// deleteAccount only requests account removal; the account row is deleted only when the
        /// student had an account_id and no remaining student row still points to it.
        /// </summary>
        public async Task<DeleteStudentResult> DeleteStudentAsync(
            int id,
            int currentUserId,
            bool deleteAccount)
        {
            // This lookup runs before the connection below is opened, so it is not part of the
            // later transaction.
            var info = await GetStudentDeleteInfoAsync(id);

            await using var connection = _db.CreateConnection();
            await connection.OpenAsync();

            var isSystemAdmin = await IsSystemAdminAsync(connection, currentUserId);

            // History blocks the delete unless the host runs in the Development environment or
            // IsSystemAdminAsync returned true; either one is enough to continue.
            if (
                info.HasHistory &&
                !_environment.IsDevelopment() &&
                !isSystemAdmin
            )
            {
                throw new InvalidOperationException(
                    "اين هنرجو داراي سابقه حسابداري است و فقط مدير کل سيستم امکان حذف دارد."
                );
            }

            // Counts students whose parent_id is this id; a null scalar falls back to 0, and a
            // count above zero or HasFinancialHistory throws, with no environment or admin
            // exemption here.
            await using (var check = connection.CreateCommand(@"
SELECT COUNT(*)
FROM students
WHERE parent_id = @id;
"))
            {
                check.Parameters.AddWithValue("@id", id);

                if (
                    info.HasFinancialHistory ||
                    Convert.ToInt32(
                        await check.ExecuteScalarAsync() ?? 0
                    ) > 0
                )
                {
                    throw new InvalidOperationException(
                        "ابتدا بايد پسرعمو و پسرخاله هاي اين هنرجو حذف شوند."
                    );
                }
            }

            // From here on every command is bound to tx, so a failure part way leaves no partial
            // delete behind.
            await using var tx = await connection.BeginTransactionAsync();

            try
            {
                var label = await ReadStudentLabelAsync(
                    connection,
                    tx,
                    id
                );

                // A null NameAr is treated as "student not found", which stops before any row is
                // changed.
                if (label.NameAr == null)
                {
                    throw new InvalidOperationException(
                        "هنرجو يافت نشد."
                    );
                }

                object? accountId;

                // FOR UPDATE locks the student row until the transaction ends; the WHERE filters
                // out a NULL account_id, so no row is returned and accountId stays null.
                await using (var account = connection.CreateCommand(@"
SELECT account_id
FROM students
WHERE student_id = @id AND account_id IS NOT NULL
FOR UPDATE;
", tx))
                {
                    account.Parameters.AddWithValue("@id", id);

                    accountId = await account.ExecuteScalarAsync();
                }

                // Child and link rows go first, because the students row itself is deleted last.
                await Exec(
                    connection,
                    tx,
                    "DELETE FROM student_subscriptions WHERE student_id = @id;",
                    id
                );

                await Exec(
                    connection,
                    tx,
                    "DELETE FROM student_families WHERE student_id = @id OR related_student_id = @id;",
                    id
                );

                await Exec(
                    connection,
                    tx,
                    "DELETE FROM class_students WHERE student_id = @id;",
                    id
                );

                // Attendance, fees and marks rows are kept with student_id set to NULL rather than
                // deleted.
                await Exec(
                    connection,
                    tx,
                    "UPDATE attendance SET student_id=NULL WHERE student_id=@id;",
                    id
                );

                await Exec(
                    connection,
                    tx,
                    "UPDATE fees SET student_id=NULL WHERE student_id=@id;",
                    id
                );

                await Exec(
                    connection,
                    tx,
                    "UPDATE marks SET student_id=NULL WHERE student_id=@id;",
                    id
                );

                await Exec(
                    connection,
                    tx,
                    "DELETE FROM test_eligible_students WHERE student_id=@id;",
                    id
                );

                await Exec(
                    connection,
                    tx,
                    "DELETE FROM student_custom_values WHERE student_id=@id;",
                    id
                );

                await Exec(
                    connection,
                    tx,
                    "DELETE FROM student_notes WHERE student_id=@id;",
                    id
                );

                await Exec(
                    connection,
                    tx,
                    "DELETE FROM student_documents WHERE student_id=@id;",
                    id
                );

                await Exec(
                    connection,
                    tx,
                    "DELETE FROM students WHERE student_id = @id;",
                    id
                );

                // Both a missing result and DBNull.Value mean there is no account to consider.
                if (deleteAccount && accountId != null && accountId != DBNull.Value)
                {
                    var acctId = Convert.ToInt32(accountId);

                    await using var acctCheck = connection.CreateCommand(@"
SELECT COUNT(*)
FROM students
WHERE account_id = @aid;
", tx);

                    acctCheck.Parameters.AddWithValue("@aid", acctId);

                    // This count runs after the student row is gone, so it only sees other
                    // students; for example, a sibling still holding account 7 gives 1, and the
                    // account is kept.
                    if (
                        Convert.ToInt32(
                            await acctCheck.ExecuteScalarAsync() ?? 0
                        ) == 0
                    )
                    {
                        // The parent is read before the account row is deleted so that
                        // RefreshAsync can then be run on that parent.
                        var acctParent = await AccountTreeFlags.GetParentAsync(
                            connection,
                            tx,
                            acctId
                        );

                        await using (var det = connection.CreateCommand(@"
DELETE FROM accounts
WHERE account_id=@id;
", tx))
                        {
                            det.Parameters.AddWithValue("@id", acctId);

                            await det.ExecuteNonQueryAsync();
                        }

                        await AccountTreeFlags.RefreshAsync(
                            connection,
                            tx,
                            acctParent
                        );
                    }
                }

                // The audit entry and result come only after a successful commit.
                await tx.CommitAsync();

                await _auditLog.LogAsync(
                    "حذف هنرجو",
                    "هنرجوها",
                    id.ToString(),
                    label.NameAr,
                    null,
                    null,
                    "هنرجوها",
                    $"ثبت {label.NameEn} نام {label.NameAr} حذف شد {(deleteAccount ? "+حساب مرتبط حذف شد" : "+حساب حذف نشد")}"
                );

                // The second message is picked from the deleteAccount flag alone.
                return new DeleteStudentResult(
                    "هنرجو با موفقيت حذف شد",
                    deleteAccount
                        ? "حساب مرتبط + هنرجو حذف شدند"
                        : "فقط هنرجو حذف شد"
                );
            }
            catch (Exception)
            {
                // throw; rethrows the original exception with its stack trace after the rollback.
                await tx.RollbackAsync();
                throw;
            }
        }
    }
}
