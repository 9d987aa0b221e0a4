using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;

namespace ShopQuote.ViewModels;

/// <summary>
/// View, add, edit and delete the shop's machines.
/// </summary>
public partial class MachinesViewModel : ViewModelBase
{
    private readonly ShopDatabase _database;
    private readonly decimal _overhead;

    /// <summary>
    /// True while the list is reloading, so clearing the selection does not clear the form back to New.
    /// </summary>
    private bool _loading;

    public MachinesViewModel(ShopDatabase database)
    {
        _database = database;
        // Overhead is read once, so a later company change shows only in a new view model.
        _overhead = database.GetCompany().OverheadPercent;

        Reload();
    }

    public ObservableCollection<MachineRow> Machines { get; } = new();

    /// <summary>
    /// The hourly rate with overhead for the shop rate being entered.
    /// </summary>
    public string HourlyCaption => ShopRate is { } rate
        ? $"With {MoneyFormat.Percent(_overhead)} overhead, this machine's hourly is {MoneyFormat.Dollars(QuoteMath.Round(QuoteMath.HourlyRate(rate, _overhead)))}."
        : "Enter a shop rate to see the hourly with overhead.";

    [ObservableProperty]
    private MachineRow? selected;

    [ObservableProperty]
    private bool isEditing;

    [ObservableProperty]
    private string brand = "";

    [ObservableProperty]
    private string model = "";

    [ObservableProperty]
    private string nickname = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HourlyCaption))]
    private decimal? shopRate;

    [ObservableProperty]
    private string statusMessage = "";

    [ObservableProperty]
    private bool statusIsError;

    [ObservableProperty]
    private bool hasStatus;

    [ObservableProperty]
    private bool confirmDelete;

    [ObservableProperty]
    private bool canDelete;

    [RelayCommand]
    private void NewMachine()
    {
        // Suppresses OnSelectedChanged, which would switch the form off instead of opening a blank
        // one.
        _loading = true;
        Selected = null;
        _loading = false;

        IsEditing = true;
        CanDelete = false;
        Brand = "";
        Model = "";
        Nickname = "";
        ShopRate = null;
        ConfirmDelete = false;
        SetStatus("", false);
    }

    [RelayCommand]
    private void Save()
    {
        if (ShopRate is not { } rate)
        {
            SetStatus("Enter a shop rate.", true);
            return;
        }

        try
        {
            var id = _database.SaveMachine(new Machine
            {
                Id = Selected?.Machine.Id ?? 0,
                Brand = Brand,
                Model = Model,
                Nickname = Nickname,
                ShopRate = rate,
            });

            Reload();
            // The status must be set after this selection, because OnSelectedChanged clears it
            // when the selection changes. With nothing selected the Id is 0, and the returned id
            // locates the freshly built row. For a saved machine, Reload has already selected the
            // same row quietly, so an armed delete is disarmed here.
            Selected = Machines.FirstOrDefault(row => row.Machine.Id == id);
            ConfirmDelete = false;
            SetStatus("Saved. Quotes that already picked this machine keep the rate they snapshotted.", false);
        }
        catch (ShopDataException exception)
        {
            SetStatus(exception.Message, true);
        }
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected is null)
        {
            return;
        }

        // Deleting takes two presses: the first only arms ConfirmDelete, and any selection change
        // disarms it.
        if (!ConfirmDelete)
        {
            ConfirmDelete = true;
            SetStatus($"Delete {Selected.Title}? Saved quotes keep their own rate.", false);
            return;
        }

        try
        {
            _database.DeleteMachine(Selected.Machine.Id);
            Reload();

            // The form is reset explicitly below, so the handler's reset is skipped.
            _loading = true;
            Selected = null;
            _loading = false;

            IsEditing = false;
            CanDelete = false;
            Brand = "";
            Model = "";
            Nickname = "";
            ShopRate = null;
            ConfirmDelete = false;
            SetStatus("Machine deleted.", false);
        }
        catch (ShopDataException exception)
        {
            // Disarms the confirmation so the next press asks again.
            ConfirmDelete = false;
            SetStatus(exception.Message, true);
        }
    }

    /// <summary>
    /// Re-reads the list, keeping the selected machine selected if it is still there.
    /// </summary>
    private void Reload()
    {
        // Rows are rebuilt as new objects, so the selection is matched again by Id rather than by
        // reference.
        var selectedId = Selected?.Machine.Id;

        // Selection changes during the rebuild must not overwrite what is typed in the form.
        _loading = true;
        Machines.Clear();
        foreach (var machine in _database.GetMachines())
        {
            Machines.Add(new MachineRow(machine, _overhead));
        }

        // If the machine is gone, the selection becomes null but the form keeps its values.
        Selected = selectedId is { } id ? Machines.FirstOrDefault(row => row.Machine.Id == id) : null;
        _loading = false;
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        // A blank or whitespace message hides the status area.
        HasStatus = !string.IsNullOrWhiteSpace(message);
    }

    partial void OnSelectedChanged(MachineRow? value)
    {
        if (_loading)
        {
            return;
        }

        ConfirmDelete = false;

        if (value is null)
        {
            IsEditing = false;
            CanDelete = false;
            Brand = "";
            Model = "";
            Nickname = "";
            ShopRate = null;
            return;
        }

        IsEditing = true;
        // Only stored machines, with a positive Id, can be deleted.
        CanDelete = value.Machine.Id > 0;
        Brand = value.Machine.Brand;
        Model = value.Machine.Model;
        Nickname = value.Machine.Nickname;
        ShopRate = value.Machine.ShopRate;
        SetStatus("", false);
    }
}

/// <summary>
/// One machine as shown in the list, with its shop rate and its hourly rate with overhead.
/// </summary>
public sealed class MachineRow
{
    private readonly decimal _overhead;

    public MachineRow(Machine machine, decimal overhead)
    {
        Machine = machine;
        _overhead = overhead;
    }

    public Machine Machine { get; }

    public string Title => Machine.Nickname;

    public string Detail
    {
        get
        {
            var shop = MoneyFormat.Dollars(Machine.ShopRate) + "/hr shop · ";
            var hourly = MoneyFormat.Dollars(QuoteMath.Round(QuoteMath.HourlyRate(Machine.ShopRate, _overhead)))
                         + "/hr with overhead";

            // A blank brand and model is left out of the detail line.
            return string.IsNullOrWhiteSpace(Machine.BrandAndModel)
                ? shop + hourly
                : $"{Machine.BrandAndModel} · {shop}{hourly}";
        }
    }
}
