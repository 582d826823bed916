/*
 * Runs ten financial scenarios end to end against the live database through the receipt,
 * fee-contract and integrity services, and returns one pass/fail item per scenario. Each of the
 * first nine scenarios creates a throwaway student with a chosen instalment schedule and posts one
 * or more receipts. It then reads the instalment or voucher state back and compares it with
 * hand-computed expected figures. The context lookups (year, grade, class, section, cash box, base
 * currency) are fetched once and shared by every scenario. Each scenario has its own try/catch, so
 * an exception is recorded as a failure with its message and the run goes on; the student-based
 * scenarios delete their student in a finally block.
 */
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

using TeldaLio.Web.Models;
using System.Linq;

namespace TeldaLio.Web.Controllers.Settings;

// ─── Regression Tests ─────────────────────────────
// مسیر: Controllers/Settings/RegressionTestsController.cs

public sealed partial class RegressionTestsController : ControllerBase
{
    /// <summary>
    /// Scenarios run strictly in sequence, and each builds and removes its own student, so none
    /// depends on another's data; they share only the context IDs read at the start. Each scenario
    /// adds one item, either its checked outcome or the caught exception's message.
    /// </summary>
    private async Task<List<TestResultItem>> RunFinancialScenariosInternalAsync()
    {
        // Items are appended in scenario order; passing items carry a null message and only
        // failing ones carry details.
        var results = new List<TestResultItem>();

        // These lookups sit outside every try block, so if one throws, no scenario runs and the
        // exception leaves this method.
        int activeYear = await GetActiveAcademicYearIdAsync();
        int activeGrade = await GetActiveGradeIdAsync();
        int activeClass = await GetActiveClassIdAsync();
        int activeSection = await GetActiveSectionIdAsync();
        int cashAcc = await GetCashBoxAccountIdAsync();
        int baseCurr = await GetBaseCurrencyIdAsync();

        // --- سناریو ۱: تسویه دقیق خودکار ---
        int s1Id = 0;
        // Scenario 1 uses four instalments (650,000 / 750,000 / 800,000 / 800,000). An exact
        // payment of the first must zero it without spilling into the others.
        try
        {
            // The checks below assume insts follows the order of the amounts passed in, so
            // insts[0] is the 650,000 instalment; the contract ID is discarded here.
            var (sId, _, insts) = await CreateFinancialTestStudentAsync(
                "انسی شرمپور", "570001",
                [650000m, 750000m, 800000m, 800000m],
                activeYear, activeGrade, activeClass, activeSection);
            // The ID is assigned only after creation succeeds, so the finally block skips cleanup,
            // via the zero default, when creation itself failed.
            s1Id = sId;

            // An explicit allocation of exactly the first instalment's amount. ExchangeRate 1.0 with
            // the base currency keeps base-currency figures equal to the entered amounts.
            var req = new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: s1Id,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "تسویه خودکار",
                NoPaper: "تست عملکرد تسویه خودکار",
                Allocations: [new ReceiptAllocationRequest(insts[0], 650000m)],
                Amount: null
            );

            var receipt = await _receiptService.CreateAsync(req, userId: 1);

            // Every figure is read back from storage after posting, so the check reflects
            // persisted state rather than the receipt object returned by CreateAsync.
            decimal rem1 = await GetInstallmentRemainingAmountAsync(insts[0]);
            decimal paid1 = await GetInstallmentPaidAmountAsync(insts[0]);
            decimal rem2 = await GetInstallmentRemainingAmountAsync(insts[1]);
            decimal rem3 = await GetInstallmentRemainingAmountAsync(insts[2]);
            decimal rem4 = await GetInstallmentRemainingAmountAsync(insts[3]);

            // To pass, the receipt needs a positive ID, instalment 1 must show remaining 0 and
            // paid 650,000, and the other three must still be at their full original amounts.
            bool passed = receipt.Header.ShID > 0 &&
                          rem1 == 0m &&
                          paid1 == 650000m &&
                          rem2 == 750000m &&
                          rem3 == 800000m &&
                          rem4 == 800000m;

            results.Add(new TestResultItem(
                "سناریو ۱: تسویه دقیق خودکار بدهی سررسید شده",
                passed,
                passed ? null : $"انتظار: (Remaining: 0, Paid: 650000, Inst2: 750000, Inst3: 800000), دریافت شده: Remaining: {rem1}, Paid: {paid1}, Inst2: {rem2}, Inst3: {rem3}"
            ));
        }
        catch (Exception ex)
        {
            // Any exception during creation, posting or reading marks this scenario failed with
            // the exception text, and the next scenario still runs.
            results.Add(new TestResultItem("سناریو ۱: تسویه دقیق خودکار بدهی سررسید شده", false, ex.Message));
        }
        finally
        {
            // Cleanup runs whether the scenario passed, failed or threw, so no test student
            // carries over into the next scenario.
            if (s1Id > 0) await CleanupTestStudentAsync(s1Id);
        }

        // --- سناریو ۲: رها کردن وجه اضافی ---
        int s2Id = 0;
        try
        {
            var (sId, _, insts) = await CreateFinancialTestStudentAsync(
                "نگین صفری", "570002",
                [650000m, 750000m, 800000m, 800000m],
                activeYear, activeGrade, activeClass, activeSection);
            s2Id = sId;

            // Scenario 2 passes no explicit allocations, only a 1,000,000 Amount with AutoAllocate
            // set, so the service decides how the money is split across instalments.
            var req = new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: s2Id,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "رها کردن وجه اضافی",
                NoPaper: "تست عملکرد رها کردن مابه‌التفاوت",
                Allocations: [],
                Amount: 1000000m,
                AutoAllocate: true
            );

            var receipt = await _receiptService.CreateAsync(req, userId: 1);

            decimal inst1Rem = await GetInstallmentRemainingAmountAsync(insts[0]);
            decimal inst2Rem = await GetInstallmentRemainingAmountAsync(insts[1]);
            decimal inst2Paid = await GetInstallmentPaidAmountAsync(insts[1]);
            decimal inst3Rem = await GetInstallmentRemainingAmountAsync(insts[2]);
            decimal inst4Rem = await GetInstallmentRemainingAmountAsync(insts[3]);

            // The voucher is reloaded by its ID to check what was stored for the header and
            // allocations, not just what CreateAsync returned.
            var voucherDetail = await _receiptService.GetByIdAsync(receipt.Header.ShID);
            // TotalAmountBC must equal the full 1,000,000; with exchange rate 1.0 the
            // base-currency total equals the entered amount.
            bool headerMatches = voucherDetail != null && voucherDetail.Header.TotalAmountBC == 1000000m;
            // A missing voucher yields an allocation count of zero, which fails the check below
            // instead of throwing.
            int allocationCount = voucherDetail?.Allocations.Count ?? 0;

            // Worked example: 1,000,000 first clears instalment 1 (650,000) and leaves 350,000 for
            // instalment 2. That brings instalment 2's remainder to 750,000 − 350,000 = 400,000.
            // Instalments 3 and 4 stay untouched, so exactly two allocation rows are expected.
            bool passed = receipt.Header.ShID > 0 &&
                          inst1Rem == 0m &&
                          inst2Rem == 400000m &&
                          inst2Paid == 350000m &&
                          inst3Rem == 800000m &&
                          inst4Rem == 800000m &&
                          headerMatches &&
                          allocationCount == 2;

            results.Add(new TestResultItem(
                "سناریو ۲: تسویه تسویه‌جویانه تمام اقساط معوقه و رها کردن وجه اضافی",
                passed,
                passed ? null : $"انتظار: (Rem1: 0, Rem2: 400000, Paid2: 350000, Allocs: 2), دریافت: Rem1: {inst1Rem}, Rem2: {inst2Rem}, Paid2: {inst2Paid}, Allocs: {allocationCount}"
            ));
        }
        catch (Exception ex)
        {
            results.Add(new TestResultItem("سناریو ۲: تسویه تسویه‌جویانه تمام اقساط معوقه و رها کردن وجه اضافی", false, ex.Message));
        }
        finally
        {
            if (s2Id > 0) await CleanupTestStudentAsync(s2Id);
        }

        // --- سناریو ۳: حفظ تاریخ سررسید سیستمی ---
        int s3Id = 0;
        try
        {
            // Scenario 3 pays a single 800,000 instalment in full, and its stored due date must be
            // the same after payment as before.
            var (sId, _, insts) = await CreateFinancialTestStudentAsync(
                "مهرشاد حقانی", "570003",
                [800000m],
                activeYear, activeGrade, activeClass, activeSection);
            s3Id = sId;

            // The due date is read straight from student_installments by instalment ID before any
            // receipt is posted, giving the baseline for comparison.
            DateTime originalDue;
            using (var conn = _db.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = new MySqlCommand("SELECT InstallmentDueDate FROM student_installments WHERE ShTafID = @tid", conn))
                {
                    cmd.Parameters.AddWithValue("@tid", insts[0]);
                    object? r = await cmd.ExecuteScalarAsync();
                    // Only the Date part of this value is compared later, so differing time
                    // components cannot fail the scenario.
                    originalDue = Convert.ToDateTime(r);
                }
            }

            var req = new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: s3Id,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "حفظ تاریخ سررسید",
                NoPaper: "تست حفظ تاریخ سررسید سیستمی",
                Allocations: [new ReceiptAllocationRequest(insts[0], 800000m)],
                Amount: null
            );

            var receipt = await _receiptService.CreateAsync(req, userId: 1);

            // The same query is repeated after posting; the two results are compared by Date only.
            DateTime afterDue;
            using (var conn = _db.CreateConnection())
            {
                await conn.OpenAsync();
                using (var cmd = new MySqlCommand("SELECT InstallmentDueDate FROM student_installments WHERE ShTafID = @tid", conn))
                {
                    cmd.Parameters.AddWithValue("@tid", insts[0]);
                    object? r = await cmd.ExecuteScalarAsync();
                    afterDue = Convert.ToDateTime(r);
                }
            }

            decimal inst1Rem = await GetInstallmentRemainingAmountAsync(insts[0]);
            // Passing needs full payment, an unchanged due date, and a receipt dated today, so the
            // payment date lives on the receipt while the instalment keeps its own date.
            bool passed = receipt.Header.ShID > 0 &&
                          inst1Rem == 0m &&
                          afterDue.Date == originalDue.Date &&
                          receipt.Header.ReceiptDate.Date == DateTime.Today.Date;

            results.Add(new TestResultItem(
                "سناریو ۳: تسویه قسط معوقه ۱۵ ساله و حفظ تاریخ سررسید",
                passed,
                passed ? null : $"انتظار: سررسید دست‌نخورده ({originalDue:yyyy-MM-dd})، دریافت: سررسید {afterDue:yyyy-MM-dd}، مانده {inst1Rem}"
            ));
        }
        catch (Exception ex)
        {
            results.Add(new TestResultItem("سناریو ۳: تسویه قسط معوقه ۱۵ ساله و حفظ تاریخ سررسید", false, ex.Message));
        }
        finally
        {
            if (s3Id > 0) await CleanupTestStudentAsync(s3Id);
        }

        // --- سناریو ۴: قسط خودکار ترمی ---
        int s4Id = 0;
        try
        {
            // Scenario 4 pays one 750,000 instalment through three separate explicit receipts of
            // 250,000, 300,000 and 200,000.
            var (sId, _, insts) = await CreateFinancialTestStudentAsync(
                "قسط خودکار ترمی", "570004",
                [750000m],
                activeYear, activeGrade, activeClass, activeSection);
            s4Id = sId;

            await _receiptService.CreateAsync(new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: sId,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "پرداخت ۲۵۰ هزار",
                NoPaper: "تست قسط خودکار ترم اول",
                Allocations: [new ReceiptAllocationRequest(insts[0], 250000m)],
                Amount: null
            ), userId: 1);

            // rem4 is the remaining amount after the first payment: 750,000 − 250,000 = 500,000.
            decimal rem4 = await GetInstallmentRemainingAmountAsync(insts[0]);

            await _receiptService.CreateAsync(new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: sId,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "پرداخت ۳۰۰ هزار",
                NoPaper: "تست قسط خودکار ترم اول",
                Allocations: [new ReceiptAllocationRequest(insts[0], 300000m)],
                Amount: null
            ), userId: 1);

            // rem1 is the remaining amount after the second payment: 500,000 − 300,000 = 200,000.
            decimal rem1 = await GetInstallmentRemainingAmountAsync(insts[0]);

            await _receiptService.CreateAsync(new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: sId,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "پرداخت ۲۰۰ هزار",
                NoPaper: "تست قسط خودکار ترم اول",
                Allocations: [new ReceiptAllocationRequest(insts[0], 200000m)],
                Amount: null
            ), userId: 1);

            // paid1 holds the remaining amount (not the paid amount) after the third payment:
            // 200,000 − 200,000 = 0. totalPaid1 holds the cumulative paid amount.
            decimal paid1 = await GetInstallmentRemainingAmountAsync(insts[0]);
            decimal totalPaid1 = await GetInstallmentPaidAmountAsync(insts[0]);

            // All three snapshots plus a total paid of 750,000 must match, showing that partial
            // payments from separate receipts add up on one instalment.
            bool passed = rem4 == 500000m && rem1 == 200000m && paid1 == 0m && totalPaid1 == 750000m;
            results.Add(new TestResultItem(
                "سناریو ۴: قسط خودکار ترمی (۲۵۰+۳۰۰+۲۰۰)",
                passed,
                passed ? null : $"انتظار: ۵۰۰هزار -> ۲۰۰هزار -> ۰ و پرداخت شده ۷۵۰هزار، دریافت: {rem4} -> {rem1} -> {paid1} و پرداخت شده {totalPaid1}"
            ));
        }
        catch (Exception ex)
        {
            results.Add(new TestResultItem("سناریو ۴: قسط خودکار ترمی (۲۵۰+۳۰۰+۲۰۰)", false, ex.Message));
        }
        finally
        {
            if (s4Id > 0) await CleanupTestStudentAsync(s4Id);
        }

        // --- سناریو ۵: تسویه تجمیعی چند قسط با رهاسازی مابه‌التفاوت ---
        int s5Id = 0;
        try
        {
            // Scenario 5 uses three instalments, and a single receipt explicitly allocates 800,000
            // to the third one only.
            var (sId, _, insts) = await CreateFinancialTestStudentAsync(
                "تسویه تجمیعی", "570005",
                [650000m, 750000m, 800000m],
                activeYear, activeGrade, activeClass, activeSection);
            s5Id = sId;

            await _receiptService.CreateAsync(new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: sId,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "پرداخت ۱۰ میلیون",
                NoPaper: "تست تسویه تجمیعی اقساط",
                Allocations: [new ReceiptAllocationRequest(insts[2], 800000m)],
                Amount: null
            ), userId: 1);

            // Paying out of order must be allowed: instalments 1 and 2 keep 650,000 and 750,000
            // remaining, while instalment 3 drops to 0 with 800,000 paid.
            decimal inst1RemFinal = await GetInstallmentRemainingAmountAsync(insts[0]);
            decimal inst2RemFinal = await GetInstallmentRemainingAmountAsync(insts[1]);
            decimal inst3RemFinal = await GetInstallmentRemainingAmountAsync(insts[2]);
            decimal inst3PaidFinal = await GetInstallmentPaidAmountAsync(insts[2]);

            bool passed = inst1RemFinal == 650000m && inst2RemFinal == 750000m &&
                          inst3RemFinal == 0m && inst3PaidFinal == 800000m;
            results.Add(new TestResultItem(
                "سناریو ۵: تسویه تجمیعی چند قسط با رهاسازی مابه‌التفاوت",
                passed,
                passed ? null : $"انتظار: [650000, 750000, 0, 800000]، دریافت: {inst1RemFinal}, {inst2RemFinal}, {inst3RemFinal}, {inst3PaidFinal}"
            ));
        }
        catch (Exception ex)
        {
            results.Add(new TestResultItem("سناریو ۵: تسویه تجمیعی چند قسط با رهاسازی مابه‌التفاوت", false, ex.Message));
        }
        finally
        {
            if (s5Id > 0) await CleanupTestStudentAsync(s5Id);
        }

        // --- سناریو ۶: بازگشت استثنای وجه اضافی در تراکنش ردیفی ---
        int s6Id = 0;
        try
        {
            // Scenario 6 uses a 400,000 instalment. An allocation larger than the amount due must
            // be rejected, and then a receipt whose Amount exceeds its allocation must succeed.
            var (sId, _, insts) = await CreateFinancialTestStudentAsync(
                "بازگشت تراکنش", "570006",
                [400000m],
                activeYear, activeGrade, activeClass, activeSection);
            s6Id = sId;

            // Only InvalidOperationException counts as the expected rejection; any other exception
            // type escapes to the outer catch and fails the scenario.
            bool exceptionThrown = false;
            try
            {
                // The 500,000 allocation is 100,000 more than the instalment's 400,000.
                await _receiptService.CreateAsync(new CreateReceiptRequest(
                    ReceiptDate: DateTime.Today,
                    StudentID: sId,
                    CashBoxAccountID: cashAcc,
                    CenterID: null,
                    CurrencyID: baseCurr,
                    ExchangeRate: 1.0m,
                    Notes: "تست وجه اضافی خطا",
                    NoPaper: "تست عدم ثبت سند هنگام بروز خطای تخصیص",
                    Allocations: [new ReceiptAllocationRequest(insts[0], 500000m)],
                    Amount: null
                ), userId: 1);
            }
            catch (InvalidOperationException)
            {
                // If CreateAsync returns normally instead, exceptionThrown stays false and the
                // scenario fails even if the later steps succeed.
                exceptionThrown = true;
            }

            // In the second attempt the allocation matches the 400,000 due, while the Amount of
            // 500,000 leaves 100,000 beyond the allocation.
            await _receiptService.CreateAsync(new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: sId,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "تست وجه اضافی تایید",
                NoPaper: "تست کسر وجه اضافی با پرچم رهایی",
                Allocations: [new ReceiptAllocationRequest(insts[0], 400000m)],
                Amount: 500000m
            ), userId: 1);

            decimal inst1RemFinal = 0;
            using (var conn = _db.CreateConnection())
            {
                await conn.OpenAsync();
                // Sums PriceB minus PriceH over type-3 head rows that are linked to this student
                // through bodyreceipt.TafsiliAccID and to an instalment, limited to AjeName not 2
                // and TypePardakhtType 5. GREATEST clamps a negative sum to zero.
                const string q = @"
SELECT GREATEST(0, SUM(COALESCE(a.PriceB,0) - COALESCE(a.PriceH,0)))
FROM head a
INNER JOIN bodyreceipt b ON a.ShID = b.ShID
INNER JOIN account d ON a.CustomerID = d.AccID
INNER JOIN student_installments i ON a.ShTafD = i.ShTafID
WHERE a.type = 3 AND b.TafsiliAccID = @sid AND b.AjeName <> 2 AND a.TypePardakhtType = 5";
                using (var cmd = new MySqlCommand(q, conn))
                {
                    cmd.Parameters.AddWithValue("@sid", sId);
                    object? r = await cmd.ExecuteScalarAsync();
                    // Despite its name, inst1RemFinal holds this query sum, not the instalment's
                    // remaining amount.
                    inst1RemFinal = Convert.ToDecimal(r);
                }
            }

            decimal inst1Rem = await GetInstallmentRemainingAmountAsync(insts[0]);
            // Passing needs the rejection to have happened, the instalment to be fully paid, and
            // the query sum to equal 500,000 − 400,000 = 100,000.
            bool passed = exceptionThrown && inst1Rem == 0m && inst1RemFinal == 100000m;

            results.Add(new TestResultItem(
                "سناریو ۶: بازگشت استثنای وجه اضافی در سند دستی و موفقیت با استفاده از AbandonOverpayment",
                passed,
                passed ? null : $"انتظاراتضا: Exception=True، مانده قسط=۰، بدهی نهایی= ۱۰۰هزار، دریافت: Exception={exceptionThrown}، مانده قسط={inst1Rem}، بدهی نهایی={inst1RemFinal}"
            ));
        }
        catch (Exception ex)
        {
            results.Add(new TestResultItem("سناریو ۶: بازگشت استثنای وجه اضافی در سند دستی و موفقیت با استفاده از AbandonOverpayment", false, ex.Message));
        }
        finally
        {
            if (s6Id > 0) await CleanupTestStudentAsync(s6Id);
        }

        // --- سناریو ۷: قابلیت حذف سند ---
        int s7Id = 0;
        try
        {
            // Scenario 7 pays a 500,000 instalment in full, deletes the receipt, and checks that
            // the instalment returns to its unpaid state.
            var (sId, _, insts) = await CreateFinancialTestStudentAsync(
                "حذف سند", "570007",
                [500000m],
                activeYear, activeGrade, activeClass, activeSection);
            s7Id = sId;

            var receipt = await _receiptService.CreateAsync(new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: sId,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "سند برای حذف",
                NoPaper: "تست حذف سند دریافت و بازگردانی بدهی",
                Allocations: [new ReceiptAllocationRequest(insts[0], 500000m)],
                Amount: null
            ), userId: 1);

            decimal inst1RemAfterPay = await GetInstallmentRemainingAmountAsync(insts[0]);

            // Deletion uses the receipt ID returned by CreateAsync; the Action string of the
            // result is checked below.
            var deleteResult = await _receiptService.DeleteAsync(receipt.Header.ShID, userId: 1);

            decimal inst1RemAfterDelete = await GetInstallmentRemainingAmountAsync(insts[0]);
            decimal inst1PaidAfterDelete = await GetInstallmentPaidAmountAsync(insts[0]);

            // Passing needs remaining 0 after payment, an Action of exactly "restored", and then
            // remaining 500,000 and paid 0 after deletion.
            bool passed = inst1RemAfterPay == 0m &&
                          deleteResult.Action == "restored" &&
                          inst1RemAfterDelete == 500000m &&
                          inst1PaidAfterDelete == 0m;

            results.Add(new TestResultItem(
                "سناریو ۷: حذف سند دریافت نقدی و بازگشت بدهی به حالت اولیه",
                passed,
                passed ? null : $"انتظار: مانده پس از پرداخت ۰، مانده قسط پس از حذف ۵۰۰هزار، پرداخت شده ۰، دریافت: مانده پس از پرداخت={inst1RemAfterPay}، مانده قسط={inst1RemAfterDelete}، پرداخت شده={inst1PaidAfterDelete}"
            ));
        }
        catch (Exception ex)
        {
            results.Add(new TestResultItem("سناریو ۷: حذف سند دریافت نقدی و بازگشت بدهی به حالت اولیه", false, ex.Message));
        }
        finally
        {
            if (s7Id > 0) await CleanupTestStudentAsync(s7Id);
        }

        // --- سناریو ۸: تقسیط مجدد مانده قرارداد ---
        int s8Id = 0;
        try
        {
            // Scenario 8 keeps the contract ID and discards the original instalment IDs, because
            // the instalment set is read again after rescheduling.
            var (sId, contractId, _) = await CreateFinancialTestStudentAsync(
                "لغو قرارداد", "570008",
                [650000m, 750000m, 800000m, 800000m],
                activeYear, activeGrade, activeClass, activeSection);
            s8Id = sId;

            // Auto-allocating 1,000,000 over the 3,000,000 schedule leaves 0 + 400,000 + 800,000 +
            // 800,000 = 2,000,000 outstanding, which is the amount the reschedule must report.
            var receipt = await _receiptService.CreateAsync(new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: sId,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "پرداخت قبل از لغو",
                NoPaper: "تست لغو قرارداد و حفظ سند مالی سابق",
                Allocations: [],
                Amount: 1000000m,
                AutoAllocate: true
            ), userId: 1);

            // Four new instalments of 500,000 each, due 7, 14, 21 and 28 days from today, add up
            // to exactly the 2,000,000 outstanding.
            var newItems = new List<FeeContractActionsService.RescheduleInstallmentItem>
            {
                new FeeContractActionsService.RescheduleInstallmentItem(500000m, DateTime.Today.AddDays(7), "قسط جدید ۱"),
                new FeeContractActionsService.RescheduleInstallmentItem(500000m, DateTime.Today.AddDays(14), "قسط جدید ۲"),
                new FeeContractActionsService.RescheduleInstallmentItem(500000m, DateTime.Today.AddDays(21), "قسط جدید ۳"),
                new FeeContractActionsService.RescheduleInstallmentItem(500000m, DateTime.Today.AddDays(28), "قسط جدید ۴")
            };

            // The result is used for the rescheduled amount, the new instalment count and, in the
            // failure message, the contract ID.
            var rescheduleResult = await _feeActions.RescheduleRemainingAsync(contractId, newItems, "تست تقسیط مجدد مانده قرارداد", 1);

            // The student's instalment IDs are read again from storage after rescheduling, since
            // the set has changed.
            var insts = await GetInstallmentIdsAsync(s8Id);
            decimal studentBalance = await GetStudentHeaderBalanceAsync(s8Id);
            var voucherDetail = await _receiptService.GetByIdAsync(receipt.Header.ShID);
            // The earlier receipt must still show its two allocations after the contract is
            // rescheduled.
            bool allocationsKept = voucherDetail != null && voucherDetail.Allocations.Count == 2;

            // Passing needs a reported amount of 2,000,000 over 4 new instalments, a student
            // header balance of 2,000,000, six instalment rows in total, and the old allocations
            // kept.
            bool passed = rescheduleResult.RescheduledAmount == 2000000m &&
                          rescheduleResult.NewInstallmentsCount == 4 &&
                          studentBalance == 2000000m &&
                          insts.Count == 6 &&
                          allocationsKept;

            results.Add(new TestResultItem(
                "سناریو ۸: لغو قرارداد دانش‌آموز و حفظ سند دریافت نقدی مالی سابق",
                passed,
                passed ? null : $"قرارداد={rescheduleResult.ContractId}، مبلغ تقسیط مجدد={rescheduleResult.RescheduledAmount}، مانده بدهی دانش‌آموز={studentBalance}، تعداد اقساط={insts.Count}، تخصیص‌های سند سابق={allocationsKept}"
            ));
        }
        catch (Exception ex)
        {
            results.Add(new TestResultItem("سناریو ۸: لغو قرارداد دانش‌آموز و حفظ سند دریافت نقدی مالی سابق", false, ex.Message));
        }
        finally
        {
            if (s8Id > 0) await CleanupTestStudentAsync(s8Id);
        }

        // --- سناریو ۹: تاریخچه مالی سند اصلاح شده ---
        int s9Id = 0;
        try
        {
            // Scenario 9 uses two instalments, auto-allocates 1,000,000 to them, and then checks
            // the stored voucher allocation by allocation.
            var (sId, _, insts) = await CreateFinancialTestStudentAsync(
                "تاریخچه مالی", "570009",
                [650000m, 750000m],
                activeYear, activeGrade, activeClass, activeSection);
            s9Id = sId;

            var receipt = await _receiptService.CreateAsync(new CreateReceiptRequest(
                ReceiptDate: DateTime.Today,
                StudentID: sId,
                CashBoxAccountID: cashAcc,
                CenterID: null,
                CurrencyID: baseCurr,
                ExchangeRate: 1.0m,
                Notes: "پرداخت برای بررسی تاریخچه مالی",
                NoPaper: "تست نمایش کامل تخصیص‌های سند مبدا",
                Allocations: [],
                Amount: 1000000m,
                AutoAllocate: true
            ), userId: 1);

            var voucherDetail = await _receiptService.GetByIdAsync(receipt.Header.ShID);

            // Beyond the count, one allocation must be 650,000 on the first instalment and another
            // 350,000 on the second, the same split traced in scenario 2.
            bool passed = voucherDetail != null &&
                          voucherDetail.Allocations.Count == 2 &&
                          voucherDetail.Allocations.Any(a => a.InstallmentID == insts[0] && a.AllocatedAmount == 650000m) &&
                          voucherDetail.Allocations.Any(a => a.InstallmentID == insts[1] && a.AllocatedAmount == 350000m);

            results.Add(new TestResultItem(
                "سناریو ۹: بررسی تاریخچه مالی و تخصیص‌های سند مبدا",
                passed,
                passed ? null : "اطمینان از اینکه تخصیص هر دو قسط در تاریخچه سند مبدا ثبت شده است."
            ));
        }
        catch (Exception ex)
        {
            results.Add(new TestResultItem("سناریو ۹: بررسی تاریخچه مالی و تخصیص‌های سند مبدا", false, ex.Message));
        }
        finally
        {
            if (s9Id > 0) await CleanupTestStudentAsync(s9Id);
        }

        // --- سناریو ۱۰: بررسی سالم‌سازی داده‌ها (Data Integrity) ---
        try
        {
            // Scenario 10 runs the integrity checks with the argument true and creates no data, so
            // it needs no cleanup block.
            var integrityReport = await _integrity.RunAsync(true);
            // Only the five checks this scenario cares about are kept, matched by exact code
            // string; a renamed code drops out of the list and fails the count check.
            var checks = integrityReport.Checks
                .Where(c => c.Code == "orphan_installments" ||
                            c.Code == "preserved_due_dates" ||
                            c.Code == "missing_active_carry_over" ||
                            c.Code == "duplicate_active_carry_over" ||
                            c.Code == "student_header_mismatch")
                .ToList();

            // All five codes must appear in the report.
            bool passedAll = checks.Count == 5;
            // Only failed checks with Severity "error" fail the scenario; failed checks of any
            // other severity are tolerated.
            bool hasErrorCheck = checks.Any(c => !c.Passed && c.Severity == "error");
            bool overallPassed = passedAll && !hasErrorCheck;

            results.Add(new TestResultItem(
                "سناریو ۱۰: بررسی سالم‌سازی داده‌های مالی",
                overallPassed,
                overallPassed ? null : $"چک یافت شده: {checks.Count}، وضعیت خطاها: {hasErrorCheck}"
            ));
        }
        catch (Exception ex)
        {
            results.Add(new TestResultItem("سناریو ۱۰: بررسی سالم‌سازی داده‌های مالی", false, ex.Message));
        }

        // Results come back in execution order, with scenario failures reported as data rather
        // than thrown.
        return results;
    }
}
