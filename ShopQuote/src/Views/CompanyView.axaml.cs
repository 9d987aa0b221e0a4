/*
 * Code-behind whose constructor loads the company settings layout declared in its XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ShopQuote.Views;

/// <summary>Company defaults and branding.</summary>
public partial class CompanyView : UserControl
{
    public CompanyView()
    {
        // Builds the XAML-declared controls; they don't exist before this call.
        InitializeComponent();
    }
}
