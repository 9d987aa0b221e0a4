namespace ShopQuote.Core.Domain;

/// <summary>The shop's identity and the defaults a new quote starts from.</summary>
public sealed class CompanySettings
{
    public string ShopName { get; set; } = "";
    public decimal OverheadPercent { get; set; }
    public decimal DefaultMarginPercent { get; set; }
    public int QuoteValidDays { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
}
