/*
 * Avalonia user control whose code-behind only loads its markup.
 */
using Avalonia.Controls;

namespace ShopQuote.Views;

public partial class QuotesHomeView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the controls declared in the paired AXAML file.
    /// </summary>
    public QuotesHomeView() => InitializeComponent();
}
