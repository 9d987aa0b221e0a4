namespace ShopQuote.Core.Data;

public sealed partial class ShopDatabase
{
    void MigrateQuoteLines()
    {
    }
}
