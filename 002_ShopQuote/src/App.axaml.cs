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
        {
            var database = new ShopDatabase(ShopDatabase.DefaultDatabasePath());
            database.Initialize();
            var window = new MainWindow();
            var license = LicenseHost.CreateDefault();
            // The licence recheck talks to the server, so it runs without holding up the window.
            _ = license.RecheckIfDueAsync();
            window.DataContext = new MainViewModel(database, new AvaloniaUserFiles(), license);
            desktop.MainWindow = window;
            desktop.Exit += (_, _) => database.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
