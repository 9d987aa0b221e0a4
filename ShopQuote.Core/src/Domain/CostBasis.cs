namespace ShopQuote.Core.Domain;

/// <summary>How a template's Source cost is interpreted.</summary>
public enum CostBasis
{
    /// <summary>
    /// Explicit values keep 0 and 1 fixed if members are reordered.
    /// </summary>
    PerPart = 0,
    Total = 1
}
