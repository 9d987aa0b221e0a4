/*
 * Defines an Avalonia window whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace ShopQuote.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
