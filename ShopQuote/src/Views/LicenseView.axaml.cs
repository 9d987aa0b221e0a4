/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ShopQuote.Views
{
    public partial class LicenseView : UserControl
    {
        public LicenseView()
        {
            // Builds the child controls from the markup, so it must run first.
            InitializeComponent();
        }
    }
}
