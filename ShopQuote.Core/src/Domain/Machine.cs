namespace ShopQuote.Core.Domain;

public sealed class Machine
{
    public long Id { get; set; }
    public string Brand { get; set; } = "";
    public string Model { get; set; } = "";
    public string Nickname { get; set; } = "";
    public decimal ShopRate { get; set; }

    /// <summary>Brand and model together; blank when both are blank.</summary>
    public string BrandAndModel => $"{Brand} {Model}".Trim();
}
