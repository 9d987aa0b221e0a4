using System;
using System.Globalization;

namespace ShopQuote.Core.Domain;

// Display formatting in one place: what money, a percent, a stock
// size or a date looks like.
public static class MoneyFormat
{
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Fixed to en-US, so 1234.5 shows as "$1,234.50" on any machine culture.
    /// </summary>
    public static string Dollars(decimal value) => value.ToString("C2", Us);

    /// <summary>
    /// At most two decimals, trailing zeros dropped: 12.50 gives "12.5%".
    /// </summary>
    public static string Percent(decimal value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture) + "%";

    public static string Number(decimal value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    public static string StockSize(decimal x, decimal y, decimal z) =>
        $"{Number(x)} × {Number(y)} × {Number(z)} in";

    public static string LongDate(DateOnly date) =>
        date.ToString("MMMM d, yyyy", Us);
}
