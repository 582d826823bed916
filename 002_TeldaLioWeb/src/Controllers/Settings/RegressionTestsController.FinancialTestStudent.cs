/*
 * Sets up a test student with a financial account and installment invoices, used by the regression
 * tests. It creates the student through the student service, then writes account and invoice rows
 * directly on one MySQL connection. The invoice rows point at the enrollment's account and at an
 * adjustment account that is either looked up or inserted.
 */
using MySqlConnector;
using TeldaLio.Web.Models;

using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Settings;

public sealed partial class RegressionTestsController : ControllerBase
{

    // =====================================================================================
    // Internal helpers
    // =====================================================================================

    /// <summary>
    /// Creates a student for financial testing. Returns (StudentID, student account ID, InvoiceIDs).
    /// </summary>
    private async Task<(int StudentId, int EnrollmentId, List<int> InvoiceIds)> CreateFinancialTestStudentAsync(
        string code, string name, decimal[] amounts, int yearId, int gradeId, int classId, int sectionId)
    {
        // Create student via the real service
        var studentRequest = new CreateStudentRequest(
            code, name, "M", new DateTime(2015, 1, 1),
            "تست", "09123456789", "تست", "09123456789", "تهران",
            yearId, gradeId, classId, sectionId,
            null, null, null, false,
            null, null, null, null,
            null,
            null, null, null, null, null, null, null, null,
            null, null, null, null
        );

        var result = await _studentService.CreateStudentAsync(studentRequest, 1);
        var studentId = result.StudentID;
        // A null enrollment ID becomes 0, and that 0 is used in the lookup and inserts below.
        var enrollmentId = result.EnrollmentID ?? 0;

        // The account totals are the sum of the installments, for example [1000, 2000] gives 3000.
        // An empty array gives 0.
        var totalAmount = amounts.Sum();

        // The statements run one after another without a transaction, so if a later step fails,
        // rows already inserted stay in place.
        await using var con = _db.CreateConnection();
        await con.OpenAsync();

        // Look up an existing financial account, or create one
        await using var accCmd = new MySqlCommand(@"
            SELECT fa.FinancialAccountID
            FROM enrollments e
            LEFT JOIN financialaccounts fa ON fa.AccountTypeID=3 AND fa.IsDeleted=0 AND fa.EnrollmentID=e.EnrollmentID
            WHERE e.EnrollmentID=@enr AND e.IsDeleted=0
            LIMIT 1", con);
        accCmd.Parameters.AddWithValue("@enr", enrollmentId);
        var accId = await accCmd.ExecuteScalarAsync();
        int stAccId;
        // The LEFT JOIN gives a NULL account ID when the enrollment exists but has no matching
        // account. If the enrollment is missing, no row comes back. Either way the code takes the
        // insert branch.
        if (accId != null && accId != DBNull.Value)
        {
            stAccId = Convert.ToInt32(accId);
        }
        else
        {
            // Both statements run on the same connection, so LAST_INSERT_ID returns this insert's
            // new key as the scalar result.
            await using var insCmd = new MySqlCommand(@"
                INSERT INTO financialaccounts
                (PartyID, PartyTypeID, AccountTypeID, CurrencyID, Amount, RemainingAmount, IsDeleted)
                VALUES (1, 4, 3, 1, @amt, @amt, 0);
                SELECT LAST_INSERT_ID()", con);
            insCmd.Parameters.AddWithValue("@amt", totalAmount);
            stAccId = Convert.ToInt32(await insCmd.ExecuteScalarAsync());
        }

        // Create the student's account for this enrollment
        await using var accountCmd = new MySqlCommand(@"
            INSERT INTO financialaccounts
            (PartyID, PartyTypeID, AccountTypeID, EnrollmentID, CurrencyID, Amount, RemainingAmount, YearID, IsDeleted)
            VALUES (@stu, 4, 3, @enr, 1, @total, @total, @year, 0);
            SELECT LAST_INSERT_ID()", con);
        accountCmd.Parameters.AddWithValue("@stu", studentId);
        accountCmd.Parameters.AddWithValue("@enr", enrollmentId);
        accountCmd.Parameters.AddWithValue("@year", yearId);
        accountCmd.Parameters.AddWithValue("@total", totalAmount);
        // This account is always inserted, whichever branch ran above, and its ID is returned as
        // the second tuple item.
        var enrAccId = Convert.ToInt32(await accountCmd.ExecuteScalarAsync());

        // Create invoices for each installment
        var invoiceIds = new List<int>();
        // Each amount gets one invoice. Three amounts give installments 1, 2 and 3, due one, two
        // and three months after today.
        for (var i = 0; i < amounts.Length; i++)
        {
            await using var cmd = new MySqlCommand(@"
                INSERT INTO financialinvoices (FinancialAccountID, StudentID, AdjAccountID, InstallNum, DueDate, DocType, Amount, CurrencyID, Year, IsDeleted)
                VALUES (@accId, @stu, @adjAccId, @inst, @due, 'Org', @amt, 1, 1404, 0);
                SELECT LAST_INSERT_ID()", con);
            cmd.Parameters.AddWithValue("@accId", enrAccId);
            cmd.Parameters.AddWithValue("@stu", studentId);
            // The adjustment account is the one found or created above, not the enrollment
            // account.
            cmd.Parameters.AddWithValue("@adjAccId", stAccId);
            cmd.Parameters.AddWithValue("@inst", i + 1);
            cmd.Parameters.AddWithValue("@due", DateTime.Today.AddMonths(i + 1));
            cmd.Parameters.AddWithValue("@amt", amounts[i]);
            var invId = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            invoiceIds.Add(invId);
        }

        return (studentId, enrAccId, invoiceIds);
    }

    /// <summary>
    /// Holds one named check's outcome: whether it passed and its error text.
    /// </summary>
    private sealed record TestResultItem(string Name, bool Passed, string Error);
}
