/*
 * Declares two immutable record types that carry item-unit data, each built through an explicit
 * constructor and taken apart by a matching Deconstruct method. Values can only be set at
 * construction or through a `with` copy, and records compare by value across all their properties.
 * The first type holds 19 values, including item-level details. The second holds 15: it drops the
 * item-level fields, adds a stock balance, and orders its trailing flags differently. Neither type
 * calls the other, so converting between them means copying fields by name.
 */
namespace TeldaLio.Web.Models
{
    /// <summary>
    /// Because it declares its own constructor and no parameterless one, `new ItemUnitPickResult {
    /// ... }` with only an initializer does not compile; all 19 arguments must be passed, by
    /// position or by name.
    /// </summary>
    public sealed record ItemUnitPickResult
    {
        public int ItemUnitID { get; init; }

        public int ItemID { get; init; }

        public string ItemCode { get; init; }

        public string ItemName { get; init; }

        /// <summary>
        /// Nothing ties this to UseLatinNameAsDefault, so the flag can be true while this name is
        /// null; code that picks a display name must handle that pair.
        /// </summary>
        public string? ItemNameLatin { get; init; }

        public bool UseLatinNameAsDefault { get; init; }

        public int UnitID { get; init; }

        public string UnitName { get; init; }

        public decimal UnitFactory { get; init; }

        public string? Barcode { get; init; }

        /// <summary>
        /// The prices are nullable, so a missing price (null) stays distinct from 0m, and two
        /// records differing only in null versus 0 compare unequal.
        /// </summary>
        public decimal? SalePrice1 { get; init; }

        public decimal? SalePrice2 { get; init; }

        public decimal? SalePrice3 { get; init; }

        public decimal? SalePrice4 { get; init; }

        public decimal? PurPrice { get; init; }

        public bool IsDefault { get; init; }

        public bool TrackExpiry { get; init; }

        public bool RequireBatchNo { get; init; }

        public bool RequireSerial { get; init; }

        /// <summary>
        /// Argument order here defines positional construction, and Deconstruct mirrors it exactly;
        /// reordering one without the other silently swaps same-typed values.
        /// </summary>
        public ItemUnitPickResult(
            int ItemUnitID,
            int ItemID,
            string ItemCode,
            string ItemName,
            string? ItemNameLatin,
            bool UseLatinNameAsDefault,
            int UnitID,
            string UnitName,
            decimal UnitFactory,
            string? Barcode,
            decimal? SalePrice1,
            decimal? SalePrice2,
            decimal? SalePrice3,
            decimal? SalePrice4,
            decimal? PurPrice,
            bool IsDefault,
            bool TrackExpiry,
            bool RequireBatchNo,
            bool RequireSerial)
        {
            // `this.` is required because each parameter shadows the property of the same name;
            // without it every line would assign the parameter to itself and leave the properties
            // at their defaults.
            this.ItemUnitID = ItemUnitID;
            this.ItemID = ItemID;
            this.ItemCode = ItemCode;
            this.ItemName = ItemName;
            this.ItemNameLatin = ItemNameLatin;
            this.UseLatinNameAsDefault = UseLatinNameAsDefault;
            this.UnitID = UnitID;
            this.UnitName = UnitName;
            this.UnitFactory = UnitFactory;
            this.Barcode = Barcode;
            this.SalePrice1 = SalePrice1;
            this.SalePrice2 = SalePrice2;
            this.SalePrice3 = SalePrice3;
            this.SalePrice4 = SalePrice4;
            this.PurPrice = PurPrice;
            this.IsDefault = IsDefault;
            this.TrackExpiry = TrackExpiry;
            this.RequireBatchNo = RequireBatchNo;
            this.RequireSerial = RequireSerial;
        }

        /// <summary>
        /// Enables `var (a, b, ...) = result;` with exactly 19 targets, discards allowed. The out
        /// order matches the constructor, so a deconstruct-then-construct round trip keeps each
        /// value in place.
        /// </summary>
        public void Deconstruct(
            out int ItemUnitID,
            out int ItemID,
            out string ItemCode,
            out string ItemName,
            out string? ItemNameLatin,
            out bool UseLatinNameAsDefault,
            out int UnitID,
            out string UnitName,
            out decimal UnitFactory,
            out string? Barcode,
            out decimal? SalePrice1,
            out decimal? SalePrice2,
            out decimal? SalePrice3,
            out decimal? SalePrice4,
            out decimal? PurPrice,
            out bool IsDefault,
            out bool TrackExpiry,
            out bool RequireBatchNo,
            out bool RequireSerial)
        {
            ItemUnitID = this.ItemUnitID;
            ItemID = this.ItemID;
            ItemCode = this.ItemCode;
            ItemName = this.ItemName;
            ItemNameLatin = this.ItemNameLatin;
            UseLatinNameAsDefault = this.UseLatinNameAsDefault;
            UnitID = this.UnitID;
            UnitName = this.UnitName;
            UnitFactory = this.UnitFactory;
            Barcode = this.Barcode;
            SalePrice1 = this.SalePrice1;
            SalePrice2 = this.SalePrice2;
            SalePrice3 = this.SalePrice3;
            SalePrice4 = this.SalePrice4;
            PurPrice = this.PurPrice;
            IsDefault = this.IsDefault;
            TrackExpiry = this.TrackExpiry;
            RequireBatchNo = this.RequireBatchNo;
            RequireSerial = this.RequireSerial;
        }
    }
}

namespace TeldaLio.Web.Models
{
    /// <summary>
    /// Unlike ItemUnitPickResult, this type carries no item ID, code or names, and adds
    /// StockBalance. A `with` expression copies through the compiler-generated copy constructor,
    /// not the constructor below.
    /// </summary>
    public sealed record ItemUnitForPickerDto
    {
        public int ItemUnitID { get; init; }

        public int UnitID { get; init; }

        public string UnitName { get; init; }

        public decimal UnitFactory { get; init; }

        public string? Barcode { get; init; }

        public decimal? SalePrice1 { get; init; }

        public decimal? SalePrice2 { get; init; }

        public decimal? SalePrice3 { get; init; }

        public decimal? SalePrice4 { get; init; }

        public decimal? PurPrice { get; init; }

        public bool IsDefault { get; init; }

        /// <summary>
        /// Non-nullable and set only through the constructor, so every instance has a number here,
        /// with 0 when the caller passes 0.
        /// </summary>
        public decimal StockBalance { get; init; }

        public bool RequireBatchNo { get; init; }

        public bool TrackExpiry { get; init; }

        public bool RequireSerial { get; init; }

        /// <summary>
        /// The trailing flags run StockBalance, RequireBatchNo, TrackExpiry, RequireSerial, while
        /// ItemUnitPickResult uses TrackExpiry before RequireBatchNo; positional calls copied
        /// between the two types would swap those booleans without a compile error.
        /// </summary>
        public ItemUnitForPickerDto(
            int ItemUnitID,
            int UnitID,
            string UnitName,
            decimal UnitFactory,
            string? Barcode,
            decimal? SalePrice1,
            decimal? SalePrice2,
            decimal? SalePrice3,
            decimal? SalePrice4,
            decimal? PurPrice,
            bool IsDefault,
            decimal StockBalance,
            bool RequireBatchNo,
            bool TrackExpiry,
            bool RequireSerial)
        {
            this.ItemUnitID = ItemUnitID;
            this.UnitID = UnitID;
            this.UnitName = UnitName;
            this.UnitFactory = UnitFactory;
            this.Barcode = Barcode;
            this.SalePrice1 = SalePrice1;
            this.SalePrice2 = SalePrice2;
            this.SalePrice3 = SalePrice3;
            this.SalePrice4 = SalePrice4;
            this.PurPrice = PurPrice;
            this.IsDefault = IsDefault;
            this.StockBalance = StockBalance;
            this.RequireBatchNo = RequireBatchNo;
            this.TrackExpiry = TrackExpiry;
            this.RequireSerial = RequireSerial;
        }

        /// <summary>
        /// Outputs 15 values in the constructor's order, including the
        /// RequireBatchNo-before-TrackExpiry order that differs from the other record.
        /// </summary>
        public void Deconstruct(
            out int ItemUnitID,
            out int UnitID,
            out string UnitName,
            out decimal UnitFactory,
            out string? Barcode,
            out decimal? SalePrice1,
            out decimal? SalePrice2,
            out decimal? SalePrice3,
            out decimal? SalePrice4,
            out decimal? PurPrice,
            out bool IsDefault,
            out decimal StockBalance,
            out bool RequireBatchNo,
            out bool TrackExpiry,
            out bool RequireSerial)
        {
            ItemUnitID = this.ItemUnitID;
            UnitID = this.UnitID;
            UnitName = this.UnitName;
            UnitFactory = this.UnitFactory;
            Barcode = this.Barcode;
            SalePrice1 = this.SalePrice1;
            SalePrice2 = this.SalePrice2;
            SalePrice3 = this.SalePrice3;
            SalePrice4 = this.SalePrice4;
            PurPrice = this.PurPrice;
            IsDefault = this.IsDefault;
            StockBalance = this.StockBalance;
            RequireBatchNo = this.RequireBatchNo;
            TrackExpiry = this.TrackExpiry;
            RequireSerial = this.RequireSerial;
        }
    }
}
