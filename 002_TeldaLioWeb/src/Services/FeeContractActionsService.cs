/*
 * Changes student fee contracts and their installment rows inside database transactions. It can
 * waive what is still owed, cancel a contract, replace unpaid installments with a caller-supplied
 * schedule, and swap a contract's fee plan when the current plan does not match an enrollment's
 * grade or stage. The static methods run on a connection and transaction owned by the caller and
 * never commit, so ReplacePlanOnTransferAsync can call WaiveRemainderAsync and both land in one
 * transaction. The writing instance methods open their own connection, commit on success, and roll
 * back on any exception before rethrowing. Each writing method locks the contract row with SELECT
 * ... FOR UPDATE. Per-installment balances are refreshed through
 * StudentInstallmentAccountingService around the changes. TransferImpactAsync and
 * ListContractsAsync only read, reporting what a transfer or a cancellation would face.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services;

/// <summary>
/// د قرارداد او فیس پلان عملیاتي کړنې:
/// 1) WaiveRemainderAsync — پاتې قسطونه لغوه کوي او د قرارداد مجموعه کموي.
/// 2) CancelContractAsync — قرارداد لغوه کوي او اړوند ژورنالونه بیرته اړوي.
/// 3) RescheduleRemainingAsync — د پاتې مبلغ لپاره نوي قسطونه جوړوي.
/// 4) TransferImpactAsync / ReplacePlanOnTransferAsync — د صنف بدلون پر مهال د پلان بدلون.
/// </summary>
public sealed class FeeContractActionsService
{
    /// <summary>
    /// Opens the connections for the instance methods; the static methods never use it and work
    /// only on the connection passed in.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;
    /// <summary>
    /// Used only by CancelContractAsync, to reverse the journal entry tied to each installment it
    /// waives.
    /// </summary>
    private readonly AccountingPostingService _posting;

    public FeeContractActionsService(MelroliaConnectionFactory db, AccountingPostingService posting)
    {
        _db = db;
        _posting = posting;
    }

    /// <summary>
    /// Installments counts every installment that was either deleted or given an extra waived
    /// amount. Deleted is the part of that count removed outright, and Amount is the total taken
    /// off the contract.
    /// </summary>
    public sealed record WaiveResult(int ContractId, int Installments, int Deleted, decimal Amount);

    /// <summary>
    /// Waives whatever is still owed on a contract's unwaived installments, or only on those due
    /// after dueAfter, and lowers TotalAmount by the same sum. It does not commit, so the caller
    /// decides whether the waiver persists. An installment with no receipts and no advance
    /// application is deleted. One that is partly covered, or has an advance application, keeps its
    /// row and has the uncovered part added to WaivedAmount. Throws if the contract is missing or
    /// AcademicYearGuard rejects its year.
    /// </summary>
    public static async Task<WaiveResult> WaiveRemainderAsync(DbConnection conn, DbTransaction tx,
        int contractId, DateTime? dueAfter, string? note, int userId)
    {
        int studentId; int yearId; string accrualMode;
        // FOR UPDATE holds the contract row lock until the caller's transaction ends, so
        // concurrent changes to TotalAmount on this contract wait for it.
        await using (var lc = conn.CreateCommand(@"SELECT StudentID, AcademicYearID, AccrualMode FROM FeeContract
            WHERE FeeContractID=@cid FOR UPDATE", tx))
        {
            lc.Parameters.AddWithValue("@cid", contractId);
            await using var r = await lc.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new InvalidOperationException("قرارداد ونه موندل شو.");
            studentId = Convert.ToInt32(r.GetValue(0));
            yearId = Convert.ToInt32(r.GetValue(1));
            // accrualMode is kept for the accrual posting decision at the end.
            accrualMode = r.GetString(2);
        }
        await AcademicYearGuard.EnsureOpenAsync(conn, tx, yearId, "د تعلیمي کال تړل شوی — learning/lectures نه کیږي اضافه شي.");

        var affected = new List<int>();
        // The date filter is strict and uses only the date part, so an installment due on the
        // dueAfter day itself is kept and only later ones are waived. Rows are processed in
        // installment-number order.
        await using (var ai = conn.CreateCommand(@"SELECT StudentFeeInstallmentID FROM StudentFeeInstallment
            WHERE FeeContractID=@cid AND WaivedAt IS NULL"
            + (dueAfter.HasValue ? " AND DueDate>@after" : "")
            + " ORDER BY InstallmentNo", tx))
        {
            ai.Parameters.AddWithValue("@cid", contractId);
            if (dueAfter.HasValue) ai.Parameters.AddWithValue("@after", dueAfter.Value.Date);
            await using var r = await ai.ExecuteReaderAsync();
            while (await r.ReadAsync()) affected.Add(r.GetInt32(0));
        }
        // Every selected installment is recalculated before its balance is read below, so the
        // balance query sees the state that recalculation leaves.
        foreach (var iid in affected)
            await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, iid, userId);

        var total = 0m;
        var count = 0;
        var deleted = 0;
        foreach (var iid in affected)
        {
            // These values are read per installment, after the recalculation loop, rather than
            // taken from the first query.
            decimal net; decimal outstanding; bool locked;
            // Column 0 is net = Amount - WaivedAmount. Column 1 is net minus all receipts and
            // advance applications. Column 2 is true when any advance application exists. For
            // example, Amount 500, WaivedAmount 0, receipts 300 and no advances give net 500,
            // outstanding 200 and locked false.
            await using (var lq = conn.CreateCommand(@"SELECT i.Amount-i.WaivedAmount,
                i.Amount-i.WaivedAmount-COALESCE((SELECT SUM(r.Amount) FROM StudentFeeInstallmentReceipt r WHERE r.StudentFeeInstallmentID=i.StudentFeeInstallmentID),0)
                  -COALESCE((SELECT SUM(a.Amount) FROM StudentFeeInstallmentAdvanceApplication a WHERE a.StudentFeeInstallmentID=i.StudentFeeInstallmentID),0),
                EXISTS(SELECT 1 FROM StudentFeeInstallmentAdvanceApplication a WHERE a.StudentFeeInstallmentID=i.StudentFeeInstallmentID)
                FROM StudentFeeInstallment i WHERE i.StudentFeeInstallmentID=@iid", tx))
            {
                lq.Parameters.AddWithValue("@iid", iid);
                await using var r = await lq.ExecuteReaderAsync();
                // An installment row that no longer exists is skipped and not counted.
                if (!await r.ReadAsync()) continue;
                net = r.GetDecimal(0);
                outstanding = r.GetDecimal(1);
                locked = Convert.ToInt32(r.GetValue(2)) == 1;
            }
            // Capping at net keeps the waiver within the installment's net amount; in the example,
            // remaining = min(200, 500) = 200.
            var remaining = Math.Min(outstanding, net);
            // Installments already fully covered or overpaid are left untouched and not counted.
            if (remaining <= 0.0001m) continue;
            // Deletion needs remaining equal to net, meaning nothing was received or applied, and
            // no advance application on the row. In the example, 200 differs from 500, so the row
            // is kept and 200 is waived. An untouched 500 installment without an advance would be
            // deleted instead.
            if (!locked && Math.Abs(remaining - net) < 0.0001m)
            {
                await using var dl = conn.CreateCommand("DELETE FROM StudentFeeInstallment WHERE StudentFeeInstallmentID=@iid", tx);
                dl.Parameters.AddWithValue("@iid", iid);
                await dl.ExecuteNonQueryAsync();
                deleted++;
            }
            else
            {
                // The uncovered part is added to WaivedAmount and a note with the reason and
                // formatted amount is appended after any earlier notes. WaivedAt is not set, so
                // the row still matches the WaivedAt IS NULL filters used elsewhere in this class.
                await using var up = conn.CreateCommand(@"UPDATE StudentFeeInstallment SET WaivedAmount=WaivedAmount+@waive,
                    Notes=CONCAT(COALESCE(Notes,''),@notes), WaivedByUserID=@uid WHERE StudentFeeInstallmentID=@iid", tx);
                up.Parameters.AddWithValue("@waive", remaining);
                var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
                up.Parameters.AddWithValue("@notes", $" | لغوه: {note} ({BaseCurrency.Format(remaining, decimals)})");
                up.Parameters.AddWithValue("@uid", userId);
                up.Parameters.AddWithValue("@iid", iid);
                await up.ExecuteNonQueryAsync();
                // Recalculated again after the update so the installment's figures include the
                // larger waived amount.
                await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, iid, userId);
            }
            // Deleted and waived installments both add their remaining to total and to count.
            total += remaining;
            count++;
        }

        // When nothing was waived, the contract row, including its review stamp, is left as it
        // was.
        if (total > 0)
        {
            await using (var uc = conn.CreateCommand(@"UPDATE FeeContract SET TotalAmount=TotalAmount-@waived,
                LastReviewedAt=NOW(), LastReviewedByUserID=@uid WHERE FeeContractID=@cid", tx))
            {
                uc.Parameters.AddWithValue("@waived", total);
                uc.Parameters.AddWithValue("@uid", userId);
                uc.Parameters.AddWithValue("@cid", contractId);
                await uc.ExecuteNonQueryAsync();
            }
            // The posting is made only for modes where RequiresAccrualEntry says so, and carries
            // the waived total as a negative amount.
            if (FeeContractAccrualService.RequiresAccrualEntry(accrualMode))
                await FinanceService.PostAdjustmentEntryAsync(conn, tx, studentId, contractId, -total, accrualMode, userId);
        }
        return new WaiveResult(contractId, count, deleted, total);
    }

    /// <summary>
    /// Cancels a contract in its own transaction. It refuses a blank reason, a missing or already
    /// cancelled contract, a closed year, or a contract where the checks below find receipts,
    /// payments or a future balance. Otherwise it reverses the journal entry for each open
    /// installment without an advance application, records the trimmed reason on those installments
    /// and sets the contract status. Any exception rolls everything back.
    /// </summary>
    public async Task<CancelResult> CancelContractAsync(int contractId, string reason, int userId)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("د قرارداد د لغوه کولو سبب لازم دی.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            int studentId; int yearId; string status; string studentName; decimal total;
            // The inner join to Student supplies the name for the result; a contract whose student
            // row is missing is reported as not found.
            await using (var lc = conn.CreateCommand(@"SELECT fc.StudentID, fc.AcademicYearID, fc.MainStatus, s.FullName, fc.TotalAmount
                FROM FeeContract fc JOIN Student s ON s.StudentID=fc.StudentID WHERE fc.FeeContractID=@cid FOR UPDATE", tx))
            {
                lc.Parameters.AddWithValue("@cid", contractId);
                await using var r = await lc.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("قرارداد ونه موندل شو.");
                studentId = Convert.ToInt32(r.GetValue(0));
                yearId = Convert.ToInt32(r.GetValue(1));
                status = r.GetString(2);
                studentName = r.GetString(3);
                // total is TotalAmount before cancellation and is what the result reports as
                // Amount.
                total = r.GetDecimal(4);
            }
            // Compared against the same status string the final update writes, so a contract
            // already cancelled here is refused.
            if (status == "لغوه") throw new InvalidOperationException("قرارداد مخکې لغوه شوی دی.");
            await AcademicYearGuard.EnsureOpenAsync(conn, tx, yearId, "د تعلیمي کال تړل شوی — قرارداد نه شي لغوه کیدای.");

            // An aggregate without GROUP BY returns exactly one row even when there are no
            // receipts, so the read below always finds a row. Column 0 counts receipts on the
            // contract's installments and column 1 sums them. Column 2 sums non-voided
            // StudentFeePayment rows for the contract. Column 3 sums Amount minus receipts over
            // unwaived installments due today or later.
            await using (var tc = conn.CreateCommand(@"SELECT COUNT(r.StudentFeeInstallmentReceiptID),
                COALESCE(SUM(r.Amount),0), COALESCE((SELECT SUM(p.Amount) FROM StudentFeePayment p WHERE p.StudentFeeContractID=@cid AND p.IsVoided=0),0),
                (SELECT COALESCE(SUM(i.Amount-COALESCE(rr.P,0)),0) FROM StudentFeeInstallment i
                 LEFT JOIN (SELECT StudentFeeInstallmentID, SUM(Amount) P FROM StudentFeeInstallmentReceipt GROUP BY StudentFeeInstallmentID) rr ON rr.StudentFeeInstallmentID=i.StudentFeeInstallmentID
                 WHERE i.FeeContractID=@cid AND i.WaivedAt IS NULL AND i.DueDate>=CURDATE())
                FROM StudentFeeInstallmentReceipt r
                JOIN StudentFeeInstallment i2 ON i2.StudentFeeInstallmentID=r.StudentFeeInstallmentID
                WHERE i2.FeeContractID=@cid", tx))
            {
                tc.Parameters.AddWithValue("@cid", contractId);
                await using var r = await tc.ExecuteReaderAsync();
                await r.ReadAsync();
                // Checks run in order: a receipt or future balance above 0.0001, then a positive
                // receipt sum, then any non-voided payment. A contract with no receipts, no
                // payments and only past-due remaining installments passes all three.
                if (Convert.ToInt32(r.GetValue(0)) > 0 || Convert.ToDecimal(r.GetValue(3)) > 0.0001m)
                    throw new InvalidOperationException("دا قرارداد یو بل ملي پلان لري — په لغوه عمل تاسو باید تاسو ټایر ټول تادیات/پاتي مبلغ لغوه کړي جاري وساتئ.");
                if (Convert.ToInt32(r.GetValue(1)) > 0) throw new InvalidOperationException("شاګرد بل واحد تعلیمي پلان لري — په یوه قرارداد کې یوازې پلان.");
                if (Convert.ToInt32(r.GetValue(2)) > 0) throw new InvalidOperationException("د دې شاګرد په دې قرارداد کې تادیات موندل شول — لغوه عملیات په کچې اعتراض نه لغوه کیږي.");
            }

            // heads uses the same filter as the waive update below, so the installments whose
            // entries are reversed are the ones marked waived.
            var heads = new List<int>();
            await using (var ai = conn.CreateCommand(@"SELECT i.StudentFeeInstallmentID FROM StudentFeeInstallment i
                WHERE i.FeeContractID=@cid AND i.WaivedAt IS NULL
                  AND NOT EXISTS (SELECT 1 FROM StudentFeeInstallmentAdvanceApplication a WHERE a.StudentFeeInstallmentID=i.StudentFeeInstallmentID)", tx))
            {
                ai.Parameters.AddWithValue("@cid", contractId);
                await using var r = await ai.ExecuteReaderAsync();
                while (await r.ReadAsync()) heads.Add(r.GetInt32(0));
            }
            // Each entry is found by source kind and installment id, reversed with today's date,
            // and labelled with the contract id and trimmed reason. This runs before the update,
            // while the rows still match the filter.
            foreach (var head in heads)
                await _posting.ReverseJournalEntryAsync(conn, tx, "SCH_INSTALLMENT", head, DateTime.Today, userId, $"د قرارداد لغوه — پلان #{contractId}: {reason.Trim()}");

            // Rows stay in place with who, when and why recorded. Installments that have an
            // advance application are not changed.
            await using (var del = conn.CreateCommand(@"UPDATE StudentFeeInstallment SET WaivedByUserID=@uid, WaivedAt=NOW(), WaiveReason=@reason
                WHERE FeeContractID=@cid AND WaivedAt IS NULL
                  AND NOT EXISTS (SELECT 1 FROM StudentFeeInstallmentAdvanceApplication a WHERE a.StudentFeeInstallmentID=StudentFeeInstallment.StudentFeeInstallmentID)", tx))
            {
                del.Parameters.AddWithValue("@cid", contractId);
                del.Parameters.AddWithValue("@uid", userId);
                del.Parameters.AddWithValue("@reason", reason.Trim());
                await del.ExecuteNonQueryAsync();
            }
            // Cancelling marks the installments waived and sets MainStatus to cancelled.
            await using (var st = conn.CreateCommand("UPDATE FeeContract SET MainStatus='لغوه' WHERE FeeContractID=@cid", tx))
            {
                st.Parameters.AddWithValue("@cid", contractId);
                await st.ExecuteNonQueryAsync();
            }
            // ReversedEntries is the number of installments passed to the reversal call, and Mode
            // is the cancelled status string.
            await tx.CommitAsync();
            return new CancelResult(contractId, studentId, studentName, total, heads.Count, "لغوه");
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>
    /// One caller-supplied replacement installment; a blank Notes is replaced by a generated note
    /// built from the reason.
    /// </summary>
    public sealed record RescheduleInstallmentItem(decimal Amount, DateTime DueDate, string? Notes);
    /// <summary>
    /// RescheduledAmount is the remainder moved onto the new installments; ModifiedOldCount counts
    /// old installments deleted or shrunk.
    /// </summary>
    public sealed record RescheduleResult(int ContractId, int StudentId, decimal RescheduledAmount, int NewInstallmentsCount, int ModifiedOldCount);

    /// <summary>ټول پاتې unpaid قسطونه بیا تنظیموي او د پاتې مبلغ لپاره نوي قسطونه جوړوي.</summary>
    public async Task<RescheduleResult> RescheduleRemainingAsync(int contractId,
        IReadOnlyList<RescheduleInstallmentItem> newInstallments, string reason, int userId)
    {
        // Reason, item count and positive amounts are checked before any connection is opened.
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("د مرتبې بیا تنظیم سبب لازم دی.");
        if (newInstallments is null || newInstallments.Count == 0)
            throw new InvalidOperationException("د کم تر کمه یو نوی قسط پکار دی.");
        if (newInstallments.Any(i => i.Amount <= 0))
            throw new InvalidOperationException("د هر نوی قسط مبلغ باید مثبت وي.");

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        try
        {
            // Any amount that FitsDecimals rejects for the base currency's decimal count stops the
            // reschedule before the contract is locked. The message depends on whether decimals is
            // zero.
            var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
            if (newInstallments.Any(i => !BaseCurrency.FitsDecimals(i.Amount, decimals)))
                throw new InvalidOperationException(decimals == 0
                    ? "د اساس پیسې بې ساړه دي — د هر قسط مبلغ باید بشپړ عدد وي."
                    : $"د اساس پیسو {decimals} لسوم دي — د هر قسط مبلغ باید ډیره لسیزي {decimals} ته وی.");
            int studentId; int yearId;
            string status;
            // Locks the contract row for the rest of the transaction; a cancelled contract is
            // refused right after.
            await using (var lc = conn.CreateCommand(@"SELECT StudentID, AcademicYearID, MainStatus FROM FeeContract
                WHERE FeeContractID=@cid FOR UPDATE", tx))
            {
                lc.Parameters.AddWithValue("@cid", contractId);
                await using var r = await lc.ExecuteReaderAsync();
                if (!await r.ReadAsync()) throw new InvalidOperationException("قرارداد ونه موندل شو.");
                studentId = Convert.ToInt32(r.GetValue(0));
                yearId = Convert.ToInt32(r.GetValue(1));
                status = r.GetString(2);
            }
            if (status == "لغوه") throw new InvalidOperationException("قرارداد لغوه شوی دی.");
            await AcademicYearGuard.EnsureOpenAsync(conn, tx, yearId, "د تعلیمي کال تړل شوی — learning/lectures نه کیږي رامنځته شي.");

            var instIds = new List<int>();
            await using (var li = conn.CreateCommand("SELECT StudentFeeInstallmentID FROM StudentFeeInstallment WHERE FeeContractID=@cid AND WaivedAt IS NULL", tx))
            {
                li.Parameters.AddWithValue("@cid", contractId);
                await using var r = await li.ExecuteReaderAsync();
                while (await r.ReadAsync()) instIds.Add(r.GetInt32(0));
            }
            // Balances are recalculated before the detailed read so its figures reflect that
            // recalculation.
            foreach (var iid in instIds)
                await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, iid, userId);
            // For each old installment: amount is Amount - WaivedAmount, paid is receipts,
            // advApplied is advance applications and refunded is refunds. remaining is amount
            // minus paid minus advApplied, with refunds not subtracted. pinned is whether a
            // due-date pin exists.
            var oldInsts = new List<(int id, int installmentNo, int feeItemId, decimal amount, decimal paid, decimal advApplied, decimal refunded, decimal remaining, bool pinned)>();
            await using (var lo = conn.CreateCommand(@"SELECT i.StudentFeeInstallmentID, i.InstallmentNo, i.StudentFeeItemID, i.Amount-i.WaivedAmount,
                COALESCE((SELECT SUM(rc.Amount) FROM StudentFeeInstallmentReceipt rc WHERE rc.StudentFeeInstallmentID=i.StudentFeeInstallmentID),0),
                COALESCE((SELECT SUM(a.Amount) FROM StudentFeeInstallmentAdvanceApplication a WHERE a.StudentFeeInstallmentID=i.StudentFeeInstallmentID),0),
                COALESCE((SELECT SUM(f.Amount) FROM StudentFeeRefund f WHERE f.StudentFeeInstallmentID=i.StudentFeeInstallmentID),0),
                i.Amount-i.WaivedAmount
                  -COALESCE((SELECT SUM(rc.Amount) FROM StudentFeeInstallmentReceipt rc WHERE rc.StudentFeeInstallmentID=i.StudentFeeInstallmentID),0)
                  -COALESCE((SELECT SUM(a.Amount) FROM StudentFeeInstallmentAdvanceApplication a WHERE a.StudentFeeInstallmentID=i.StudentFeeInstallmentID),0),
                EXISTS(SELECT 1 FROM StudentFeeInstallmentDueDatePin p WHERE p.StudentFeeInstallmentID=i.StudentFeeInstallmentID)
                FROM StudentFeeInstallment i WHERE i.FeeContractID=@cid AND i.WaivedAt IS NULL ORDER BY i.InstallmentNo", tx))
            {
                lo.Parameters.AddWithValue("@cid", contractId);
                await using var r = await lo.ExecuteReaderAsync();
                while (await r.ReadAsync()) oldInsts.Add((r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetDecimal(3),
                    r.GetDecimal(4), r.GetDecimal(5), r.GetDecimal(6), r.GetDecimal(7), Convert.ToInt32(r.GetValue(8)) == 1));
            }
            // Only positive remainders are summed, so an overpaid installment does not lower the
            // balance owed on others: remainders 200, -50 and 300 give 500.
            var totalRemaining = oldInsts.Where(i => i.remaining > 0.0001m)
                .Sum(i => i.remaining);
            // Having nothing left to reschedule is an error rather than a no-op.
            if (totalRemaining <= 0.0001m)
                throw new InvalidOperationException("ټولې نور باقي مبلغ 0 دی — پرته د پاتې مبلغ نوی مرتبه تنظیم نه کیږي.");

            var newTotal = newInstallments.Sum(i => i.Amount);
            // The tolerance is 0.01 whatever the currency's decimals. With 1000.00 remaining,
            // items 333.33, 333.33 and 333.34 pass. Three items of 333.33 (999.99) also pass,
            // because the gap equals 0.01 and is not greater.
            if (Math.Abs(newTotal - totalRemaining) > 0.01m)
                throw new InvalidOperationException($"د نوی قسطونو مجموعه ({BaseCurrency.Format(newTotal, decimals)}) باید د پاتې مبلغ ({BaseCurrency.Format(totalRemaining, decimals)}) سره مساوي وي.");
            // New due dates are checked against the academic year before any installment is
            // changed.
            await InstallmentDueBounds.EnsureAsync(conn, tx, yearId, newInstallments.Select(i => i.DueDate));

            var modifiedCount = 0;
            foreach (var old in oldInsts)
            {
                // Installments with nothing left are skipped and not counted in modifiedCount.
                if (old.remaining <= 0.0001m) continue;
                // An unpinned installment with nothing received or applied is deleted, so its
                // whole amount moves to the new schedule.
                if (!old.pinned && Math.Abs(old.remaining - old.amount) < 0.0001m)
                {
                    await using var dl = conn.CreateCommand("DELETE FROM StudentFeeInstallment WHERE StudentFeeInstallmentID=@iid", tx);
                    dl.Parameters.AddWithValue("@iid", old.id);
                    await dl.ExecuteNonQueryAsync();
                    modifiedCount++;
                }
                else
                {
                    // Otherwise the row is cut to what was received and applied, less refunds and
                    // floored at zero, and its waived amount is cleared. Amount 500 with 300
                    // received gives remaining 200 and new Amount 300, so the row becomes fully
                    // covered and the 200 moves on. A pinned row with nothing received becomes
                    // Amount 0.
                    var releasable = Math.Max(0m, old.paid + old.advApplied - old.refunded);
                    await using var up = conn.CreateCommand(@"UPDATE StudentFeeInstallment SET Amount=@amt, WaivedAmount=0,
                        Notes=CONCAT(COALESCE(Notes,''),' | F12 د مرتبې تنظیم متحدې مشخصات راوایستل شو: ',@info) WHERE StudentFeeInstallmentID=@iid", tx);
                    up.Parameters.AddWithValue("@amt", releasable);
                    // The appended note records the moved remainder and the trimmed reason.
                    up.Parameters.AddWithValue("@info", $"{BaseCurrency.Format(old.remaining, decimals)} | {reason.Trim()}");
                    up.Parameters.AddWithValue("@uid", userId);
                    up.Parameters.AddWithValue("@iid", old.id);
                    await up.ExecuteNonQueryAsync();
                    await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, old.id, userId);
                    modifiedCount++;
                }
            }

            // The list is non-empty here because a positive remainder was required above. This
            // takes the fee item of the lowest-numbered unwaived installment; the fallbacks below
            // run only when that id is zero or less.
            var feeItemId = oldInsts.FirstOrDefault().feeItemId;
            if (feeItemId <= 0)
            {
                // First fallback: any item of this contract from FeeContractItem, with no
                // ordering.
                await using var ie = conn.CreateCommand("SELECT FeeContractItemID FROM FeeContractItem WHERE FeeContractID=@cid LIMIT 1", tx);
                ie.Parameters.AddWithValue("@cid", contractId);
                if (await ie.ExecuteScalarAsync() is {} fv and not DBNull) feeItemId = Convert.ToInt32(fv);
            }
            if (feeItemId <= 0)
            {
                // Last fallback: the first package item by SortOrder across the whole table; if
                // there is none, the reschedule fails and rolls back.
                await using var leFb = conn.CreateCommand("SELECT FeePackageItemID FROM FeePackageItem ORDER BY SortOrder LIMIT 1", tx);
                if (await leFb.ExecuteScalarAsync() is {} fb and not DBNull) feeItemId = Convert.ToInt32(fb);
                else throw new InvalidOperationException("د دې فیس کاټالګ کې هیڅ فیس ابتدائی توګه ونیش tit نې — مسؤلو 'فکر مني مینیجمنټ/فیس کاټالګ' له وړاندیزه.");
            }
            int maxNo;
            // MAX is read after the deletions above, so freed numbers can be reused. If old rows 1
            // to 6 existed and 5 and 6 were deleted, three new items get 5, 6 and 7 in list order.
            await using (var mx = conn.CreateCommand("SELECT COALESCE(MAX(InstallmentNo),0) FROM StudentFeeInstallment WHERE FeeContractID=@cid", tx))
            {
                mx.Parameters.AddWithValue("@cid", contractId);
                maxNo = Convert.ToInt32(await mx.ExecuteScalarAsync());
            }
            var nextNo = maxNo + 1;
            foreach (var x in newInstallments)
            {
                // The @dueMonth parameter carries the installment number; AddedByUserID records
                // who rescheduled.
                await using var ai = conn.CreateCommand(@"INSERT INTO StudentFeeInstallment (StudentID, FeeContractID, StudentFeeItemID, InstallmentNo, DueDate, Amount, WaivedAmount, Notes, AddedByUserID)
                    VALUES (@sid, @cid, @fitem, @dueMonth, @dueDate, @amt, 0, @notes, @uid)", tx);
                ai.Parameters.AddWithValue("@sid", studentId);
                ai.Parameters.AddWithValue("@cid", contractId);
                ai.Parameters.AddWithValue("@fitem", feeItemId);
                ai.Parameters.AddWithValue("@dueMonth", nextNo++);
                ai.Parameters.AddWithValue("@dueDate", x.DueDate.Date);
                ai.Parameters.AddWithValue("@amt", x.Amount);
                // A blank note becomes a generated note with the reason; otherwise the trimmed
                // note is kept and the reason appended.
                ai.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(x.Notes) ? "د پاتې مبلغ په F12 مرتبه تنظیم کې: " + reason.Trim() : x.Notes!.Trim() + " | F12: " + reason.Trim());
                ai.Parameters.AddWithValue("@uid", userId);
                await ai.ExecuteNonQueryAsync();
            }

            // Only the review stamp is updated; TotalAmount is not changed by a reschedule.
            await using (var lp = conn.CreateCommand("UPDATE FeeContract SET LastReviewedAt=NOW(), LastReviewedByUserID=@uid WHERE FeeContractID=@cid", tx))
            {
                lp.Parameters.AddWithValue("@uid", userId);
                lp.Parameters.AddWithValue("@cid", contractId);
                await lp.ExecuteNonQueryAsync();
            }
            // A whole-student recalculation runs after the inserts so the new installments are
            // included before commit.
            await StudentInstallmentAccountingService.RecalculateForStudentAsync(conn, tx, studentId, userId);

            await tx.CommitAsync();
            // RescheduledAmount is the computed remainder, not the item sum, and the two may
            // differ by up to 0.01.
            return new RescheduleResult(contractId, studentId, totalRemaining, newInstallments.Count, modifiedCount);
        }
        catch { await tx.RollbackAsync(); throw; }
    }

    /// <summary>د نوي صنف/درجې لپاره د انتخاب وړ فیس پلان.</summary>
    public sealed record PlanOption(int FeePlanID, string PlanName, decimal Amount, int InstallmentCount, string DuePolicy);

    /// <summary>
    /// Mismatch is true only for a student with a non-cancelled contract and an applied plan whose
    /// enrollment grade differs from the target's, or whose stage differs when the grade is null.
    /// Plans is filled only in that case.
    /// </summary>
    public sealed record TransferFeeImpact(int StudentID, string StudentName,
        int? ContractID, int? OldPlanID, string? OldPlanName, decimal OldTotal, decimal OldPaid, decimal OldRemaining,
        bool Mismatch, int MonthsLeft, int MonthsTotal,
        IReadOnlyList<PlanOption> Plans);

    /// <summary>د هر شاګرد لپاره د انتقال مالي اغیز: اوسنی قرارداد، تادیات، پاتې مبلغ،
    /// آیا اوسنی پلان له ټارګیټ صنف سره نه برابرېږي، او د برابرو پلانونو لیست.</summary>
    public async Task<IReadOnlyList<TransferFeeImpact>> TransferImpactAsync(IReadOnlyList<int> studentIds, int classId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var lc = conn.CreateCommand(@"SELECT ay.AcademicYearID, c.GradeID, c.StageID, ay.StartDate, ay.EndDate
            FROM ClassInfo c JOIN AcademicYear ay ON ay.AcademicYearID=c.AcademicYearID WHERE c.ClassID=@cid");
        lc.Parameters.AddWithValue("@cid", classId);
        int yearId; int gradeId; int stageId; DateTime start; DateTime end;
        await using (var r = await lc.ExecuteReaderAsync())
        {
            if (!await r.ReadAsync()) throw new InvalidOperationException("ټارګیټ صنف ونه موندل شو.");
            yearId = Convert.ToInt32(r.GetValue(0));
            gradeId = Convert.ToInt32(r.GetValue(1));
            stageId = Convert.ToInt32(r.GetValue(2));
            start = Convert.ToDateTime(r.GetValue(3)).Date;
            end = Convert.ToDateTime(r.GetValue(4)).Date;
        }
        // Uses today's date, so the month figures depend on the day the impact is requested.
        var (left, total) = MonthsLeft(start, end, DateTime.Today);
        var plans = await TargetPlansAsync(conn, null, yearId, gradeId, stageId);

        var impacts = new List<TransferFeeImpact>();
        // Each iteration's reader is disposed at the end of that iteration, before the next
        // student's command runs on the same connection.
        foreach (var sid in studentIds.Distinct())
        {
            // Left joins keep a row for a student without a contract in the target year; cancelled
            // contracts are not joined. Column 7 is the non-voided payment total. Column 8 is the
            // unwaived, today-or-later amount less receipts for installments without an advance
            // application. Both columns are 0 without a contract, and only the first row is read.
            await using var iq = conn.CreateCommand(@"SELECT (SELECT s.FullName FROM Student s WHERE s.StudentID=@sid) AS sname,
                fc.FeeContractID, p.FeePlanID, p.PlanName, ec.GradeID, ec.StageID,
                fc.TotalAmount,
                COALESCE((SELECT SUM(pm.Amount) FROM StudentFeePayment pm WHERE pm.FeeContractID=fc.FeeContractID AND pm.IsVoided=0),0),
                COALESCE((SELECT SUM(i.Amount-COALESCE(rr.P,0)) FROM StudentFeeInstallment i
                 LEFT JOIN (SELECT StudentFeeInstallmentID, SUM(Amount) P FROM StudentFeeInstallmentReceipt GROUP BY StudentFeeInstallmentID) rr ON rr.StudentFeeInstallmentID=i.StudentFeeInstallmentID
                 WHERE i.FeeContractID=fc.FeeContractID AND i.WaivedAt IS NULL AND i.DueDate>=CURDATE()
                   AND NOT EXISTS (SELECT 1 FROM StudentFeeInstallmentAdvanceApplication a WHERE a.StudentFeeInstallmentID=i.StudentFeeInstallmentID)),0)
                FROM Student s
                LEFT JOIN FeeContract fc ON fc.StudentID=s.StudentID AND fc.AcademicYearID=@ay AND fc.MainStatus<>'لغوه'
                LEFT JOIN FeePlan p ON p.FeePlanID=fc.AppliedFeePlanID
                LEFT JOIN Enrollment ec ON ec.EnrollmentID=fc.EnrollmentID
                WHERE s.StudentID=@sid");
            iq.Parameters.AddWithValue("@sid", sid);
            iq.Parameters.AddWithValue("@ay", yearId);
            await using var r = await iq.ExecuteReaderAsync();
            if (!await r.ReadAsync()) continue;
            var contractId = r.IsDBNull(1) ? (int?)null : Convert.ToInt32(r.GetValue(1));
            var oldPlanId = r.IsDBNull(2) ? (int?)null : Convert.ToInt32(r.GetValue(2));
            var oldPlanName = r.IsDBNull(3) ? null : r.GetString(3);
            int? eGradeId = r.IsDBNull(4) ? null : Convert.ToInt32(r.GetValue(4));
            int? eStageId = r.IsDBNull(5) ? null : Convert.ToInt32(r.GetValue(5));
            // Enrollment grade 7 against target grade 8 is a mismatch. Enrollment grade null with
            // stage 2 against target stage 3 is a mismatch. Grade and stage both null is not. A
            // contract without an applied plan never counts.
            var mismatch = contractId is not null && oldPlanId is not null &&
                           ((eGradeId is not null && eGradeId != gradeId) ||
                            (eGradeId is null && eStageId is not null && eStageId != stageId));
            impacts.Add(new TransferFeeImpact(
                sid, r.IsDBNull(0) ? "" : r.GetString(0),
                contractId, oldPlanId, oldPlanName,
                r.IsDBNull(6) ? 0m : r.GetDecimal(6), r.GetDecimal(7), r.GetDecimal(8),
                mismatch, left, total,
                mismatch ? plans : new List<PlanOption>()));
        }
        return impacts;
    }

    /// <summary>د انتقال پر مهال د ثبت د اوسني قرارداد پلان بدلوي: پاتې قسطونه لغوه کوي او د نوي پلان
    /// (یا د پاتې میاشتو په تناسب) قسطونه جوړوي. که فعال قرارداد نه وي یا اوسنی پلان برابر وي، null راګرځي.</summary>
    public static async Task<ReplaceResult?> ReplacePlanOnTransferAsync(DbConnection conn, DbTransaction tx,
        int studentId, int enrollmentId, int newPlanId, bool prorate, int userId)
    {
        int contractId; string accrualMode;
        // Picks the non-cancelled contract with the highest id for this enrollment and locks it.
        await using (var lc = conn.CreateCommand(@"SELECT FeeContractID, AccrualMode FROM FeeContract
            WHERE EnrollmentID=@eid AND MainStatus<>'لغوه' ORDER BY FeeContractID DESC LIMIT 1 FOR UPDATE", tx))
        {
            lc.Parameters.AddWithValue("@eid", enrollmentId);
            await using var r = await lc.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            contractId = r.GetInt32(0);
            accrualMode = r.GetString(1);
        }

        var plan = await FeePlanAssignmentService.GetPlanLineAsync(conn, newPlanId, tx)
            ?? throw new InvalidOperationException("د نوی پلان مالي خطونه ونه موندل شول.");
        if (plan.Amount <= 0) throw new InvalidOperationException($"د «{plan.PlanName}» پلان ټولې نور پیسې تړنۍ هغه غیر پاتې کومل دي — مسؤلو سره چک کړئ.");

        // If the enrollment row is missing, year, grade and stage stay 0 and the year check below
        // compares the plan's year against 0.
        int grade = 0; int stage = 0; int yearId = 0;
        await using (var ge = conn.CreateCommand("SELECT AcademicYearID, GradeID, StageID FROM Enrollment WHERE EnrollmentID=@eid", tx))
        {
            ge.Parameters.AddWithValue("@eid", enrollmentId);
            await using var r = await ge.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                yearId = r.GetInt32(0);
                grade = r.GetInt32(1);
                stage = r.GetInt32(2);
            }
        }
        if (plan.AcademicYearID != yearId) throw new InvalidOperationException("د دې پلان تعليمي کال د یادشوې منزه درجې تعليمي کال سره سم ندي.");

        // The current plan is compared with the enrollment's grade, or stage when the plan's grade
        // is null, to decide whether a change is needed at all.
        await using (var cp = conn.CreateCommand(@"SELECT p.FeePlanID, p.GradeID, p.StageID FROM FeeContract fc
            LEFT JOIN FeePlan p ON p.FeePlanID=fc.AppliedFeePlanID WHERE fc.FeeContractID=@cid", tx))
        {
            cp.Parameters.AddWithValue("@cid", contractId);
            await using var r = await cp.ExecuteReaderAsync();
            if (!await r.ReadAsync() || r.IsDBNull(0)) return null;
            int? curGrade = r.IsDBNull(1) ? null : r.GetInt32(1);
            int? curStage = r.IsDBNull(2) ? null : r.GetInt32(2);
            var currentMismatch = (curGrade is not null && curGrade != grade) ||
                                  (curGrade is null && curStage is not null && curStage != stage);
            if (!currentMismatch) return null;
        }

        // The new plan must pass the same rule, grade first and stage when the grade is null; a
        // plan with neither set passes.
        if ((plan.GradeID is not null && plan.GradeID != grade) ||
            (plan.GradeID is null && plan.StageID is not null && plan.StageID != stage))
            throw new InvalidOperationException($"د «{plan.PlanName}» پلان پرپائیخي مشخصات ندلري (د مشخصو درجې/منځلې سره علاقمنده برابره ندى).");

        // Everything still owed is waived first, in this transaction. This also lowers TotalAmount
        // and posts the negative adjustment when the accrual mode requires one.
        var waived = await WaiveRemainderAsync(conn, tx, contractId, null, "د پلان بدلون په سبب د انتقال سره", userId);
        var decimals = await BaseCurrency.DecimalsAsync(conn, tx);
        var amount = plan.Amount;
        // Prorating scales the plan amount by months left over months in the year.
        if (prorate)
        {
            DateTime ys2; DateTime ye;
            await using (var ys = conn.CreateCommand("SELECT StartDate, EndDate FROM AcademicYear WHERE AcademicYearID=@ay", tx))
            {
                ys.Parameters.AddWithValue("@ay", yearId);
                await using var r = await ys.ExecuteReaderAsync();
                await r.ReadAsync();
                ys2 = Convert.ToDateTime(r.GetValue(0)).Date;
                ye = Convert.ToDateTime(r.GetValue(1)).Date;
            }
            var (left, total) = MonthsLeft(ys2, ye, DateTime.Today);
            var factor = (decimal)Math.Pow(10, decimals);
            // The result is truncated to the currency's decimals. Plan 1000, 5 of 12 months left
            // and decimals 2 give 416.666..., times 100 floored to 41666, then back to 416.66.
            // When MonthEnds returns no dates, Math.Max avoids division by zero, the amount is 0
            // and the next line throws.
            amount = Math.Floor(plan.Amount * left / Math.Max(1, total) * factor) / factor;
            if (amount <= 0) throw new InvalidOperationException("د پیمایش پر مصرف تعدیل شوی مبلغ صفر کیږي — بشپړ مبلغ بیرغ شي.");
        }

        var newLine = plan with { Amount = amount };
        // Installments are generated from today for the amount, reduced when prorated.
        var inst = FeePlanAssignmentService.GenerateInstallments(newLine, DateTime.Today, decimals);

        await InstallmentDueBounds.EnsureAsync(conn, tx, yearId, inst.Select(i => i.DueDate));
        int maxNo;
        // Read after the waive step, so rows it deleted no longer count toward the highest number.
        await using (var mx = conn.CreateCommand("SELECT COALESCE(MAX(InstallmentNo),0) FROM StudentFeeInstallment WHERE FeeContractID=@cid", tx))
        {
            mx.Parameters.AddWithValue("@cid", contractId);
            maxNo = Convert.ToInt32(await mx.ExecuteScalarAsync());
        }

        foreach (var x in inst)
        {
            await using var ich = conn.CreateCommand(@"INSERT INTO StudentFeeInstallment (StudentID, FeeContractID, StudentFeeItemID, InstallmentNo, DueDate, Amount, WaivedAmount, Notes)
                VALUES (@sid, @cid, @fitem, @dueMonth, @dueDate, @amt, 0, @notes)", tx);
            ich.Parameters.AddWithValue("@sid", studentId);
            ich.Parameters.AddWithValue("@cid", contractId);
            // New rows use the new plan's fee item; numbering continues from maxNo offset by each
            // generated item's Index.
            ich.Parameters.AddWithValue("@fitem", plan.FeeItemId);
            ich.Parameters.AddWithValue("@dueMonth", maxNo + x.Index);
            ich.Parameters.AddWithValue("@dueDate", x.DueDate.Date);
            ich.Parameters.AddWithValue("@amt", x.Amount);
            ich.Parameters.AddWithValue("@notes", $"د انتقال په مسئله د پلان بدلون: «{plan.PlanName}» ({(prorate ? "د پیمایش پر مصرف تعدیل" : "")})");
            await ich.ExecuteNonQueryAsync();
        }

        // TotalAmount was already reduced inside the waive step. This update adds the new
        // scheduled amount back to it, and that amount is also what gets posted as the positive
        // adjustment below.
        await using (var uc = conn.CreateCommand("UPDATE FeeContract SET AppliedFeePlanID=@plan, TotalAmount=TotalAmount+@tot, ScheduledTotal=@tot, LastReviewedByUserID=@uid WHERE FeeContractID=@cid", tx))
        {
            uc.Parameters.AddWithValue("@plan", newPlanId);
            uc.Parameters.AddWithValue("@tot", amount);
            uc.Parameters.AddWithValue("@uid", userId);
            uc.Parameters.AddWithValue("@cid", contractId);
            await uc.ExecuteNonQueryAsync();
        }
        await StudentInstallmentAccountingService.RecalculateForStudentAsync(conn, tx, studentId, userId);
        // The posted amount equals what was added to TotalAmount, the positive counterpart of the
        // waive step's negative posting.
        if (FeeContractAccrualService.RequiresAccrualEntry(accrualMode))
            await FinanceService.PostAdjustmentEntryAsync(conn, tx, studentId, contractId, amount, accrualMode, userId);

        // Waived is what the waive step removed and Added is the new scheduled amount. They
        // differ, for example, when proration cuts the new plan's amount.
        return new ReplaceResult(studentId, contractId, waived.Amount, amount, inst.Count, plan.PlanName);
    }

    public sealed record ReplaceResult(int StudentID, int ContractID,
        decimal Waived, decimal Added, int NewInstallments, string NewPlanName);

    /// <summary>
    /// Returns only contracts in the active status, on the caller's transaction; cancelled
    /// contracts and any other status are excluded.
    /// </summary>
    public static async Task<List<int>> OpenContractsAsync(DbConnection conn, DbTransaction tx, int studentId)
    {
        await using var q = conn.CreateCommand(
            "SELECT FeeContractID FROM FeeContract WHERE StudentID=@sid AND MainStatus='فعال'", tx);
        q.Parameters.AddWithValue("@sid", studentId);
        var list = new List<int>();
        await using var r = await q.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(r.GetInt32(0));
        return list;
    }

    /// <summary>
    /// Amount is the contract total read before cancellation; ReversedEntries counts the reversal
    /// calls made.
    /// </summary>
    public sealed record CancelResult(int ContractId, int StudentId, string StudentName, decimal Amount, int ReversedEntries, string Mode);
    /// <summary>
    /// CanCancel is true exactly when BlockReason is null.
    /// </summary>
    public sealed record ContractRow(int FeeContractID, string? PlanName, string? YearName, string Status, string Policy,
        decimal TotalAmount, decimal Paid, decimal Remaining, int Installments, bool CanCancel, string? BlockReason);

    /// <summary>د شاګرد ټول قراردادونه، او آیا هر یو لغوه کیدای شي (او که نه، ولې).</summary>
    public async Task<IReadOnlyList<ContractRow>> ListContractsAsync(int studentId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // Blocked is true when PaidAmount is positive and no exemption application exists.
        // UnpaidCount counts unwaived installments without an advance application. ReleaseCount
        // counts revenue-release entries that have not been reversed.
        await using var q = conn.CreateCommand(@"SELECT fc.FeeContractID, p.PlanName, y.AcademicYearName, fc.MainStatus, pol.Title,
            fc.TotalAmount, fc.PaidAmount, fc.RemainingAmount, fc.PackageCount,
            (fc.PaidAmount>0 AND (SELECT COUNT(*) FROM StudentFeeExemptionApplication e WHERE e.FeeContractID=fc.FeeContractID)=0) AS Blocked,
            (SELECT COUNT(*) FROM StudentFeeInstallment i WHERE i.FeeContractID=fc.FeeContractID AND i.WaivedAt IS NULL
               AND NOT EXISTS (SELECT 1 FROM StudentFeeInstallmentAdvanceApplication a WHERE a.StudentFeeInstallmentID=i.StudentFeeInstallmentID)) AS UnpaidCount,
            (SELECT COUNT(*) FROM AccountingEntry ae JOIN FeeRevenueRelease fr ON fr.ReleaseEntryID=ae.AccountingEntryID
             WHERE fr.SourceKind='قرارداد د شاګرد' AND fr.SourceID=fc.FeeContractID AND ae.ReversedByEntryID IS NULL) AS ReleaseCount
            FROM FeeContract fc JOIN FeePackage p ON p.FeePackageID=fc.AppliedFeePackageID JOIN FeeAcademicYear y ON y.AcademicYearID=fc.AcademicYearID
            JOIN FeeTerm pol ON pol.FeeTermID=p.PolicyTermID WHERE fc.StudentID=@sid ORDER BY fc.FeeContractID DESC");
        q.Parameters.AddWithValue("@sid", studentId);
        var list = new List<ContractRow>();
        await using var r = await q.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var status = r.GetString(3);
            var paid = r.GetDecimal(6);
            var blockReason = status == "لغوه" ? "مخکښ بیا یې لغوه شوی"
                : Convert.ToInt32(r.GetValue(9)) == 1 ? "په مجتمع ایل لند صبرپ صنف فیس لرلو که قرارداد منفی کې بې بې مصرف مسؤل کب مقدور نه لرلو"
                : paid > 0.0001m ? "د باقي پیسو د قرارداد د لغوه مسؤل لرلو مقدور نه"
                : Convert.ToInt32(r.GetValue(11)) > 0 ? "مخکې دې د پریاتر یو قرارداد مسؤل لرلو دې بې بې پریاتر پیسو د قرارداد د لغوه"
                : null;
            // The row's Installments value comes from UnpaidCount, column 10.
            list.Add(new ContractRow(r.GetInt32(0), r.IsDBNull(1) ? null : r.GetString(1), r.GetString(2), status, r.GetString(4),
                r.GetDecimal(5), paid, r.GetDecimal(7), Convert.ToInt32(r.GetValue(10)), blockReason is null, blockReason));
        }
        return list;
    }

    /// <summary>د قرارداد شاګرد ID، یا null که قرارداد ونه موندل شي.</summary>
    public async Task<Int32?> GetContractStudentIdAsync(int contractId)
    {
        // Opens its own connection; a missing contract or a NULL StudentID gives null.
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using var q = conn.CreateCommand("SELECT StudentID FROM FeeContract WHERE FeeContractID=@cid");
        q.Parameters.AddWithValue("@cid", contractId);
        var v = await q.ExecuteScalarAsync();
        return v is null or DBNull ? null : Convert.ToInt32(v);
    }

    /// <summary>هغه پلانونه چې د ټارګیټ صنف له درجې یا منځلې سره برابر دي (هر پلان یو ځل).</summary>
    private static async Task<List<PlanOption>> TargetPlansAsync(DbConnection conn, DbTransaction? tx,
        int yearId, int gradeId, int stageId)
    {
        await using var q = conn.CreateCommand(@"SELECT p.FeePlanID, p.PlanName, p.TotalAmount,
            (SELECT COUNT(*) FROM FeePlanInstallment i WHERE i.FeePlanID=p.FeePlanID) AS InstCnt,
            COALESCE((SELECT RuleName FROM FeeDuePolicyRule r WHERE r.FeeDuePolicyRuleID=p.DuePolicyRuleID),'اصلي پالیسي') AS DuePolicy
            FROM FeePlan p WHERE p.AcademicYearID=@ay
              AND (p.GradeID=@g OR (p.GradeID IS NULL AND p.StageID=@st)
                OR (p.StageID=@st AND p.GradeID IS NULL))
            ORDER BY p.PlanName", tx);
        q.Parameters.AddWithValue("@ay", yearId);
        q.Parameters.AddWithValue("@g", gradeId);
        q.Parameters.AddWithValue("@st", stageId);
        var list = new List<PlanOption>();
        await using var r = await q.ExecuteReaderAsync();
        while (await r.ReadAsync())
            if (list.All(x => x.FeePlanID != r.GetInt32(0)))
                list.Add(new PlanOption(r.GetInt32(0), r.GetString(1), r.GetDecimal(2), r.GetInt32(3), r.GetString(4)));
        return list;
    }

    /// <summary>د کال پاتې او ټولې میاشتې؛ که نن د کال له پیل مخکې وي، ټولې میاشتې پاتې ګڼل کیږي.</summary>
    public static (int MonthsLeft, int MonthsTotal) MonthsLeft(DateTime yearStart, DateTime yearEnd, DateTime today)
    {
        // If MonthEnds returns 12 dates and today falls after the fourth and on or before the
        // fifth, left is 8 of 12. After the last date, left is 0; before yearStart, all 12 count.
        var months = FeeRevenueReleaseService.MonthEnds(yearStart, yearEnd);
        var left = months.Count(m => m >= today.Date);
        if (today.Date < yearStart) left = months.Count;
        return (left, months.Count);
    }
}
