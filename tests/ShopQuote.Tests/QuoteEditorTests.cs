using ShopQuote.Core.Data;
using ShopQuote.Services;
using ShopQuote.ViewModels;
using Xunit;

namespace ShopQuote.Tests;

public sealed class QuoteEditorTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new uniquely named folder for each test instance.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("shopquote-editor-").FullName;
    private readonly ShopDatabase _database;
    private readonly ScreenTests.Navigator _navigator = new();

    public QuoteEditorTests()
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
    /// No quote id, so the editor starts a new quote.
    /// </summary>
    private QuoteEditorViewModel NewEditor() => new(_database, new ScreenTests.Files(), _navigator, null, true);

    // A saved quote of one line item with a Milling step and a Deburr step.
    private static long SaveTwoStepQuote(QuoteEditorViewModel editor)
    {
        editor.SelectedCustomer = editor.Customers[0];
        editor.BeginPartCommand.Execute(null);
        editor.DraftPartNumber = "BRK-1042";
        editor.DraftQuantity = 10;
        editor.SelectedMaterial = editor.Materials[0];
        editor.DraftMaterialCost = 4.5m;
        // The first process that uses machines and its first machine make the Milling step; setup
        // hours and setup materials are set only here.
        editor.SelectedProcess = editor.Processes.First(p => p.UsesMachines);
        editor.SelectedMachine = editor.MachineOptions[0];
        editor.DraftSetupHours = 1;
        editor.DraftRunHours = 0.25m;
        editor.DraftSetupMaterials = 30;
        editor.CommitProcessCommand.Execute(null);
        // Deburr gets only run hours, with no machine chosen.
        editor.SelectedProcess = editor.Processes.First(p => p.Name == "Deburr");
        editor.DraftRunHours = 0.1m;
        editor.CommitProcessCommand.Execute(null);
        editor.CompletePartCommand.Execute(null);
        editor.SaveCommand.Execute(null);
        // QuoteId is read after Save, which assigns it.
        return editor.QuoteId;
    }

    // The quote opened again from the shop file, its line item and first process open.
    private QuoteEditorViewModel OpenFirstStep(long quoteId)
    {
        var editor = new QuoteEditorViewModel(_database, new ScreenTests.Files(), _navigator, quoteId, true);
        // EditCommand is nullable, hence the ! before it is run.
        editor.Parts[0].EditCommand!.Execute(null);
        editor.DraftSteps[0].EditCommand!.Execute(null);
        return editor;
    }

    [Fact]
    public async Task BuiltQuoteSavesWithItsNumberAndTheListShowsTheEditorTotal()
    {
        var editor = NewEditor();
        // The number is taken before saving, and the heading must show it afterward.
        var number = editor.Number;
        SaveTwoStepQuote(editor);

        Assert.False(editor.StatusIsError, editor.StatusMessage);
        Assert.Equal(number, editor.Heading);
        Assert.False(editor.HasUnsavedChanges);
        // A new list view model reads the saved row straight from the database, so equal labels
        // mean the stored total matches the editor's.
        var row = Assert.Single(new QuotesHomeViewModel(_database, _navigator).Quotes);
        Assert.Equal(number, row.Number);
        Assert.Equal(editor.SellTotalLabel, row.SellLabel);
        Assert.Equal("Internal cost " + editor.InternalCostLabel, row.CostLabel);
        Assert.NotEqual("$0.00", editor.SellTotalLabel);

        // A PDF folder the account may not write to (a folder at the PDF's name does that even for
        // root): the export says why.
        _database.SetPdfFolder(_folder);
        // A directory with the PDF's file name blocks the write even for root, so export has to
        // fail.
        Directory.CreateDirectory(Path.Combine(_folder, number + ".pdf"));
        // AvaloniaUserFiles is used here instead of the test Files, whose SavePdfAsync returns
        // false without saving.
        var reopened = new QuoteEditorViewModel(_database, new AvaloniaUserFiles(), _navigator, editor.QuoteId, true);
        await reopened.ExportPdfCommand.ExecuteAsync(null);
        Assert.StartsWith("Access to the path", reopened.StatusMessage);
    }

    [Fact]
    public void RemoveProcessDropsTheOpenedStepFromTheSavedQuote()
    {
        var editor = OpenFirstStep(SaveTwoStepQuote(NewEditor()));
        // The opened step is Milling, so Deburr is what should remain after the save.
        editor.RemoveProcessCommand.Execute(null);
        editor.CompletePartCommand.Execute(null);
        editor.SaveCommand.Execute(null);

        var step = Assert.Single(Assert.Single(_database.GetQuote(editor.QuoteId).Parts).Steps);
        Assert.Equal("Deburr", step.ProcessName);
    }

    [Fact]
    public void ChangingASavedStepsHoursIsAnUnsavedChange()
    {
        var editor = OpenFirstStep(SaveTwoStepQuote(NewEditor()));
        // Run hours change from 0.25 to 0.3 on the reopened step.
        editor.DraftRunHours = 0.3m;
        editor.CommitProcessCommand.Execute(null);
        editor.CompletePartCommand.Execute(null);

        Assert.True(editor.HasUnsavedChanges);
    }

    [Fact]
    public void MistakesShowTheirMessagesAndDeleteTakesTwoPresses()
    {
        var editor = NewEditor();
        // Saving with no customer is refused before anything else is checked.
        editor.SaveCommand.Execute(null);
        Assert.True(editor.StatusIsError);
        Assert.Equal("Pick a customer. Guest quotes are not in this version.", editor.StatusMessage);
        editor.BeginPartCommand.Execute(null);
        // Completing a line item with no part number is refused.
        editor.CompletePartCommand.Execute(null);
        Assert.Equal("Enter a part number.", editor.StatusMessage);

        editor.SelectedCustomer = editor.Customers[0];
        editor.SaveCommand.Execute(null);
        // The first press only arms ConfirmDelete, and the quote is still stored.
        editor.DeleteCommand.Execute(null);
        Assert.True(editor.ConfirmDelete);
        Assert.Single(_database.ListQuotes());
        editor.DeleteCommand.Execute(null);
        Assert.Empty(_database.ListQuotes());
    }
}
