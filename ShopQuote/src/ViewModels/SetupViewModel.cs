/*
 * Backs the setup screen: opening the installed guide, keeping the PDF output folder in
 * ShopDatabase, and moving shop data in and out through files picked with IUserFiles. The
 * per-library commands pass data to ExportJsonAsync, which writes indented JSON. On import,
 * ImportJsonAsync reads JSON and hands it to a merge callback that reuses the Id of an existing
 * row with the same key, compared case-insensitively, before saving. Whole-database import needs
 * two presses, tracked in ConfirmImport. Every outcome is reported through SetStatus, and database
 * and company imports also call the onCompanyChanged callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;
using ShopQuote.Services;

namespace ShopQuote.ViewModels;

/// <summary>Setup tasks for shops that already use the application.</summary>
public partial class SetupViewModel : ViewModelBase
{
    /// <summary>
    /// OpenQuickStart looks for this file in AppContext.BaseDirectory.
    /// </summary>
    public const string QuickStartFileName = "QuoteGuru-Quick-Start-Guide.pdf";

    /// <summary>
    /// Shared by export and import; WriteIndented only changes output, so indented and compact
    /// files both read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly ShopDatabase _database;
    private readonly IUserFiles _files;
    /// <summary>
    /// Called after a database import and after a company import.
    /// </summary>
    private readonly Action _onCompanyChanged;

    public SetupViewModel(ShopDatabase database, IUserFiles files, Action onCompanyChanged)
    {
        _database = database;
        _files = files;
        _onCompanyChanged = onCompanyChanged;
        // A folder that was never stored comes back null and becomes "", which keeps HasPdfFolder
        // false.
        PdfFolder = database.GetPdfFolder() ?? "";
        Libraries = new[]
        {
            new LibraryChoice("quotes", "Quotes"),
            new LibraryChoice("customers", "Customers"),
            new LibraryChoice("materials", "Materials"),
            new LibraryChoice("machines", "Machines"),
            new LibraryChoice("processes", "Processes")
        };
        // A null or unrecognised selection would still fall through to quotes in the switch
        // commands.
        SelectedLibrary = Libraries[0];
    }

    public IReadOnlyList<LibraryChoice> Libraries { get; }

    [ObservableProperty]
    private LibraryChoice? _selectedLibrary;

    [ObservableProperty]
    private string _pdfFolder = "";

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private bool _hasStatus;

    /// <summary>
    /// Set by the first press of ImportDatabaseAsync and cleared once the picker returns, even if
    /// it was cancelled.
    /// </summary>
    [ObservableProperty]
    private bool _confirmImport;

    /// <summary>
    /// OnPdfFolderChanged raises change notice for this, so it follows every PdfFolder assignment.
    /// </summary>
    public bool HasPdfFolder => !string.IsNullOrWhiteSpace(PdfFolder);

    /// <summary>Opens the operator guide installed next to the application.</summary>
    [RelayCommand]
    private void OpenQuickStart()
    {
        string path = Path.Combine(AppContext.BaseDirectory, QuickStartFileName);
        if (!File.Exists(path))
        {
            SetStatus("The Quick Start Guide is not installed next to Quote Guru.", true);
            return;
        }
        try
        {
            // UseShellExecute lets the operating system open the PDF in its default viewer instead
            // of trying to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
            // An empty message also sets HasStatus to false, hiding any earlier error.
            SetStatus("", false);
        }
        catch (Exception)
        {
            SetStatus("Quote Guru could not open the Quick Start Guide.", true);
        }
    }

    [RelayCommand]
    private async Task ChooseFolderAsync()
    {
        string? folder = await _files.PickFolderAsync();
        // A cancelled or blank pick changes neither the stored setting nor the property.
        if (string.IsNullOrWhiteSpace(folder)) return;
        _database.SetPdfFolder(folder);
        PdfFolder = folder;
        SetStatus("PDF quotes will be written to this folder.", false);
    }

    [RelayCommand]
    private void ClearFolder()
    {
        // Storing null removes the folder, so PDF export prompts for a location each time.
        _database.SetPdfFolder(null);
        PdfFolder = "";
        SetStatus("PDF export will ask where to save each file.", false);
    }

    [RelayCommand]
    private Task ExportSelectedAsync() => SelectedLibrary?.Key switch
    {
        "customers" => ExportCustomersAsync(),
        "materials" => ExportMaterialsAsync(),
        "machines" => ExportMachinesAsync(),
        "processes" => ExportProcessesAsync(),
        _ => ExportQuotesAsync()
    };

    [RelayCommand]
    private Task ImportSelectedAsync() => SelectedLibrary?.Key switch
    {
        "customers" => ImportCustomersAsync(),
        "materials" => ImportMaterialsAsync(),
        "machines" => ImportMachinesAsync(),
        "processes" => ImportProcessesAsync(),
        _ => ImportQuotesAsync()
    };

    [RelayCommand]
    private Task ExportQuotesAsync() => ExportJsonAsync("quotes.json", "Quotes",
        _database.ListQuotes().Select(row => _database.GetQuote(row.Id)).ToList());

    [RelayCommand]
    private Task ImportQuotesAsync() => ImportJsonAsync<List<Quote>>("Quotes", items =>
    {
        // Read once before the loop. Two file entries with a new number both get Id 0, while two
        // entries matching the same existing number both take its Id and the later one is saved
        // last.
        var existing = _database.ListQuotes();
        foreach (var item in items)
        {
            // Example: an incoming "q-100" matches existing "Q-100" with Id 7 and is saved with Id
            // 7; with no match, Id is set to 0.
            item.Id = existing.FirstOrDefault(row => string.Equals(
                row.Number, item.Number, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            _database.SaveQuote(item);
        }
    });

    [RelayCommand]
    private async Task ExportDatabaseAsync()
    {
        string? path = await _files.PickSavePathAsync(
            "Export shop database", "shopquote.db", "db", "Quote Guru database");
        if (path is null) return;
        try
        {
            _database.ExportBackup(path);
            SetStatus("Exported the shop database. It includes company, customers, materials, machining, processes, and quotes.", false);
        }
        // A location the account may not write to throws UnauthorizedAccessException, or
        // SqliteException when SQLite cannot create the file there.
        catch (Exception ex) when (ex is ShopDataException or IOException or UnauthorizedAccessException or SqliteException) { SetStatus(ex.Message, true); }
    }

    [RelayCommand]
    private async Task ImportDatabaseAsync()
    {
        // The first press only arms the import and asks for a second press.
        if (!ConfirmImport)
        {
            ConfirmImport = true;
            SetStatus("Import replaces the shop on this computer. Press import again to continue.", false);
            return;
        }
        string? path = await _files.PickOpenPathAsync("Import shop database", "db", "Quote Guru database");
        // Cleared before the null check, so cancelling the picker needs two presses again next
        // time.
        ConfirmImport = false;
        if (path is null) return;
        try
        {
            _database.ImportBackup(path);
            // The imported database may carry its own PDF folder, so the property is reloaded from
            // it.
            PdfFolder = _database.GetPdfFolder() ?? "";
            _onCompanyChanged();
            SetStatus("Imported the shop database.", false);
        }
        catch (Exception ex) when (ex is ShopDataException or IOException) { SetStatus(ex.Message, true); }
    }

    [RelayCommand]
    private Task ExportCustomersAsync() => ExportJsonAsync("customers.json", "Customers", _database.GetCustomers());

    [RelayCommand]
    private Task ExportMaterialsAsync() => ExportJsonAsync("materials.json", "Materials", _database.GetMaterials());

    /// <summary>
    /// Saved as machining.json with the label Machining, which also names the import command.
    /// </summary>
    [RelayCommand]
    private Task ExportMachinesAsync() => ExportJsonAsync("machining.json", "Machining", _database.GetMachines());

    [RelayCommand]
    private Task ExportProcessesAsync() => ExportJsonAsync("post-processes.json", "Processes", _database.GetPostProcesses());

    /// <summary>
    /// Bundles settings and logo into one CompanyFile so both travel in a single JSON file.
    /// </summary>
    [RelayCommand]
    private Task ExportCompanyAsync() => ExportJsonAsync(
        "company.json", "Company",
        new CompanyFile(_database.GetCompany(), _database.GetLogo()));

    [RelayCommand]
    private Task ImportCustomersAsync() => ImportJsonAsync<List<Customer>>("Customers", items =>
    {
        var existing = _database.GetCustomers();
        foreach (var item in items)
        {
            item.Id = existing.FirstOrDefault(row => string.Equals(
                row.Name, item.Name, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            _database.SaveCustomer(item);
        }
    });

    [RelayCommand]
    private Task ImportMaterialsAsync() => ImportJsonAsync<List<Material>>("Materials", items =>
    {
        var existing = _database.GetMaterials();
        foreach (var item in items)
        {
            item.Id = existing.FirstOrDefault(row => string.Equals(
                row.Grade, item.Grade, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            _database.SaveMaterial(item);
        }
    });

    [RelayCommand]
    private Task ImportMachinesAsync() => ImportJsonAsync<List<Machine>>("Machining", items =>
    {
        var existing = _database.GetMachines();
        foreach (var item in items)
        {
            item.Id = existing.FirstOrDefault(row => string.Equals(
                row.Nickname, item.Nickname, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            _database.SaveMachine(item);
        }
    });

    [RelayCommand]
    private Task ImportProcessesAsync() => ImportJsonAsync<List<PostProcess>>("Processes", items =>
    {
        var existing = _database.GetPostProcesses();
        foreach (var item in items)
        {
            item.Id = existing.FirstOrDefault(row => string.Equals(
                row.Name, item.Name, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
            _database.SavePostProcess(item);
        }
    });

    [RelayCommand]
    private Task ImportCompanyAsync() => ImportJsonAsync<CompanyFile>("Company", file =>
    {
        _database.SaveCompany(file.Company);
        // A missing logo property leaves the stored logo unchanged, an empty one clears it with
        // SaveLogo(null), and invalid base64 throws FormatException. ImportJsonAsync reports that
        // exception after SaveCompany has already run.
        if (file.LogoBase64 is not null)
        {
            var logo = string.IsNullOrWhiteSpace(file.LogoBase64) ? null : Convert.FromBase64String(file.LogoBase64);
            _database.SaveLogo(logo);
        }
        // Runs only when SaveCompany and any logo update finish without throwing.
        _onCompanyChanged();
    });

    /// <summary>Writes one library to a JSON file the user picks.</summary>
    private async Task ExportJsonAsync<T>(string name, string label, T value)
    {
        string? path = await _files.PickSavePathAsync("Export " + label, name, "json", "JSON");
        // Null means the user cancelled the save dialog, so nothing is written or reported.
        if (path is null) return;
        try
        {
            // The whole value is serialized at once; write failures of the caught types become an
            // error status.
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(value, JsonOptions));
            SetStatus("Exported " + label + ".", false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ShopDataException) { SetStatus(ex.Message, true); }
    }

    private async Task ImportJsonAsync<T>(string label, Action<T> apply)
    {
        string? path = await _files.PickOpenPathAsync("Import " + label, "json", "JSON");
        if (path is null) return;
        try
        {
            // Malformed JSON throws JsonException, and a file holding the literal null gives null,
            // which becomes a ShopDataException naming the library.
            var value = JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path), JsonOptions)
                        ?? throw new ShopDataException("That file does not contain " + label + ".");
            // The merge runs inside the try, so its caught exceptions are reported too; records
            // saved before the failure stay saved.
            apply(value);
            SetStatus("Imported " + label + ". Existing quotes keep the snapshots they already stored.", false);
        }
        catch (Exception ex) when (ex is
            IOException or UnauthorizedAccessException or ShopDataException or System.Text.Json.JsonException or FormatException)
        {
            SetStatus(ex.Message, true);
        }
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        // HasStatus follows the message text, so a blank message hides the status whatever isError
        // says.
        HasStatus = !string.IsNullOrWhiteSpace(message);
    }

    /// <summary>
    /// Hook that the ObservableProperty generator calls whenever PdfFolder changes.
    /// </summary>
    partial void OnPdfFolderChanged(string value) => OnPropertyChanged(nameof(HasPdfFolder));

    /// <summary>Shape of a company JSON file; the logo is base64 rather than a nested image object.</summary>
    private sealed class CompanyFile
    {
        /// <summary>
        /// Used by JsonSerializer when reading a company file.
        /// </summary>
        public CompanyFile() { }
        public CompanyFile(CompanySettings company, byte[]? logo)
        {
            Company = company;
            // A null or zero-length logo is written as null. Importing that file then leaves the
            // target's existing logo in place rather than clearing it.
            LogoBase64 = logo is { Length: > 0 } ? Convert.ToBase64String(logo) : null;
        }
        public CompanySettings Company { get; set; } = new();
        public string? LogoBase64 { get; set; }
    }
}
