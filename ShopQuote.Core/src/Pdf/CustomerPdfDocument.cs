/*
 * The printable content of a customer quote: shop and customer details, already-worded labels, and
 * one row per part plus a setup row where a part has setup sell.
 */
namespace ShopQuote.Core.Pdf;

/// <summary>What a customer's quote PDF shows, ready to print.</summary>
public sealed class CustomerPdfDocument
{
    public string ShopName { get; init; } = "";
    public string? ShopAddress { get; init; }
    public string? ShopPhone { get; init; }
    public string? ShopEmail { get; init; }
    public byte[]? Logo { get; init; }
    public string QuoteNumber { get; init; } = "";
    public DateOnly QuotedOn { get; init; }
    /// <summary>
    /// Already worded: for example "8 business days", or "1 business day" for one.
    /// </summary>
    public string LeadTimeLabel { get; init; } = "";
    public string QuoteValidLabel { get; init; } = "";
    /// <summary>
    /// The linked customer's name when one is given, otherwise the name saved on the quote.
    /// </summary>
    public string CustomerName { get; init; } = "";
    public string? CustomerAddress { get; init; }
    public string? CustomerPhone { get; init; }
    public string? CustomerEmail { get; init; }
    public IReadOnlyList<CustomerPdfLine> Lines { get; init; } = [];
    /// <summary>
    /// CustomerPdf builds this as the sum of every row's LineTotal.
    /// </summary>
    public decimal TotalPrice { get; init; }
    public string? CustomerNotes { get; init; }
}

public sealed class CustomerPdfLine
{
    public string PartNumber { get; init; } = "";
    public string Description { get; init; } = "";
    public int Quantity { get; init; }
    public decimal PricePerPart { get; init; }
    public decimal LineTotal { get; init; }
}
