/*
 * Hosts the About view; its constructor only loads the compiled markup.
 */
using Avalonia.Controls;

namespace ShopQuote.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
