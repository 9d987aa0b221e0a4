using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ShopQuote.Views;

/// <summary>
/// Code-behind for the quote-editor view.
/// </summary>
public partial class QuoteEditorView : UserControl
{
    public QuoteEditorView()
    {
        // Builds the layout in code (QuoteEditorView.Layout.cs); named controls exist only afterwards.
        BuildLayout();
    }

    /// <summary>
    /// Builds one step row. Its bindings name no source, so they read the inherited DataContext,
    /// the DraftStepRow with its Label, EditCommand and CanEdit.
    /// </summary>
    private static Control BuildProcessRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 4)
        };

        var summary = new TextBlock();
        row.Children.Add(summary);
        summary.Bind(TextBlock.TextProperty, new Binding("Label"));
        summary.VerticalAlignment = VerticalAlignment.Center;
        summary.TextWrapping = TextWrapping.Wrap;
        // ARGB value with full alpha.
        summary.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF5C564C));

        var editButton = new Button();
        row.Children.Add(editButton);
        editButton.Classes.Add("link");
        editButton.Bind(Button.CommandProperty, new Binding("EditCommand"));
        // When CanEdit is false the link is hidden and cannot be clicked, whatever the
        // command reports.
        editButton.Bind(IsVisibleProperty, new Binding("CanEdit"));
        editButton.VerticalAlignment = VerticalAlignment.Center;
        editButton.Content = new TextBlock
        {
            Text = "EDIT PROCESS",
            TextDecorations = TextDecorations.Underline
        };

        return row;
    }

    private static Control BuildNameText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    private static Control BuildDescriptionText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Description"));
        return text;
    }

    private static Control BuildDetailsText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Details"));
        // Smaller size sets the caption row apart from the name and description rows.
        text.FontSize = 12;
        return text;
    }
}
