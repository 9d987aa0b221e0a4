using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ShopQuote.Core.Data;
using ShopQuote.Services;
using ShopQuote.ViewModels;
using ShopQuote.Views;

namespace ShopQuote;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow { DataContext = OpenShop() };

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The program's wiring: the shop file at its default path, the desktop's file pickers and the licence.</summary>
    public static MainViewModel OpenShop()
    {
        var database = new ShopDatabase(ShopDatabase.DefaultDatabasePath());
        database.Initialize();
        var license = LicenseHost.CreateDefault();
        // The recheck talks to the licence server, so it runs without holding up the window.
        _ = license.RecheckIfDueAsync();
        return new MainViewModel(database, new AvaloniaUserFiles(), license);
    }
}
