using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;

namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class AccountingTests(AppFixture app)
{
    private static readonly string Tag = Guid.NewGuid().ToString("N")[..6];

    internal static async Task<JsonElement> JsonAsync(HttpResponseMessage r)
    {
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement;
    }

    private static async Task<(int Id, string Code)> AccountAsync(HttpClient c, string name, int? parent, string type, int dm, bool main)
    {
        var a = await JsonAsync(await c.PostAsJsonAsync("/api/accounts", new
        {
            accountName = $"{name} {Tag}", parentAccountID = parent, accountType = type, dmType = dm, isMainAccount = main,
        }));
        return (a.GetProperty("accountID").GetInt32(), a.GetProperty("accountCode").GetString()!);
    }

    private static int? _cashGroup;

    /// <summary>The cash and banks group, code 11 (vouchers take cash boxes whose code starts so).</summary>
    private static async Task<int> CashGroupAsync(HttpClient c)
    {
        if (_cashGroup is int known) return known;
        var assets = (await JsonAsync(await c.GetAsync("/api/accounts?type=A"))).EnumerateArray().ToList();
        int? Find(string code) => assets.Where(a => a.GetProperty("accountCode").GetString() == code)
            .Select(a => (int?)a.GetProperty("accountID").GetInt32()).FirstOrDefault();
        var group = Find("11") ?? (await AccountAsync(c, "Cash and banks", Find("1") ?? (await AccountAsync(c, "Assets", null, "A", 0, true)).Id, "A", 0, true)).Id;
        return (_cashGroup = group).Value;
    }

    /// <summary>A small chart of this test's own: cash box, revenue, expense and equity leaves.</summary>
    private async Task<(HttpClient C, int Cash, int Revenue, int Expense, int Equity, int Center)> ChartAsync()
    {
        var c = await app.AdminAsync();
        var cash = await AccountAsync(c, "صندوق", await CashGroupAsync(c), "A", 0, false);
        var revenue = await AccountAsync(c, "Fees", (await AccountAsync(c, "Revenue", null, "M", 1, true)).Id, "M", 1, false);
        var expense = await AccountAsync(c, "Salaries", (await AccountAsync(c, "Expenses", null, "E", 0, true)).Id, "E", 0, false);
        var equity = await AccountAsync(c, "Capital", (await AccountAsync(c, "Equity", null, "Q", 1, true)).Id, "Q", 1, false);
        var center = await JsonAsync(await c.PostAsJsonAsync("/api/costcenters", new
        {
            centerCode = "CC" + Tag, centerName = "Head " + Tag, parentID = (int?)null, isActive = true, centerType = "Head", notes = "",
        }));
        return (c, cash.Id, revenue.Id, expense.Id, equity.Id, center.GetProperty("centerID").GetInt32());
    }

    private static object Entry(string status, string date, params (int Account, decimal Debit, decimal Credit)[] lines) => new
    {
        entryDate = date, entryType = 2, status, notes = "test " + Tag, currencyID = 1, baseCurrencyID = 1, exchangeRate = 1,
        lines = lines.Select(l => new { accountID = l.Account, debitBC = l.Debit, creditBC = l.Credit, debitFC = 0, creditFC = 0, notes = "", noPaper = "" }),
    };

    [Fact]
    public async Task Chart_of_accounts_numbers_children_under_their_parent_and_only_disables_an_account_in_use()
    {
        var c = await app.AdminAsync();
        var root = await AccountAsync(c, "Root", null, "A", 0, true);
        var child = await AccountAsync(c, "Child", root.Id, "A", 0, false);
        Assert.StartsWith(root.Code, child.Code);
        Assert.Equal(root.Code.Length + 1, child.Code.Length);
        var list = await JsonAsync(await c.GetAsync($"/api/accounts?q={Tag}"));
        Assert.Contains(list.EnumerateArray(), a => a.GetProperty("accountID").GetInt32() == child.Id);
        Assert.Equal(1, list.EnumerateArray().Single(a => a.GetProperty("accountID").GetInt32() == root.Id).GetProperty("childCount").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PutAsJsonAsync($"/api/accounts/{root.Id}", new
        {
            accountName = "Root " + Tag, accountType = "A", dmType = 0, isMainAccount = false,
        })).StatusCode);
        var edited = await JsonAsync(await c.PutAsJsonAsync($"/api/accounts/{child.Id}", new
        {
            accountName = "Renamed " + Tag, parentAccountID = root.Id, accountType = "A", dmType = 0, isMainAccount = false, phone = "0770",
        }));
        Assert.Equal(child.Code, edited.GetProperty("accountCode").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/accounts", new { accountName = "", accountType = "A", dmType = 0 })).StatusCode);
        var disabled = await JsonAsync(await c.DeleteAsync($"/api/accounts/{root.Id}"));
        Assert.Equal("account_disabled", disabled.GetProperty("action").GetString());
        Assert.Equal("account_deleted", (await JsonAsync(await c.DeleteAsync($"/api/accounts/{child.Id}"))).GetProperty("action").GetString());
    }

    [Fact]
    public async Task Cost_centres_are_saved_listed_and_deleted_and_a_centre_without_code_is_refused()
    {
        var c = await app.AdminAsync();
        var created = await JsonAsync(await c.PostAsJsonAsync("/api/costcenters", new
        {
            centerCode = "B" + Tag, centerName = "Branch " + Tag, parentID = (int?)null, isActive = true, centerType = "Finance", notes = "",
        }));
        var id = created.GetProperty("centerID").GetInt32();
        Assert.Equal("Branch " + Tag, created.GetProperty("centerName").GetString());
        var list = await JsonAsync(await c.GetAsync($"/api/costcenters?q=B{Tag}"));
        Assert.Single(list.EnumerateArray());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/costcenters", new
        {
            centerCode = "", centerName = "x", isActive = true, centerType = "Head", notes = "",
        })).StatusCode);
        Assert.Equal("Deleted", (await JsonAsync(await c.DeleteAsync($"/api/costcenters/{id}"))).GetProperty("action").GetString());
    }

    [Fact]
    public async Task A_posted_journal_entry_reaches_the_ledger_and_trial_balance_and_its_reversal_cancels_it()
    {
        var (c, cash, _, _, equity, _) = await ChartAsync();
        var draft = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/journal-entries", Entry("Draft", "2026-03-01", (cash, 700000, 0), (equity, 0, 700000))));
        var id = draft.GetProperty("header").GetProperty("regHeadID").GetInt32();
        Assert.Equal(2, (await JsonAsync(await c.GetAsync($"/api/accounting/journal-entries/{id}"))).GetProperty("lines").GetArrayLength());
        // A draft is not in the ledger yet.
        Assert.Equal(0m, (await JsonAsync(await c.GetAsync($"/api/accounting/ledger?accountId={cash}"))).GetProperty("closingBalance").GetDecimal());
        await JsonAsync(await c.PostAsJsonAsync($"/api/accounting/journal-entries/{id}/change-status", new { newStatus = "Confirmed" }));

        var ledger = await JsonAsync(await c.GetAsync($"/api/accounting/ledger?accountId={cash}&from=2026-01-01&to=2026-12-31"));
        Assert.Equal(700000m, ledger.GetProperty("closingBalance").GetDecimal());
        Assert.Single(ledger.GetProperty("lines").EnumerateArray());
        var tb = await JsonAsync(await c.GetAsync("/api/accounting/trialbalance"));
        Assert.Equal(700000m, tb.EnumerateArray().Single(r => r.GetProperty("accountID").GetInt32() == equity).GetProperty("closingCredit").GetDecimal());
        var listed = await JsonAsync(await c.GetAsync($"/api/accounting/journal-entries?accountId={cash}"));
        Assert.Equal(1, listed.GetProperty("totalCount").GetInt32());

        await JsonAsync(await c.PostAsJsonAsync($"/api/accounting/journal-entries/{id}/reverse", new { reason = "void" }));
        Assert.Equal(0m, (await JsonAsync(await c.GetAsync($"/api/accounting/ledger?accountId={cash}"))).GetProperty("closingBalance").GetDecimal());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync($"/api/accounting/journal-entries/{id}/reverse", new { reason = "again" })).StatusCode);
    }

    [Fact]
    public async Task Journal_entries_refuse_an_unbalanced_entry_and_deleting_a_posted_one()
    {
        var (c, cash, _, _, equity, _) = await ChartAsync();
        var unbalanced = await c.PostAsJsonAsync("/api/accounting/journal-entries", Entry("Draft", "2026-03-02", (cash, 100, 0), (equity, 0, 90)));
        Assert.Equal(HttpStatusCode.BadRequest, unbalanced.StatusCode);
        var final = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/journal-entries", Entry("Final", "2026-03-02", (cash, 100, 0), (equity, 0, 100))));
        var id = final.GetProperty("header").GetProperty("regHeadID").GetInt32();
        // An account with postings takes no children and keeps its type.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/accounts", new
        {
            accountName = "Sub " + Tag, parentAccountID = cash, accountType = "A", dmType = 0, isMainAccount = false,
        })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PutAsJsonAsync($"/api/accounts/{equity}", new
        {
            accountName = "Capital " + Tag, accountType = "A", dmType = 0, isMainAccount = false,
        })).StatusCode);
        var lookup = (await JsonAsync(await c.GetAsync($"/api/accounting/journal-entries/accounts?q=Capital {Tag}"))).EnumerateArray()
            .Single(a => a.GetProperty("accountID").GetInt32() == equity);
        Assert.Equal(1, lookup.GetProperty("dmType").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.DeleteAsync($"/api/accounting/journal-entries/{id}")).StatusCode);
        var draft = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/journal-entries", Entry("Draft", "2026-03-02", (cash, 5, 0), (equity, 0, 5))));
        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/accounting/journal-entries/{draft.GetProperty("header").GetProperty("regHeadID").GetInt32()}")).StatusCode);
    }

    [Fact]
    public async Task Vouchers_post_receipts_and_payments_the_cash_box_cannot_cover_a_payment_and_review_cancels()
    {
        var (c, cash, revenue, expense, _, center) = await ChartAsync();
        object Voucher(int type, int account, decimal amount) => new
        {
            voucherDate = "2026-04-10", shType = type, cashBoxAccountID = cash, currencyID = 1, exchangeRate = 1, centerID = center,
            notes = "v " + Tag, lines = new[] { new { accountID = account, amount, notes = "x" } },
        };
        var boxes = await JsonAsync(await c.GetAsync("/api/cashboxes/accounts"));
        Assert.Contains(boxes.EnumerateArray(), b => b.GetProperty("accountID").GetInt32() == cash);
        var receipt = (await JsonAsync(await c.PostAsJsonAsync("/api/accounting/vouchers", Voucher(2, revenue, 1000000)))).GetProperty("header").GetProperty("shID").GetInt32();
        var me = (await JsonAsync(await c.GetAsync("/api/auth/check"))).GetProperty("userID").GetInt32();
        Assert.Contains((await JsonAsync(await c.GetAsync($"/api/accounting/vouchers?userId={me}&pageSize=100"))).GetProperty("items").EnumerateArray(),
            v => v.GetProperty("shID").GetInt32() == receipt);
        var payment = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/vouchers", Voucher(1, expense, 400000)));
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/accounting/vouchers", Voucher(1, expense, 900000))).StatusCode);
        var ledger = await JsonAsync(await c.GetAsync($"/api/accounting/ledger?accountId={cash}"));
        Assert.Equal(600000m, ledger.GetProperty("closingBalance").GetDecimal());
        Assert.All(ledger.GetProperty("lines").EnumerateArray(), l => Assert.Equal(ledger.GetProperty("currencyCode").GetString(), l.GetProperty("currencyCode").GetString()));

        var id = payment.GetProperty("header").GetProperty("shID").GetInt32();
        Assert.Equal($"صندوق {Tag}", (await JsonAsync(await c.GetAsync($"/api/accounting/vouchers/{id}"))).GetProperty("header").GetProperty("cashBoxName").GetString());
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync($"/api/accounting/voucher-review/{id}/review", new { notes = "ok" })).StatusCode);
        var reviewed = await JsonAsync(await c.GetAsync($"/api/accounting/voucher-review?cashBoxId={cash}"));
        Assert.Contains(reviewed.GetProperty("items").EnumerateArray(), v => v.GetProperty("shID").GetInt32() == id);
        var other = await JsonAsync(await c.PostAsJsonAsync("/api/costcenters", new
        {
            centerCode = "O" + Tag, centerName = "Other " + Tag, parentID = (int?)null, isActive = true, centerType = "Head", notes = "",
        }));
        var byCentre = await JsonAsync(await c.GetAsync($"/api/accounting/ledger?accountId={cash}&costCenterId={other.GetProperty("centerID").GetInt32()}"));
        Assert.Empty(byCentre.GetProperty("lines").EnumerateArray());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync($"/api/accounting/voucher-review/{id}/review", new { notes = "again" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync($"/api/accounting/voucher-review/{id}/cancel", new { reason = "wrong amount" })).StatusCode);
        Assert.Equal(1000000m, (await JsonAsync(await c.GetAsync($"/api/accounting/ledger?accountId={cash}"))).GetProperty("closingBalance").GetDecimal());

        // A voucher in another currency is stored as not in the base currency, and review still shows its currency.
        var usd = Convert.ToInt32(await InventorySeed.ScalarAsync(app, "INSERT INTO currency (CurrencyCode, CurrencyName, RateToBase) VALUES (@c, 'Test', 1300); SELECT LAST_INSERT_ID();", ("@c", "V" + Tag)));
        var foreign = (await JsonAsync(await c.PostAsJsonAsync("/api/accounting/vouchers", new { voucherDate = "2026-04-12", shType = 2, cashBoxAccountID = cash, currencyID = usd, exchangeRate = 1300, notes = "usd " + Tag, lines = new[] { new { accountID = revenue, amount = 10, notes = "x" } } }))).GetProperty("header").GetProperty("shID").GetInt32();
        Assert.Equal(0, Convert.ToInt32(await InventorySeed.ScalarAsync(app, "SELECT ISBASECURRENCY FROM shomarehhesabdari WHERE ShCode = @i", ("@i", foreign))));
        Assert.Equal("V" + Tag, (await JsonAsync(await c.GetAsync($"/api/accounting/voucher-review?cashBoxId={cash}"))).GetProperty("items").EnumerateArray().Single(v => v.GetProperty("shID").GetInt32() == foreign).GetProperty("currencyCode").GetString());
    }

    [Fact]
    public async Task Quick_entries_post_through_their_type_and_a_type_on_the_wrong_kind_is_refused()
    {
        var (c, cash, revenue, expense, _, center) = await ChartAsync();
        var type = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/quick/revenues/types", new { nameAr = "Fees " + Tag, accountID = revenue, sortOrder = 1, isActive = true }));
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/accounting/quick/revenues/types", new { nameAr = "Bad " + Tag, accountID = expense, sortOrder = 1, isActive = true })).StatusCode);
        var entry = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/quick/revenues/entries", new
        {
            typeID = type.GetProperty("typeId").GetInt32(), entryDate = "2026-05-11", amount = 250000, cashBoxAccountID = cash, centerID = center, description = "fee",
        }));
        var id = entry.GetProperty("headerId").GetInt32();
        Assert.Equal(HttpStatusCode.BadRequest, (await c.DeleteAsync($"/api/accounting/vouchers/{id}")).StatusCode);
        await JsonAsync(await c.GetAsync("/api/accounting/quick/revenues/setup"));
        Assert.Equal(250000m, (await JsonAsync(await c.GetAsync($"/api/accounting/ledger?accountId={revenue}"))).GetProperty("totalCredit").GetDecimal());
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync($"/api/accounting/quick/revenues/entries/{id}/cancel", new { reason = "duplicate" })).StatusCode);
        Assert.Equal(0m, (await JsonAsync(await c.GetAsync($"/api/accounting/ledger?accountId={revenue}"))).GetProperty("closingBalance").GetDecimal());
    }

    [Fact]
    public async Task Quick_accounts_and_partners_open_accounts_under_their_parents()
    {
        var c = await app.AdminAsync();
        var quick = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/quick", new { kind = "shobe", name = "Branch " + Tag }));
        Assert.StartsWith("2050000", quick.GetProperty("accountCode").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/accounting/quick", new { kind = "shobe", name = "x" })).StatusCode);
        var first = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/quick", new { kind = "tanzim", name = "Reg A " + Tag, address = "Street " + Tag }));
        var second = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/quick", new { kind = "tanzim", name = "Reg B " + Tag }));
        Assert.NotEqual(first.GetProperty("accountCode").GetString(), second.GetProperty("accountCode").GetString());
        var regulators = await JsonAsync(await c.GetAsync($"/api/accounting/quick/tanzim?search=Reg A {Tag}"));
        Assert.Equal("Street " + Tag, regulators.EnumerateArray().Single().GetProperty("address").GetString());
        // Each template filled in its first data row imports that row alone, not its hint or note rows.
        foreach (var (key, kind) in new[] { ("specimens", "shobe"), ("items", "items") })
        {
            using var book = new XLWorkbook(new MemoryStream(await c.GetByteArrayAsync($"/api/accounting/quick/template/{key}")));
            book.Worksheet(1).Cell(3, 1).Value = $"{key} {Tag}";
            using var xlsx = new MemoryStream();
            book.SaveAs(xlsx);
            var form = new MultipartFormDataContent { { new ByteArrayContent(xlsx.ToArray()), "file", key + ".xlsx" } };
            Assert.Equal(1, (await JsonAsync(await c.PostAsync($"/api/accounting/quick/import/{kind}", form))).GetProperty("imported").GetInt32());
        }
        var partner = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/partners", new { partnerName = "Partner " + Tag, sharePercent = 10, isActive = true }));
        var partners = await JsonAsync(await c.GetAsync("/api/accounting/partners"));
        var saved = partners.GetProperty("partners").EnumerateArray().Single(p => p.GetProperty("partnerID").GetInt32() == partner.GetProperty("partnerId").GetInt32());
        Assert.StartsWith("2328", saved.GetProperty("accountCode").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/accounting/partners", new { partnerName = "Over", sharePercent = 150, isActive = true })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/accounting/partners/{partner.GetProperty("partnerId").GetInt32()}")).StatusCode);
    }

    [Fact]
    public async Task Posting_rules_point_at_leaf_accounts_only()
    {
        var (c, cash, _, _, _, _) = await ChartAsync();
        object Rule(int account) => new
        {
            ruleKey = "TEST_" + Tag + account, moduleCode = "ACC", categoryName = "Test", ruleName = "Test rule", defaultAccountID = account,
            isRequired = false, isEnabled = true, sortOrder = 9,
        };
        var rule = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/posting-rules", Rule(cash)));
        Assert.Equal(cash, rule.GetProperty("defaultAccountID").GetInt32());
        var parent = await AccountAsync(c, "Group", null, "A", 0, true);
        await AccountAsync(c, "Leaf", parent.Id, "A", 0, false);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/accounting/posting-rules", Rule(parent.Id))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/accounting/posting-rules/{rule.GetProperty("ruleID").GetInt32()}")).StatusCode);
    }

    [Fact]
    public async Task Opening_balances_post_an_opening_entry_and_must_balance()
    {
        var (c, cash, _, _, equity, _) = await ChartAsync();
        var saved = await JsonAsync(await c.PostAsJsonAsync("/api/accounting/opening", new
        {
            openingDate = "2026-01-01", notes = "opening " + Tag,
            lines = new[] { new { accountID = cash, netAmount = 300000m }, new { accountID = equity, netAmount = -300000m } },
        }));
        var entryId = saved.GetProperty("journalEntryId").GetInt32();
        Assert.Equal(300000m, (await JsonAsync(await c.GetAsync($"/api/accounting/ledger?accountId={cash}"))).GetProperty("openingBalance").GetDecimal());
        Assert.Equal(300000m, (await JsonAsync(await c.GetAsync($"/api/accounting/ledger?accountId={cash}&from=2026-01-01&to=2026-12-31"))).GetProperty("openingBalance").GetDecimal());
        var tb = await JsonAsync(await c.GetAsync("/api/accounting/trialbalance?from=2026-01-01&to=2026-12-31"));
        Assert.Equal(300000m, tb.EnumerateArray().Single(r => r.GetProperty("accountID").GetInt32() == cash).GetProperty("openingDebit").GetDecimal());
        Assert.Equal("Posted", (await JsonAsync(await c.GetAsync($"/api/accounting/journal-entries/{entryId}"))).GetProperty("header").GetProperty("regHeadStatus").GetString());
        await JsonAsync(await c.GetAsync("/api/accounting/journal-entries"));
        var sheet = (await JsonAsync(await c.GetAsync("/api/accounting/opening/accounts"))).EnumerateArray().ToList();
        var box = sheet.Single(a => a.GetProperty("accountID").GetInt32() == cash);
        Assert.Equal((0, false), (box.GetProperty("dmType").GetInt32(), box.GetProperty("isHeader").GetBoolean()));
        Assert.True(box.GetProperty("accLevel").GetInt32() > 1);
        Assert.True(sheet.Single(a => a.GetProperty("accountID").GetInt32() == _cashGroup).GetProperty("isHeader").GetBoolean());
        // A year without its own opening entry takes the stored openings, also of an account with no other lines.
        var balance = await JsonAsync(await c.GetAsync("/api/accounting/financial-statements/balance-sheet?asOf=2027-03-31&comparative=false"));
        Assert.Equal(300000m, balance.GetProperty("liabilityEquitySections").EnumerateArray().SelectMany(s => s.GetProperty("lines").EnumerateArray())
            .Single(l => l.GetProperty("accountID").GetInt32() == equity).GetProperty("closingBalance").GetDecimal());
        var unbalanced = await c.PostAsJsonAsync("/api/accounting/opening", new
        {
            openingDate = "2026-01-01", lines = new[] { new { accountID = cash, netAmount = 500000m } },
        });
        Assert.Equal(HttpStatusCode.BadRequest, unbalanced.StatusCode);
        await JsonAsync(await c.PostAsJsonAsync("/api/accounting/opening", new
        {
            openingDate = "2026-01-01", lines = new[] { new { accountID = cash, netAmount = 0m }, new { accountID = equity, netAmount = 0m } },
        }));
    }

    [Fact]
    public async Task Statements_read_the_posted_journal()
    {
        var (c, cash, revenue, expense, _, _) = await ChartAsync();
        await JsonAsync(await c.PostAsJsonAsync("/api/accounting/journal-entries", Entry("Final", "2026-06-01", (cash, 90000, 0), (revenue, 0, 90000))));
        await JsonAsync(await c.PostAsJsonAsync("/api/accounting/journal-entries", Entry("Final", "2026-06-02", (expense, 30000, 0), (cash, 0, 30000))));
        const string period = "?from=2026-01-01&to=2026-12-31";
        var income = await JsonAsync(await c.GetAsync("/api/accounting/financial-statements/income-statement" + period));
        var line = income.GetProperty("revenueSections").EnumerateArray().SelectMany(s => s.GetProperty("lines").EnumerateArray())
            .Single(l => l.GetProperty("accountID").GetInt32() == revenue);
        Assert.Equal(90000m, line.GetProperty("closingBalance").GetDecimal());
        // An account in a level-1 category still reaches its root.
        await InventorySeed.ScalarAsync(app, "INSERT INTO tbl_mg_accmaincat (CatIDNm, ParentCatID, CatLevel, CatCode) VALUES ('Tuition', 4, 1, 41); "
            + "UPDATE accounts SET AccountCatID = LAST_INSERT_ID() WHERE AccountID = @a", ("@a", revenue));
        income = await JsonAsync(await c.GetAsync("/api/accounting/financial-statements/income-statement" + period));
        Assert.Contains(income.GetProperty("revenueSections").EnumerateArray().Where(s => s.GetProperty("catName").GetString() == "Tuition")
            .SelectMany(s => s.GetProperty("lines").EnumerateArray()), l => l.GetProperty("accountID").GetInt32() == revenue);
        var cashFlow = await JsonAsync(await c.GetAsync("/api/accounting/financial-statements/cash-flow" + period));
        var box = cashFlow.GetProperty("accounts").EnumerateArray().Single(a => a.GetProperty("accountID").GetInt32() == cash);
        Assert.Equal(60000m, box.GetProperty("closing").GetDecimal());
        var notes = await JsonAsync(await c.GetAsync("/api/accounting/financial-statements/notes" + period));
        Assert.Contains(notes.GetProperty("notes").EnumerateArray().SelectMany(n => n.GetProperty("rows").EnumerateArray()),
            r => r.GetProperty("name").GetString()!.EndsWith(Tag) && r.GetProperty("amount").GetDecimal() == 30000m);
        foreach (var statement in new[] { "balance-sheet", "profit-loss", "equity-changes", "cross-check" })
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync($"/api/accounting/financial-statements/{statement}{period}")).StatusCode);
        // A period without any posted line still gets its cross-check.
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/accounting/financial-statements/cross-check?from=2001-01-01&to=2001-01-31")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync("/api/accounting/financial-statements/cash-flow?from=2026-12-31&to=2026-01-01")).StatusCode);
    }

    [Fact]
    public async Task Fiscal_year_closing_previews_the_results_and_refuses_a_year_not_yet_ended()
    {
        var (c, cash, revenue, _, _, _) = await ChartAsync();
        await JsonAsync(await c.PostAsJsonAsync("/api/accounting/journal-entries", Entry("Final", "2026-07-01", (cash, 45000, 0), (revenue, 0, 45000))));
        var year = (await JsonAsync(await c.GetAsync("/api/accounting/closing/fiscal-years"))).EnumerateArray().Single(y => y.GetProperty("name").GetString() == "2026");
        var id = year.GetProperty("fiscalYearID").GetInt32();
        var preview = await JsonAsync(await c.GetAsync($"/api/accounting/closing/{id}/preview"));
        Assert.Contains(preview.GetProperty("revenueLines").EnumerateArray(),
            l => l.GetProperty("accountID").GetInt32() == revenue && l.GetProperty("drAmount").GetDecimal() == 45000m);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync($"/api/accounting/closing/{id}/execute", new { notes = "close" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync($"/api/accounting/closing/{id}/reopen", new { reason = "not closed" })).StatusCode);
    }

    [Fact]
    public async Task A_closed_past_year_is_closed_on_the_opening_sheet_and_shows_its_closing_entry()
    {
        var (c, cash, revenue, _, equity, _) = await ChartAsync();
        await InventorySeed.ScalarAsync(app, "INSERT INTO FiscalYear (Name, StartDate, EndDate) SELECT '2025', '2025-01-01', '2025-12-31' FROM DUAL "
            + "WHERE NOT EXISTS (SELECT 1 FROM FiscalYear WHERE Name = '2025')");
        var year = (await JsonAsync(await c.GetAsync("/api/accounting/closing/fiscal-years"))).EnumerateArray()
            .Single(y => y.GetProperty("name").GetString() == "2025");
        var id = year.GetProperty("fiscalYearID").GetInt32();
        if (!year.GetProperty("isClosed").GetBoolean())
        {
            await JsonAsync(await c.PostAsJsonAsync("/api/accounting/journal-entries", Entry("Final", "2025-06-01", (cash, 45000, 0), (revenue, 0, 45000))));
            await c.PostAsJsonAsync("/api/accounting/posting-rules", new
            {
                ruleKey = "CLS_RETAINED_EARNINGS", moduleCode = "ACC", categoryName = "Closing", ruleName = "Retained earnings",
                defaultAccountID = equity, isRequired = false, isEnabled = true, sortOrder = 1,
            });
            var partner = (await JsonAsync(await c.PostAsJsonAsync("/api/accounting/partners", new { partnerName = "Holder " + Tag, sharePercent = 10, isActive = true }))).GetProperty("partnerId").GetInt32();
            await JsonAsync(await c.PostAsJsonAsync($"/api/accounting/closing/{id}/execute", new { notes = "close " + Tag, distributions = new[] { new { partnerID = partner, amount = 1000 } } }));
        }
        // Its profit-distribution line carries the year, which reopening or closing it again deletes by.
        Assert.Equal(1L, Convert.ToInt64(await InventorySeed.ScalarAsync(app, "SELECT COUNT(*) FROM fiscal_year_profit_distribution_lines WHERE FiscalYearID = @f", ("@f", id))));
        var closed = (await JsonAsync(await c.GetAsync("/api/accounting/closing/fiscal-years"))).EnumerateArray().Single(y => y.GetProperty("fiscalYearID").GetInt32() == id);
        Assert.True(closed.GetProperty("hasClosingEntry").GetBoolean());
        // The year's lines carry their entry's currency at rate 1.
        Assert.Equal(0L, Convert.ToInt64(await InventorySeed.ScalarAsync(app, "SELECT COUNT(*) FROM acc_accountdoclines l JOIN acc_accountdoc d ON d.DocID = l.DocID "
            + "WHERE d.FiscalYearID = @f AND NOT (l.ExRate = 1 AND l.CurrID <=> d.CurrID)", ("@f", id))));
        var sheetYear = (await JsonAsync(await c.GetAsync("/api/accounting/opening/fiscal-years"))).EnumerateArray().Single(y => y.GetProperty("fiscalYearID").GetInt32() == id);
        Assert.True(sheetYear.GetProperty("isClosed").GetBoolean());
    }
}
