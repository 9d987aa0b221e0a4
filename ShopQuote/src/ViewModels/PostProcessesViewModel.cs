/*
 * Edits the post-process list stored in ShopDatabase through a form bound to Name, ShopRate,
 * PricingVaries and a choice between machine rates and a process shop rate. Picking a row fills
 * the form in OnSelectedChanged. Reload rebuilds the rows while _loading holds that handler back,
 * so the form is not refilled. ApplyMode switches the mode and rebuilds MachinePicks, whose ticks
 * call NotifyModeLocks so the mode-lock properties refresh. Save checks the mode, rate and machine
 * picks, writes, reloads and reselects the saved row. Delete must be called twice: the first call
 * only arms ConfirmDelete.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;

namespace ShopQuote.ViewModels;

/// <summary>
/// Edits the post-process library. Each process is either machine or shop-rate
/// priced. Existing quotes keep their existing rate and mode snapshot.
/// </summary>
public partial class PostProcessesViewModel : ViewModelBase
{
    private readonly ShopDatabase _database;
    /// <summary>
    /// Read once in the constructor. The caption, HourlyCaption and every row's Detail use this
    /// copy, so a later change to company overhead shows only in a new instance.
    /// </summary>
    private readonly decimal _overhead;
    /// <summary>
    /// While true, OnSelectedChanged returns at once. Reload, NewProcess and Delete set it around
    /// Selected assignments that must not refill or clear the form.
    /// </summary>
    private bool _loading;

    public PostProcessesViewModel(ShopDatabase database)
    {
        _database = database;
        _overhead = database.GetCompany().OverheadPercent;
        OverheadCaption = "Company overhead is " + MoneyFormat.Percent(_overhead)
            + ". Hourly = shop rate × (1 + overhead). Quotes keep the rate they snapshotted.";
        Reload();
    }

    public ObservableCollection<PostProcessRow> Processes { get; } = new();

    [ObservableProperty]
    private PostProcessRow? _selected;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HourlyCaption))]
    private decimal? _shopRate;

    [ObservableProperty]
    private bool _pricingVaries;

    [ObservableProperty]
    private string _overheadCaption = "";

    public ObservableCollection<MachinePick> MachinePicks { get; } = new();

    public string HourlyCaption
    {
        get
        {
            if (PricingVaries)
                return "Pricing varies. Each quote enters its own sell price per piece. The shop rate is kept for when this box is off.";

            if (ShopRate is null)
                return "Enter a shop rate to see the hourly with overhead.";

            var hourly = QuoteMath.Round(QuoteMath.HourlyRate(ShopRate.Value, _overhead));
            return $"With {MoneyFormat.Percent(_overhead)} overhead, this process's hourly is {MoneyFormat.Dollars(hourly)}.";
        }
    }

    /// <summary>True when folding in a machine would overwrite the process rate.</summary>
    public bool ProcessRateLocksMachines =>
        ShowShopRate && (PricingVaries || ShopRate is > 0);

    /// <summary>
    /// Machine mode is blocked only while the shop-rate mode is shown and the rate is positive or
    /// pricing varies. A null or zero rate with pricing fixed still allows the switch.
    /// </summary>
    public bool CanUseMachineRates => !ProcessRateLocksMachines;

    /// <summary>
    /// Process-rate mode is blocked while any machine is ticked in machine mode. Unticking every
    /// machine unlocks it.
    /// </summary>
    public bool CanUseProcessRate => !ShowMachines || MachinePicks.All(pick => !pick.IsSelected);

    /// <summary>
    /// These mirror the mode flags for the two mode choices. They are raised in NotifyModeLocks
    /// because they have no change notice of their own.
    /// </summary>
    public bool UseMachineRatesSelected => ShowMachines;

    public bool UseProcessRateSelected => ShowShopRate;

    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private bool _hasStatus;

    [ObservableProperty]
    private bool _confirmDelete;

    [ObservableProperty]
    private bool _canDelete;

    [ObservableProperty]
    private bool _showMachines;

    [ObservableProperty]
    private bool _showShopRate;

    [RelayCommand]
    private void UseMachineRates()
    {
        if (!CanUseMachineRates) return;
        // Passes the selected process's saved machine ids so its ticks come back. With no
        // selection, no machine starts ticked.
        ApplyMode(true, Selected?.Process.MachineIds);
        SetStatus("");
    }

    [RelayCommand]
    private void UseProcessRate()
    {
        if (!CanUseProcessRate) return;
        ApplyMode(false, null);
        SetStatus("");
    }

    [RelayCommand]
    private void NewProcess()
    {
        // Clears the selection without running OnSelectedChanged, because that would set IsEditing
        // to false. The form is reset by hand below, with editing left on.
        _loading = true;
        Selected = null;
        _loading = false;
        IsEditing = true;
        CanDelete = false;
        Name = "";
        ShopRate = null;
        PricingVaries = false;
        ShowMachines = false;
        ShowShopRate = false;
        ConfirmDelete = false;
        SetStatus("");
    }

    [RelayCommand]
    private void Save()
    {
        // A new process has neither mode shown until one of the two mode commands runs, so saving
        // before then is refused.
        if (!ShowMachines && !ShowShopRate)
        {
            SetStatus("Choose Use Machine Rate(s) or Use Process Rate.", isError: true);
            return;
        }

        // When pricing varies the rate may be left empty. It is then stored as 0 through ShopRate
        // ?? 0 below.
        if (ShowShopRate && !PricingVaries && ShopRate is null)
        {
            SetStatus("Enter a shop rate.", isError: true);
            return;
        }

        // Machine ids are collected only in machine mode. Process-rate mode saves an empty list,
        // so switching modes drops earlier machine picks.
        var machineIds = ShowMachines
            ? MachinePicks.Where(pick => pick.IsSelected).Select(pick => pick.Machine.Id).ToList()
            : new List<long>();

        if (ShowMachines && machineIds.Count == 0)
        {
            SetStatus("Pick at least one machine.", isError: true);
            return;
        }

        try
        {
            // Id 0 stands for no selection, which matches CanDelete's Id > 0 test. PricingVaries
            // is kept only in process-rate mode, so a hidden checkbox left on is not saved.
            var process = new PostProcess
            {
                Id = Selected?.Process.Id ?? 0,
                Name = Name,
                ShopRate = ShopRate ?? 0,
                PricingVaries = ShowShopRate && PricingVaries,
                UsesMachines = ShowMachines,
                MachineIds = machineIds
            };

            var savedId = _database.SavePostProcess(process);
            Reload();
            // For a new process, this assignment runs OnSelectedChanged and fills the form. For an
            // existing one, Reload has already restored the same row quietly, so the generated
            // setter sees no change. An armed delete is therefore disarmed here.
            Selected = Processes.FirstOrDefault(row => row.Process.Id == savedId);
            ConfirmDelete = false;
            SetStatus("Saved. Quotes that already picked this process keep the rate and pricing flag they snapshotted.");
        }
        catch (ShopDataException ex)
        {
            SetStatus(ex.Message, isError: true);
        }
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected is null) return;

        // The first call only arms the delete and asks. A second call while armed deletes. Any new
        // selection or a failure disarms it.
        if (!ConfirmDelete)
        {
            ConfirmDelete = true;
            SetStatus($"Delete {Selected.Title}? Saved quotes keep their own copy.");
            return;
        }

        try
        {
            _database.DeletePostProcess(Selected.Process.Id);
            Reload();
            // Same reset as NewProcess, except IsEditing ends false because nothing is left to
            // edit.
            _loading = true;
            Selected = null;
            _loading = false;
            IsEditing = false;
            CanDelete = false;
            Name = "";
            ShopRate = null;
            PricingVaries = false;
            ShowMachines = false;
            ShowShopRate = false;
            ConfirmDelete = false;
            SetStatus("Process deleted.");
        }
        catch (ShopDataException ex)
        {
            // Disarms after a failure so the next press asks again instead of retrying at once.
            ConfirmDelete = false;
            SetStatus(ex.Message, isError: true);
        }
    }

    private void Reload()
    {
        // Rows are rebuilt as new objects, so the selection is found again by id. It becomes null
        // if the id is no longer returned.
        var selectedId = Selected?.Process.Id;

        _loading = true;
        Processes.Clear();
        foreach (var process in _database.GetPostProcesses())
            Processes.Add(new PostProcessRow(process, _overhead));
        Selected = selectedId is null
            ? null
            : Processes.FirstOrDefault(row => row.Process.Id == selectedId.Value);
        _loading = false;
    }

    private void ApplyMode(bool usesMachines, IReadOnlyList<long>? selectedIds)
    {
        ShowMachines = usesMachines;
        ShowShopRate = !usesMachines;
        MachinePicks.Clear();

        if (!usesMachines)
            return;

        // A null id list gives an empty set, so every machine starts unticked.
        var selected = selectedIds?.ToHashSet() ?? new HashSet<long>();

        foreach (var machine in _database.GetMachines())
        {
            // The initializer sets IsSelected before SelectionChanged, so the initial tick does
            // not call back. One NotifyModeLocks runs after the loop instead.
            MachinePicks.Add(new MachinePick
            {
                Machine = machine,
                IsSelected = selected.Contains(machine.Id),
                SelectionChanged = NotifyModeLocks,
                Label = string.IsNullOrWhiteSpace(machine.BrandAndModel)
                    ? $"{machine.Nickname} · {MoneyFormat.Dollars(machine.ShopRate)}/hr"
                    : $"{machine.Nickname} · {machine.BrandAndModel} · {MoneyFormat.Dollars(machine.ShopRate)}/hr"
            });
        }

        NotifyModeLocks();
    }

    private void NotifyModeLocks()
    {
        OnPropertyChanged(nameof(CanUseMachineRates));
        OnPropertyChanged(nameof(CanUseProcessRate));
        OnPropertyChanged(nameof(UseMachineRatesSelected));
        OnPropertyChanged(nameof(UseProcessRateSelected));
    }

    /// <summary>
    /// An empty or blank message sets HasStatus to false, so SetStatus("") clears the status area.
    /// </summary>
    private void SetStatus(string message, bool isError = false)
    {
        StatusMessage = message;
        StatusIsError = isError;
        HasStatus = !string.IsNullOrWhiteSpace(message);
    }

    partial void OnSelectedChanged(PostProcessRow? value)
    {
        if (_loading) return;
        ConfirmDelete = false;

        if (value is null)
        {
            IsEditing = false;
            CanDelete = false;
            Name = "";
            ShopRate = null;
            PricingVaries = false;
            ShowMachines = false;
            ShowShopRate = false;
            return;
        }

        IsEditing = true;
        // Only rows with a stored id can be deleted. A row with Id 0 can still be edited.
        CanDelete = value.Process.Id > 0;
        Name = value.Process.Name;
        ShopRate = value.Process.ShopRate;
        PricingVaries = value.Process.PricingVaries;
        // ApplyMode sets ShowMachines and ShowShopRate, whose change handlers refresh the mode
        // locks. It also rebuilds the machine list with this process's ticks.
        ApplyMode(value.Process.UsesMachines, value.Process.MachineIds);
        SetStatus("");
    }

    /// <summary>
    /// ProcessRateLocksMachines depends on the rate, pricing flag and shown mode. Each of their
    /// change handlers re-raises the lock properties, because the computed ones send no notice of
    /// their own.
    /// </summary>
    partial void OnShopRateChanged(decimal? value) => NotifyModeLocks();

    partial void OnPricingVariesChanged(bool value)
    {
        // HourlyCaption already refreshes on ShopRate changes through its attribute, but its first
        // branch also depends on PricingVaries.
        OnPropertyChanged(nameof(HourlyCaption));
        NotifyModeLocks();
    }

    partial void OnShowMachinesChanged(bool value) => NotifyModeLocks();

    partial void OnShowShopRateChanged(bool value) => NotifyModeLocks();
}

/// <summary>Post-process card. Either is machine priced or a flat shop rate.</summary>
public sealed class PostProcessRow
{
    private readonly decimal _overhead;

    public PostProcessRow(PostProcess process, decimal overhead)
    {
        Process = process;
        _overhead = overhead;
    }

    public PostProcess Process { get; }

    public string Title => Process.Name;

    /// <summary>
    /// Gives one of three texts. A fixed shop rate shows the base and overhead-adjusted hourly
    /// figures. A shop-rate process with varying pricing says so. Any machine-priced process shows
    /// a fixed note whatever its rate.
    /// </summary>
    public string Detail
    {
        get
        {
            if (!Process.UsesMachines)
            {
                if (!Process.PricingVaries)
                {
                    return MoneyFormat.Dollars(Process.ShopRate) + "/hr shop · "
                         + MoneyFormat.Dollars(
                             QuoteMath.Round(QuoteMath.HourlyRate(Process.ShopRate, _overhead)))
                         + "/hr with overhead";
                }

                return "Pricing varies per quote";
            }

            return "Machines assigned";
        }
    }
}

public partial class MachinePick : ObservableObject
{
    public required Machine Machine { get; init; }

    /// <summary>Nickname is what people say. Brand keeps duplicates apart.</summary>
    public required string Label { get; init; }

    /// <summary>
    /// Set by the owning view model so that ticking or unticking a machine refreshes its mode
    /// locks.
    /// </summary>
    public Action? SelectionChanged { get; init; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Runs only when the value really changes, as the generated setter skips equal values.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => SelectionChanged?.Invoke();
}
