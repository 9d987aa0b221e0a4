// SKELETON ONLY (to be replaced).
using ShopQuote.Core.Domain;

namespace ShopQuote.Core.Pdf;

public static class CustomerPdf
{
    public static CustomerPdfDocument Create(Quote quote, Customer? customer, CompanySettings company, byte[]? logo) => new();
}
