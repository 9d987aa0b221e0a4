/*
 * A stock material for quote parts; the editor finds a part's material by Id, then by Grade.
 */
namespace ShopQuote.Core.Domain;

public sealed class Material
{
    public long Id { get; set; }
    public string Grade { get; set; } = "";
    public decimal SizeX { get; set; }
    public decimal SizeY { get; set; }
    public decimal SizeZ { get; set; }
    public decimal UnitCost { get; set; }
    public bool PricingVaries { get; set; }
}
