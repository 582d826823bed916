/*
 * Builds bank-transfer data from an approved payroll run. BuildAsync reads the run header and
 * refuses any run that is not approved, then reads each run item's stored staff, bank and net-pay
 * snapshot in staff-code order. An item with a valid IBAN or a non-blank account number becomes a
 * BankTransferRow tagged by DetectPaymentChannel; any other item becomes a BankTransferMissing
 * entry with a reason. The returned BankTransferExport carries a separate total for each list.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Payroll;

/// <summary>
/// PaymentChannel defaults to an empty string, but BuildAsync always fills it from
/// DetectPaymentChannel.
/// </summary>
public sealed record BankTransferRow(int StaffID, string StaffCode, string FullName, string? BankName,
    string? IBAN, string? AccountNo, decimal Amount, string PaymentChannel = "");

public sealed record BankTransferMissing(int StaffID, string StaffCode, string FullName, decimal Amount,
    string Reason);

public sealed record BankTransferExport(int RunID, string RunTitle, int Month, int Year,
    IReadOnlyList<BankTransferRow> Rows, decimal Total, IReadOnlyList<BankTransferMissing> Missing,
    decimal MissingTotal);

/// <summary>
/// Snapshot of an approved run's net pay grouped for bank transfer. Files export only from an
/// approved run (never re-read current bank data), so a file can always be traced to the exact
/// frozen run. Rows without a valid IBAN (or an account number as fallback) are reported as
/// missing and excluded, so the file never contains partial or corrupt payments.
/// </summary>
public static class PayrollBankExport
{
    /// <summary>
    /// Detect payment channel from bank name, account number, and IBAN.
    /// Returns one of the channel constants from PaymentChannel class.
    /// </summary>
    public static string DetectPaymentChannel(string? bankName, string? accountNo, string? iban)
    {
        var bank = (bankName ?? "").Trim();
        // Only ASCII digits of the account count, so spaces or dashes are ignored when the length
        // is checked below.
        var account = new string((accountNo ?? "").Where(char.IsAsciiDigit).ToArray());
        
        // MBank / Refah detection
        if (bank.Contains("رفاه", StringComparison.OrdinalIgnoreCase) || 
            bank.Contains("MBank", StringComparison.OrdinalIgnoreCase))
            return PaymentChannel.MBank;
        
        // Shaba detection
        if (bank.Contains("شبا", StringComparison.OrdinalIgnoreCase) || 
            bank.Contains("پاسارگاد", StringComparison.OrdinalIgnoreCase) || 
            bank.Contains("Bank Pasargad", StringComparison.OrdinalIgnoreCase))
            return PaymentChannel.Shaba;
        
        // Sepah detection
        if (bank.Contains("سپه", StringComparison.OrdinalIgnoreCase) || 
            bank.Contains("Sepah", StringComparison.OrdinalIgnoreCase))
            return PaymentChannel.Sepah;
        
        // Wallet detection
        if (bank.Contains("ولت", StringComparison.OrdinalIgnoreCase) || 
            bank.Contains("Wallet", StringComparison.OrdinalIgnoreCase) ||
            bank.Contains("سامان", StringComparison.OrdinalIgnoreCase) ||
            bank.Contains("پاسارگاد دلتا", StringComparison.OrdinalIgnoreCase))
            return PaymentChannel.Wallet;
        
        // Card detection (16-digit card numbers starting with common prefixes)
        if (account.Length == 16)
        {
            // The bank-name keyword checks above run in order and the first match wins, so a
            // 16-digit number decides the channel only when no keyword matched; e.g.
            // "6037-9912-3456-7890" strips to 16 digits starting with '6' and gives Card.
            return account[0] switch
            {
                '4' => PaymentChannel.Sepah,
                '5' or '2' => PaymentChannel.Shaba,
                _ => PaymentChannel.Card
            };
        }
        
        // Default based on availability
        if (!string.IsNullOrEmpty(iban) && string.IsNullOrEmpty(accountNo))
            return PaymentChannel.Iban;
        // An IBAN yields Iban only when no account was given. A non-empty account that strips to
        // anything other than 16 digits, even zero digits, still yields Account.
        if (!string.IsNullOrEmpty(accountNo))
            return PaymentChannel.Account;
        
        return PaymentChannel.Unknown;
    }

    public static async Task<BankTransferExport> BuildAsync(DbConnection conn, int runId)
    {
        string title;
        int month;
        int year;
        string status;
        // The header reader is disposed at the end of this block, before the items query opens its
        // own reader, because many providers allow only one open reader per connection.
        await using (var h = conn.CreateCommand(
            "SELECT Title,AccountingMonth,AccountingYear,Status FROM tblPayrollRun WHERE RunID=@id"))
        {
            h.Parameters.AddWithValue("@id", runId);
            await using var r = await h.ExecuteReaderAsync();
            if (!await r.ReadAsync()) throw new KeyNotFoundException("اجرای حقوق یافت نشد.");
            title = r.GetString(0);
            // Convert.ToInt32 accepts whatever numeric type the provider returns for the month and
            // year columns.
            month = Convert.ToInt32(r.GetValue(1));
            year = Convert.ToInt32(r.GetValue(2));
            status = r.GetString(3);
        }
        // A run that does not exist has already thrown KeyNotFoundException above, so only
        // existing runs reach this status check.
        if (status != PayrollRunStatus.Approved)
            throw new InvalidOperationException("فایل بانکی فقط از اجرای تـأییدشدهٔ حقوق قابل تهیه است.");

        var rows = new List<BankTransferRow>();
        var missing = new List<BankTransferMissing>();
        await using var e = conn.CreateCommand(
            @"SELECT i.StaffID,i.StaffCodeSnapshot,i.FullNameSnapshot,i.BankNameSnapshot,
                     i.IBANSnapshot,i.AccountNoSnapshot,i.NetPayable
              FROM tblPayrollRunItem i WHERE i.RunID=@id ORDER BY i.StaffCodeSnapshot");
        e.Parameters.AddWithValue("@id", runId);
        await using var d = await e.ExecuteReaderAsync();
        while (await d.ReadAsync())
        {
            int staffId = d.GetInt32(0);
            string code = d.GetString(1);
            string name = d.GetString(2);
            string? bank = d.IsDBNull(3) ? null : d.GetString(3);
            // The IBAN is normalized before validation, and a null result from Iban.Validate is
            // what marks it valid. An invalid IBAN is dropped, but the row still exports if an
            // account number exists.
            string? iban = Iban.Normalize(d.IsDBNull(4) ? null : d.GetString(4));
            string? account = d.IsDBNull(5) ? null : d.GetString(5).Trim();
            decimal amount = d.GetDecimal(6);
            
            bool validIban = iban != null && Iban.Validate(iban) == null;
            string? okIban = validIban ? iban : null;
            string? okAccount = string.IsNullOrEmpty(account) ? null : account;
            
            // Example: an invalid IBAN with account " 12345 " gives a row with account "12345" and
            // no IBAN; an invalid IBAN with a blank account gives the invalid-IBAN reason; no IBAN
            // and no account gives the no-account reason.
            if (validIban || okAccount != null)
            {
                string channel = DetectPaymentChannel(bank, okAccount, okIban);
                rows.Add(new BankTransferRow(staffId, code, name, bank, okIban, okAccount, amount, channel));
            }
            else
                missing.Add(new BankTransferMissing(staffId, code, name, amount,
                    iban != null ? "شماره شبا نامعتبر" : "شمارهٔ حساب یا شبا ندارد"));
        }
        // Totals are summed from the lists, so an empty list gives 0.
        return new BankTransferExport(runId, title, month, year, rows, rows.Sum(x => x.Amount),
            missing, missing.Sum(x => x.Amount));
    }
}
