/*
 * Avalonia user control whose layout is defined entirely in its markup.
 */
using Avalonia.Controls;

namespace ShopQuote.Views;

public partial class MachinesView : UserControl
{
    public MachinesView()
    {
        // Loads the paired axaml markup; controls exist only after this call.
        InitializeComponent();
    }
}
