using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class InvoiceTests(AppFixture app)
{
    [Fact]
    public async Task Invoice_list_settings_and_reports_answer_and_an_unknown_invoice_is_not_found()
    {
        var admin = await app.AdminAsync();
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/invoices?invoiceType=1");
        Assert.True(list.GetProperty("total").GetInt32() >= 0);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/invoices/999999")).StatusCode);
        var settings = await admin.GetFromJsonAsync<JsonElement>("/api/invoices/inventory-settings");
        Assert.Equal(30, settings.GetProperty("expiryWarningDays").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/invoices/return-sources")).StatusCode);
        var sales = await admin.GetAsync("/api/reports/invoices/sales?from=2026-01-01&to=2026-12-31");
        Assert.True(sales.IsSuccessStatusCode, await sales.Content.ReadAsStringAsync());
        var aging = await admin.GetAsync("/api/reports/invoices/customer-aging");
        Assert.True(aging.IsSuccessStatusCode, await aging.Content.ReadAsStringAsync());
    }

    /// <summary>A sale of 3 notebooks at 13 (cost 2) on credit to a new customer, with its journal entry.</summary>
    private async Task<(int Invoice, int Customer, string Item, int Store)> SaleAsync()
    {
        var item = "notebook-" + Guid.NewGuid().ToString("N")[..6];
        var itemUnit = await InventorySeed.ItemUnitAsync(app, item);
        var store = await InventorySeed.StoreAsync(app);
        var customer = Convert.ToInt32(await InventorySeed.ScalarAsync(app,
            "INSERT INTO accounts (AccountCode, AccountName, AccLevel, Phone, Address, CreditLimit) VALUES (@c, @c, 4, '0770', 'Baghdad', 500); SELECT LAST_INSERT_ID();", ("@c", "C-" + item)));
        var invoice = Convert.ToInt32(await InventorySeed.ScalarAsync(app, """
            INSERT INTO invoice_credit_debit (invoice_num, invoice_code, invoice_type, invoice_date_ar, acc_id, sub_total2, paid, remained, Sts1_user_id, currency_id)
            VALUES (@c, @c, 2, '2026-03-10', @a, 39, 0, 39, 1, 1); SELECT LAST_INSERT_ID();
            """, ("@c", "PI-" + item), ("@a", customer)));
        await InventorySeed.ScalarAsync(app, """
            INSERT INTO invoice_credit_debit_details (fk_invoice_id, itemsunit_id, item_qty, dep_qty, cur_price, totle_cost, avg_price, totle_avg, tostore_id, Sts2_invoice_details_no)
            VALUES (@i, @iu, 3, 3, 13, 39, 2, 6, @s, 1);
            INSERT INTO item_batches (fk_invoice_id, invoicedetails_id, store_id, batch_id, batchno, item_qty) VALUES (@i, LAST_INSERT_ID(), @s, -7, 'LOT-1', 3);
            INSERT INTO RegHead (RegHeadRef, RegHeadCode, RegHeadDate, RegHeadType, Status, SourceDocType, SourceDocID) VALUES (@i, @c, '2026-03-10', 8, 'Posted', 'Pharm_Sale', @i);
            INSERT INTO RegBody (RegHeadID, AccountID, DebitBC, CreditBC) VALUES (LAST_INSERT_ID(), @a, 39, 0), (LAST_INSERT_ID(), 1, 0, 39);
            """, ("@i", invoice), ("@iu", itemUnit), ("@s", store), ("@c", "RH-" + item), ("@a", customer));
        return (invoice, customer, item, store);
    }

    [Fact]
    public async Task Sale_invoice_is_read_back_and_reported_as_a_sale()
    {
        var admin = await app.AdminAsync();
        var (invoice, customer, item, store) = await SaleAsync();
        var doc = await admin.GetFromJsonAsync<JsonElement>($"/api/invoices/{invoice}");
        Assert.Equal((0m, 0m, 39m), (doc.GetProperty("taxAmount").GetDecimal(), doc.GetProperty("paidAmount").GetDecimal(), doc.GetProperty("rimining").GetDecimal()));
        var user = await InventorySeed.ScalarAsync(app, "SELECT UserName FROM users WHERE UserID = 1");
        Assert.Equal(("IQD", (object?)user, "0770", "Baghdad"), (doc.GetProperty("currencyCode").GetString(), (object?)doc.GetProperty("userName").GetString(),
            doc.GetProperty("phone").GetString(), doc.GetProperty("address").GetString()));
        var line = doc.GetProperty("lines")[0];
        Assert.Equal((item.ToUpperInvariant(), "Piece", 39m), (line.GetProperty("itemCode").GetString(), line.GetProperty("unitName").GetString(), line.GetProperty("total").GetDecimal()));
        Assert.Equal(await InventorySeed.ScalarAsync(app, "SELECT StoreName FROM stores WHERE StoreID = @s", ("@s", store)), line.GetProperty("storeName").GetString());
        Assert.Equal((-7, "LOT-1"), (line.GetProperty("batches")[0].GetProperty("batchID").GetInt32(), line.GetProperty("batches")[0].GetProperty("batchNo").GetString()));
        var source = await admin.GetFromJsonAsync<JsonElement>($"/api/pos/returns/find?code=PI-{item}");
        Assert.Equal((invoice, 3m, 13m), (source.GetProperty("invoiceID").GetInt32(), source.GetProperty("lines")[0].GetProperty("returnable").GetDecimal(),
            source.GetProperty("lines")[0].GetProperty("unitPrice").GetDecimal()));
        var listed = (await admin.GetFromJsonAsync<JsonElement>($"/api/invoices?invoiceType=2&accId={customer}")).GetProperty("items")[0];
        Assert.Equal((0m, 39m), (listed.GetProperty("paidAmount").GetDecimal(), listed.GetProperty("rimining").GetDecimal()));
        Assert.Equal((line.GetProperty("storeName").GetString(), (object?)await InventorySeed.ScalarAsync(app, "SELECT FullName FROM users WHERE UserID = 1")),
            (listed.GetProperty("storeName").GetString(), (object?)listed.GetProperty("userFullName").GetString()));

        bool Lists(JsonElement rows) => rows.EnumerateArray().Any(r => r.GetProperty("invoiceID").GetInt32() == invoice);
        Assert.True(Lists(await admin.GetFromJsonAsync<JsonElement>("/api/reports/invoices/sales?from=2026-01-01&to=2026-12-31")));
        Assert.False(Lists(await admin.GetFromJsonAsync<JsonElement>("/api/reports/invoices/purchases?from=2026-01-01&to=2026-12-31")));
        var byItem = (await admin.GetFromJsonAsync<JsonElement>("/api/reports/invoices/sales-by-item?from=2026-01-01&to=2026-12-31")).EnumerateArray()
            .Single(r => r.GetProperty("itemName").GetString() == item);
        Assert.Equal((39m, 6m, 33m), (byItem.GetProperty("netSales").GetDecimal(), byItem.GetProperty("netCost").GetDecimal(), byItem.GetProperty("netProfit").GetDecimal()));
        var aging = (await admin.GetFromJsonAsync<JsonElement>("/api/reports/invoices/customer-aging?asOf=2026-04-01")).EnumerateArray()
            .Single(r => r.GetProperty("accName").GetString() == "C-" + item);
        Assert.Equal((1, 39m, 39m, 0m), (aging.GetProperty("invoiceCount").GetInt32(), aging.GetProperty("total").GetDecimal(),
            aging.GetProperty("d30").GetDecimal(), aging.GetProperty("d120Plus").GetDecimal()));

        var top = await admin.GetFromJsonAsync<JsonElement>("/api/reports/advanced/top-customers?from=2026-01-01&to=2026-12-31&limit=500");
        Assert.DoesNotContain(top.EnumerateArray(), r => r.GetProperty("accountID").GetInt32() == 1);
        var mine = top.EnumerateArray().Single(r => r.GetProperty("accountID").GetInt32() == customer);
        Assert.Equal((1, 0m, 39m), (mine.GetProperty("invoiceCount").GetInt32(), mine.GetProperty("totalPaid").GetDecimal(), mine.GetProperty("totalRemaining").GetDecimal()));
        var owed = (await admin.GetFromJsonAsync<JsonElement>("/api/reports/advanced/receivables-aging?asOf=2026-04-01")).GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("accountID").GetInt32() == customer);
        Assert.Equal((39m, 0m), (owed.GetProperty("totalBalance").GetDecimal(), owed.GetProperty("totalPaid").GetDecimal()));
        var comparison = await admin.GetFromJsonAsync<JsonElement>(
            "/api/reports/advanced/period-comparison?p1From=2026-01-01&p1To=2026-06-30&p2From=2026-07-01&p2To=2026-12-31");
        var row = comparison.GetProperty("itemComparison").EnumerateArray().Single(r => r.GetProperty("itemName").GetString() == item);
        Assert.Equal((3m, 39m, 0m), (row.GetProperty("p1Qty").GetDecimal(), row.GetProperty("p1Amount").GetDecimal(), row.GetProperty("p2Amount").GetDecimal()));

        // An open sale return of 9 in the same month lowers the customer's bucket as it lowers the total.
        await InventorySeed.ScalarAsync(app, """
            INSERT INTO invoice_credit_debit (invoice_num, invoice_code, invoice_type, invoice_date_ar, acc_id, sub_total2, paid, remained, Sts1_user_id, currency_id)
            VALUES (@c, @c, 4, '2026-03-20', @a, 9, 0, 9, 1, 1);
            INSERT INTO RegHead (RegHeadRef, RegHeadCode, RegHeadDate, RegHeadType, Status, SourceDocType, SourceDocID) VALUES (LAST_INSERT_ID(), @c, '2026-03-20', 9, 'Posted', 'Pharm_Sale_Return', LAST_INSERT_ID());
            INSERT INTO RegBody (RegHeadID, AccountID, DebitBC, CreditBC) VALUES (LAST_INSERT_ID(), 1, 9, 0), (LAST_INSERT_ID(), @a, 0, 9);
            """, ("@c", "SR-" + item), ("@a", customer));
        aging = (await admin.GetFromJsonAsync<JsonElement>("/api/reports/invoices/customer-aging?asOf=2026-04-01")).EnumerateArray()
            .Single(r => r.GetProperty("accName").GetString() == "C-" + item);
        Assert.Equal((30m, 30m), (aging.GetProperty("total").GetDecimal(), aging.GetProperty("d30").GetDecimal()));
        // Among top customers the sale stays the gross, the return is taken off once, and so is its remainder.
        mine = (await admin.GetFromJsonAsync<JsonElement>("/api/reports/advanced/top-customers?from=2026-01-01&to=2026-12-31&limit=500")).EnumerateArray()
            .Single(r => r.GetProperty("accountID").GetInt32() == customer);
        Assert.Equal((39m, 9m, 30m, 30m), (mine.GetProperty("netAmount").GetDecimal(), mine.GetProperty("totalCost").GetDecimal(),
            mine.GetProperty("profit").GetDecimal(), mine.GetProperty("totalRemaining").GetDecimal()));
    }

    [Fact]
    public async Task Invoice_defaults_and_advanced_reports_answer()
    {
        var admin = await app.AdminAsync();
        var defaults = await admin.GetFromJsonAsync<JsonElement>("/api/invoice-defaults?kind=sales");
        Assert.InRange(defaults.GetProperty("moneyDecimals").GetInt32(), 0, 6);
        var comparison = await admin.GetFromJsonAsync<JsonElement>(
            "/api/reports/advanced/period-comparison?p1From=2026-01-01&p1To=2026-06-30&p2From=2026-07-01&p2To=2026-12-31");
        Assert.Equal("2026-07-01", comparison.GetProperty("p2From").GetString());
        var aging = await admin.GetFromJsonAsync<JsonElement>("/api/reports/advanced/receivables-aging");
        Assert.True(aging.GetProperty("isCustomer").GetBoolean());
    }
}
