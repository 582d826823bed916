/*
 * Immutable record that pairs a numeric price tier with its label.
 */
namespace TeldaLio.Web.Models.Pos;

public sealed record PosPriceTierDto(int Tier, string Label);
