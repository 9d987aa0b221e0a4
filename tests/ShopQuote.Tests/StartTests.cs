/*
 * Checks that opening the shop against an empty data folder creates the database file and starts
 * on the quotes page with the shop's name and customers loaded.
 */
using ShopQuote.ViewModels;
using Xunit;

namespace ShopQuote.Tests;

public class StartTests
{
    [Fact]
    public void ANewShopFileOpensOnTheQuotesPage()
    {
        var dataHome = Directory.CreateTempSubdirectory().FullName;
        // Points the data folder at a fresh temporary directory, so the database is created there
        // and the assertion below can find it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);

        var main = App.OpenShop();

        Assert.True(File.Exists(Path.Combine(dataHome, "ShopQuote", "shopquote.db")));
        Assert.Equal("Benchworks Machine", main.ShopName);
        var quotes = Assert.IsType<QuotesHomeViewModel>(main.CurrentPage);
        // A brand-new file must already list this customer among the filter choices.
        Assert.Contains(quotes.CustomerFilters, choice => choice.Label == "Redwood Fabrication");
    }
}
