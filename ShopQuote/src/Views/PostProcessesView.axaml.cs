/*
 * Code-behind for an Avalonia user control defined in markup.
 */
using Avalonia.Controls;

namespace ShopQuote.Views;

public partial class PostProcessesView : UserControl
{
    public PostProcessesView()
    {
        // Builds the controls from markup; without this the view stays empty.
        InitializeComponent();
    }
}
