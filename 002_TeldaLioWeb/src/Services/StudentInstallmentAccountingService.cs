/*
 * Recomputes an installment's spent, paid and remaining balances and its status from stored rows,
 * using a connection and transaction supplied by the caller. RecalculateAsync reads the
 * installment, sums its non-cancelled tuition transactions and its lesson costs, checks two
 * consistency limits, and writes the results back in one UPDATE. RecalculateForStudentAsync
 * collects a student's installments whose IsCounted flag is unset, in Order_ order, and
 * recalculates each one on the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services
{
    public static class StudentInstallmentAccountingService
    {
        /// <summary>
        /// Recalculates SpentAmount and RemainingAmount for a specific student installment,
        /// based on current session lessons and paid transactions.
        /// </summary>
        public static async Task RecalculateAsync(DbConnection conn, DbTransaction tx, int installmentId, int? userId = null)
        {
            const string infoSql = @"SELECT Amount, PaidAmount, DueDate, IFNULL(IsCounted, 0)
FROM studentinstallments WHERE Id=@id;";

            await using var infoCmd = conn.CreateCommand(infoSql, tx);
            infoCmd.Parameters.AddWithValue("@id", installmentId);
            bool isCounted = false;
            decimal totalAmount = 0, initialPaid = 0;
            DateTime dueDate = DateTime.Today;

            await using (var r = await infoCmd.ExecuteReaderAsync())
            {
                // If no row matches installmentId, the method returns without writing anything.
                if (await r.ReadAsync())
                {
                    // Only a flag value of exactly 1 marks the installment as counted. A NULL flag
                    // becomes 0 in the query.
                    isCounted = Convert.ToInt32(r.GetValue(3)) == 1;
                    totalAmount = r.GetDecimal(0);
                    initialPaid = r.GetDecimal(1);
                    dueDate = r.GetDateTime(2);
                }
                else
                    return;
            }

            // Cancelled transactions are excluded. Their amounts make up the stored
            // PaidAmount, and their discounts reduce the lesson charge.
            const string txSql = @"SELECT IFNULL(SUM(Amount),0), IFNULL(SUM(Discount),0)
FROM tuitiontransactions
WHERE StudentInstallmentId=@id AND IFNULL(IsCancelled,0)=0;";

            await using var txCmd = conn.CreateCommand(txSql, tx);
            txCmd.Parameters.AddWithValue("@id", installmentId);

            decimal dbPaid = 0, txDiscounts = 0;
            await using (var r = await txCmd.ExecuteReaderAsync())
            {
                if (await r.ReadAsync())
                {
                    dbPaid = r.GetDecimal(0);
                    txDiscounts = r.GetDecimal(1);
                }
            }

            // DISTINCT works on the pair of session Id and cost. If a session has two
            // studentsessions rows with cost 20, it adds 20 once. If the costs are 20 and 25, it
            // adds 45.
            const string lessonSql = @"SELECT IFNULL(SUM(x.cost),0)
FROM (
    SELECT DISTINCT s.Id, ss.Cost AS cost
    FROM sessions s
    JOIN studentsessions ss ON ss.SessionId = s.Id
    WHERE s.StudentInstallmentID=@id AND ss.RemovedAt IS NULL
) x;";

            await using var ls = conn.CreateCommand(lessonSql, tx);
            ls.Parameters.AddWithValue("@id", installmentId);
            decimal totalAccrued = Convert.ToDecimal(await ls.ExecuteScalarAsync());

            // Verification before saving
            if (totalAccrued - totalAmount >= (decimal)0.001)
            {
                int sysDec = await BaseCurrency.DecimalsAsync(conn, tx);
                throw new InvalidOperationException(
                    $"Desync Error: Lesson sum ({BaseCurrency.Format(totalAccrued, sysDec)}) exceeds installment amount ({BaseCurrency.Format(totalAmount, sysDec)}). Installment ID: {installmentId}");
            }

            // Discounts reduce the charge. Lessons of 80 with discounts of 10 give a spent amount
            // of 70.
            decimal newSpent = totalAccrued - txDiscounts;
            decimal newPaid = dbPaid;
            decimal expectedRemaining = totalAmount - newSpent;
            // With an amount of 100 and a spent amount of 70, the expected remaining is 30. A
            // payment of 30.0005 passes and 31 throws. Counted installments skip this check.
            if (!isCounted && newPaid > expectedRemaining + (decimal)0.001)
            {
                int sysDec = await BaseCurrency.DecimalsAsync(conn, tx);
                throw new InvalidOperationException(
                    $"Desync Error: Paid amount ({BaseCurrency.Format(newPaid, sysDec)}) exceeds expected remaining amount ({BaseCurrency.Format(totalAmount - newSpent, sysDec)}). Paid: {newPaid}, Installment ID: {installmentId}");
            }

            // The remaining balance is clamped at zero. An amount of 100, paid 30 and spent 70
            // gives 0.
            decimal newRemaining = Math.Max(0m, totalAmount - newPaid - newSpent);

            string status;
            // The checks run in order. A settled balance means Paid. Otherwise any payment means
            // Partial. Only unpaid installments whose due date is strictly before today become
            // Overdue.
            if (newRemaining <= 0.001m)
                status = "Paid";                 
            else if (newPaid > 0.001m)
                status = "Partial";              
            else if (dueDate.Date < DateTime.Today)
                status = "Overdue";              
            else
                status = "Unpaid";               

            // This override comes after the status is computed, so a counted installment gets
            // status Disabled and a remaining balance of 0, whatever its balances.
            if (isCounted)
            {
                status = "Disabled";
                newRemaining = 0;
            }

            // UpdatedByUserId is written only when userId is given. Otherwise the stored value
            // stays unchanged.
            string updateSql = @"UPDATE studentinstallments 
SET SpentAmount=@spent, PaidAmount=@paid, RemainingAmount=@remaining, Status=@status, "
+ (userId.HasValue ? "UpdatedAt=NOW(), UpdatedByUserId=@userId" : "UpdatedAt=NOW()")
+ " WHERE Id=@id;";

            await using var updCmd = conn.CreateCommand(updateSql, tx);
            updCmd.Parameters.AddWithValue("@spent", newSpent);
            updCmd.Parameters.AddWithValue("@paid", newPaid);
            updCmd.Parameters.AddWithValue("@remaining", newRemaining);
            updCmd.Parameters.AddWithValue("@status", status);
            updCmd.Parameters.AddWithValue("@id", installmentId);
            if (userId.HasValue)
                updCmd.Parameters.AddWithValue("@userId", userId.Value);

            await updCmd.ExecuteNonQueryAsync();
        }

        public static async Task RecalculateForStudentAsync(DbConnection conn, DbTransaction tx, int studentId, int? userId = null)
        {
            const string sql = "SELECT Id FROM studentinstallments WHERE StudentId=@sid AND IFNULL(IsCounted, 0) = 0 ORDER BY Order_ ASC;";
            await using var cmd = conn.CreateCommand(sql, tx);
            cmd.Parameters.AddWithValue("@sid", studentId);
            // All ids are read first, so the reader is closed before each recalculation runs its
            // own commands on the same connection.
            var ids = new List<int>();
            await using (var r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync()) ids.Add(r.GetInt32(0));
            foreach (int id in ids)
                await RecalculateAsync(conn, tx, id, userId);
        }
    }
}
