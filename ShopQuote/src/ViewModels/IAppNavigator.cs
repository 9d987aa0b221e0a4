namespace ShopQuote.ViewModels;

/// <summary>
/// Lets a view ask the window to move somewhere — "new quote" from the quotes list, "edit this
/// quote" from the same list — without knowing what else exists in the app.
/// </summary>
public interface IAppNavigator
{
    void ShowQuotes();
    void NewQuote();
    /// <summary>
    /// Opens an existing quote for editing by its id; NewQuote starts a fresh one.
    /// </summary>
    void OpenQuote(long id);

    /// <summary>Re-read the shop name.</summary>
    void RefreshShopName();
}
