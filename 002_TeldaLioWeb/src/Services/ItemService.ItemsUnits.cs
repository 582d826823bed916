/*
 * Reads and writes item master rows in the items table together with their unit-conversion rows in
 * itemsunits. GetAsync builds an item record from one header query, then fills its unit list from
 * a second query on the same connection. SaveAsync inserts or updates the header and then replaces
 * every unit row for that item, all inside one transaction. DeactivateAsync only flips the active
 * flag and leaves unit rows untouched. Each method opens and disposes its own connection built
 * from Cfg.ConnStr.
 */
using System.Data;
using System.Text;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

/// <summary>Item masters: simple CRUD + the unit-conversion rows.</summary>
public sealed class ItemService
{
    /// <summary>
    /// Returns null when no items row matches. Otherwise the header is read first with an empty
    /// unit list, and the units are attached afterwards through a with expression.
    /// </summary>
    public async Task<ItemDetails?> GetAsync(long id)
    {
        await using MySqlConnection conn = new(Cfg.ConnStr);
        await conn.OpenAsync();

        await using MySqlCommand head = new(@"
SELECT ItemID, ItemCode, ItemName, IFNULL(ItemDesc,''), ItemKind, ItemCategoryID,
       StoreID, IsMaintenance, StandardCost, SalePrice, OpeningQty, MinQty, MaxQty, OpeningStoreID,
       CAST(IsActive AS UNSIGNED), ItemGroupID
FROM items WHERE ItemID=@id", conn);
        head.Parameters.AddWithValue("@id", id);
        await using MySqlDataReader r = await head.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // Columns 5, 6, 13 and 15 are nullable keys and map to null ints. ItemDesc is wrapped in
        // IFNULL in the query, so GetString(3) never meets NULL there.
        ItemDetails d = new ItemDetails(
            r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt32(4),
            r.IsDBNull(5) ? null : r.GetInt32(5), r.IsDBNull(6) ? null : r.GetInt32(6),
            r.GetBoolean(7), r.GetDecimal(8), r.GetDecimal(9),
            r.GetDecimal(10), r.GetDecimal(11), r.GetDecimal(12),
            r.IsDBNull(13) ? null : r.GetInt32(13), r.GetBoolean(14), Array.Empty<ItemUnitLink>(),
            r.IsDBNull(15) ? null : r.GetInt32(15));
        // The first reader must be closed before the unit query runs, because a connection serves
        // only one open data reader at a time.
        await r.CloseAsync();

        // The default unit sorts first (IsDefaultUnit DESC), then the rest by unit name. The inner
        // JOIN drops any itemsunits row whose UnitID has no matching units row.
        await using MySqlCommand lines = new(@"
SELECT CAST(IU.ItemUnitID AS UNSIGNED), U.UnitID, U.UnitName, IU.ConversionRate, CAST(IU.IsDefaultUnit AS UNSIGNED)
FROM itemsunits IU JOIN units U ON U.UnitID = IU.UnitID
WHERE IU.ItemID=@id ORDER BY IU.IsDefaultUnit DESC, U.UnitName", conn);
        lines.Parameters.AddWithValue("@id", id);
        await using MySqlDataReader r2 = await lines.ExecuteReaderAsync();
        List<ItemUnitLink> links = new();
        while (await r2.ReadAsync())
            links.Add(new ItemUnitLink(r2.GetInt64(0), r2.GetInt32(1), r2.GetString(2), r2.GetDecimal(3), r2.GetBoolean(4)));
        // An item with no unit rows comes back with an empty list, not null.
        return d with { Units = links };
    }

    /// <summary>
    /// An ItemID of 0 means create; any other value updates that row. The header write, the delete
    /// of old unit rows and the inserts of new ones share one transaction. If any step throws
    /// before CommitAsync, the transaction is disposed uncommitted and none of the writes persist.
    /// </summary>
    public async Task<long> SaveAsync(SaveItemRequest req)
    {
        await using MySqlConnection conn = new(Cfg.ConnStr);
        await conn.OpenAsync();
        await using MySqlTransaction tx = await conn.BeginTransactionAsync();

        long itemId;
        if (req.ItemID == 0)
        {
            // Both statements run in one command. The INSERT returns no result set, so
            // ExecuteScalarAsync yields the SELECT LAST_INSERT_ID() value, which is the new row's
            // id.
            await using MySqlCommand ins = new(@"
INSERT INTO items(ItemCode, ItemName, ItemDesc, ItemKind, ItemCategoryID, StoreID,
                  IsMaintenance, StandardCost, SalePrice, OpeningQty, MinQty, MaxQty, IsActive, OpeningStoreID, ItemGroupID)
VALUES(@code, @name, @desc, @kind, @cat, @store, @maint, @cost, @price, @open, @min, @max, @active, @oStore, @grp);
SELECT LAST_INSERT_ID();", conn, tx);
            ins.Parameters.AddWithValue("@code", req.ItemCode);
            ins.Parameters.AddWithValue("@name", req.ItemName);
            // Optional fields are sent as DBNull.Value when null, so the column stores NULL rather
            // than a default.
            ins.Parameters.AddWithValue("@desc", req.ItemDesc is null ? DBNull.Value : req.ItemDesc);
            ins.Parameters.AddWithValue("@kind", req.ItemKind);
            ins.Parameters.AddWithValue("@cat", req.ItemCategoryID is null ? DBNull.Value : req.ItemCategoryID);
            ins.Parameters.AddWithValue("@store", req.StoreID is null ? DBNull.Value : req.StoreID);
            ins.Parameters.AddWithValue("@maint", req.IsMaintenance);
            ins.Parameters.AddWithValue("@cost", req.StandardCost);
            ins.Parameters.AddWithValue("@price", req.SalePrice);
            ins.Parameters.AddWithValue("@open", req.OpeningQty);
            ins.Parameters.AddWithValue("@min", req.MinQty);
            ins.Parameters.AddWithValue("@max", req.MaxQty);
            ins.Parameters.AddWithValue("@active", req.IsActive);
            ins.Parameters.AddWithValue("@oStore", req.OpeningStoreID is null ? DBNull.Value : req.OpeningStoreID);
            ins.Parameters.AddWithValue("@grp", req.ItemGroupID is null ? DBNull.Value : req.ItemGroupID);
            itemId = Convert.ToInt64(await ins.ExecuteScalarAsync());
        }
        else
        {
            itemId = req.ItemID;
            await using MySqlCommand upd = new(@"
UPDATE items SET ItemCode=@code, ItemName=@name, ItemDesc=@desc, ItemKind=@kind,
    ItemCategoryID=@cat, StoreID=@store, IsMaintenance=@maint, StandardCost=@cost, SalePrice=@price,
    OpeningQty=@open, MinQty=@min, MaxQty=@max, IsActive=@active, OpeningStoreID=@oStore, ItemGroupID=@grp
WHERE ItemID=@id", conn, tx);
            upd.Parameters.AddWithValue("@code", req.ItemCode);
            upd.Parameters.AddWithValue("@name", req.ItemName);
            upd.Parameters.AddWithValue("@desc", req.ItemDesc is null ? DBNull.Value : req.ItemDesc);
            upd.Parameters.AddWithValue("@kind", req.ItemKind);
            upd.Parameters.AddWithValue("@cat", req.ItemCategoryID is null ? DBNull.Value : req.ItemCategoryID);
            upd.Parameters.AddWithValue("@store", req.StoreID is null ? DBNull.Value : req.StoreID);
            upd.Parameters.AddWithValue("@maint", req.IsMaintenance);
            upd.Parameters.AddWithValue("@cost", req.StandardCost);
            upd.Parameters.AddWithValue("@price", req.SalePrice);
            upd.Parameters.AddWithValue("@open", req.OpeningQty);
            upd.Parameters.AddWithValue("@min", req.MinQty);
            upd.Parameters.AddWithValue("@max", req.MaxQty);
            upd.Parameters.AddWithValue("@active", req.IsActive);
            upd.Parameters.AddWithValue("@oStore", req.OpeningStoreID is null ? DBNull.Value : req.OpeningStoreID);
            upd.Parameters.AddWithValue("@grp", req.ItemGroupID is null ? DBNull.Value : req.ItemGroupID);
            upd.Parameters.AddWithValue("@id", itemId);
            // The affected-row count is not checked. If no row matches the id, the unit rows below
            // are still rewritten under that id.
            await upd.ExecuteNonQueryAsync();
        }

        // Unit rows are replaced wholesale rather than diffed. Every existing row for the item is
        // removed, then one row is inserted per request entry. An empty Units list leaves the item
        // with no units.
        await using MySqlCommand del = new("DELETE FROM itemsunits WHERE ItemID=@id", conn, tx);
        del.Parameters.AddWithValue("@id", itemId);
        await del.ExecuteNonQueryAsync();

        foreach (SaveItemUnitRequest u in req.Units)
        {
            await using MySqlCommand iu = new(@"
INSERT INTO itemsunits(ItemID, UnitID, ConversionRate, IsDefaultUnit) VALUES(@i, @u, @r, @d)", conn, tx);
            iu.Parameters.AddWithValue("@i", itemId);
            iu.Parameters.AddWithValue("@u", u.UnitID);
            iu.Parameters.AddWithValue("@r", u.ConversionRate);
            iu.Parameters.AddWithValue("@d", u.IsDefaultUnit);
            await iu.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
        return itemId;
    }

    /// <summary>Soft delete — flag the item inactive. Hard deletes would orphan invoice lines.</summary>
    public async Task DeactivateAsync(long id)
    {
        await using MySqlConnection conn = new(Cfg.ConnStr);
        await conn.OpenAsync();
        // No row count is checked, so an unknown id changes nothing and raises no error.
        await using MySqlCommand cmd = new("UPDATE items SET IsActive=0 WHERE ItemID=@id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }
}
