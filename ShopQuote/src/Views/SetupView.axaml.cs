/*
 * Avalonia user control whose constructor just builds its layout from the paired markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace ShopQuote.Views
{
    public partial class SetupView : UserControl
    {
        public SetupView()
        {
            // Child controls declared in the markup exist only after this call.
            InitializeComponent();
        }
    }
}
