/*
 * Drives each library screen's view model through its job over a sample shop, which the
 * constructor creates in a fresh temp folder and Dispose deletes. The screens covered are the
 * quote list, customers, materials, machines, processes, company and setup. Common rules show up
 * across tests: empty required fields give a message, Delete takes two presses, and a save between
 * the presses disarms it. SaveQuote adds a one-part quote whenever a test needs one. Navigator and
 * Files stand in for navigation and file dialogs, returning only what a test has set, and
 * QuoteEditorTests uses them as well.
 */
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;
using ShopQuote.Services;
using ShopQuote.ViewModels;
using Xunit;

namespace ShopQuote.Tests;

/// <summary>Each library screen's job through its view model, over a sample shop in a temp file.</summary>
public sealed class ScreenTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("shopquote-screens-").FullName;
    private readonly ShopDatabase _database;

    public ScreenTests()
    {
        _database = new ShopDatabase(Path.Combine(_folder, "shop.db"));
        _database.Initialize();
    }

    public void Dispose()
    {
        _database.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Two pieces of Deburr at 50/h for 1 h each: 100 of cost, 120 with 20% overhead, and 120 /
    /// 0.65 = $184.62.
    /// </summary>
    private long SaveQuote(long customerId) => _database.SaveQuote(new Quote
    {
        CustomerId = customerId,
        QuotedOn = new DateOnly(2026, 3, 2),
        OverheadPercent = 20,
        MarginPercent = 35,
        Parts = { new QuotePart { PartNumber = "BRK-1", Quantity = 2, Steps = { new QuotePartStep { ProcessName = "Deburr", ShopRate = 50, RunHoursPerPiece = 1 } } } }
    });

    [Fact]
    public void QuotesListShowsTotalsFiltersByCustomerOpensAndDeletesOnTheSecondPress()
    {
        // The seeded shop already has Redwood Fabrication, so the two quotes belong to different
        // customers.
        var acme = _database.SaveCustomer(new Customer { Name = "Acme Tool" });
        SaveQuote(_database.GetCustomers().First(c => c.Name == "Redwood Fabrication").Id);
        var acmeQuote = SaveQuote(acme);
        var navigator = new Navigator();
        var list = new QuotesHomeViewModel(_database, navigator);

        Assert.Equal(2, list.Quotes.Count);
        Assert.All(list.Quotes, row => Assert.Equal("$184.62", row.SellLabel));
        // Filtering to Acme Tool leaves only that customer's quote.
        list.SelectedCustomerFilter = list.CustomerFilters.First(f => f.Label == "Acme Tool");
        var row = Assert.Single(list.Quotes);
        row.OpenCommand.Execute(null);
        // Open goes through the navigator, which records the quote id.
        Assert.Equal(acmeQuote, navigator.Opened);

        // The first press only changes the label; both quotes are still stored.
        row.DeleteCommand!.Execute(null);
        Assert.Equal("Confirm delete", row.DeleteLabel);
        Assert.Equal(2, _database.ListQuotes().Count);
        row.DeleteCommand.Execute(null);
        // The filter is still on Acme Tool, so the list is empty and the filter-empty message
        // shows, while Redwood's quote remains stored.
        Assert.Empty(list.Quotes);
        Assert.True(list.ShowFilterEmpty);
        Assert.Single(_database.ListQuotes());
    }

    [Fact]
    public void CustomersAddEditDeleteAndRefuseOneOnASavedQuote()
    {
        var screen = new CustomersViewModel(_database);
        screen.NewCustomerCommand.Execute(null);
        // Saving a new customer with an empty name is refused.
        screen.SaveCommand.Execute(null);
        Assert.True(screen.StatusIsError);
        Assert.Equal("A customer name is required.", screen.StatusMessage);

        screen.Name = "Bayside Marine";
        screen.SaveCommand.Execute(null);
        // A save after the first Delete press disarms it, on every library screen.
        screen.DeleteCommand.Execute(null);
        screen.Phone = "415-555-0101";
        screen.SaveCommand.Execute(null);
        Assert.Equal(2, screen.Customers.Count);
        Assert.Equal("415-555-0101", _database.GetCustomers().Single(c => c.Name == "Bayside Marine").Phone);

        // The earlier save disarmed Delete, so this is a first press again and nothing is deleted.
        screen.DeleteCommand.Execute(null);
        Assert.Equal(2, _database.GetCustomers().Count);
        screen.DeleteCommand.Execute(null);
        Assert.Single(screen.Customers);
        Assert.Equal("Customer deleted.", screen.StatusMessage);

        // A quote now uses the remaining customer, so the two presses below are refused with an
        // error.
        SaveQuote(screen.Customers[0].Id);
        screen.Selected = screen.Customers[0];
        screen.DeleteCommand.Execute(null);
        screen.DeleteCommand.Execute(null);
        Assert.True(screen.StatusIsError);
        Assert.StartsWith("This customer is on a saved quote.", screen.StatusMessage);
        Assert.Single(_database.GetCustomers());
    }

    [Fact]
    public void MaterialsAddEditAndDeleteOnTheSecondPress()
    {
        var screen = new MaterialsViewModel(_database);
        screen.NewMaterialCommand.Execute(null);
        screen.SaveCommand.Execute(null);
        Assert.Equal("Material name is required.", screen.StatusMessage);

        screen.Grade = "304 SS";
        screen.SaveCommand.Execute(null);
        // The armed delete is disarmed by the save that follows, and that save renames the
        // material rather than adding one.
        screen.DeleteCommand.Execute(null);
        screen.Grade = "304L SS";
        screen.SaveCommand.Execute(null);
        Assert.Equal(["304L SS", "T6061"], screen.Materials.Select(m => m.Title));

        // First press arms, second deletes, and the screen then leaves editing.
        screen.DeleteCommand.Execute(null);
        Assert.Equal(2, _database.GetMaterials().Count);
        screen.DeleteCommand.Execute(null);
        Assert.Equal("T6061", Assert.Single(_database.GetMaterials()).Grade);
        Assert.False(screen.IsEditing);
    }

    [Fact]
    public void MachinesAddEditAndDeleteOnTheSecondPress()
    {
        var screen = new MachinesViewModel(_database);
        screen.NewMachineCommand.Execute(null);
        // The shop rate is checked before the nickname, so the two messages come in that order.
        screen.SaveCommand.Execute(null);
        Assert.Equal("Enter a shop rate.", screen.StatusMessage);
        screen.ShopRate = 110;
        screen.SaveCommand.Execute(null);
        Assert.Equal("Machine nickname is required.", screen.StatusMessage);

        screen.Nickname = "Mill 2";
        screen.SaveCommand.Execute(null);
        screen.DeleteCommand.Execute(null);
        screen.ShopRate = 120;
        screen.SaveCommand.Execute(null);
        // 120 + 20% overhead from the seeded company = $144.00.
        Assert.Equal("With 20% overhead, this machine's hourly is $144.00.", screen.HourlyCaption);
        Assert.Equal(120, _database.GetMachines().Single(m => m.Nickname == "Mill 2").ShopRate);

        screen.DeleteCommand.Execute(null);
        // Mill 2 is still there after the first press, alongside the seeded machines.
        Assert.Equal(3, screen.Machines.Count);
        screen.DeleteCommand.Execute(null);
        Assert.Equal(2, screen.Machines.Count);
        Assert.DoesNotContain(_database.GetMachines(), m => m.Nickname == "Mill 2");
    }

    [Fact]
    public void ProcessesSwitchBetweenMachineRatesAndAProcessRateWithPricingVaries()
    {
        var screen = new PostProcessesViewModel(_database);
        screen.NewProcessCommand.Execute(null);
        screen.Name = "Anodize";
        screen.SaveCommand.Execute(null);
        // A new process needs one of the two rate modes before it can save.
        Assert.Equal("Choose Use Machine Rate(s) or Use Process Rate.", screen.StatusMessage);

        screen.UseMachineRatesCommand.Execute(null);
        screen.SaveCommand.Execute(null);
        Assert.Equal("Pick at least one machine.", screen.StatusMessage);
        // Picking a machine turns off the process-rate choice.
        screen.MachinePicks[0].IsSelected = true;
        Assert.False(screen.CanUseProcessRate);
        screen.SaveCommand.Execute(null);
        // The save disarms this press, so the process stays stored with its machine id.
        screen.DeleteCommand.Execute(null);
        Assert.Equal([screen.MachinePicks[0].Machine.Id], _database.GetPostProcesses().Single(p => p.Name == "Anodize").MachineIds);

        // The machine is unpicked first so that the process rate can be chosen; PricingVaries then
        // turns off the machine-rate choice.
        screen.MachinePicks[0].IsSelected = false;
        screen.UseProcessRateCommand.Execute(null);
        Assert.True(screen.UseProcessRateSelected);
        screen.PricingVaries = true;
        Assert.False(screen.CanUseMachineRates);
        screen.SaveCommand.Execute(null);
        var saved = _database.GetPostProcesses().Single(p => p.Name == "Anodize");
        // The saved process keeps no machine ids once it switches to a process rate.
        Assert.True(saved.PricingVaries && !saved.UsesMachines && saved.MachineIds.Count == 0);

        screen.DeleteCommand.Execute(null);
        Assert.Contains(_database.GetPostProcesses(), p => p.Name == "Anodize");
        screen.DeleteCommand.Execute(null);
        Assert.DoesNotContain(_database.GetPostProcesses(), p => p.Name == "Anodize");
    }

    [Fact]
    public void CompanySavesItsFieldsAndRefusesABlankNumberOrANonImageLogo()
    {
        var files = new Files { Image = "not an image"u8.ToArray() };
        var saved = 0;
        var screen = new CompanyViewModel(_database, files, () => saved++);
        screen.ShopName = "Benchworks Machine Co";
        screen.Phone = "510-555-0199";
        // A blank quote-valid days is refused, and the callback is not run.
        screen.QuoteValidDays = null;
        screen.SaveCommand.Execute(null);
        Assert.True(screen.StatusIsError);
        screen.QuoteValidDays = 45;
        screen.SaveCommand.Execute(null);
        // Only the second save went through, so the callback ran once.
        Assert.Equal(1, saved);
        var company = _database.GetCompany();
        Assert.Equal(("Benchworks Machine Co", "510-555-0199", 45), (company.ShopName, company.Phone, company.QuoteValidDays));

        screen.UploadLogoCommand.Execute(null);
        // The bytes are refused with a format message, and nothing is stored.
        Assert.Equal("Use a PNG or JPEG logo.", screen.StatusMessage);
        Assert.Null(_database.GetLogo());

        // A damaged PNG: the signature, then bytes that are no image. Skia decodes, as in the program.
        Avalonia.Skia.SkiaPlatform.Initialize();
        files.Image = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. "damaged"u8];
        screen.UploadLogoCommand.Execute(null);
        Assert.Null(_database.GetLogo());
        // One stored by an earlier build still lets the screen open, with Remove logo.
        _database.SaveLogo(files.Image);
        // A damaged logo already in the database doesn't stop the screen from opening, and HasLogo
        // is true so it can be removed.
        Assert.True(new CompanyViewModel(_database, files, () => { }).HasLogo);
    }

    [Fact]
    public async Task SetupExportsAndImportsLibrariesTheCompanyAndTheShopAndSetsThePdfFolder()
    {
        // The save and open pickers both return the same Path, so every export here is read back
        // by the next import.
        var files = new Files { Path = Path.Combine(_folder, "out.json"), Folder = _folder };
        var changed = 0;
        var screen = new SetupViewModel(_database, files, () => changed++);
        // The chosen folder becomes the PDF folder, and Clear sets it back to null.
        await screen.ChooseFolderCommand.ExecuteAsync(null);
        Assert.Equal(_folder, _database.GetPdfFolder());
        screen.ClearFolderCommand.Execute(null);
        Assert.Null(_database.GetPdfFolder());

        screen.SelectedLibrary = screen.Libraries.First(l => l.Key == "materials");
        await screen.ExportSelectedCommand.ExecuteAsync(null);
        // The only material is deleted after the export, so the import has to bring it back.
        _database.DeleteMaterial(_database.GetMaterials()[0].Id);
        await screen.ImportSelectedCommand.ExecuteAsync(null);
        Assert.Equal("T6061", Assert.Single(_database.GetMaterials()).Grade);

        await screen.ExportCompanyCommand.ExecuteAsync(null);
        _database.SaveCompany(new CompanySettings { ShopName = "Other", OverheadPercent = 1, DefaultMarginPercent = 2, QuoteValidDays = 3 });
        await screen.ImportCompanyCommand.ExecuteAsync(null);
        // The import puts back the exported company name over the overwritten settings.
        Assert.Equal("Benchworks Machine", _database.GetCompany().ShopName);
        // By this point the callback has run once, across the folder, library and company steps.
        Assert.Equal(1, changed);

        // A truncated JSON file makes the library import fail with an error status.
        File.WriteAllText(files.Path, "{");
        await screen.ImportSelectedCommand.ExecuteAsync(null);
        Assert.True(screen.StatusIsError);

        files.Path = Path.Combine(_folder, "backup.db");
        await screen.ExportDatabaseCommand.ExecuteAsync(null);
        _database.SaveCustomer(new Customer { Name = "After backup" });
        await screen.ImportDatabaseCommand.ExecuteAsync(null);
        // The first database import press doesn't import; the customer added after the backup is
        // still there.
        Assert.Equal(2, _database.GetCustomers().Count);
        await screen.ImportDatabaseCommand.ExecuteAsync(null);
        Assert.Equal("Imported the shop database.", screen.StatusMessage);
        // The second press replaces the shop with the backup, dropping the later customer.
        Assert.Single(_database.GetCustomers());

        // A path the account may not write to or read (a folder does that even for root) shows why.
        files.Path = _folder;
        await screen.ExportSelectedCommand.ExecuteAsync(null);
        Assert.StartsWith("Access to the path", screen.StatusMessage);
        await screen.ExportDatabaseCommand.ExecuteAsync(null);
        // The database export reports SQLite's message, not an access error.
        Assert.Contains("unable to open database file", screen.StatusMessage);
        await screen.ImportSelectedCommand.ExecuteAsync(null);
        Assert.StartsWith("Access to the path", screen.StatusMessage);
    }

    internal sealed class Navigator : IAppNavigator
    {
        /// <summary>
        /// Holds the id of the last quote opened through OpenQuote.
        /// </summary>
        public long? Opened;
        public void ShowQuotes() { }
        public void NewQuote() { }
        public void OpenQuote(long id) => Opened = id;
        public void RefreshShopName() { }
    }

    /// <summary>Answers every file dialog with the path, folder or image bytes the test set.</summary>
    internal sealed class Files : IUserFiles
    {
        public string? Path, Folder;
        public byte[]? Image;
        /// <summary>
        /// Reports the PDF as not saved and writes nothing.
        /// </summary>
        public Task<bool> SavePdfAsync(string suggestedFileName, byte[] pdf, string folder) => Task.FromResult(false);
        public Task<string?> PickFolderAsync() => Task.FromResult(Folder);
        /// <summary>
        /// Save and open both return Path, which lets a test export and then import the same file.
        /// </summary>
        public Task<string?> PickSavePathAsync(string title, string suggestedName, string extension, string typeName) => Task.FromResult(Path);
        public Task<string?> PickOpenPathAsync(string title, string extension, string typeName) => Task.FromResult(Path);
        public Task<byte[]?> PickImageAsync() => Task.FromResult(Image);
    }
}
