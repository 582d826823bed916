/*
 * Reads items and item units from a MySQL database for paged listing, text search and unit
 * picking. Each public method opens and disposes its own connection from the injected factory and
 * runs parameterized SQL. Rows are mapped through the DbRows helpers into read-only records, and
 * the factory is the only state the calls share. The paged methods run a COUNT query first and
 * then a LIMIT offset, size fetch, returning the page together with the total. The search runs in
 * two phases: a ranked query that collects only ItemUnit ids, then a detail query by those ids
 * whose rows are put back into the ranked order.
 */
using System.Data;
using System.Data.Common;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models;
using MySqlConnector;

namespace TeldaLio.Web.Services;

public sealed partial class ItemService
{
    /// <summary>
    /// Connection factory used by every method; connections are created per call and disposed by
    /// await using, so no connection outlives a method.
    /// </summary>
    private readonly MelroliaConnectionFactory _db;

    /// <summary>
    /// Takes the factory through the constructor; the class keeps no other state.
    /// </summary>
    public ItemService(MelroliaConnectionFactory db) => _db = db;

    /// <summary>
    /// Returns one page of items plus the total number that match the filters. A null or blank q, a
    /// null categoryId or a null itemType each turns its filter off. The page and pageSize values
    /// are used as given, with no clamping here.
    /// </summary>
    public async Task<(IReadOnlyList<ItemListItem> Items, int TotalCount)> GetItemsAsync(
        string? q, int? categoryId, int? itemType, int page, int pageSize)
    {
        // Page is 1-based. For example, page 3 with pageSize 20 gives offset 40, so rows 41 to 60
        // are returned.
        var offset = (page - 1) * pageSize;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Each condition has the form "param IS NULL OR test", so binding DBNull switches that
        // filter off. The same text is used by the count and the fetch, which keeps TotalCount
        // consistent with the rows that are paged.
        var whereClause = """
            WHERE (@q IS NULL OR i.Name LIKE CONCAT('%', @q, '%') OR i.Code LIKE CONCAT('%', @q, '%'))
              AND (@categoryId IS NULL OR i.CategoryID = @categoryId)
              AND (@itemType IS NULL OR i.Type = @itemType)
        """;

        // The count reads only the Item table without joins, so it counts matching items, not
        // stock rows.
        var countSql = "SELECT COUNT(*) FROM Item i " + whereClause;
        await using var countCmd = new MySqlCommand(countSql, conn);
        // A blank or whitespace-only q becomes NULL, which disables the text filter. Any other q
        // is trimmed first, so " ab " matches names or codes containing "ab".
        countCmd.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        countCmd.Parameters.AddWithValue("@categoryId", categoryId ?? (object)DBNull.Value);
        countCmd.Parameters.AddWithValue("@itemType", itemType ?? (object)DBNull.Value);
        // COUNT(*) comes back as a 64-bit value, and Convert.ToInt32 narrows it to int.
        var totalCount = Convert.ToInt32(await countCmd.ExecuteScalarAsync());

        // The LEFT JOINs keep items that have no category or no stock rows. COALESCE turns their
        // NULL sum into 0. GROUP BY lists every non-aggregated column so that each item is summed
        // into one row.
        var fetchSql = """
            SELECT i.ItemID, i.Name AS ItemName, i.Code AS ItemCode, c.Name AS CategoryName, i.HasExpireDate, i.Unit,
                   i.CategoryID, i.Type, i.IsActive, i.DescriptionText, i.ExpireNotifyDays,
                   COALESCE(SUM(s.Qty), 0) AS TotalStock
            FROM Item i
            LEFT JOIN Category c ON c.CategoryID = i.CategoryID
            LEFT JOIN Stock s ON s.ItemID = i.ItemID
            """ + whereClause + """

            GROUP BY i.ItemID, i.Name, i.Code, c.Name, i.HasExpireDate, i.Unit,
                     i.CategoryID, i.Type, i.IsActive, i.DescriptionText, i.ExpireNotifyDays
            ORDER BY i.Name ASC
            LIMIT @offset, @pageSize
        """;

        // A second command needs its own parameters, so the three filter values are bound again
        // with the same normalization as the count.
        await using var command = new MySqlCommand(fetchSql, conn);
        command.Parameters.AddWithValue("@q", string.IsNullOrWhiteSpace(q) ? DBNull.Value : q.Trim());
        command.Parameters.AddWithValue("@categoryId", categoryId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@itemType", itemType ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@offset", offset);
        command.Parameters.AddWithValue("@pageSize", pageSize);

        await using var reader = await command.ExecuteReaderAsync();
        var items = new List<ItemListItem>();
        while (await reader.ReadAsync())
        {
            // CategoryID is checked for DBNull before it is read, so an item without a category
            // gets null. Flag columns are stored as integers and count as true only when equal to
            // 1.
            items.Add(new ItemListItem(
                ItemID: DbRows.Int(reader, "ItemID"),
                ItemName: DbRows.Text(reader, "ItemName"),
                ItemCode: DbRows.Text(reader, "ItemCode"),
                CategoryName: DbRows.Text(reader, "CategoryName"),
                UseLatinNameAsDefault: DbRows.Int(reader, "HasExpireDate") == 1,
                CategoryID: reader.IsDBNull(reader.GetOrdinal("CategoryID")) ? null : DbRows.Int(reader, "CategoryID"),
                ItemNameLatin: DbRows.Text(reader, "Unit"),
                ItemType: DbRows.Int(reader, "Type"),
                IsActive: DbRows.Int(reader, "IsActive") == 1,
                ItemImagePath: DbRows.Text(reader, "DescriptionText"),
                UnitsCount: DbRows.Int(reader, "ExpireNotifyDays"),
                TotalStock: DbRows.Decimal(reader, "TotalStock")
            ));
        }

        return (items, totalCount);
    }

    /// <summary>
    /// Returns at most limit item units whose item name or code contains q, restricted to active
    /// items and kept in rank order.
    /// </summary>
    public async Task<IReadOnlyList<ItemUnitPickResult>> SearchItemUnitsAsync(string q, int limit = 20)
    {
        // A null q is treated as empty. An empty or whitespace-only term returns an empty list
        // without opening a connection.
        var term = (q ?? "").Trim();
        if (term.Length == 0)
            return [];

        // Clamps limit to the range 1 to 50. For example, 0 becomes 1 and 200 becomes 50.
        if (limit < 1) limit = 1;
        if (limit > 50) limit = 50;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // Rank key: names that start with the term sort first (0), names that only contain it sort
        // after (1). Ties are broken by name, then by the default unit first. With the term "tea",
        // "Tea cup" comes before "Green tea".
        const string sqlRanked = """
            SELECT iu.ItemUnitID, iu.ItemID, i.Name AS ItemName, i.Code AS ItemCode, u.Name AS UnitName, iu.IsDefault, iu.ConversionFactor,
                   iu.CalcUnitID AS CalcUnitId, cu.Name AS CalcUnitName,
                   iu.PurchasePrice, iu.SalesPrice, iu.MinSalesPrice, iu.ProfitPct, iu.BoxProfitPct, iu.MixProfitPct, iu.ManualProfit,
                   iu.ShowInSales, iu.ShowInPurchase, iu.ShowInUsage,
                   i.IsRandomWeight AS ItemRandomVarietyWeight
            FROM ItemUnit iu
            INNER JOIN Item i ON i.ItemID = iu.ItemID
            INNER JOIN Unit u ON u.UnitID = iu.UnitID
            LEFT JOIN Unit cu ON cu.UnitID = iu.CalcUnitID
            WHERE (i.Name LIKE CONCAT('%', @q, '%') OR i.Code LIKE CONCAT('%', @q, '%'))
              AND i.IsActive = 1
            ORDER BY
              CASE WHEN i.Name LIKE CONCAT(@q, '%') THEN 0 ELSE 1 END,
              i.Name ASC,
              iu.IsDefault DESC
            LIMIT @lim
            """;

        // Only the ItemUnitID column is read from this query, which fixes both the order and the
        // cutoff for the final result.
        var rankedIds = new List<int>();
        await using (var idsCmd = new MySqlCommand(sqlRanked, conn))
        {
            idsCmd.Parameters.AddWithValue("@q", term);
            idsCmd.Parameters.AddWithValue("@lim", limit);
            await using (var idsReader = await idsCmd.ExecuteReaderAsync())
            {
                while (await idsReader.ReadAsync())
                    rankedIds.Add(DbRows.Int(idsReader, "ItemUnitID"));
            }
        }

        // Returning here also avoids building an empty IN () list, which MySQL would reject.
        if (rankedIds.Count == 0)
            return [];

        // Builds one placeholder per id, such as "@pu0,@pu1,@pu2" for three ids. The ids are bound
        // as parameters rather than written into the SQL text.
        var paramRefs = string.Join(",", rankedIds.Select((_, idx) => $"@pu{idx}"));
        // The $$ raw string keeps single braces literal; only {{paramRefs}} is interpolated.
        var sqlById = $$"""
            SELECT iu.ItemUnitID, iu.ItemID, i.Name AS ItemName, i.Code AS ItemCode, c.Name AS CategoryName, i.HasExpireDate,
                   iu.UnitID, u.Name AS UnitName, iu.IsDefault, iu.ConversionFactor,
                   iu.CalcUnitID AS CalcUnitId, cu.Name AS CalcUnitName,
                   iu.PurchasePrice, iu.SalesPrice, iu.MinSalesPrice, iu.ProfitPct, iu.BoxProfitPct, iu.MixProfitPct, iu.ManualProfit,
                   iu.ShowInSales, iu.ShowInPurchase, iu.ShowInUsage,
                   i.IsRandomWeight AS ItemRandomVarietyWeight
            FROM ItemUnit iu
            INNER JOIN Item i ON i.ItemID = iu.ItemID
            INNER JOIN Unit u ON u.UnitID = iu.UnitID
            LEFT JOIN Unit cu ON cu.UnitID = iu.CalcUnitID
            LEFT JOIN Category c ON c.CategoryID = i.CategoryID
            WHERE iu.ItemUnitID IN ({{paramRefs}})
            """;

        // IN returns rows in no guaranteed order, so rows are collected by ItemUnitID and
        // reordered afterwards.
        var byId = new Dictionary<int, ItemUnitPickResult>(rankedIds.Count);
        await using (var idsCmd2 = new MySqlCommand(sqlById, conn))
        {
            // Placeholder names must match the ones built in paramRefs index for index.
            for (var i = 0; i < rankedIds.Count; i++)
                idsCmd2.Parameters.AddWithValue($"@pu{i}", rankedIds[i]);

            await using var idsReader2 = await idsCmd2.ExecuteReaderAsync();
            while (await idsReader2.ReadAsync())
            {
                var row = new ItemUnitPickResult(
                    ItemUnitID: DbRows.Int(idsReader2, "ItemUnitID"),
                    ItemID: DbRows.Int(idsReader2, "ItemID"),
                    ItemName: DbRows.Text(idsReader2, "ItemName"),
                    ItemCode: DbRows.Text(idsReader2, "ItemCode"),
                    ItemNameLatin: DbRows.Text(idsReader2, "CategoryName"),
                    UseLatinNameAsDefault: DbRows.Int(idsReader2, "HasExpireDate") == 1,
                    UnitID: DbRows.Int(idsReader2, "UnitID"),
                    UnitName: DbRows.Text(idsReader2, "UnitName"),
                    UnitFactory: DbRows.Decimal(idsReader2, "ConversionFactor"),
                    Barcode: DbRows.Text(idsReader2, "CalcUnitName"),
                    SalePrice1: idsReader2.IsDBNull(idsReader2.GetOrdinal("SalesPrice")) ? null : DbRows.Decimal(idsReader2, "SalesPrice"),
                    SalePrice2: idsReader2.IsDBNull(idsReader2.GetOrdinal("MinSalesPrice")) ? null : DbRows.Decimal(idsReader2, "MinSalesPrice"),
                    SalePrice3: idsReader2.IsDBNull(idsReader2.GetOrdinal("ProfitPct")) ? null : DbRows.Decimal(idsReader2, "ProfitPct"),
                    SalePrice4: idsReader2.IsDBNull(idsReader2.GetOrdinal("BoxProfitPct")) ? null : DbRows.Decimal(idsReader2, "BoxProfitPct"),
                    PurPrice: idsReader2.IsDBNull(idsReader2.GetOrdinal("MixProfitPct")) ? null : DbRows.Decimal(idsReader2, "MixProfitPct"),
                    IsDefault: DbRows.Int(idsReader2, "IsDefault") == 1,
                    TrackExpiry: DbRows.Int(idsReader2, "ShowInPurchase") == 1,
                    RequireBatchNo: DbRows.Int(idsReader2, "ShowInSales") == 1,
                    RequireSerial: DbRows.Int(idsReader2, "ShowInUsage") == 1
                );
                // Indexer assignment means a repeated ItemUnitID would overwrite the earlier row
                // instead of throwing.
                byId[row.ItemUnitID] = row;
            }
        }

        // Rebuilds the list in rank order. An id whose detail row is missing, for example one
        // deleted between the two queries, is skipped.
        var detailed = new List<ItemUnitPickResult>(rankedIds.Count);
        foreach (var id in rankedIds)
        {
            if (byId.TryGetValue(id, out var row))
                detailed.Add(row);
        }

        return detailed;
    }

    /// <summary>
    /// Returns one page of units of active items, ordered by item name with the default unit first,
    /// plus the total count.
    /// </summary>
    public async Task<(IReadOnlyList<ItemUnitPickResult> Units, int TotalCount)> BrowseItemUnitsAsync(int page, int pageSize)
    {
        // Out-of-range input is corrected rather than rejected. A page below 1 becomes 1, a
        // pageSize below 1 becomes 20, and one above 100 becomes 100. For example, page 2 with
        // size 20 gives offset 20.
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 20;
        if (pageSize > 100) pageSize = 100;
        var offset = (page - 1) * pageSize;

        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        await using var countCmd = new MySqlCommand(
            """
            SELECT COUNT(*)
            FROM ItemUnit iu
            INNER JOIN Item i ON i.ItemID = iu.ItemID
            WHERE i.IsActive = 1
            """,
            conn);
        // When nothing matches, the method returns at once and skips the fetch query.
        var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync());
        if (total == 0)
            return ([], 0);

        // Uses the same joins and column set as the search detail query, so rows map the same way.
        await using var cmd = new MySqlCommand(
            """
            SELECT iu.ItemUnitID, iu.ItemID, i.Name AS ItemName, i.Code AS ItemCode, c.Name AS CategoryName, i.HasExpireDate,
                   iu.UnitID, u.Name AS UnitName, iu.IsDefault, iu.ConversionFactor,
                   iu.CalcUnitID AS CalcUnitId, cu.Name AS CalcUnitName,
                   iu.PurchasePrice, iu.SalesPrice, iu.MinSalesPrice, iu.ProfitPct, iu.BoxProfitPct, iu.MixProfitPct, iu.ManualProfit,
                   iu.ShowInSales, iu.ShowInPurchase, iu.ShowInUsage,
                   i.IsRandomWeight AS ItemRandomVarietyWeight
            FROM ItemUnit iu
            INNER JOIN Item i ON i.ItemID = iu.ItemID
            INNER JOIN Unit u ON u.UnitID = iu.UnitID
            LEFT JOIN Unit cu ON cu.UnitID = iu.CalcUnitID
            LEFT JOIN Category c ON c.CategoryID = i.CategoryID
            WHERE i.IsActive = 1
            ORDER BY i.Name ASC, iu.IsDefault DESC
            LIMIT @offset, @pageSize
            """,
            conn);
        cmd.Parameters.AddWithValue("@offset", offset);
        cmd.Parameters.AddWithValue("@pageSize", pageSize);

        // The capacity is set to pageSize, the most rows one page can hold.
        var rows = new List<ItemUnitPickResult>(pageSize);
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            rows.Add(new ItemUnitPickResult(
                ItemUnitID: DbRows.Int(reader, "ItemUnitID"),
                ItemID: DbRows.Int(reader, "ItemID"),
                ItemName: DbRows.Text(reader, "ItemName"),
                ItemCode: DbRows.Text(reader, "ItemCode"),
                ItemNameLatin: DbRows.Text(reader, "CategoryName"),
                UseLatinNameAsDefault: DbRows.Int(reader, "HasExpireDate") == 1,
                UnitID: DbRows.Int(reader, "UnitID"),
                UnitName: DbRows.Text(reader, "UnitName"),
                UnitFactory: DbRows.Decimal(reader, "ConversionFactor"),
                Barcode: DbRows.Text(reader, "CalcUnitName"),
                SalePrice1: reader.IsDBNull(reader.GetOrdinal("SalesPrice")) ? null : DbRows.Decimal(reader, "SalesPrice"),
                SalePrice2: reader.IsDBNull(reader.GetOrdinal("MinSalesPrice")) ? null : DbRows.Decimal(reader, "MinSalesPrice"),
                SalePrice3: reader.IsDBNull(reader.GetOrdinal("ProfitPct")) ? null : DbRows.Decimal(reader, "ProfitPct"),
                SalePrice4: reader.IsDBNull(reader.GetOrdinal("BoxProfitPct")) ? null : DbRows.Decimal(reader, "BoxProfitPct"),
                PurPrice: reader.IsDBNull(reader.GetOrdinal("MixProfitPct")) ? null : DbRows.Decimal(reader, "MixProfitPct"),
                IsDefault: DbRows.Int(reader, "IsDefault") == 1,
                TrackExpiry: DbRows.Int(reader, "ShowInPurchase") == 1,
                RequireBatchNo: DbRows.Int(reader, "ShowInSales") == 1,
                RequireSerial: DbRows.Int(reader, "ShowInUsage") == 1
            ));
        }

        return (rows, total);
    }

    /// <summary>
    /// Lists every unit of one item, with the default unit first and then by ItemUnitID. The item's
    /// IsActive flag is not checked here. When storeId is given, each unit carries its stock in
    /// that store; otherwise its stock is 0.
    /// </summary>
    public async Task<IReadOnlyList<ItemUnitForPickerDto>> GetItemUnitsForPickerAsync(int itemId, int? storeId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        // The store variant uses a correlated subquery that sums Stock rows of this item in the
        // store whose ItemUnitID is this unit or NULL. Rows with a NULL unit are therefore added
        // to every unit of the item. COALESCE yields 0 when no row matches.
        var sql = storeId.HasValue
            ? """
              SELECT iu.ItemUnitID, iu.UnitID, u.Name AS UnitName, iu.ConversionFactor, iu.IsDefault,
                     iu.CalcUnitID AS CalcUnitId, cu.Name AS CalcUnitName,
                     iu.PurchasePrice, iu.SalesPrice, iu.MinSalesPrice, iu.ProfitPct, iu.BoxProfitPct, iu.MixProfitPct, iu.ManualProfit,
                     iu.ShowInSales, iu.ShowInPurchase, iu.ShowInUsage,
                     COALESCE((SELECT SUM(s.Qty) FROM Stock s WHERE s.ItemID = iu.ItemID AND s.StoreID = @storeId
                               AND (s.ItemUnitID = iu.ItemUnitID OR s.ItemUnitID IS NULL)), 0) AS StockQty
              FROM ItemUnit iu
              JOIN Unit u ON u.UnitID = iu.UnitID
              LEFT JOIN Unit cu ON cu.UnitID = iu.CalcUnitID
              WHERE iu.ItemID = @itemId
              ORDER BY iu.IsDefault DESC, iu.ItemUnitID ASC
              """
            : """
              SELECT iu.ItemUnitID, iu.UnitID, u.Name AS UnitName, iu.ConversionFactor, iu.IsDefault,
                     iu.CalcUnitID AS CalcUnitId, cu.Name AS CalcUnitName,
                     iu.PurchasePrice, iu.SalesPrice, iu.MinSalesPrice, iu.ProfitPct, iu.BoxProfitPct, iu.MixProfitPct, iu.ManualProfit,
                     iu.ShowInSales, iu.ShowInPurchase, iu.ShowInUsage,
                     0 AS StockQty
              FROM ItemUnit iu
              JOIN Unit u ON u.UnitID = iu.UnitID
              LEFT JOIN Unit cu ON cu.UnitID = iu.CalcUnitID
              WHERE iu.ItemID = @itemId
              ORDER BY iu.IsDefault DESC, iu.ItemUnitID ASC
              """;

        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@itemId", itemId);
        // @storeId is bound only when the chosen SQL refers to it.
        if (storeId.HasValue)
            cmd.Parameters.AddWithValue("@storeId", storeId.Value);

        var result = new List<ItemUnitForPickerDto>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // CalcUnitName comes from a LEFT JOIN and can be NULL, so it is checked before being
            // read.
            result.Add(new ItemUnitForPickerDto(
                ItemUnitID: DbRows.Int(reader, "ItemUnitID"),
                UnitID: DbRows.Int(reader, "UnitID"),
                UnitName: DbRows.Text(reader, "UnitName"),
                UnitFactory: DbRows.Decimal(reader, "ConversionFactor"),
                Barcode: reader.IsDBNull(reader.GetOrdinal("CalcUnitName")) ? null : DbRows.Text(reader, "CalcUnitName"),
                SalePrice1: reader.IsDBNull(reader.GetOrdinal("SalesPrice")) ? null : DbRows.Decimal(reader, "SalesPrice"),
                SalePrice2: reader.IsDBNull(reader.GetOrdinal("MinSalesPrice")) ? null : DbRows.Decimal(reader, "MinSalesPrice"),
                SalePrice3: reader.IsDBNull(reader.GetOrdinal("ProfitPct")) ? null : DbRows.Decimal(reader, "ProfitPct"),
                SalePrice4: reader.IsDBNull(reader.GetOrdinal("BoxProfitPct")) ? null : DbRows.Decimal(reader, "BoxProfitPct"),
                PurPrice: reader.IsDBNull(reader.GetOrdinal("MixProfitPct")) ? null : DbRows.Decimal(reader, "MixProfitPct"),
                IsDefault: DbRows.Int(reader, "IsDefault") == 1,
                StockBalance: DbRows.Decimal(reader, "StockQty"),
                RequireBatchNo: DbRows.Int(reader, "ShowInSales") == 1,
                TrackExpiry: DbRows.Int(reader, "ShowInPurchase") == 1,
                RequireSerial: DbRows.Int(reader, "ShowInUsage") == 1
                ));
        }

        return result;
    }
}
