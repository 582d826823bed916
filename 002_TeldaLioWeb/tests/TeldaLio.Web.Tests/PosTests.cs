using System.Net.Http.Json;
using System.Text.Json;

namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class PosTests(AppFixture app)
{
    /// <summary>An open shift of the admin (opening one over HTTP posts through hidden text).</summary>
    private async Task<long> OpenShiftAsync()
    {
        var user = await InventorySeed.ScalarAsync(app, "SELECT UserID FROM users WHERE UserName = @u", ("@u", AppFixture.AdminUser));
        return Convert.ToInt64(await InventorySeed.ScalarAsync(app,
            "INSERT INTO pos_shifts (UserID, MainCashBoxID, OpenedAt) VALUES (@u, 1, NOW()); SELECT LAST_INSERT_ID();", ("@u", user!)));
    }

    [Fact]
    public async Task Held_cart_is_listed_recalled_and_deleted_within_its_shift()
    {
        var admin = await app.AdminAsync();
        var shift = await OpenShiftAsync();
        var store = await InventorySeed.StoreAsync(app);
        var itemUnit = await InventorySeed.ItemUnitAsync(app, "notebook-" + Guid.NewGuid().ToString("N")[..6]);
        var hold = await admin.PostAsJsonAsync("/api/pos/sales/hold", new
        {
            shiftID = shift, storeID = store, priceTier = 1, headerDiscount = 0.5m, label = "", notes = "",
            lines = new[] { new { itemUnitID = itemUnit, quantity = 2m, unitPrice = 3m, discount = 0m, notes = "" } },
        });
        Assert.True(hold.IsSuccessStatusCode, await hold.Content.ReadAsStringAsync());
        var held = (await hold.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("held");
        Assert.Equal(5.5m, held.GetProperty("totalAmount").GetDecimal());
        var id = held.GetProperty("heldID").GetInt64();

        var list = await admin.GetFromJsonAsync<JsonElement>($"/api/pos/sales/held?shiftId={shift}");
        Assert.Equal(id, list.EnumerateArray().Single().GetProperty("heldID").GetInt64());
        var cart = await admin.GetFromJsonAsync<JsonElement>($"/api/pos/sales/held/{id}");
        Assert.Equal(itemUnit, cart.GetProperty("lines")[0].GetProperty("itemUnitID").GetInt32());
        Assert.Equal("Piece", cart.GetProperty("lines")[0].GetProperty("unitName").GetString());
        Assert.StartsWith("notebook-", cart.GetProperty("lines")[0].GetProperty("name").GetString());

        Assert.True((await admin.DeleteAsync($"/api/pos/sales/held/{id}")).IsSuccessStatusCode);
        Assert.Empty((await admin.GetFromJsonAsync<JsonElement>($"/api/pos/sales/held?shiftId={shift}")).EnumerateArray());
    }

    [Fact]
    public async Task Open_shift_reports_its_totals_takes_returns_and_lists_pos_customers()
    {
        var admin = await app.AdminAsync();
        // A box the shift screen offers (an active POS cash source) is not refused as the shift's box.
        var box = "Till-" + Guid.NewGuid().ToString("N")[..6];
        var boxId = Convert.ToInt32(await InventorySeed.ScalarAsync(app, """
            INSERT INTO accounts (AccountCode, AccountName, AccountCatID, IsMainAccount, AccLevel) VALUES (@c, @c, 1, 0, 4);
            INSERT INTO pos_cash_sources (CashBoxAccountID) VALUES (LAST_INSERT_ID());
            SELECT CashBoxAccountID FROM pos_cash_sources WHERE PosCashSourceID = LAST_INSERT_ID();
            """, ("@c", box)));
        var open = await admin.PostAsJsonAsync("/api/pos/shifts/open", new { cashBoxAccountID = boxId, openingCash = 0m });
        Assert.DoesNotContain(box, await open.Content.ReadAsStringAsync());
        var shift = await OpenShiftAsync();
        var report = await admin.GetFromJsonAsync<JsonElement>($"/api/pos/shifts/{shift}/report");
        Assert.Equal(0, report.GetProperty("totals").GetProperty("invoiceCount").GetInt32());
        var store = await InventorySeed.StoreAsync(app);
        var ret = await admin.PostAsJsonAsync("/api/pos/returns", new { shiftID = shift, storeID = store, parentInvoiceID = 1, lines = new[] { new { itemUnitID = 1, quantity = 1m } } });
        Assert.DoesNotContain("شیفت بسته است", await ret.Content.ReadAsStringAsync());
        Assert.True((await admin.GetAsync("/api/pos/catalog/customers")).IsSuccessStatusCode);
        // The close gets past the delete of its counts to the book balance (hidden text).
        var close = await admin.PostAsJsonAsync($"/api/pos/shifts/{shift}/close", new { countedCash = 0m });
        Assert.DoesNotContain("index", await close.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Empty_cart_or_closed_shift_cannot_be_held()
    {
        var admin = await app.AdminAsync();
        var shift = await OpenShiftAsync();
        var store = await InventorySeed.StoreAsync(app);
        var empty = new { shiftID = shift, storeID = store, priceTier = 1, headerDiscount = 0m, lines = Array.Empty<object>() };
        Assert.False((await admin.PostAsJsonAsync("/api/pos/sales/hold", empty)).IsSuccessStatusCode);

        await InventorySeed.ScalarAsync(app, "UPDATE pos_shifts SET Status = 2 WHERE ShiftID = @s", ("@s", shift));
        var itemUnit = await InventorySeed.ItemUnitAsync(app, "glue-" + Guid.NewGuid().ToString("N")[..6]);
        var closed = await admin.PostAsJsonAsync("/api/pos/sales/hold", new
        {
            shiftID = shift, storeID = store, priceTier = 1, headerDiscount = 0m,
            lines = new[] { new { itemUnitID = itemUnit, quantity = 1m, unitPrice = 1m, discount = 0m, notes = "" } },
        });
        Assert.False(closed.IsSuccessStatusCode);
        var shifts = await admin.GetFromJsonAsync<JsonElement>("/api/pos/shifts");
        Assert.Equal("2", shifts.EnumerateArray().Single(s => s.GetProperty("shiftID").GetInt64() == shift).GetProperty("status").GetString());
    }
}
