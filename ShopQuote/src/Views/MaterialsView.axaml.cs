/*
 * Avalonia user control whose layout comes from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ShopQuote.Views;

public partial class MaterialsView : UserControl
{
    public MaterialsView()
    {
        // Loads the markup, so named children exist only afterward.
        InitializeComponent();
    }
}
