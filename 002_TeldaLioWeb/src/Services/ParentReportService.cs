/*
 * Builds a parent-facing report for one student in one academic year by running a series of
 * queries on a single open connection. The year defaults to the current one, and the student's
 * class in that year is looked up first because the information, attendance and exam queries are
 * all bound to that class id. The billing and receipt queries bind only the student id. The
 * results are combined into one ParentReportDto, and the method returns null when no year
 * resolves, the student has no class row for the year, or the information row is missing.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Services.School;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TeldaLio.Web.Services
{
    public sealed class ParentReportService
    {
        /// <summary>
        /// Each report call creates its own connection from this factory and disposes it when the
        /// call ends.
        /// </summary>
        private readonly MelroliaConnectionFactory _db;
        public ParentReportService(MelroliaConnectionFactory db) { _db = db; }

        public async Task<ParentReportDto?> GetReportAsync(int studentId, int? academicYearId)
        {
            await using var conn = _db.CreateConnection();
            await conn.OpenAsync();

            // The resolver runs only when the caller passes no year; if it also yields null, there
            // is no year to report on.
            academicYearId ??= await AcademicYearResolver.CurrentAsync(conn);
            if (academicYearId == null) return null;

            int classId;
            string classCode;
            // Each command and its reader sit in their own block, so each reader is disposed
            // before the next command opens a reader on the same connection.
            await using (var cmd = conn.CreateCommand(ParentReportSql.GetStudentClass))
            {
                cmd.Parameters.AddWithValue(ParentReportSql.AcademicYearIdParameter, academicYearId.Value);
                cmd.Parameters.AddWithValue(ParentReportSql.StudentIdParameter, studentId);
                await using var r = await cmd.ExecuteReaderAsync();
                // With no class row for this student and year, the later queries would have no
                // class id to filter on, so no report is built.
                if (!await r.ReadAsync()) return null;
                classId = r.Int(ParentReportSql.SchoolClassId);
                classCode = r.Text(ParentReportSql.SchoolClassCode);
            }

            StudentInfo info;
            await using (var cmd = conn.CreateCommand(ParentReportSql.GetStudentInformation))
            {
                cmd.Parameters.AddWithValue(ParentReportSql.StudentIdParameter, studentId);
                cmd.Parameters.AddWithValue(ParentReportSql.ClassIdParameter, classId);
                await using var r = await cmd.ExecuteReaderAsync();
                if (!await r.ReadAsync()) return null;
                info = new StudentInfo(r.Int(ParentReportSql.StudentId), r.Text(ParentReportSql.StudentCode),
                    r.Text(ParentReportSql.FullNameCamel), r.Text(ParentReportSql.PhoneSnake), r.Text(ParentReportSql.Status),
                    r.Text(ParentReportSql.GradeName), r.Text(ParentReportSql.SectionName), r.Text(ParentReportSql.YearName),
                    r.Text(ParentReportSql.GuardianName), r.Text(ParentReportSql.GuardianPhone), r.Text(ParentReportSql.RelationType), r.DateVal(ParentReportSql.EnrollmentDate));
            }

            AttendanceSummary att;
            await using (var cmd = conn.CreateCommand(ParentReportSql.GetAttendanceSummary))
            {
                cmd.Parameters.AddWithValue(ParentReportSql.StudentIdParameter, studentId);
                cmd.Parameters.AddWithValue(ParentReportSql.ClassIdParameter, classId);
                await using var r = await cmd.ExecuteReaderAsync();
                // A missing summary row is reported as all zeros rather than as a failure.
                if (await r.ReadAsync())
                {
                    var total = r.Int(ParentReportSql.TotalCamel);
                    var present = r.Int(ParentReportSql.PresentCamel);
                    var absent = r.Int(ParentReportSql.AbsentCamel);
                    var late = r.Int(ParentReportSql.LateCamel);
                    var excLat = r.Int(ParentReportSql.ExcusedLateCamel);
                    // The rate is present over total, rounded to one decimal: for example 17 of 20
                    // gives 85.0 and 2 of 3 gives 66.7. Late and excused-late counts do not add to
                    // it, and a total of zero gives 0 instead of dividing by zero.
                    var pct = total > 0 ? Math.Round(present * 100.0 / total, 1) : 0;
                    att = new AttendanceSummary(total, present, absent, late, excLat, pct);
                }
                else att = new AttendanceSummary(0, 0, 0, 0, 0, 0);
            }

            var exams = new List<ExamResultRow>();
            await using (var cmd = conn.CreateCommand(ParentReportSql.GetExamResults))
            {
                cmd.Parameters.AddWithValue(ParentReportSql.StudentIdParameter, studentId);
                cmd.Parameters.AddWithValue(ParentReportSql.ClassIdParameter, classId);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // A null score stays null and is not read as zero. Only an IsAbsent value
                    // of 1 marks the student absent.
                    exams.Add(new ExamResultRow(r.Text(ParentReportSql.TermName), r.Text(ParentReportSql.CourseName), r.Text(ParentReportSql.ExamTypeName),
                        r.Decimal(ParentReportSql.MaxScore), r.Decimal(ParentReportSql.MinPassGrade), r.IsDBNull(r.GetOrdinal(ParentReportSql.Score)) ? null : r.Decimal(ParentReportSql.Score), r.Int(ParentReportSql.IsAbsent) == 1));
                }
            }
            // GroupBy keeps the terms in the order each first appears in the query rows, and each
            // term's rows keep their query order.
            var groups = exams.GroupBy(x => x.TermName).Select(g => new ExamTermGroup(g.Key, g.ToList())).ToList();

            FinancialStatus fin;
            await using (var cmd = conn.CreateCommand(ParentReportSql.GetFinancialStatus))
            {
                cmd.Parameters.AddWithValue(ParentReportSql.StudentIdParameter, studentId);
                // Only the student id is bound here, so this status is not narrowed by the class
                // or year chosen above.
                await using var r = await cmd.ExecuteReaderAsync();
                // With no billing row, the status is zeros and no next due date.
                if (await r.ReadAsync())
                    fin = new FinancialStatus(r.Int(ParentReportSql.ActiveInvoices), r.Decimal(ParentReportSql.TotalBilled),
                        r.Decimal(ParentReportSql.TotalPaidAmount), r.Decimal(ParentReportSql.TotalOutstanding), r.Int(ParentReportSql.OverdueCount),
                        r.IsDBNull(r.GetOrdinal(ParentReportSql.NextDueDate)) ? null : r.DateVal(ParentReportSql.NextDueDate));
                else fin = new FinancialStatus(0, 0, 0, 0, 0, null);
            }

            var receipts = new List<ReceiptLine>();
            await using (var cmd = conn.CreateCommand(ParentReportSql.GetStudentPaymentReceipts))
            {
                // As with billing, only the student id is bound, and the receipts keep the order
                // in which the query returns them.
                cmd.Parameters.AddWithValue(ParentReportSql.StudentIdParameter, studentId);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    receipts.Add(new ReceiptLine(r.Int(ParentReportSql.Id), r.DateVal(ParentReportSql.PaymentDate), r.Decimal(ParentReportSql.Amount), r.Text(ParentReportSql.PaymentMethod)));
            }

            return new ParentReportDto(info, att, groups, fin, receipts);
        }
    }
}
