using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ShopQuote.Views;

/// <summary>
/// Code-behind for the quote-editor view.
/// </summary>
public partial class QuoteEditorView : UserControl
{
    public QuoteEditorView()
    {
        // Loads the paired AXAML markup; named controls exist only afterwards.
        InitializeComponent();
    }
}
