/*
 * Serves cash-type accounts to the client. One endpoint returns the raw catalog list. The other
 * labels each account by its code prefix and adds the user's cash-account settings from the
 * sales-invoice accounting context, so the client knows which account to preselect and whether it
 * may be changed.
 */
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/cashboxes")]
public sealed class CashBoxesController : ControllerBase
{
    private readonly MelroliaConnectionFactory _db;
    private readonly PermissionService _permissions;
    private readonly AccountingDefaultsService _accountingDefaults;

    public CashBoxesController(MelroliaConnectionFactory db, PermissionService permissions, AccountingDefaultsService accountingDefaults)
    {
        _db = db;
        _permissions = permissions;
        _accountingDefaults = accountingDefaults;
    }

    [HttpGet("accounts")]
    public async Task<IActionResult> GetCashAccounts()
    {
        _permissions.EnsureAuthenticated(HttpContext);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var accounts = await CashAccountCatalog.ListAsync(conn, null);
        return Ok(accounts);
    }

    [HttpGet]
    public async Task<IActionResult> GetCashBoxes()
    {
        _permissions.EnsureAuthenticated(HttpContext);
        var userId = _permissions.GetUserId(HttpContext);

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        // The connection is opened before the catalog query and is disposed when the action ends,
        // because it is declared with await using.
        var allAccounts = await CashAccountCatalog.ListAsync(conn, null);
        var boxes = allAccounts.Select(a =>
        {
            // The group label comes from the code prefix: a code starting 1104 gets the first
            // label, 1103 the second and 1101 the third, while any other prefix, such as 1102,
            // gets an empty string.
            var grp = a.AccountCode.StartsWith("1104") ? "صندوق"
                : a.AccountCode.StartsWith("1103") ? "تنخواه"
                : a.AccountCode.StartsWith("1101") ? "نقد" : "";
            return (object)new { id = a.AccountID, code = a.AccountCode, name = a.AccountName, group = grp };
        }).ToList();

        var ctx = await _accountingDefaults.GetContextAsync(userId, AccountingDocKind.SalesInvoice);
        // defaultCashAccountId is filled only when the context reports the account came from the
        // default source. cashAccountLocked is true only when an account is set and the user may
        // not change it.
        return Ok(new
        {
            boxes,
            defaultCashAccountId = ctx.CashSource == "default" ? ctx.CashAccountID : null,
            cashAccountId = ctx.CashAccountID,
            cashAccountLocked = ctx.CashAccountID.HasValue && !ctx.CanChangeCashAccount,
            canChangeCashAccount = ctx.CanChangeCashAccount
        });
    }
}
