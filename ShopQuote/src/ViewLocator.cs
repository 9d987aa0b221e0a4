/*
 * Picks the view for a page view model by naming convention, so Avalonia can display the page.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ShopQuote.ViewModels;

namespace ShopQuote;

/// <summary>Shows a page view model as its view: ShopQuote.ViewModels.XViewModel as ShopQuote.Views.XView.</summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        // Every "ViewModel" in the full name is replaced, not only the suffix.
        var name = data!.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        var type = Type.GetType(name);
        // When no such type exists, a TextBlock naming the missing view is shown instead.
        return type is null ? new TextBlock { Text = "No view for " + name } : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
