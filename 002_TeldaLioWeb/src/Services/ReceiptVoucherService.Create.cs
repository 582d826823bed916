/*
 * Records a student payment as a receipt voucher inside the caller's connection and transaction,
 * or rewrites the header of an existing voucher when one is passed. CreateAsync validates credit,
 * invoice and installment allocations, then splits the money into installment, invoice,
 * scholarship and other-income parts. It then writes the voucher lines and a balanced journal
 * entry, stores each allocation and finally consumes the student's credit. Every statement uses
 * the same transaction, and any validation failure throws before anything is written.
 */
using System.Linq;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;

namespace TeldaLio.Web.Services;

/// <summary>Receipt voucher creation: payment from a student, with optional automatic allocation.</summary>
public sealed partial class ReceiptVoucherService
{
    /// <summary>
    /// Returns the voucher id, either new or the one passed in existing. Amounts are compared with
    /// a 0.005 tolerance throughout so that sub-cent rounding noise neither fails a check nor
    /// creates a posting.
    /// </summary>
    public async Task<int> CreateAsync(
        System.Data.Common.DbConnection conn,
        System.Data.Common.DbTransaction tx,
        CreateReceiptRequest req,
        int userId,
        int? parentBatchId = null,
        (int VoucherId, string NoPaper)? existing = null)
    {
        // The cost center falls back in order: the request's value, then the student's own center,
        // then the default resolved for the user.
        req = req with { CenterID = req.CenterID
                         ?? await GetStudentCostCenterAsync(conn, tx, req.StudentID)
                         ?? await DefaultCostCenterResolver.ResolveAsync(conn, tx, null, userId) };

        var baseCurDec = await BaseCurrency.DecimalsAsync(conn, tx);
        // A receipt date outside any fiscal year aborts before anything is written.
        var fyId = await GetFiscalYearIdAsync(conn, tx, req.ReceiptDate)
            ?? throw new InvalidOperationException($"{daa.hnb.CFb()}{req.ReceiptDate:yyyy-MM-dd}{daa.hnb.iF()}");

        var studentAccountId = await GetStudentAccountIdAsync(conn, tx, req.StudentID)
            ?? throw new InvalidOperationException($"{daa.hnb.CFC()}");

        var baseCurrency = await GetBaseCurrencyIdAsync(conn, tx);
        var isBase = req.CurrencyID == baseCurrency;
        // A base-currency receipt forces a rate of 1, whatever the request carries.
        var exRate = isBase ? 1m : req.ExchangeRate;

        var openCredit = await OpenCreditAsync(conn, tx, req.StudentID);
        if (req.UseCredit <0)
            throw new InvalidOperationException($"{daa.hnb.CFc()}");
        // The requested credit may exceed the open credit by at most 0.005, so 100.004 against 100
        // passes while 100.01 throws.
        if (req.UseCredit > openCredit + 0.005m)
            throw new InvalidOperationException($"{daa.hnb.CFD()}{BaseCurrency.Format(openCredit,baseCurDec)}{daa.hnb.CFd()}{BaseCurrency.Format(req.UseCredit,baseCurDec)}{daa.hnb.iF()}");

        var invoiceAllocations = req.InvoiceAllocations ?? Array.Empty<ReceiptInvoiceAllocationRequest>();
        var selectedInvoiceAmount = invoiceAllocations
            .Sum(a => a.Amount);
        // Invoice allocations are validated only when their total is positive.
        if (selectedInvoiceAmount > 0)
            await ValidateInvoiceAllocationsAsync(conn, tx, req.StudentID, invoiceAllocations);

        // A null allocation list is made empty, so the count and sum checks below never see null.
        req = req with { Allocations = req.Allocations ?? [] };
        if (req.AutoAllocate)
        {
            // Example of auto-allocation: an Amount of 400 with UseCredit of 100 gives 500. With
            // 150 already selected for invoices, 350 is planned against installments.
            var totalRecv = (req.Amount ?? 0m) + req.UseCredit;
            if (totalRecv <=0)
                throw new InvalidOperationException(daa.hnb.Wp());
            var remainingTotal = totalRecv - selectedInvoiceAmount;
            if (remainingTotal < -0.005m)
                throw new InvalidOperationException($"{daa.hnb.CFE()}{BaseCurrency.Format(totalRecv,baseCurDec)}{daa.hnb.CFe()}{BaseCurrency.Format(selectedInvoiceAmount,baseCurDec)}{daa.hnb.ic()}");

            List<ReceiptAllocationRequest> computedAllocs;
            // A remainder of half a cent or less plans nothing, which avoids allocating rounding
            // leftovers.
            if (remainingTotal >0.005m)
                computedAllocs = await PlanAllocationsAsync(conn, tx, req.StudentID, remainingTotal, true);
            else
                computedAllocs = new List<ReceiptAllocationRequest>();

            var allocs = computedAllocs;
            // With auto-allocation, the receipt must end up covering at least one installment or
            // one invoice.
            if (allocs.Count ==0 && selectedInvoiceAmount <=0)
                throw new InvalidOperationException($"{daa.hnb.CFF()}");
            req = req with { Allocations = allocs };
        }
        else if (req.Allocations.Count ==0 && selectedInvoiceAmount <=0)
        {
            throw new InvalidOperationException($"{daa.hnb.Wn()}");
        }

        var allocInst = req.Allocations.Sum(a => a.Amount);
        // When Amount is null, the cash is derived from what is allocated minus credit, floored at
        // 0. For example, installments of 300 plus invoices of 100 minus credit of 50 gives 350.
        var appliedCash = req.Amount ?? Math.Max(0m, allocInst + selectedInvoiceAmount - req.UseCredit);
        if (appliedCash <0)
            throw new InvalidOperationException($"{daa.hnb.CFf()}");

        // Other income is whatever the cash plus credit leaves after allocations. For example,
        // cash of 500, no credit, installments of 300 and invoices of 100 gives 100.
        var otherIncome = Math.Round(appliedCash + req.UseCredit - allocInst - selectedInvoiceAmount,2);
        if (otherIncome < -0.005m)
            throw new InvalidOperationException($"{daa.hnb.CFE()}{BaseCurrency.Format(appliedCash,baseCurDec)}{daa.hnb.CFG()}{BaseCurrency.Format(req.UseCredit,baseCurDec)}{daa.hnb.CFg()}{BaseCurrency.Format(allocInst + selectedInvoiceAmount,baseCurDec)}{daa.hnb.ic()}");
        // Other income may not exceed the cash itself, which is how the code keeps credit from
        // becoming other income.
        if (otherIncome > appliedCash +0.005m)
            throw new InvalidOperationException($"{daa.hnb.CFH()}");
        // Positive values under half a cent are dropped, so no other-income record is written for
        // them.
        if (otherIncome <0.005m)
            otherIncome =0;

        await ValidateAllocationsAsync(conn, tx, req.StudentID, req.Allocations);
        await EnsureCurrencyUnitsAsync(conn, tx, req.Allocations, appliedCash, req.AutoAllocate);

        // Load paid_cash for cash basis income correction
        var instIdsForCheck = string.Join(daa.hnb.EB(), req.Allocations.Select(a => a.InstallmentID));
        if (!string.IsNullOrEmpty(instIdsForCheck))
        {
            await using (var cmdCheck = conn.CreateCommand(daa.hnb.CFh() + instIdsForCheck + daa.hnb.fb(), tx))
            {
                await using var r = await cmdCheck.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // The first row whose flag column equals 1 stops the receipt. The reader is
                    // closed before the throw so the transaction's connection is not left with an
                    // open reader.
                    if (DbRows.Int(r, $"{daa.hnb.hu()}") == 1)
                    {
                        var installmentText = DbRows.Text(r, $"{daa.hnb.SW()}");
                        await r.CloseAsync();
                        throw new InvalidOperationException(daa.hnb.CAk() + installmentText + daa.hnb.CFI());
                    }
                }
                await r.CloseAsync();
            }
        }

        // Collects the installment ids that the following query returns. Allocations to these ids
        // are totalled separately as the scholarship amount.
        var cashBasisInst = new HashSet<int>();
        if (!string.IsNullOrEmpty(instIdsForCheck))
        {
            await using (var cmdCash = conn.CreateCommand($"{daa.hnb.CFi()}{instIdsForCheck}{daa.hnb.CFJ()}", tx))
            {
                await using var r = await cmdCash.ExecuteReaderAsync();
                while (await r.ReadAsync())
                    cashBasisInst.Add(r.GetInt32(0));
            }
        }

        var scholarshipAmount = req.Allocations.Where(a => cashBasisInst.Contains(a.InstallmentID)).Sum(a => a.Amount);
        var cashAmount = allocInst - scholarshipAmount;
        // Apart from the rounding and clamping of otherIncome, this equals appliedCash minus
        // scholarshipAmount. For example, with cash of 350 and scholarship of 100 it is 250, and
        // it goes negative when the scholarship portion exceeds the cash.
        var creditTransfer = cashAmount + otherIncome - req.UseCredit + selectedInvoiceAmount;
        // The rule account is looked up, and required, only when some allocation falls on those
        // installments.
        var studentIncomeAccount = scholarshipAmount > 0
            ? await FeeContractAccrualService.GetRuleAccountIDAsync(conn, tx, daa.hnb.awh(), daa.hnb.bYK())
                ?? throw new InvalidOperationException(daa.hnb.CFj())
            : (int?)null;
        // Whenever the fallback line below is used, both the transfer and the scholarship are
        // zero. studentIncomeAccount is then null, so this resolves to the student account.
        var incomeAccountId = creditTransfer == 0 && studentIncomeAccount.HasValue ? studentIncomeAccount.Value : studentAccountId;

        // The query is bound to the cash box, the student account and the income account (or the
        // student account again). Each returned row is checked, and an inactive or blocked account
        // throws before any voucher is written.
        await using var hdrCmd = conn.CreateCommand($"{daa.hnb.CFK()}", tx);
        hdrCmd.Parameters.AddWithValue($"{daa.hnb.CFk()}", req.CashBoxAccountID);
        hdrCmd.Parameters.AddWithValue($"{daa.hnb.CFL()}", studentAccountId);
        hdrCmd.Parameters.AddWithValue($"{daa.hnb.ru()}", studentIncomeAccount ?? studentAccountId);

        int voucherId;
        string noPaper;
        await using (var r = await hdrCmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                var accountId = DbRows.Int(r, $"{daa.hnb.EU()}");
                var active = DbRows.Int(r, $"{daa.hnb.Fr()}") == 1;
                var blocked = DbRows.Int(r, $"{daa.hnb.BYj()}");
                if (!active)
                {
                    await r.CloseAsync();
                    throw new InvalidOperationException($"{daa.hnb.CFl()}{accountId}{daa.hnb.CFM()}");
                }
                if (blocked ==1)
                {
                    await r.CloseAsync();
                    throw new InvalidOperationException($"{daa.hnb.CFl()}{accountId}{daa.hnb.CFm()}");
                }
            }
        }

        var amount = appliedCash;
        // Converts the cash amount by dividing by the rate, kept to 6 decimals. It is used as the
        // foreign-currency figure of the cash debit.
        var baseCash = isBase ? amount : Math.Round(amount / exRate, 6);
        // An existing voucher keeps its id and number, and only its header fields are rewritten. A
        // blank NoPaper in the request clears the stored paper number.
        if (existing.HasValue)
        {
            var ex = existing.Value;
            voucherId = ex.VoucherId;
            noPaper = ex.NoPaper;
            await using var updCmd = conn.CreateCommand($"{daa.hnb.CFN()}", tx);
            updCmd.Parameters.AddWithValue($"{daa.hnb.BxT()}", voucherId);
            updCmd.Parameters.AddWithValue($"{daa.hnb.fV()}", req.ReceiptDate.Date);
            updCmd.Parameters.AddWithValue($"{daa.hnb.Ih()}", req.CurrencyID);
            updCmd.Parameters.AddWithValue($"{daa.hnb.fW()}", exRate);
            updCmd.Parameters.AddWithValue($"{daa.hnb.BxX()}", baseCurrency);
            updCmd.Parameters.AddWithValue($"{daa.hnb.XU()}", req.CashBoxAccountID);
            updCmd.Parameters.AddWithValue($"{daa.hnb.Bxx()}", (object?)req.CenterID ?? DBNull.Value);
            updCmd.Parameters.AddWithValue($"{daa.hnb.en()}", req.Notes ?? (object)DBNull.Value);
            updCmd.Parameters.AddWithValue($"{daa.hnb.ByF()}", (object?)(!string.IsNullOrWhiteSpace(req.NoPaper) ? req.NoPaper.Trim() : null) ?? DBNull.Value);
            updCmd.Parameters.AddWithValue($"{daa.hnb.BxY()}", fyId);
            updCmd.Parameters.AddWithValue($"{daa.hnb.wE()}", daa.hnb.LN());
            await updCmd.ExecuteNonQueryAsync();
        }
        else
        {
            var seq = await AppSequence.NextLongAsync(conn, tx, daa.hnb.Byd());
            noPaper = await AppSequence.NextMonthlyCodeAsync(conn, tx, daa.hnb.CFn(), req.ReceiptDate);
            // A user-supplied paper number wins. Otherwise one is built from the receipt year and
            // the sequence value formatted by a fixed pattern.
            var paperNo = !string.IsNullOrWhiteSpace(req.NoPaper)
                ? req.NoPaper.Trim()
                : $"{daa.hnb.CFO()}{req.ReceiptDate.Year}{daa.hnb.De()}{seq.ToString(daa.hnb.ByE())}";

            await using var vCmd = conn.CreateCommand($"{daa.hnb.CFo()}", tx);
            vCmd.Parameters.AddWithValue($"{daa.hnb.hG()}", seq);
            vCmd.Parameters.AddWithValue($"{daa.hnb.fI()}", noPaper);
            vCmd.Parameters.AddWithValue($"{daa.hnb.fV()}", req.ReceiptDate.Date);
            vCmd.Parameters.AddWithValue($"{daa.hnb.dt()}",2);
            vCmd.Parameters.AddWithValue($"{daa.hnb.Ih()}", req.CurrencyID);
            vCmd.Parameters.AddWithValue($"{daa.hnb.fW()}", exRate);
            vCmd.Parameters.AddWithValue($"{daa.hnb.BxX()}", baseCurrency);
            vCmd.Parameters.AddWithValue($"{daa.hnb.wE()}", daa.hnb.LN());
            vCmd.Parameters.AddWithValue($"{daa.hnb.XU()}", req.CashBoxAccountID);
            vCmd.Parameters.AddWithValue($"{daa.hnb.Bxx()}", (object?)req.CenterID ?? DBNull.Value);
            vCmd.Parameters.AddWithValue($"{daa.hnb.en()}", req.Notes ?? (object)DBNull.Value);
            vCmd.Parameters.AddWithValue($"{daa.hnb.ByF()}", paperNo);
            vCmd.Parameters.AddWithValue($"{daa.hnb.dU()}", userId);
            vCmd.Parameters.AddWithValue($"{daa.hnb.BxY()}", fyId);
            vCmd.Parameters.AddWithValue($"{daa.hnb.CFP()}", (object?)parentBatchId ?? DBNull.Value);
            // The insert returns the new voucher id as a scalar value.
            var voucherIdObj = await vCmd.ExecuteScalarAsync();
            voucherId = Convert.ToInt32(voucherIdObj);
        }

        // Up to two lines are built: the student-account transfer and the scholarship amount. If
        // both are zero, one line carries the whole amount.
        var tx2Txs = new List<(int, decimal)>();
        if (creditTransfer !=0) tx2Txs.Add((studentAccountId, creditTransfer));
        if (scholarshipAmount >0) tx2Txs.Add((studentIncomeAccount!.Value, scholarshipAmount));
        if (tx2Txs.Count ==0) tx2Txs.Add((incomeAccountId, amount));

        foreach (var (lineAccId, lineAmt) in tx2Txs)
        {
            await using var vlCmd = conn.CreateCommand($"{daa.hnb.CFp()}", tx);
            vlCmd.Parameters.AddWithValue($"{daa.hnb.Byg()}", voucherId);
            // The first amount is the line amount divided by the rate, rounded to 6 decimals. The
            // second is the line amount as is.
            vlCmd.Parameters.AddWithValue($"{daa.hnb.ByH()}", isBase ? lineAmt : Math.Round(lineAmt / exRate, 6));
            vlCmd.Parameters.AddWithValue($"{daa.hnb.Byh()}", lineAmt);
            vlCmd.Parameters.AddWithValue($"{daa.hnb.Ih()}", req.CurrencyID);
            vlCmd.Parameters.AddWithValue($"{daa.hnb.BxX()}", baseCurrency);
            vlCmd.Parameters.AddWithValue($"{daa.hnb.fW()}", exRate);
            vlCmd.Parameters.AddWithValue($"{daa.hnb.IH()}", lineAccId);
            vlCmd.Parameters.AddWithValue($"{daa.hnb.en()}", req.Notes ?? (object)DBNull.Value);
            await vlCmd.ExecuteNonQueryAsync();
        }

        var jeLines = new List<JournalLinePosting>();
        // No cash debit is posted when the receipt is paid entirely from credit.
        if (amount > 0)
        {
            jeLines.Add(new JournalLinePosting
            {
                AccountID = req.CashBoxAccountID,
                DebitBC = amount,
                CreditBC = 0,
                DebitFC = isBase ? null : baseCash,
                CreditFC = null,
                Notes = req.Notes
            });
        }
        // Positive amounts become credits and negative ones debits. The credits net to
        // appliedCash, which balances the cash-box debit.
        foreach (var (lineAccId, lineAmt) in tx2Txs.Where(x => x.Item2 != 0))
        {
            jeLines.Add(new JournalLinePosting
            {
                AccountID = lineAccId,
                DebitBC = lineAmt >0 ? 0 : -lineAmt,
                CreditBC = lineAmt >0 ? lineAmt : 0,
                DebitFC = isBase ? null : lineAmt >0 ? null : Math.Round(Math.Abs(lineAmt) / exRate, 6),
                CreditFC = isBase ? null : lineAmt >0 ? Math.Round(Math.Abs(lineAmt) / exRate, 6) : null,
                Notes = req.Notes
            });
        }

        // A single line cannot balance, so when there is no cash debit no journal entry is created
        // at all.
        if (jeLines.Count >=2)
        {
            await posting.CreateJournalEntryAsync(
                conn, tx,
                voucherId,
                daa.hnb.LN(),
                daa.hnb.CFQ(),
                req.ReceiptDate.Date,
                req.CurrencyID,
                baseCurrency,
                exRate,
                req.CenterID,
                req.Notes,
                userId,
                fyId,
                jeLines,
                daa.hnb.dY());
        }

        // Installment allocations are stored in the base currency at rate 1. Each installment is
        // recalculated right after its own row is inserted, so the recalculation sees the new
        // payment.
        foreach (var a in req.Allocations)
        {
            await using var imCmd = conn.CreateCommand($"{daa.hnb.CFq()}", tx);
            imCmd.Parameters.AddWithValue($"{daa.hnb.bMR()}", voucherId);
            imCmd.Parameters.AddWithValue($"{daa.hnb.we()}", req.StudentID);
            imCmd.Parameters.AddWithValue($"{daa.hnb.bIZ()}", a.InstallmentID);
            imCmd.Parameters.AddWithValue($"{daa.hnb.rU()}", a.Amount);
            imCmd.Parameters.AddWithValue($"{daa.hnb.Ih()}", baseCurrency);
            imCmd.Parameters.AddWithValue($"{daa.hnb.fW()}",1m);
            imCmd.Parameters.AddWithValue($"{daa.hnb.dU()}", userId);
            await imCmd.ExecuteNonQueryAsync();
            await StudentInstallmentAccountingService.RecalculateAsync(conn, tx, a.InstallmentID, userId);
        }

        foreach (var ia in invoiceAllocations)
        {
            await using var idCmd = conn.CreateCommand($"{daa.hnb.CFR()}", tx);
            idCmd.Parameters.AddWithValue($"{daa.hnb.bMR()}", voucherId);
            idCmd.Parameters.AddWithValue($"{daa.hnb.we()}", req.StudentID);
            idCmd.Parameters.AddWithValue($"{daa.hnb.bSP()}", ia.InvoiceID);
            idCmd.Parameters.AddWithValue($"{daa.hnb.rU()}", ia.Amount);
            idCmd.Parameters.AddWithValue($"{daa.hnb.dU()}", userId);
            await idCmd.ExecuteNonQueryAsync();
        }

        // Only a positive remainder is recorded, and its note embeds the voucher number.
        if (otherIncome >0)
        {
            await using var cmtCmd = conn.CreateCommand($"{daa.hnb.CFr()}", tx);
            cmtCmd.Parameters.AddWithValue($"{daa.hnb.we()}", req.StudentID);
            cmtCmd.Parameters.AddWithValue($"{daa.hnb.bMR()}", voucherId);
            cmtCmd.Parameters.AddWithValue($"{daa.hnb.rU()}", otherIncome);
            cmtCmd.Parameters.AddWithValue($"{daa.hnb.en()}", $"{daa.hnb.CFS()}{noPaper}{daa.hnb.CFs()}");
            cmtCmd.Parameters.AddWithValue($"{daa.hnb.dU()}", userId);
            await cmtCmd.ExecuteNonQueryAsync();
        }

        // Credit is consumed last, once the voucher id it must reference exists.
        if (req.UseCredit >0)
            await ConsumeCreditAsync(conn, tx, req.StudentID, voucherId, req.UseCredit);

        return voucherId;
    }

}
