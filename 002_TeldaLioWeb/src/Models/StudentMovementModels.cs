/*
 * Plain data records for student management: outcomes of deleting a student, a delete preflight,
 * transfer requests, movement history rows and account ledger lines. Only StudentDeleteInfo
 * derives values. Its detailed constructor turns dependent row counts into a recommendation, a
 * message and flags. The other records just carry values.
 */
namespace TeldaLio.Web.Models
{
    public sealed record DeleteStudentResult(
        string Action,
        string Message)
    {
        /// <summary>
        /// Gives empty Action and Message; Ok keeps its default of true.
        /// </summary>
        public DeleteStudentResult() : this("", "") { }
        public bool Ok { get; init; } = true;
        public int StudentId { get; init; }
        public string? Username { get; init; }
        public string? FullName { get; init; }
        public string? DeleteMode { get; init; }
        /// <summary>
        /// Each access builds a new instance; only this factory sets Ok to false.
        /// </summary>
        public static DeleteStudentResult NotFound => new("NotFound", "الطالب غير موجود.") { Ok = false };
        public static DeleteStudentResult Deleted => new("Deleted", "تم حذف الطالب.");
    }

    public sealed record StudentDeleteInfo(
        string Recommendation,
        string Message,
        bool CanHardDelete,
        bool HasFinancialHistory,
        bool HasHistory = false)
    {
        /// <summary>
        /// Empty strings and false flags; HasHistory keeps its default of false.
        /// </summary>
        public StudentDeleteInfo() : this("", "", false, false) { }

        /// <summary>The preflight of one student: its dependent row counts decide whether it may be hard-deleted.</summary>
        public StudentDeleteInfo(int studentId, string name, string code, bool isArchived,
            int attendanceCount, int evaluationCount, int feeChargeCount, int feePaymentCount, int totalCount)
            : this(totalCount == 0 ? "HardDelete" : "Archive",
                   totalCount == 0 ? $"لا توجد سجلات مرتبطة بـ {name} ({code})." : $"لدى {name} ({code}) {totalCount} سجلاً مرتبطاً.",
                   isArchived && feeChargeCount + feePaymentCount == 0, feeChargeCount + feePaymentCount > 0, totalCount > 0)
        {
            id = studentId; full_name = name; username = code; IsArchived = isArchived;
            AttendanceCount = attendanceCount; EvaluationCount = evaluationCount;
            FeeChargeCount = feeChargeCount; FeePaymentCount = feePaymentCount; TotalCount = totalCount;
        }

        /// <summary>
        /// Filled by the detailed constructor, except is_admin and is_inspector, which it leaves at
        /// 0.
        /// </summary>
        public int id { get; init; }
        public string username { get; init; } = "";
        public string? full_name { get; init; }
        public int is_admin { get; init; }
        public int is_inspector { get; init; }
        public bool IsArchived { get; init; }
        public int AttendanceCount { get; init; }
        public int EvaluationCount { get; init; }
        public int FeeChargeCount { get; init; }
        public int FeePaymentCount { get; init; }
        public int TotalCount { get; init; }
    }

    /// <summary>
    /// Either id may be null.
    /// </summary>
    public sealed record TransferStudentRequest(
        int? ClassID,
        int? SectionID);

    public sealed record StudentMovementRow(
        int MovementID,
        string MovementType,
        DateTime MovementDate,
        string? Reason,
        string? FromGrade,
        string? ToGrade,
        string? FromSection,
        string? ToSection,
        string? CreatedBy);

    /// <summary>
    /// The trailing parameters are optional and default to null or 0.
    /// </summary>
    public sealed record AccountLedgerLine(
        DateTime TransDate,
        string? EntryCode,
        string? Description,
        decimal DebitAmount,
        decimal CreditAmount,
        decimal RunningBalance,
        string? CostCenterName,
        string CurrencyCode,
        decimal ExchangeRate,
        string? SourceDocType,
        long? SourceDocID = null,
        string? DocCode = null,
        string? AccountCode = null,
        decimal RunningNatural = 0m);
}
