/*
 * Serves the point-of-sale screen with read-only catalog data: the session context, the receipt
 * header, paged item search, code lookup and reloading of known units. Each public method opens
 * its own connection from the injected factory, and no other state is shared between calls.
 * GetContextAsync, SearchAsync and LookupAsync read settings first through ReadSettingsAsync and
 * clamp page size and price tier against them. Search first turns the query into a page of item
 * ids with PageIdsAsync. LoadCardsAsync then builds item cards for those ids, and
 * AttachBalancesAsync adds a stock balance per unit and restores the id order. Lookups resolve one
 * unit id and reach the same balance step through LoadCardsByUnitIdsAsync.
 */
using System.Data.Common;
using System.Globalization;
using TeldaLio.Web.Data;
using TeldaLio.Web.Models.Pos;

namespace TeldaLio.Web.Services;

/// <summary>
/// Read-only POS catalog. Every query is a short, non-transactional statement.
///
/// Two search strategies, chosen by corpus size:
///   * small catalogs (&lt;= ServerSearchThreshold items) are reported in client mode;
///   * larger catalogs use server search, paged and prefix-first.
/// </summary>
public sealed class PosCatalogService
{
    /// <summary>
    /// Set only by the constructor; every public method creates and disposes its own connection
    /// from it, so no connection outlives a call.
    /// </summary>
    private TeldaLio.Web.Data.MelroliaConnectionFactory connectionFactory;

    /// <summary>Rule key of the walk-in customer account that a cash sale without a customer posts to.</summary>
    public const string WalkInCustomerRuleKey = "POS_WALKIN_CUSTOMER";
    /// <summary>
    /// Bounds for the page size; ReadSettingsAsync clamps the stored default to the same range, so
    /// settings and request agree.
    /// </summary>
    private const int MinPageSize = 20;
    private const int MaxPageSize = 500;

    // Cap OFFSET so a malformed page cannot turn into a full scan; deep pagination is a UX
    // smell, never a legitimate request -- the barcode/code paths are the precise jump.
    private const int MaxOffset = 30000;

    public PosCatalogService(MelroliaConnectionFactory db) => connectionFactory = db;

    /// <summary>All reference data for a billing session in one go: settings, stores, tiers,
    /// categories and payment methods. Everything the screen needs before the first keystroke.</summary>
    public async Task<PosCatalogContextDto> GetContextAsync()
    {
        await using DbConnection conn = connectionFactory.CreateConnection();
        await conn.OpenAsync();

        PosSettings settings = await ReadSettingsAsync(conn, null);

        // A null scalar becomes 0, and since the threshold is clamped to at least 100, an empty
        // result always selects the first of the two mode labels below.
        int cachedCount = await ScalarIntAsync(conn, daa.hnb.bth()) ?? 0;

        // Each store row becomes a DTO whose default flag is true only when the column equals
        // exactly 1.
        List<PosStoreDto> stores = [];
        await using (DbCommand storeCmd = conn.CreateCommand(daa.hnb.btI()))
        await using (DbDataReader r = await storeCmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
                stores.Add(new PosStoreDto(DbRows.Int(r, daa.hnb.bLG()), DbRows.Text(r, daa.hnb.bLw()),
                    DbRows.Int(r, daa.hnb.Sz()) == 1));
        }

        List<PosCategoryDto> categories = [];
        await using (DbCommand catCmd = conn.CreateCommand(daa.hnb.bti()))
        await using (DbDataReader r = await catCmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
                categories.Add(new PosCategoryDto(DbRows.Int(r, daa.hnb.QP()), DbRows.Text(r, daa.hnb.iR()),
                    DbRows.Int(r, daa.hnb.btJ())));
        }

        // Default store: the configured id when set and positive, else the store flagged as
        // default, else the first store returned, else null when there are no stores.
        int? defaultStoreId = settings.DefaultStoreId
            ?? stores.FirstOrDefault(x => x.IsDefault)?.StoreID
            ?? stores.FirstOrDefault()?.StoreID;

        List<PosPaymentMethodDto> payments = [];
        await using (DbCommand payCmd = conn.CreateCommand(daa.hnb.btj()))
        await using (DbDataReader r = await payCmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                // Four flag columns become booleans by comparing with 1; the last two columns are
                // read as decimals.
                payments.Add(new PosPaymentMethodDto(
                    DbRows.Int(r, daa.hnb.bms()),
                    DbRows.Text(r, daa.hnb.bmT()),
                    DbRows.Text(r, daa.hnb.bmt()),
                    DbRows.Text(r, daa.hnb.bmU()),
                    DbRows.Int(r, daa.hnb.bmy()) == 1,
                    DbRows.Int(r, daa.hnb.bmZ()) == 1,
                    DbRows.Int(r, daa.hnb.bmx()) == 1,
                    DbRows.Int(r, daa.hnb.bmY()) == 1,
                    DbRows.Decimal(r, daa.hnb.bmw()),
                    DbRows.Decimal(r, daa.hnb.bmX())));
            }
        }

        // The mode label is chosen by comparing the scalar count with ServerSearchThreshold; e.g.
        // count 2500 with threshold 3000 picks the first label, count 4000 the second.
        PosCatalogContextDto context = new(
            cachedCount <= settings.ServerSearchThreshold ? daa.hnb.btk() : daa.hnb.btK(),
            cachedCount,
            settings.PageSize,
            settings.ServerSearchThreshold,
            settings.DefaultPriceTier,
            defaultStoreId,
            settings.AllowNegativeStock,
            settings.MaxDiscountPercent,
            settings.AllowCreditSale,
            settings.AllowReturnWithoutInvoice,
            stores,
            categories,
            [
                new PosPriceTierDto(1, daa.hnb.btL()),
                new PosPriceTierDto(2, daa.hnb.btl()),
                new PosPriceTierDto(3, daa.hnb.btM()),
                new PosPriceTierDto(4, daa.hnb.btm()),
            ],
            payments);
        return context;
    }

    /// <summary>Receipt header: letterhead + logo path. The activity label is resolved by the
    /// institution profile registry from the stored activity and the item type.</summary>
    public async Task<PosReceiptHeaderDto> GetReceiptHeaderAsync()
    {
        await using DbConnection conn = connectionFactory.CreateConnection();
        await conn.OpenAsync();
        await using DbCommand cmd = conn.CreateCommand(daa.hnb.btN());
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        // With no header row a default DTO is returned, carrying two fixed strings and nulls for
        // every optional field.
        if (!await r.ReadAsync()) return new PosReceiptHeaderDto(daa.hnb.btn(), null, null, null, null, null, null, null, null, null, daa.hnb.btO());

        // Both DBNull and zero-length text map to null; whitespace-only text is kept as it is.
        string? NullIfEmpty(string c) => r.IsDBNull(r.GetOrdinal(c)) || DbRows.Text(r, c).Length == 0 ? null : DbRows.Text(r, c);
        return new PosReceiptHeaderDto(
            CompanyName: DbRows.Text(r, daa.hnb.bto()),
            Activity: TeldaLio.Web.Services.Institutions.InstitutionProfileRegistry.ActivityLabel(NullIfEmpty(daa.hnb.Sh()), DbRows.Text(r, daa.hnb.btP()), false),
            Website: NullIfEmpty(daa.hnb.eG()),
            Email: NullIfEmpty(daa.hnb.eF()),
            TaxNumber: NullIfEmpty(daa.hnb.ef()),
            Phone: NullIfEmpty(daa.hnb.btp()),
            WelcomeMessage: NullIfEmpty(daa.hnb.btQ()),
            FooterMessage: NullIfEmpty(daa.hnb.btq()),
            CurrencyName: NullIfEmpty(daa.hnb.btR()),
            Address: NullIfEmpty(daa.hnb.btr()),
            LogoUrl: DbRows.Text(r, daa.hnb.btS()));
    }

    /// <summary>
    /// Returns one page of item cards plus a hasMore flag and the elapsed milliseconds, which cover
    /// settings, id queries and card loading.
    /// </summary>
    public async Task<PosCatalogPageDto> SearchAsync(string? query, int? categoryId, int storeId,
        int priceTier, int page, int? pageSize, bool canViewCost)
    {
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        await using DbConnection conn = connectionFactory.CreateConnection();
        await conn.OpenAsync();

        PosSettings settings = await ReadSettingsAsync(conn, null);
        // Request size wins over the setting, then is clamped: pageSize 5 gives 20, null with a
        // stored 100 gives 100, 900 gives 500.
        int take = Math.Clamp(pageSize ?? settings.PageSize, MinPageSize, MaxPageSize);
        page = Math.Max(1, page);
        // Zero or negative falls back to the default tier; anything else is forced into 1..4, so 7
        // becomes 4.
        priceTier = Math.Clamp(priceTier <= 0 ? settings.DefaultPriceTier : priceTier, 1, 4);

        string q = (query ?? daa.hnb.cr()).Trim();
        // E.g. page 3 with take 100 skips 200 rows; page 302 gives 30100, which exceeds MaxOffset
        // and throws before any id query runs.
        int skip = (page - 1) * take;
        if (skip > MaxOffset)
            throw new InvalidOperationException(daa.hnb.bUD());

        // Page 1 asks for prefix hits first; when they do not fill the page, containment hits
        // top it up in a second query.
        List<int> ids;
        bool hasMore;
        // Only a non-empty query on page 1 takes the two-step path; later pages and empty queries
        // use one query with offset.
        if (q.Length > 0 && page == 1)
        {
            // hasMore is computed from a take+1 fetch.
            ids = await PageIdsAsync(conn, q, categoryId, SearchMode.Prefix, take + 1, 0);
            hasMore = ids.Count > take;
            if (hasMore) ids.RemoveAt(ids.Count - 1);
            if (!hasMore && ids.Count < take)
            {
                // Asks for the remaining slots plus one: 60 prefix hits with take 100 request 41;
                // 41 rows mean hasMore, one is dropped, and the page holds 100.
                List<int> more = await PageIdsAsync(conn, q, categoryId, SearchMode.ContainsOnly, take - ids.Count + 1, 0);
                hasMore = more.Count > take - ids.Count;
                if (hasMore) more.RemoveAt(more.Count - 1);
                ids.AddRange(more);
            }
        }
        else
        {
            // An empty query uses SearchMode.None, which adds no text filter and binds no pattern
            // parameter.
            ids = await PageIdsAsync(conn, q, categoryId, q.Length > 0 ? SearchMode.Any : SearchMode.None, take + 1, skip);
            hasMore = ids.Count > take;
            if (hasMore) ids.RemoveAt(ids.Count - 1);
        }

        IReadOnlyList<PosItemCardDto> items = await LoadCardsAsync(conn, ids, storeId, priceTier, canViewCost);
        sw.Stop();
        return new PosCatalogPageDto(items, page, take, hasMore, (int)sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Returns null for blank codes and for codes that none of the three queries resolves to a unit
    /// id.
    /// </summary>
    public async Task<PosItemCardDto?> LookupAsync(string code, int storeId, int priceTier, bool canViewCost)
    {
        code = (code ?? daa.hnb.cr()).Trim();
        if (code.Length == 0) return null;

        await using DbConnection conn = connectionFactory.CreateConnection();
        await conn.OpenAsync();
        PosSettings settings = await ReadSettingsAsync(conn, null);
        priceTier = Math.Clamp(priceTier <= 0 ? settings.DefaultPriceTier : priceTier, 1, 4);

        // Cascade: every scanner writes one or more of these three keyspaces, and an operator's
        // keyboard-wedge gun is indistinguishable from manual entry, so all three are tried.
        int? unitId = null;
        // Queries run in order, and each runs only while no unit id has been found, so the first
        // match wins. DBNull counts as no match.
        DbCommand cmd = conn.CreateCommand(daa.hnb.btU());
        await using (cmd)
        {
            cmd.Parameters.AddWithValue(daa.hnb.fI(), code);
            if (await cmd.ExecuteScalarAsync() is object o && o != DBNull.Value) unitId = Convert.ToInt32(o);
        }
        if (unitId == null)
        {
            cmd = conn.CreateCommand(daa.hnb.btu());
            await using (cmd)
            {
                cmd.Parameters.AddWithValue(daa.hnb.fI(), code);
                if (await cmd.ExecuteScalarAsync() is object o2 && o2 != DBNull.Value) unitId = Convert.ToInt32(o2);
            }
        }
        if (unitId == null)
        {
            cmd = conn.CreateCommand(daa.hnb.btV());
            await using (cmd)
            {
                cmd.Parameters.AddWithValue(daa.hnb.fI(), code);
                if (await cmd.ExecuteScalarAsync() is object o3 && o3 != DBNull.Value) unitId = Convert.ToInt32(o3);
            }
        }
        if (unitId == null) return null;

        // Reuses the unit-id path with a single id, so the card gets its balance from
        // AttachBalancesAsync; the first card is returned.
        IReadOnlyList<PosItemCardDto> cards = await LoadCardsByUnitIdsAsync(conn, [unitId.Value], storeId, priceTier, canViewCost);
        return cards.FirstOrDefault();
    }

    public async Task<IReadOnlyList<PosItemCardDto>> GetByUnitIdsAsync(IReadOnlyList<int> itemUnitIds,
        int storeId, int priceTier, bool canViewCost)
    {
        // Empty input returns without opening a connection.
        if (itemUnitIds.Count == 0) return [];
        await using DbConnection conn = connectionFactory.CreateConnection();
        await conn.OpenAsync();
        // Unlike SearchAsync and LookupAsync, the tier is only clamped, with no settings fallback:
        // 0 becomes 1, not the default tier.
        return await LoadCardsByUnitIdsAsync(conn, itemUnitIds, storeId,
            Math.Clamp(priceTier, 1, 4), canViewCost);
    }

    // ----------------------------------------------------------------- internals

    private enum SearchMode { None, Prefix, ContainsOnly, Any }

    /// <summary>
    /// Builds the id query text from fixed fragments and binds only the parameters that the chosen
    /// fragments use; take is bound in every mode.
    /// </summary>
    private static async Task<List<int>> PageIdsAsync(DbConnection conn, string q,
        int? categoryId, SearchMode mode, int take, int skip)
    {
        string live = daa.hnb.btv();
        // A category id of zero or below means no category filter, and the same test later decides
        // whether the category parameter is bound.
        string cat = categoryId.HasValue && categoryId.Value > 0 ? daa.hnb.btW() : daa.hnb.cr();

        string RankedBranch(string col)
            => daa.hnb.Qs() + live + cat + daa.hnb.QT() + col + daa.hnb.Qt();

        string ranked;
        if (mode == SearchMode.Prefix)
        {
            // Prefix mode joins three ranked branches. They share the same base and category
            // fragments and differ only in the column passed in. No skip is bound, since this mode
            // is only used with offset 0 on page 1.
            ranked = daa.hnb.btw() + RankedBranch(daa.hnb.bka()) + daa.hnb.btX() + RankedBranch(daa.hnb.bRc()) + daa.hnb.btX() + RankedBranch(daa.hnb.QN()) + daa.hnb.btx();
        }
        else
        {
            List<string> where = [live];
            if (categoryId.HasValue && categoryId.Value > 0) where.Add(daa.hnb.btY());
            // SearchMode.None adds no text condition, so only the base and category conditions
            // remain.
            if (mode == SearchMode.ContainsOnly) where.Add(daa.hnb.bty());
            else if (mode == SearchMode.Any) where.Add(daa.hnb.btZ());
            ranked = daa.hnb.btz() + string.Join(daa.hnb.Ig(), where) + daa.hnb.bUA();
        }

        await using DbCommand cmd = conn.CreateCommand(ranked);
        cmd.Parameters.AddWithValue(daa.hnb.bUa(), take);
        if (mode != SearchMode.Prefix)
            cmd.Parameters.AddWithValue(daa.hnb.bUB(), skip);
        if (categoryId.HasValue && categoryId.Value > 0)
            cmd.Parameters.AddWithValue(daa.hnb.ue(), categoryId.Value);
        if (mode != SearchMode.None)
        {
            // The first pattern is the escaped query with a fixed suffix. Modes other than Prefix
            // also bind a second pattern that wraps it on both sides.
            cmd.Parameters.AddWithValue(daa.hnb.bUb(), Escape(q) + daa.hnb.dv());
            if (mode != SearchMode.Prefix)
                cmd.Parameters.AddWithValue(daa.hnb.bUC(), daa.hnb.dv() + Escape(q) + daa.hnb.dv());
        }

        List<int> ids = new(take);
        await using DbDataReader r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) ids.Add(DbRows.Int(r, daa.hnb.QM()));
        return ids;
    }

    private static async Task<IReadOnlyList<PosItemCardDto>> LoadCardsAsync(DbConnection conn,
        List<int> itemIds, int storeId, int priceTier, bool canViewCost)
    {
        // With no ids, no query is run.
        if (itemIds.Count == 0) return [];
        List<PosItemCardDto> cards = new(itemIds.Count);

        // Ids are inlined into the SQL text as invariant-culture integers, not bound as
        // parameters, so the command text changes with each id list.
        DbCommand cmd = conn.CreateCommand(daa.hnb.bHI() + CardColumns(priceTier, canViewCost) + daa.hnb.bts() + InList(itemIds) + daa.hnb.fb());
        await using (cmd)
        await using (DbDataReader r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) cards.Add(MapCard(r, canViewCost, 0m));

        // Ids the first query did not return are loaded with the fallback clause; search
        // relevance order is restored in AttachBalancesAsync.
        List<int> missing = itemIds.Except(cards.Select(c => c.ItemID)).ToList();
        // The second query runs only for ids the first clause did not return; its cards are
        // appended after the first batch.
        if (missing.Count > 0)
        {
            cmd = conn.CreateCommand(daa.hnb.bHI() + CardColumns(priceTier, canViewCost) + daa.hnb.btT() + InList(missing) + daa.hnb.fb());
            await using (cmd)
            await using (DbDataReader r = await cmd.ExecuteReaderAsync())
                while (await r.ReadAsync()) cards.Add(MapCard(r, canViewCost, 0m));
        }

        // Passing itemIds as the order makes the result follow search relevance, not the order in
        // which rows came back.
        return await AttachBalancesAsync(conn, cards, itemIds, storeId);
    }

    private static async Task<IReadOnlyList<PosItemCardDto>> LoadCardsByUnitIdsAsync(DbConnection conn,
        IReadOnlyList<int> unitIds, int storeId, int priceTier, bool canViewCost)
    {
        List<PosItemCardDto> cards = new(unitIds.Count);
        // Only the first 1000 unit ids are queried; any beyond that get no card.
        await using (DbCommand cmd = conn.CreateCommand(daa.hnb.bHI() + CardColumns(priceTier, canViewCost) + daa.hnb.btt() + InList(unitIds.Take(1000).ToList()) + daa.hnb.fb()))
        await using (DbDataReader r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync()) cards.Add(MapCard(r, canViewCost, 0m));
        return await AttachBalancesAsync(conn, cards, null, storeId);
    }

    private static async Task<IReadOnlyList<PosItemCardDto>> AttachBalancesAsync(DbConnection conn,
        List<PosItemCardDto> cards, List<int>? order, int storeId)
    {
        // An empty list is returned as is, with no balance query.
        if (cards.Count == 0) return cards;
        List<int> unitIds = cards.Select(c => c.ItemUnitID).ToList();
        Dictionary<int, decimal> balances = new(unitIds.Count);

        // The store condition and its parameter are added only for a positive storeId; otherwise
        // no store filter is applied.
        await using (DbCommand cmd = conn.CreateCommand(daa.hnb.btF() + InList(unitIds) + daa.hnb.btf()
            + (storeId > 0 ? daa.hnb.btG() : daa.hnb.cr()) + daa.hnb.btg()))
        {
            if (storeId > 0) cmd.Parameters.AddWithValue(daa.hnb.Xt(), storeId);
            await using DbDataReader r = await cmd.ExecuteReaderAsync();
            // If several rows share a unit id, the later row overwrites the earlier one.
            while (await r.ReadAsync())
                balances[DbRows.Int(r, daa.hnb.Ql())] = DbRows.Decimal(r, daa.hnb.btH());
        }

        // Cards are built with balance 0; each gets the value read for its ItemUnitID, and 0
        // remains when no row came back for that unit.
        List<PosItemCardDto> withBalance = cards
            .Select(c => c with { Balance = balances.GetValueOrDefault(c.ItemUnitID) })
            .ToList();

        if (order is null) return withBalance;
        Dictionary<int, int> rank = new(order.Count);
        // TryAdd keeps the first position of a repeated id. Cards whose item id is not in the
        // order sort last, and the stable OrderBy keeps their relative order.
        for (int i = 0; i < order.Count; i++) rank.TryAdd(order[i], i);
        return withBalance.OrderBy(c => rank.GetValueOrDefault(c.ItemID, int.MaxValue)).ToList();
    }

    /// <summary>
    /// The tier number is concatenated into the column text, which relies on callers having clamped
    /// it to 1..4. canViewCost picks one of two column fragments.
    /// </summary>
    private static string CardColumns(int priceTier, bool canViewCost) => daa.hnb.QJ() + priceTier + daa.hnb.Qj() +
        (canViewCost ? daa.hnb.Qk() : daa.hnb.QK()) + daa.hnb.QL();

    /// <summary>
    /// The cost column is read only when canViewCost is true; otherwise the card's cost is null.
    /// Two text columns are checked for DBNull and become null.
    /// </summary>
    private static PosItemCardDto MapCard(DbDataReader r, bool canViewCost, decimal balance) => new(
        DbRows.Int(r, daa.hnb.Ql()),
        DbRows.Int(r, daa.hnb.QM()),
        DbRows.Text(r, daa.hnb.Qm()), r.IsDBNull(r.GetOrdinal(daa.hnb.QN())) ? null : DbRows.Text(r, daa.hnb.QN()),
        r.IsDBNull(r.GetOrdinal(daa.hnb.Qn())) ? null : DbRows.Text(r, daa.hnb.Qn()),
        DbRows.Text(r, daa.hnb.QO()),
        DbRows.Decimal(r, daa.hnb.Qo()), DbRows.Int(r, daa.hnb.QP()), DbRows.Text(r, daa.hnb.iR()),
        DbRows.Decimal(r, daa.hnb.Qp()), balance,
        DbRows.Int(r, daa.hnb.QQ()) == 1, DbRows.Int(r, daa.hnb.Qq()) == 1,
        canViewCost ? DbRows.Decimal(r, daa.hnb.QR()) : null);

    /// <summary>
    /// Ids are joined with a fixed separator using invariant culture, so the output has no
    /// locale-specific digits or group separators. An empty collection yields a fixed fallback
    /// string.
    /// </summary>
    private static string InList(IReadOnlyCollection<int> ids)
        => ids.Count == 0 ? daa.hnb.Fg() : string.Join(daa.hnb.EB(), ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));

    /// <summary>Escape LIKE metacharacters so user input matches literally.</summary>
    private static string Escape(string s) => s
        .Replace(daa.hnb.Qr(), daa.hnb.QS())
        .Replace(daa.hnb.dv(), daa.hnb.mo())
        .Replace(daa.hnb.mQ(), daa.hnb.mn());

    /// <summary>POS settings read from the key/value settings table. Every key the POS
    /// understands falls back to a default so the screen works before an admin tunes
    /// anything.</summary>
    internal sealed record PosSettings(
        int ServerSearchThreshold, int PageSize, int DefaultPriceTier,
        decimal MaxDiscountPercent, bool AllowCreditSale,
        bool AllowReturnWithoutInvoice, bool AllowNegativeStock,
        int? DefaultStoreId, string ReceiptPaperSize);

    /// <summary>
    /// Accepts an optional transaction so it can run inside a caller's transaction; within this
    /// class it is always called with null.
    /// </summary>
    internal static async Task<PosSettings> ReadSettingsAsync(DbConnection conn, DbTransaction? tx)
    {
        string[] keys =
        [
            daa.hnb.aWd(), daa.hnb.aWb(), daa.hnb.avz(), daa.hnb.aWa(), daa.hnb.avx(),
            daa.hnb.avy(), daa.hnb.aWc(), daa.hnb.aVp(), daa.hnb.aVx(),
        ];
        // Parameter names are a fixed prefix plus the key's index, so nine keys bind nine
        // parameters in the same order as the array.
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        // One round trip for all keys.
        string sql = daa.hnb.bUc() + string.Join(daa.hnb.EB(), keys.Select((_, i) => daa.hnb.BxQ() + i)) + daa.hnb.fb();
        await using (DbCommand cmd = tx is null ? conn.CreateCommand(sql) : conn.CreateCommand(sql, tx))
        {
            for (int i = 0; i < keys.Length; i++) cmd.Parameters.AddWithValue(daa.hnb.BxQ() + i, keys[i]);
            await using DbDataReader r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                string key = DbRows.Text(r, daa.hnb.ack());
                string val = DbRows.Text(r, daa.hnb.acM());
                // Rows with a blank key or blank value are skipped, so that setting keeps its
                // default; a repeated key keeps the last value read.
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(val)) continue;
                values[key] = val.Trim();
            }
        }
        // The default store is set only for a parseable positive integer; 0, negatives and text
        // give null, which lets GetContextAsync fall back to the store list.
        int? storeId = values.TryGetValue(daa.hnb.aVx(), out string? rawStore) && int.TryParse(rawStore, out int s) && s > 0
            ? s : null;
        return new PosSettings(
            ServerSearchThreshold: ReadInt(daa.hnb.aWd(), 3000, 100, 1000000),
            PageSize: ReadInt(daa.hnb.aWb(), 100, MinPageSize, MaxPageSize),
            DefaultPriceTier: ReadInt(daa.hnb.avz(), 1, 1, 4),
            MaxDiscountPercent: ReadDecimal(daa.hnb.aWa(), 10m),
            AllowCreditSale: ReadBool(daa.hnb.avx(), true),
            AllowReturnWithoutInvoice: ReadBool(daa.hnb.avy(), false),
            AllowNegativeStock: ReadBool(daa.hnb.aVp(), false),
            DefaultStoreId: storeId,
            ReceiptPaperSize: values.GetValueOrDefault(daa.hnb.aWc(), daa.hnb.aDz()));

        // An unparseable value uses the fallback, while a parseable value outside the range is
        // clamped.
        int ReadInt(string key, int fallback, int min, int max)
            => values.TryGetValue(key, out string? raw) && int.TryParse(raw, out int v) ? Math.Clamp(v, min, max) : fallback;
        decimal ReadDecimal(string key, decimal fallback)
            => values.TryGetValue(key, out string? raw) && decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v) ? Math.Clamp(v, 0m, 100m) : fallback;
        // A stored value is true only when it equals one fixed string exactly; any other stored
        // value is false, and only a missing key uses the fallback.
        bool ReadBool(string key, bool fallback)
            => values.TryGetValue(key, out string? raw) ? raw == daa.hnb.pc() : fallback;
    }

    private static async Task<int?> ScalarIntAsync(DbConnection conn, string sql)
    {
        await using DbCommand cmd = conn.CreateCommand(sql);
        object? o = await cmd.ExecuteScalarAsync();
        // Both null and DBNull give null; any other value is converted to Int32.
        return o is not null and not DBNull ? Convert.ToInt32(o) : null;
    }
}
