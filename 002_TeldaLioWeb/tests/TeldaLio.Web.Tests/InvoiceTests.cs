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
