/*
 * Hosts the app shell's navigation: it holds the current section and page, and builds a fresh page
 * view model for each move. The shell's commands and the IAppNavigator methods called back by
 * pages all pass through Go, which re-reads the licence first, then either swaps the page or hands
 * the swap to a quote editor that still has unsaved changes. The licence state is copied into
 * CanUseApp and LicenseCaption and gates which sections may open. The section enum drives a set of
 * Is* flags that are re-announced whenever it changes.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ShopQuote.Core.Data;
using ShopQuote.Core.Licensing;
using ShopQuote.Services;

namespace ShopQuote.ViewModels;

public partial class MainViewModel : ViewModelBase, IAppNavigator
{
    private readonly ShopDatabase _database;
    private readonly IUserFiles _files;
    private readonly LicenseService _license;

    [ObservableProperty]
    public partial ViewModelBase CurrentPage { get; set; }

    [ObservableProperty]
    public partial AppSection Section { get; set; }

    [ObservableProperty]
    public partial string ShopName { get; set; } = "";

    /// <summary>
    /// Starts as true only until the constructor's RefreshLicense call overwrites it with the real
    /// licence state.
    /// </summary>
    [ObservableProperty]
    public partial bool CanUseApp { get; set; } = true;

    [ObservableProperty]
    public partial string LicenseCaption { get; set; } = "";

    [ObservableProperty]
    public partial bool HasUpdate { get; set; }

    [ObservableProperty]
    public partial string UpdateUrl { get; set; } = "";

    public MainViewModel(ShopDatabase database, IUserFiles files, LicenseService license)
    {
        _database = database;
        _files = files;
        _license = license;
        ShopName = database.GetCompany().ShopName;
        // Must run before the start page is chosen, because the branch below reads CanUseApp.
        RefreshLicense();
        // With an unusable licence the app opens on the licence page instead of the quotes list.
        if (!CanUseApp)
        {
            Section = AppSection.License;
            CurrentPage = CreateLicensePage();
            return;
        }

        Section = AppSection.Quotes;
        // Passes the licence flag as it stands now; the quotes page receives a new value only when
        // it is rebuilt.
        CurrentPage = new QuotesHomeViewModel(database, this, CanUseApp);
    }

    /// <summary>
    /// These flags are computed, so they raise no change notice of their own; OnSectionChanged
    /// raises it for them.
    /// </summary>
    public bool IsQuotes => Section == AppSection.Quotes;
    public bool IsCustomers => Section == AppSection.Customers;
    public bool IsMaterials => Section == AppSection.Materials;
    public bool IsMachines => Section == AppSection.Machines;
    public bool IsPostProcesses => Section == AppSection.PostProcesses;
    public bool IsCompany => Section == AppSection.Company;
    public bool IsSetup => Section == AppSection.Setup;
    public bool IsLicense => Section == AppSection.License;
    public bool IsAbout => Section == AppSection.About;

    [RelayCommand]
    private void NavigateQuotes() => ShowQuotesList();

    [RelayCommand]
    private void ShowCustomers() =>
        Go(AppSection.Customers, () => new CustomersViewModel(_database));

    [RelayCommand]
    private void ShowMaterials() =>
        Go(AppSection.Materials, () => new MaterialsViewModel(_database));

    [RelayCommand]
    private void ShowMachines() =>
        Go(AppSection.Machines, () => new MachinesViewModel(_database));

    [RelayCommand]
    private void ShowPostProcesses() =>
        Go(AppSection.PostProcesses, () => new PostProcessesViewModel(_database));

    [RelayCommand]
    private void ShowCompany() =>
        Go(AppSection.Company, () => new CompanyViewModel(_database, _files, RefreshShopName));

    [RelayCommand]
    private void ShowSetup() =>
        Go(AppSection.Setup, () => new SetupViewModel(_database, _files, RefreshShopName));

    [RelayCommand]
    private void ShowLicense() => Go(AppSection.License, CreateLicensePage);

    [RelayCommand]
    private void ShowAbout() => Go(AppSection.About, () => new AboutViewModel());

    public void ShowQuotes() => ShowQuotesList();

    public void NewQuote()
    {
        RefreshLicense();
        // Go would let the Quotes section through even when unlicensed, so creating a quote is
        // blocked here, silently, before it reaches Go.
        if (!CanUseApp) return;

        Go(AppSection.Quotes, () =>
            new QuoteEditorViewModel(_database, _files, this, null, true));
    }

    public void OpenQuote(long id)
    {
        // CanUseApp is read when the factory runs, after Go has refreshed the licence, not when
        // OpenQuote is called.
        Go(AppSection.Quotes, () =>
            new QuoteEditorViewModel(_database, _files, this, id, CanUseApp));
    }

    public void RefreshShopName()
    {
        ShopName = _database.GetCompany().ShopName;
    }

    public void ShowUpdate(string url)
    {
        UpdateUrl = url;
        // A null, empty or whitespace url clears the flag, so ShowUpdate("") hides the update
        // prompt.
        HasUpdate = !string.IsNullOrWhiteSpace(url);
    }

    [RelayCommand]
    private void DownloadUpdate()
    {
        if (string.IsNullOrWhiteSpace(UpdateUrl)) return;
        // A failure to launch the shell handler is swallowed, so the click simply does nothing.
        try
        {
            Process.Start(new ProcessStartInfo(UpdateUrl) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void ShowQuotesList()
    {
        Go(AppSection.Quotes, () => new QuotesHomeViewModel(_database, this, CanUseApp));
    }

    /// <summary>
    /// The licence page gets RefreshLicense as a callback, which lets changes made there update
    /// CanUseApp and LicenseCaption here.
    /// </summary>
    private LicenseViewModel CreateLicensePage() => new(_license, RefreshLicense);

    private void RefreshLicense()
    {
        var status = _license.Current();
        CanUseApp = status.CanUseApp;
        LicenseCaption = status.Caption;
    }

    /// <summary>
    /// Every navigation re-reads the licence first. While it is not valid, only Quotes (view-only),
    /// License, About and Help may open; any other section lands on the licence page instead.
    /// </summary>
    private void Go(AppSection section, Func<ViewModelBase> pageFactory)
    {
        RefreshLicense();
        if (!CanUseApp
            && section != AppSection.Quotes
            && section != AppSection.License
            && section != AppSection.About
            && section != AppSection.Help)
        {
            Section = AppSection.License;
            CurrentPage = CreateLicensePage();
            return;
        }

        // With unsaved edits, the switch is handed to the editor as a callback, and Section and
        // CurrentPage stay as they are until the editor runs it; the licence check above is not
        // repeated at that moment.
        if (CurrentPage is QuoteEditorViewModel editor && editor.HasUnsavedChanges)
        {
            editor.ArmLeave(() =>
            {
                Section = section;
                CurrentPage = pageFactory();
            });
            return;
        }

        Section = section;
        CurrentPage = pageFactory();
    }

    /// <summary>
    /// Any new Is* flag has to be raised here too, or bound views will not see it change.
    /// </summary>
    partial void OnSectionChanged(AppSection value)
    {
        OnPropertyChanged(nameof(IsQuotes));
        OnPropertyChanged(nameof(IsCustomers));
        OnPropertyChanged(nameof(IsMaterials));
        OnPropertyChanged(nameof(IsMachines));
        OnPropertyChanged(nameof(IsPostProcesses));
        OnPropertyChanged(nameof(IsCompany));
        OnPropertyChanged(nameof(IsSetup));
        OnPropertyChanged(nameof(IsLicense));
        OnPropertyChanged(nameof(IsAbout));
    }
}
