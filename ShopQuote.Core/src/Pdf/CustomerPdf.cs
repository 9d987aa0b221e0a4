// Builds what the customer's PDF shows from a saved quote. Each part is priced with
// QuoteMath.PricePart at the quote's own overhead and margin; a part's setup/NRE sell gets its own
// row after the part, so the rows add up to TotalPrice, the total the editor and the quote list show.
using ShopQuote.Core.Domain;

namespace ShopQuote.Core.Pdf;

public static class CustomerPdf
{
    public static CustomerPdfDocument Create(Quote quote, Customer? customer, CompanySettings company, byte[]? logo)
    {
        var lines = new List<CustomerPdfLine>();
        decimal total = 0;
        foreach (var part in quote.Parts)
        {
            var sell = QuoteMath.PricePart(quote.OverheadPercent, quote.MarginPercent, part);
            total += sell.LineTotal + sell.SetupSell;
            lines.Add(new CustomerPdfLine
            {
                PartNumber = part.PartNumber,
                Description = part.Description,
                Quantity = part.Quantity,
                PricePerPart = sell.PricePer,
                LineTotal = sell.LineTotal,
            });
            if (sell.SetupSell != 0m)
            {
                lines.Add(new CustomerPdfLine
                {
                    PartNumber = part.PartNumber,
                    Description = "Setup / NRE (one time)",
                    Quantity = 1,
                    PricePerPart = sell.SetupSell,
                    LineTotal = sell.SetupSell,
                });
            }
        }

        return new CustomerPdfDocument
        {
            ShopName = company.ShopName,
            ShopAddress = company.Address,
            ShopPhone = company.Phone,
            ShopEmail = company.Email,
            Logo = logo,
            QuoteNumber = quote.Number,
            QuotedOn = quote.QuotedOn,
            LeadTimeLabel = quote.LeadBusinessDays == 1 ? "1 business day" : quote.LeadBusinessDays + " business days",
            QuoteValidLabel = "Valid until " + MoneyFormat.LongDate(quote.QuotedOn.AddDays(quote.QuoteValidDays)),
            CustomerName = customer?.Name ?? quote.CustomerName,
            CustomerAddress = customer?.Address,
            CustomerPhone = customer?.Phone,
            CustomerEmail = customer?.Email,
            Lines = lines,
            TotalPrice = total,
            CustomerNotes = quote.CustomerNotes,
        };
    }
}
