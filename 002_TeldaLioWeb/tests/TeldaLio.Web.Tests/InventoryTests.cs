using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Tests;

/// <summary>
/// Rows the stock jobs need and no job of this program can create over HTTP (the item, unit and
/// store screens check permissions whose names are hidden text): a store, an item with one unit,
/// and the account rules that stock postings resolve.
/// </summary>
internal static class InventorySeed
{
    public static async Task<MySqlConnection> OpenAsync(AppFixture app)
    {
        var conn = (MySqlConnection)app.Services.GetRequiredService<MelroliaConnectionFactory>().CreateConnection();
        await conn.OpenAsync();
        return conn;
    }

    public static async Task<object?> ScalarAsync(AppFixture app, string sql, params (string, object)[] ps)
    {
        await using var conn = await OpenAsync(app);
        await using var cmd = new MySqlCommand(sql, conn);
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        return await cmd.ExecuteScalarAsync();
    }

    /// <summary>The first store.</summary>
    public static async Task<int> StoreAsync(AppFixture app)
    {
        var id = await ScalarAsync(app, "SELECT MIN(StoreID) FROM stores");
        if (id is not DBNull and not null) return Convert.ToInt32(id);
        return Convert.ToInt32(await ScalarAsync(app, "INSERT INTO stores (StoreName) VALUES ('Main store'); SELECT LAST_INSERT_ID();"));
    }

    /// <summary>A new item with one default unit; returns its ItemUnitID.</summary>
    public static async Task<int> ItemUnitAsync(AppFixture app, string name)
    {
        var unit = await ScalarAsync(app, "INSERT INTO units (UnitName) VALUES ('Piece'); SELECT LAST_INSERT_ID();");
        var item = await ScalarAsync(app, "INSERT INTO items (ItemCode, ItemName) VALUES (@c, @n); SELECT LAST_INSERT_ID();",
            ("@c", name.ToUpperInvariant()), ("@n", name));
        var itemUnit = Convert.ToInt32(await ScalarAsync(app, "SELECT COALESCE(MAX(ItemUnitID), 0) + 1 FROM item_units"));
        await ScalarAsync(app, "INSERT INTO item_units (ItemUnitID, ItemID, UnitID, UnitFactory, PurPrice, SalePrice1, IsDefault) VALUES (@iu, @i, @u, 1, 2, 3, 1)",
            ("@iu", itemUnit), ("@i", item!), ("@u", unit!));
        await ScalarAsync(app, "INSERT INTO item_barcodes (ItemUnitID, Barcode, IsPrimary) VALUES (@iu, @b, 1)", ("@iu", itemUnit), ("@b", "B" + itemUnit));
        await EnsureRulesAsync(app);
        return itemUnit;
    }

    private static async Task EnsureRulesAsync(AppFixture app)
    {
        foreach (var key in new[] { "InventoryAccount", "InventorySurplusAccount", "InventoryShortageAccount", "INV_WRITE_OFF_SHORTAGE",
                     "INV_WRITE_OFF_SURPLUS", "PURCHASE_RECEIPT_INVENTORY", "PURCHASE_RECEIPT_PAYABLE" })
            await ScalarAsync(app, "INSERT INTO posting_account_rule_master (RuleKey, DefaultAccountID, IsEnabled) " +
                "SELECT @k, 1, 1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM posting_account_rule_master WHERE RuleKey = @k)", ("@k", key));
    }
}

[Collection("app")]
public sealed class InventoryTests(AppFixture app)
{
    private static object Adjust(int store, int itemUnit, decimal qty) => new
    {
        storeID = store, adjustmentDate = "2026-03-01", notes = "count", lines = new[] { new { itemUnitID = itemUnit, qty, cost = 2m, notes = "x" } },
    };

    private static async Task<decimal> StockListQtyAsync(HttpClient admin, int store, int itemUnit)
    {
        var list = await admin.GetFromJsonAsync<JsonElement>($"/api/inventory/movement/balance?storeId={store}&pageSize=500");
        var rows = list.GetProperty("balances").EnumerateArray().Where(b => b.GetProperty("itemUnitID").GetInt32() == itemUnit).ToList();
        Assert.All(rows, b => Assert.Equal((store, "Piece"), (b.GetProperty("storeID").GetInt32(), b.GetProperty("unitName").GetString())));
        return rows.Sum(b => b.GetProperty("availableQty").GetDecimal());
    }

    private static async Task<decimal> ReportQtyAsync(HttpClient admin, int store, int itemUnit)
    {
        var rows = await admin.GetFromJsonAsync<JsonElement>($"/api/inv-reports/stock-by-store?storeId={store}");
        return rows.EnumerateArray().Where(r => r.GetProperty("itemID").GetInt32() == itemUnit).Sum(r => r.GetProperty("qtyOnHand").GetDecimal());
    }

    [Fact]
    public async Task Receipt_is_read_by_the_stock_list_and_reports_and_issues_take_it_away()
    {
        var admin = await app.AdminAsync();
        var store = await InventorySeed.StoreAsync(app);
        var name = "pencil-" + Guid.NewGuid().ToString("N")[..6];
        var itemUnit = await InventorySeed.ItemUnitAsync(app, name);
        await InventorySeed.ScalarAsync(app, "UPDATE posting_account_rule_master SET OverrideAccountID = DefaultAccountID + 1 WHERE RuleKey = 'INV_WRITE_OFF_SURPLUS'");

        var receipt = await admin.PostAsJsonAsync("/api/inventory/movement/adjust", Adjust(store, itemUnit, 10));
        Assert.True(receipt.IsSuccessStatusCode, await receipt.Content.ReadAsStringAsync());
        Assert.Equal(10m, await StockListQtyAsync(admin, store, itemUnit));
        Assert.Equal(10m, await ReportQtyAsync(admin, store, itemUnit));

        var destruction = await admin.PostAsJsonAsync("/api/inventory/movement/destruction", new
        {
            storeID = store, destructionDate = "2026-03-05", reason = "broken", lines = new[] { new { itemUnitID = itemUnit, qty = 3m, cost = 0m } },
        });
        Assert.Equal(HttpStatusCode.Created, destruction.StatusCode);
        var id = (await destruction.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        var sheet = await admin.GetFromJsonAsync<JsonElement>($"/api/inventory/movement/destructions/{id}");
        Assert.Equal(store, sheet.GetProperty("storeID").GetInt32());
        Assert.Equal((name.ToUpperInvariant(), "Piece"), (sheet.GetProperty("lines")[0].GetProperty("itemCode").GetString(), sheet.GetProperty("lines")[0].GetProperty("unitName").GetString()));
        Assert.EndsWith("broken", sheet.GetProperty("lines")[0].GetProperty("notes").GetString());
        // The write-off is a loss: the shortage account is debited, not the surplus account.
        Assert.Equal(await InventorySeed.ScalarAsync(app, "SELECT AccountId FROM VoucherAccountRules WHERE RuleKey = 'INV_WRITE_OFF_SHORTAGE'"),
            await InventorySeed.ScalarAsync(app, "SELECT l.account_id FROM journal_lines l JOIN journals j ON j.id = l.journal_id " +
                "WHERE j.source_type = 'STOCK_DESTRUCTION' AND j.source_id = @id AND l.debit > 0", ("@id", id)));
        var moves = await admin.GetFromJsonAsync<JsonElement>($"/api/inventory/movement/transactions?itemUnitId={itemUnit}");
        Assert.Equal(new[] { 3m, 10m }, moves.GetProperty("transactions").EnumerateArray().Select(t => t.GetProperty("quantity").GetDecimal()).Order());
        Assert.All(moves.GetProperty("transactions").EnumerateArray(), t => Assert.Equal("Piece", t.GetProperty("unitName").GetString()));

        Assert.True((await admin.PostAsJsonAsync("/api/inventory/movement/adjust", Adjust(store, itemUnit, -2))).IsSuccessStatusCode);
        Assert.Equal(5m, await StockListQtyAsync(admin, store, itemUnit));
        Assert.Equal(5m, await ReportQtyAsync(admin, store, itemUnit));
    }

    [Fact]
    public async Task Stock_list_total_counts_the_balance_rows_its_filter_keeps()
    {
        var admin = await app.AdminAsync();
        var store = Convert.ToInt32(await InventorySeed.ScalarAsync(app, "INSERT INTO stores (StoreName) VALUES ('Paper store'); SELECT LAST_INSERT_ID();"));
        var category = await InventorySeed.ScalarAsync(app, "INSERT INTO item_categories (category_name) VALUES ('Paper'); SELECT LAST_INSERT_ID();");
        foreach (var name in new[] { "sheet-a", "sheet-b" })
        {
            var itemUnit = await InventorySeed.ItemUnitAsync(app, name + Guid.NewGuid().ToString("N")[..6]);
            await InventorySeed.ScalarAsync(app, "UPDATE items i JOIN item_units u ON u.ItemID = i.ItemID SET i.CategoryID = @c WHERE u.ItemUnitID = @iu",
                ("@c", category!), ("@iu", itemUnit));
            Assert.True((await admin.PostAsJsonAsync("/api/inventory/movement/adjust", Adjust(store, itemUnit, 4))).IsSuccessStatusCode);
        }
        foreach (var filter in new[] { $"categoryId={category}", $"storeId={store}" })
            Assert.Equal(2, (await admin.GetFromJsonAsync<JsonElement>($"/api/inventory/movement/balance?{filter}&pageSize=1")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Issues_beyond_the_stock_and_write_offs_without_a_reason_are_refused()
    {
        var admin = await app.AdminAsync();
        var store = await InventorySeed.StoreAsync(app);
        var itemUnit = await InventorySeed.ItemUnitAsync(app, "eraser-" + Guid.NewGuid().ToString("N")[..6]);
        Assert.True((await admin.PostAsJsonAsync("/api/inventory/movement/adjust", Adjust(store, itemUnit, 4))).IsSuccessStatusCode);

        Assert.False((await admin.PostAsJsonAsync("/api/inventory/movement/adjust", Adjust(store, itemUnit, -5))).IsSuccessStatusCode);
        // Two lines of the same item are held to the stock together.
        var line = new { itemUnitID = itemUnit, qty = -3m, cost = 2m, notes = "x" };
        Assert.False((await admin.PostAsJsonAsync("/api/inventory/movement/adjust", new { storeID = store, adjustmentDate = "2026-03-01", notes = "count", lines = new[] { line, line } })).IsSuccessStatusCode);
        var twice = new[] { new { itemUnitID = itemUnit, qty = 3m, cost = 0m }, new { itemUnitID = itemUnit, qty = 3m, cost = 0m } };
        Assert.False((await admin.PostAsJsonAsync("/api/inventory/movement/destruction", new { storeID = store, destructionDate = "2026-03-05", reason = "broken", lines = twice })).IsSuccessStatusCode);
        var noReason = await admin.PostAsJsonAsync("/api/inventory/movement/destruction", new
        {
            storeID = store, destructionDate = "2026-03-05", reason = " ", lines = new[] { new { itemUnitID = itemUnit, qty = 1m, cost = 0m } },
        });
        Assert.False(noReason.IsSuccessStatusCode);
        Assert.Equal(4m, await StockListQtyAsync(admin, store, itemUnit));
    }

    [Fact]
    public async Task Reorder_alert_lists_stock_below_its_store_minimum_and_issues_are_not_sold()
    {
        var admin = await app.AdminAsync();
        var store = await InventorySeed.StoreAsync(app);
        var itemUnit = await InventorySeed.ItemUnitAsync(app, "chalk-" + Guid.NewGuid().ToString("N")[..6]);
        await InventorySeed.ScalarAsync(app, "INSERT INTO item_stock_levels (ItemUnitID, StoreID, MinQty, MaxQty, ReorderQty) VALUES (@iu, @s, 5, 50, 20)",
            ("@iu", itemUnit), ("@s", store));
        Assert.True((await admin.PostAsJsonAsync("/api/inventory/movement/adjust", Adjust(store, itemUnit, 8))).IsSuccessStatusCode);
        bool Alerted(JsonElement rows) => rows.EnumerateArray().Any(r => r.GetProperty("itemID").GetInt32() == itemUnit);
        Assert.False(Alerted(await admin.GetFromJsonAsync<JsonElement>($"/api/inv-reports/reorder-alerts?storeId={store}")));

        Assert.True((await admin.PostAsJsonAsync("/api/inventory/movement/adjust", Adjust(store, itemUnit, -4))).IsSuccessStatusCode);
        var alert = (await admin.GetFromJsonAsync<JsonElement>($"/api/inv-reports/reorder-alerts?storeId={store}")).EnumerateArray()
            .Single(r => r.GetProperty("itemID").GetInt32() == itemUnit);
        Assert.Equal(20m, alert.GetProperty("reorderQty").GetDecimal());
        var count = (await admin.GetFromJsonAsync<JsonElement>($"/api/inv-reports/stock-count?storeId={store}")).EnumerateArray()
            .Single(r => r.GetProperty("itemID").GetInt32() == itemUnit);
        Assert.Equal((50m, 20m), (count.GetProperty("maxQty").GetDecimal(), count.GetProperty("reorderQty").GetDecimal()));
        Assert.StartsWith("chalk-", count.GetProperty("itemName").GetString());
        var movement = await admin.GetFromJsonAsync<JsonElement>($"/api/inv-reports/item-movement?itemUnitId={itemUnit}&storeId={store}");
        Assert.Equal((2m, 16m), (movement.GetProperty("rows")[0].GetProperty("unitCost").GetDecimal(), movement.GetProperty("rows")[0].GetProperty("totalCost").GetDecimal()));
        var sellers = await admin.GetFromJsonAsync<JsonElement>("/api/inv-reports/best-sellers?topN=500");
        Assert.DoesNotContain(sellers.EnumerateArray(), r => r.GetProperty("itemID").GetInt32() == itemUnit);
    }

    [Fact]
    public async Task Opening_balance_is_listed_and_counted_in_its_store()
    {
        var admin = await app.AdminAsync();
        var store = 0;
        while (store < 4)
            store = Convert.ToInt32(await InventorySeed.ScalarAsync(app, "INSERT INTO stores (StoreName) VALUES ('Branch store'); SELECT LAST_INSERT_ID();"));
        var name = "ruler-" + Guid.NewGuid().ToString("N")[..6];
        var itemUnit = await InventorySeed.ItemUnitAsync(app, name);
        var opening = await admin.PostAsJsonAsync("/api/inventory/movement/opening", new
        {
            storeID = store, openingDate = "2026-01-02", lines = new[] { new { itemUnitID = itemUnit, qty = 6m, cost = 1.5m } },
        });
        Assert.Equal(HttpStatusCode.Created, opening.StatusCode);
        var id = (await opening.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();
        var doc = await admin.GetFromJsonAsync<JsonElement>($"/api/inventory/movement/openings/{id}");
        Assert.Equal(store, doc.GetProperty("storeID").GetInt32());
        var admins = await InventorySeed.ScalarAsync(app, "SELECT FullName FROM users WHERE UserName = @u", ("@u", AppFixture.AdminUser));
        Assert.Equal((6m, 9m, admins), (doc.GetProperty("totalQty").GetDecimal(), doc.GetProperty("totalCost").GetDecimal(), (object?)doc.GetProperty("createdByName").GetString()));
        var listed = (await admin.GetFromJsonAsync<JsonElement>($"/api/inventory/movement/openings?storeId={store}")).GetProperty("openings")[0];
        Assert.Equal((6m, 9m), (listed.GetProperty("totalQty").GetDecimal(), listed.GetProperty("totalCost").GetDecimal()));
        Assert.Equal((name.ToUpperInvariant(), "Piece"), (doc.GetProperty("lines")[0].GetProperty("itemCode").GetString(), doc.GetProperty("lines")[0].GetProperty("unitName").GetString()));
        Assert.Equal(6m, await StockListQtyAsync(admin, store, itemUnit));
        Assert.Equal(6m, await ReportQtyAsync(admin, store, itemUnit));
        var byStore = (await admin.GetFromJsonAsync<JsonElement>($"/api/inv-reports/stock-by-store?itemUnitId={itemUnit}"))[0];
        Assert.Equal((name, name.ToUpperInvariant()), (byStore.GetProperty("itemName").GetString(), byStore.GetProperty("itemCode").GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/inventory/movement/openings/999999")).StatusCode);
    }

    [Fact]
    public async Task Barcode_labels_list_the_item_with_its_barcodes()
    {
        var admin = await app.AdminAsync();
        var name = "stapler-" + Guid.NewGuid().ToString("N")[..6];
        var itemUnit = await InventorySeed.ItemUnitAsync(app, name);
        var page = await admin.GetFromJsonAsync<JsonElement>($"/api/inventory/barcodes/items?q={name}");
        var item = page.GetProperty("items").EnumerateArray().Single();
        Assert.Equal("B" + itemUnit, item.GetProperty("barcodes")[0].GetString());
        Assert.Equal(1, page.GetProperty("total").GetInt32());
        var byBarcode = await admin.GetFromJsonAsync<JsonElement>($"/api/inventory/barcodes/items?q=B{itemUnit}");
        Assert.Equal(name, byBarcode.GetProperty("items")[0].GetProperty("name").GetString());
    }
}
