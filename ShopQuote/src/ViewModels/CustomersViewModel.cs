/*
 * Backs a customer list with an edit form. The constructor loads every customer from the database,
 * and picking a row copies its fields into the form properties. Save and Delete write through the
 * database and then reload the list. The _loading flag mutes the selection handler whenever code
 * sets Selected itself, so the form and status are not reset. Delete needs two calls: the first
 * arms a confirmation and the second deletes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;

namespace ShopQuote.ViewModels;

public partial class CustomersViewModel : ViewModelBase
{
    private readonly ShopDatabase _database;
    /// <summary>
    /// While true, OnSelectedChanged returns at once, so form fields, ConfirmDelete and status stay
    /// as they are.
    /// </summary>
    private bool _loading;

    public CustomersViewModel(ShopDatabase database)
    {
        _database = database;
        // Reload needs _database assigned first; Selected is null here, so nothing is selected
        // after loading.
        Reload();
    }

    public ObservableCollection<Customer> Customers { get; } = [];

    [ObservableProperty] private Customer? selected;
    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string contactName = "";
    [ObservableProperty] private string phone = "";
    [ObservableProperty] private string email = "";
    [ObservableProperty] private string address = "";
    [ObservableProperty] private string statusMessage = "";
    [ObservableProperty] private bool statusIsError;
    [ObservableProperty] private bool hasStatus;
    [ObservableProperty] private bool confirmDelete;
    [ObservableProperty] private bool canDelete;

    [RelayCommand]
    private void NewCustomer()
    {
        // Muted so the handler does not turn IsEditing off; the form is then cleared and opened
        // for editing by hand.
        _loading = true;
        Selected = null;
        _loading = false;
        IsEditing = true;
        CanDelete = false;
        Name = ContactName = Phone = Email = Address = "";
        ConfirmDelete = false;
        SetStatus("");
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            // Id 0 is passed when nothing is selected, as after NewCustomer; the returned id is
            // used to find the row again after reloading.
            var id = _database.SaveCustomer(new Customer
            {
                Id = Selected?.Id ?? 0,
                Name = Name,
                ContactName = ContactName,
                Phone = Phone,
                Email = Email,
                Address = Address
            });
            Reload();
            // This selection runs outside _loading, so the form is refilled and the status
            // cleared. "Saved." must therefore be set after it. For a saved customer, Reload has
            // already selected the same row quietly, so an armed delete is disarmed here.
            Selected = Customers.FirstOrDefault(customer => customer.Id == id);
            ConfirmDelete = false;
            SetStatus("Saved.");
        }
        catch (ShopDataException ex) { SetStatus(ex.Message, true); }
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected == null)
            return;
        // Only arms the confirmation and shows a prompt; a second call while still armed deletes,
        // and any handled selection change disarms it.
        if (!ConfirmDelete)
        {
            ConfirmDelete = true;
            SetStatus($"Delete {Selected.Name}? This cannot be undone.");
            return;
        }
        try
        {
            _database.DeleteCustomer(Selected.Id);
            Reload();
            _loading = true;
            Selected = null;
            _loading = false;
            IsEditing = false;
            CanDelete = false;
            Name = ContactName = Phone = Email = Address = "";
            ConfirmDelete = false;
            SetStatus("Customer deleted.");
        }
        catch (ShopDataException ex)
        {
            // Disarmed on failure so the next Delete asks again rather than retrying at once.
            ConfirmDelete = false;
            SetStatus(ex.Message, true);
        }
    }

    private void Reload()
    {
        // The list is refilled with new objects, so the selection is found again by id: with
        // customer 7 selected, the reloaded customer 7 is picked, or null if it is gone.
        var selectedId = Selected?.Id;
        _loading = true;
        Customers.Clear();
        foreach (var customer in _database.GetCustomers()) Customers.Add(customer);
        Selected = selectedId.HasValue
            ? Customers.FirstOrDefault(customer => customer.Id == selectedId)
            : Selected;
        _loading = false;
    }

    private void SetStatus(string message, bool isError = false)
    {
        StatusMessage = message;
        StatusIsError = isError;
        // An empty or whitespace message hides the status.
        HasStatus = !string.IsNullOrWhiteSpace(message);
    }

    partial void OnSelectedChanged(Customer? value)
    {
        if (_loading)
            return;
        ConfirmDelete = false;
        if (value == null)
        {
            IsEditing = false;
            CanDelete = false;
            Name = ContactName = Phone = Email = Address = "";
            return;
        }
        IsEditing = true;
        Name = value.Name;
        // Optional fields are coalesced so the form strings are never null.
        ContactName = value.ContactName ?? "";
        Phone = value.Phone ?? "";
        Email = value.Email ?? "";
        Address = value.Address ?? "";
        // Delete is offered only for customers with a positive id.
        CanDelete = value.Id > 0;
        SetStatus("");
    }
}
