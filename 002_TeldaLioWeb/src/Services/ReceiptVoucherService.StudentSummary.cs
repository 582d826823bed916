/*
 * Builds one student's receipt summary from a single row query. The query returns the student
 * fields, the grade and section titles, and the sums of that student's confirmed, non-deleted
 * invoices and general discounts. Once the reader is closed, the same connection is used for open
 * credit and open invoices. Open instalments are fetched separately, and the ones already due set
 * the amount due now. A private reversal enum and two records, one for daily receipt totals and
 * one for search filters, sit beside it.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

public sealed partial class ReceiptVoucherService
{
    /// <summary>
    /// Returns null when no student row matches the id, and none of the follow-up lookups run in
    /// that case.
    /// </summary>
    public async Task<StudentReceiptSummary?> StudentSummaryAsync(int studentId)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand(
            """
            SELECT s.StudentId,
                   s.StudentCode,
                   s.StudentLastName,
                   s.StudentFirstName,
                   g.GradeTitle,
                   c.SectionTitle,
                   s.PentPaymentAmount AS BaseAmount,
                   s.LeasePaymentAmount AS DebtAmount,
                   s.TotalDiscountAmount,
                   (SELECT COALESCE(SUM(i.InitialPrice), 0)
                      FROM studioinvoice i
                     WHERE i.StudentID = s.StudentId
                       AND i.InvoiceIsConfirmed = 1
                       AND i.InvoiceIsDeleted = 0) AS BaseFeeTotal,
                   (SELECT COALESCE(SUM(d.Amount), 0)
                      FROM studiongeneraldiscount d
                     WHERE d.StudentID = s.StudentId
                       AND d.IsConfirmed = 1
                       AND d.IsDeleted = 0) AS ReceiptDiscountTotal,
                   s.TotalPaidAmount,
                   (SELECT MIN(i.InvoiceNumber)
                      FROM studioinvoice i
                     WHERE i.StudentID = s.StudentId
                       AND i.InvoiceIsConfirmed = 1
                       AND i.InvoiceIsDeleted = 0) AS BaseFeeInvoiceId
              FROM studioalstudents s
              LEFT JOIN studiogradetbl g ON g.GradeId = s.StudentGradeId
              LEFT JOIN studiogradesectiontbl c ON c.SectionId = s.StudentGradeSection
             WHERE s.StudentId = @studentId
             LIMIT 1;
            """);

        // The id is sent as a bound parameter, not spliced into the SQL text.
        cmd.Parameters.AddWithValue("@studentId", studentId);

        StudentReceiptSummary? result = null;
        // The reader is disposed before the follow-up queries reuse conn, since many ADO.NET
        // providers allow only one open reader per connection.
        await using (var reader = await cmd.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                // The record's discount is the stored TotalDiscountAmount plus the confirmed
                // general discounts, so 100 stored and 50 confirmed give 150.
                var id = DbRows.Int(reader, "StudentId");
                // Credit, instalments and open invoices start as 0, empty and null, and what is due now
                // is counted from the instalments, after the reader closes. Grade and section come
                // from LEFT JOINs, so either title may be missing.
                result = new StudentReceiptSummary(
                    id,
                    $"{DbRows.Text(reader, "StudentFirstName")} {DbRows.Text(reader, "StudentLastName")}".Trim(),
                    DbRows.Text(reader, "StudentCode"),
                    string.Join(" - ", new[] { "GradeTitle", "SectionTitle" }.Where(c => !reader.IsDBNull(reader.GetOrdinal(c))).Select(c => DbRows.Text(reader, c))),
                    "",
                    "",
                    DbRows.Decimal(reader, "BaseAmount"),
                    DbRows.Decimal(reader, "TotalDiscountAmount") + DbRows.Decimal(reader, "ReceiptDiscountTotal"),
                    0m,
                    DbRows.Decimal(reader, "TotalPaidAmount"),
                    DbRows.Decimal(reader, "DebtAmount"),
                    0m, 0, 0, Array.Empty<InstallmentForReceipt>(), null);
            }
        }

        if (result is not null)
        {
            var credit = await OpenCreditAsync(conn, null, studentId);
            var installments = await GetOpenInstallmentsAsync(studentId, null);
            // An instalment counts as due when its due date is today or earlier. For example, 200
            // left from yesterday, 300 due today and 400 due next month give DueNow 500 and
            // DueInstallments 2.
            var due = installments.Where(i => i.DueDate <= DateTime.Today).ToList();
            // Each with expression makes a new record copy, and result is reassigned so the copy
            // is kept.
            result = result with { OpenCredit = credit, Installments = installments, DueNow = due.Sum(i => i.RemainingAmount), DueInstallments = due.Count };
            var invoices = await OpenInvoicesCoreAsync(conn, null, studentId, false);
            result = result with { OpenInvoices = invoices };
        }

        return result;
    }

    /// <summary>
    /// The explicit values pin Cancel to 0, which is also what a default ReverseMode holds.
    /// </summary>
    private enum ReverseMode
    {
        Cancel = 0,
        Edit = 1,
    }
}

public sealed record ReceiptDaySummary(string ReceiptDate, int ReceiptCount, decimal TotalAmount);

/// <summary>
/// The first five values must be given by position, and every filter after them defaults to null,
/// so callers can leave them out.
/// </summary>
public sealed record ReceiptSearchFilter(
    int? StudentId,
    DateTime? From,
    DateTime? To,
    string? Q,
    int? UserId,
    int? GradeId = null,
    int? SectionId = null,
    int? CashBoxAccountId = null,
    int? CenterId = null,
    string? Status = null,
    decimal? MinAmount = null,
    decimal? MaxAmount = null);
