/*
 * A customer's name and contact details, which quotes refer to by Id and PDFs print.
 */
namespace ShopQuote.Core.Domain;

public sealed class Customer
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? ContactName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
}
