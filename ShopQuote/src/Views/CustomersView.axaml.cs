/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace ShopQuote.Views;

public partial class CustomersView : UserControl
{
    /// <summary>
    /// Named child controls exist only after InitializeComponent runs.
    /// </summary>
    public CustomersView() => InitializeComponent();
}
