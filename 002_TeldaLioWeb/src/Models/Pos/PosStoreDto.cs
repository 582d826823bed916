/*
 * Immutable record that pairs a store's ID and name with a flag saying whether it is the default.
 */
namespace TeldaLio.Web.Models.Pos;

public sealed record PosStoreDto(int StoreID, string StoreName, bool IsDefault);
