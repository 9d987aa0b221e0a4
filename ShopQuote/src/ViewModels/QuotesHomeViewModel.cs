/*
 * Loads every saved quote and customer from the database once, turns each quote into a display
 * row, and shows the rows matching the chosen customer filter. Filtering never re-queries the
 * database: ApplyFilter rebuilds the bound Quotes collection from the in-memory row list whenever
 * the selected filter changes or a row is removed. Deleting takes two clicks on the same row, and
 * only one row can be awaiting confirmation at a time.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;

namespace ShopQuote.ViewModels;

public partial class QuotesHomeViewModel : ViewModelBase
{
    private readonly ShopDatabase _database;
    private readonly IAppNavigator _navigator;
    /// <summary>
    /// Master list of every loaded row; Quotes is always rebuilt from it, so any removal must
    /// happen here and then be followed by ApplyFilter.
    /// </summary>
    private readonly List<QuoteRowViewModel> _allQuotes;

    [ObservableProperty] private CustomerFilterChoice? selectedCustomerFilter;
    [ObservableProperty] private bool hasVisibleQuotes;
    [ObservableProperty] private bool showLibraryEmpty;
    [ObservableProperty] private bool showFilterEmpty;
    [ObservableProperty] private string filterEmptyText = "";

    public bool CanCreate { get; }
    public bool ShowLockNote { get; }
    public ObservableCollection<CustomerFilterChoice> CustomerFilters { get; }
    public ObservableCollection<QuoteRowViewModel> Quotes { get; }

    public QuotesHomeViewModel(ShopDatabase database, IAppNavigator navigator, bool canCreate = true)
    {
        _database = database;
        _navigator = navigator;
        _allQuotes = [];
        CustomerFilters = [];
        Quotes = [];

        // The All choice goes first so index 0 selects it below.
        CustomerFilters.Add(CustomerFilterChoice.All);
        foreach (var customer in database.GetCustomers())
            CustomerFilters.Add(new CustomerFilterChoice { CustomerId = customer.Id, Label = customer.Name });

        foreach (var quote in database.ListQuotes())
        {
            var row = new QuoteRowViewModel
            {
                Id = quote.Id,
                Number = quote.Number,
                CustomerId = quote.CustomerId,
                CustomerName = quote.CustomerName,
                Meta = $"{MoneyFormat.LongDate(quote.QuotedOn)} · {quote.LineCount} {(quote.LineCount == 1 ? "part" : "parts")}",
                SellLabel = quote.MarginValid ? MoneyFormat.Dollars(quote.SellTotal) : "—",
                CostLabel = $"Internal cost {MoneyFormat.Dollars(quote.InternalCost)}",
                OpenCommand = new RelayCommand(() => navigator.OpenQuote(quote.Id)),
                CanMutate = canCreate,
            };
            // Assigned after construction because the delete lambda must capture the row object
            // itself.
            row.DeleteCommand = new RelayCommand(() => Delete(row));
            _allQuotes.Add(row);
        }

        SelectedCustomerFilter = CustomerFilters[0];
        CanCreate = canCreate;
        ShowLockNote = !canCreate;
        // Setting SelectedCustomerFilter above already ran ApplyFilter through its change hook;
        // the repeat adds no duplicate rows because ApplyFilter clears Quotes first.
        ApplyFilter();
    }

    [RelayCommand]
    private void NewQuote() => _navigator.NewQuote();

    private void Delete(QuoteRowViewModel row)
    {
        if (!row.ConfirmDelete)
        {
            // One click opens the confirmation on the row; a second deletes.
            foreach (var r in _allQuotes)
                r.ConfirmDelete = false;
            // Because every other row was disarmed just before this, no two rows show "Confirm
            // delete" together.
            row.ConfirmDelete = true;
            return;
        }

        // The row leaves the list only after the database delete succeeds; on ShopDataException it
        // stays listed and simply returns to its unarmed state.
        try
        {
            _database.DeleteQuote(row.Id);
            _allQuotes.Remove(row);
            ApplyFilter();
        }
        catch (ShopDataException)
        {
            row.ConfirmDelete = false;
        }
    }

    private void ApplyFilter()
    {
        var customerId = SelectedCustomerFilter?.CustomerId;
        Quotes.Clear();
        foreach (var row in _allQuotes)
        {
            // A null id, as on the All choice, keeps every row.
            if (customerId.HasValue && row.CustomerId != customerId.Value)
                continue;
            Quotes.Add(row);
        }

        ShowLibraryEmpty = _allQuotes.Count == 0;
        HasVisibleQuotes = Quotes.Count > 0;
        // This separates an empty library from a filter hiding everything: with 3 quotes and none
        // for the chosen customer, ShowFilterEmpty is true and ShowLibraryEmpty is false.
        ShowFilterEmpty = _allQuotes.Count > 0 && Quotes.Count == 0;
        FilterEmptyText = SelectedCustomerFilter?.CustomerId is null
            ? "No quotes for this customer."
            : $"No quotes for {SelectedCustomerFilter.Label}.";
    }

    partial void OnSelectedCustomerFilterChanged(CustomerFilterChoice? value) => ApplyFilter();
}

/// <summary>Library filter: all customers, or one saved customer.</summary>
public sealed class CustomerFilterChoice
{
    /// <summary>
    /// Has no CustomerId, which ApplyFilter treats as no filtering.
    /// </summary>
    public static CustomerFilterChoice All { get; } = new() { Label = "All customers" };

    public long? CustomerId { get; init; }
    public required string Label { get; init; }
}

/// <summary>One row of the saved-quote library, for display and re-entry.</summary>
public sealed partial class QuoteRowViewModel : ObservableObject
{
    public required long Id { get; init; }
    public required string Number { get; init; }
    public long CustomerId { get; init; }
    public required string CustomerName { get; init; }
    public required string Meta { get; init; }
    public required string SellLabel { get; init; }
    public required string CostLabel { get; init; }
    public required ICommand OpenCommand { get; init; }

    // Stored quotes stay visible, but deleting one is a write.
    public bool CanMutate { get; init; }
    /// <summary>
    /// A settable property rather than init, so it can be filled in after the row exists.
    /// </summary>
    public ICommand? DeleteCommand { get; set; }

    [ObservableProperty]
    private bool confirmDelete;

    public string DeleteLabel => ConfirmDelete ? "Confirm delete" : "Delete";

    /// <summary>
    /// DeleteLabel is computed, so its change must be raised by hand whenever ConfirmDelete
    /// changes.
    /// </summary>
    partial void OnConfirmDeleteChanged(bool value) => OnPropertyChanged(nameof(DeleteLabel));
}
