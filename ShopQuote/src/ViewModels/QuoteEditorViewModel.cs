/*
 * Drives a quote editing screen: it loads a stored quote or seeds a new one from company defaults,
 * lets the user build line items one process step at a time, reprices every part into display
 * cards, and saves or exports the quote through the database and PDF exporter. Saved parts live in
 * _parts and the open line item's steps in _draftSteps; Recalculate and RefreshDraftSteps rebuild
 * the bound Parts and DraftSteps collections from those plain lists. Opening a part or a step for
 * editing removes it from its list and remembers its index, so completing it puts it back at the
 * same place. Visibility flags are recomputed by RefreshQuoteChrome after state changes, and a
 * text fingerprint taken at load, save and delete tells whether edits remain unsaved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;
using ShopQuote.Core.Pdf;
using ShopQuote.Services;

namespace ShopQuote.ViewModels;

/// <summary>
/// The quote editor. Each line item is composed process by process: pick the
/// process, then the machine it runs on. Part details are read in the order a
/// cost sheet reads: part, quantity, material, cost.
/// </summary>
public partial class QuoteEditorViewModel : ViewModelBase
{
    private readonly ShopDatabase _database;
    private readonly IUserFiles _files;
    private readonly IAppNavigator _navigator;
    /// <summary>
    /// Loaded once at construction; OnSelectedProcessChanged filters it by the process's machine
    /// ids to fill MachineOptions.
    /// </summary>
    private readonly IReadOnlyList<Machine> _machines;
    /// <summary>
    /// Saved line items in quote order, the source for Recalculate, Fingerprint and TryBuild; the
    /// bound Parts collection is only rebuilt from it, not edited.
    /// </summary>
    private readonly List<QuotePart> _parts = [];
    /// <summary>
    /// Steps of the line item open in the composer; CompletePart copies them into the part through
    /// CloneStep, so the part's steps are separate objects from these.
    /// </summary>
    private readonly List<QuotePartStep> _draftSteps = [];

    /// <summary>
    /// The saved line item being edited, or -1 when new. Its position is held
    /// so SAVE LINE ITEM puts it back where it was.
    /// </summary>
    private int _editIndex = -1;

    /// <summary>
    /// The process row opened for editing, or -1 when adding a new one.
    /// </summary>
    private int _editingStepIndex = -1;

    /// <summary>
    /// True while the process picker is shown with no process chosen yet; BeginPart and
    /// StartAddProcess set it, and committing, removing or opening a step clears it.
    /// </summary>
    private bool _pickingProcess;
    /// <summary>
    /// Fixed at construction; false makes Save, ExportPdf and Delete refuse with a status message,
    /// hides quote actions and marks cards as not mutable.
    /// </summary>
    private readonly bool _canChange;
    /// <summary>
    /// Navigation held by ArmLeave; DiscardAndLeave runs it once and KeepEditing drops it.
    /// </summary>
    private Action? _pendingLeave;
    /// <summary>
    /// Fingerprint of the state last loaded, saved or deleted; HasUnsavedChanges compares the live
    /// fingerprint against it.
    /// </summary>
    private string _cleanFingerprint = "";
    /// <summary>
    /// Stops QuotedOn and the month, day and year fields from re-triggering each other while one is
    /// being written from the other.
    /// </summary>
    private bool _syncingDate;

    /// <summary>
    /// Reads the lookup lists once, then either copies a stored quote's fields and parts or seeds a
    /// new quote from the company settings and the next quote number. The three calls at the end
    /// must follow every assignment: the fingerprint taken last becomes the baseline, and taking it
    /// before the fields are set would make the freshly loaded quote read as edited.
    /// </summary>
    public QuoteEditorViewModel(ShopDatabase database, IUserFiles files, IAppNavigator navigator,
                                long? quoteId, bool canChange = true) {
        _database = database;
        _files = files;
        _navigator = navigator;
        _canChange = canChange;
        _machines = database.GetMachines();
        Materials = new ObservableCollection<Material>(database.GetMaterials());
        Processes = new ObservableCollection<PostProcess>(database.GetPostProcesses());
        Customers = new ObservableCollection<Customer>(database.GetCustomers());

        // Index 0 is PER PART, which ClearDraft and ClearStepFields fall back to as the default
        // basis.
        CostBases = [
            new BasisChoice("PER PART", CostBasis.PerPart),
            new BasisChoice("TOTAL", CostBasis.Total)
        ];

        SelectedMaterialBasis = CostBases[0];
        SelectedInternalBasis = CostBases[0];

        if (quoteId.HasValue) {
            var quote = database.GetQuote(quoteId.Value);
            QuoteId = quote.Id;
            Number = quote.Number;
            Heading = quote.Number;
            // The stored date becomes midnight with the local offset; OnQuotedOnChanged then fills
            // the year, month and day fields and adds the year to Years if it lies outside the
            // default range.
            QuotedOn = new DateTimeOffset(quote.QuotedOn.ToDateTime(TimeOnly.MinValue));
            InternalNotes = quote.InternalNotes ?? "";
            OverheadPercent = quote.OverheadPercent;
            MarginPercent = quote.MarginPercent;
            QuoteValidDays = quote.QuoteValidDays;
            LeadBusinessDays = quote.LeadBusinessDays;
            CustomerNotes = quote.CustomerNotes ?? "";
            // Null when the quote's customer is not in the loaded list; TryBuild then refuses to
            // save until one is picked.
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == quote.CustomerId);
            // The loaded part objects are added by reference; TryBuild later writes SortOrder onto
            // these same objects.
            _parts.AddRange(quote.Parts);
        } else {
            QuoteId = 0;
            Number = database.PeekNextQuoteNumber();
            Heading = "New quote";
            QuotedOn = new DateTimeOffset(DateTime.Today);
            var company = database.GetCompany();
            OverheadPercent = company.OverheadPercent;
            MarginPercent = company.DefaultMarginPercent;
            QuoteValidDays = company.QuoteValidDays;
            // A new quote starts with 8 business days of lead time rather than a company setting.
            LeadBusinessDays = 8;
        }
        Recalculate();
        RefreshQuoteChrome();
        _cleanFingerprint = Fingerprint();
    }

    /// <summary>The month names in the culture's own calendar order.</summary>
    public IReadOnlyList<string> Months { get; } = [..CultureInfo
        .CurrentCulture.DateTimeFormat.MonthNames[..12]];

    /// <summary>Day numbers 1-31; an impossible pick clamps to the month's end.</summary>
    public IReadOnlyList<int> Days { get; } = [..Enumerable.Range(1, 31)];

    /// <summary>Eight years back to seven ahead of today, widened when a quote's date falls outside.</summary>
    public ObservableCollection<int> Years { get; }
        = new(Enumerable.Range(DateTime.Today.Year - 8, 16));

    public ObservableCollection<Customer> Customers { get; }
    public ObservableCollection<Material> Materials { get; }
    public ObservableCollection<PostProcess> Processes { get; }
    /// <summary>
    /// Display cards rebuilt from _parts by Recalculate; edits and removals go through each card's
    /// own commands.
    /// </summary>
    public ObservableCollection<QuotePartCard> Parts { get; } = new();
    /// <summary>
    /// Rows rebuilt from _draftSteps by RefreshDraftSteps, each tied to the index it had when
    /// built.
    /// </summary>
    public ObservableCollection<DraftStepRow> DraftSteps { get; } = new();

    [ObservableProperty] private string _draftStepsText = "";
    [ObservableProperty] private bool _hasDraftSteps;

    /// <summary>
    /// Refilled on every process change with only the machines that process lists.
    /// </summary>
    public ObservableCollection<MachineOption> MachineOptions { get; } = new();
    public IReadOnlyList<BasisChoice> CostBases { get; }

    /// <summary>
    /// Each [ObservableProperty] field generates a bound property and the partial On...Changed
    /// hooks used at the end of the class. QuoteId 0 means the quote is not stored yet, which
    /// Delete and CanDelete test.
    /// </summary>
    [ObservableProperty] private long _quoteId;
    [ObservableProperty] private string _number = "";
    [ObservableProperty] private string _heading = "New quote";
    [ObservableProperty] private Customer? _selectedCustomer;
    /// <summary>
    /// The value that gets saved; the month, day and year fields are a picker view of it that
    /// ShowDate and ApplyDateParts keep in step.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _quotedOn;
    [ObservableProperty] private string _selectedMonthName = "";
    [ObservableProperty] private int _selectedDay = 1;
    [ObservableProperty] private int _selectedYear = DateTime.Today.Year;
    [ObservableProperty] private string _internalNotes = "";
    [ObservableProperty] private string _customerNotes = "";
    [ObservableProperty] private decimal _overheadPercent;
    [ObservableProperty] private decimal _marginPercent;
    [ObservableProperty] private int _quoteValidDays;
    /// <summary>
    /// Nullable decimal for numeric input; TryBuild accepts only whole, non-negative values, so 8.5
    /// is refused and 8 is saved as int 8.
    /// </summary>
    [ObservableProperty] private decimal? _leadBusinessDays;
    [ObservableProperty] private string _internalCostLabel = "$0.00";
    [ObservableProperty] private string _sellTotalLabel = "$0.00";
    [ObservableProperty] private string _marginWarning = "";
    [ObservableProperty] private bool _hasMarginWarning;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _hasStatus;
    [ObservableProperty] private bool _hasPendingLeave;
    [ObservableProperty] private bool _confirmDelete;
    [ObservableProperty] private bool _canDelete;
    [ObservableProperty] private bool _showAddPart;
    [ObservableProperty] private bool _headerCollapsed;
    [ObservableProperty] private string _headerCustomerName = "No customer yet";
    /// <summary>
    /// True while a line item is open; it gates most flags RefreshQuoteChrome derives and makes
    /// TryBuild refuse a save while the draft has content.
    /// </summary>
    [ObservableProperty] private bool _showComposer;
    [ObservableProperty] private bool _showFinishChoices;
    [ObservableProperty] private bool _quoteFinished;
    [ObservableProperty] private bool _showMachinePicker;
    [ObservableProperty] private bool _showMachineFields;
    [ObservableProperty] private bool _showRunHours;
    [ObservableProperty] private bool _showInternalCost;
    [ObservableProperty] private bool _showStepActions;
    [ObservableProperty] private bool _showQuoteActions;
    [ObservableProperty] private bool _showProcessPicker;
    [ObservableProperty] private bool _showAddProcessButton;
    [ObservableProperty] private bool _showProcessDialog;
    [ObservableProperty] private bool _showSaveLineItem;
    [ObservableProperty] private bool _showStepEdits;
    [ObservableProperty] private string _draftPartNumber = "";
    [ObservableProperty] private string _draftDescription = "";
    /// <summary>
    /// Nullable for numeric input; TryReadPartShell needs a whole number of at least 1.
    /// </summary>
    [ObservableProperty] private decimal? _draftQuantity = 1;
    [ObservableProperty] private Material? _selectedMaterial;
    [ObservableProperty] private decimal? _draftMaterialCost;
    [ObservableProperty] private BasisChoice? _selectedMaterialBasis;
    [ObservableProperty] private PostProcess? _selectedProcess;
    [ObservableProperty] private MachineOption? _selectedMachine;
    [ObservableProperty] private decimal? _draftSetupHours;
    [ObservableProperty] private decimal? _draftRunHours;
    [ObservableProperty] private decimal? _draftSetupMaterials;
    [ObservableProperty] private decimal? _draftInternalCost;
    [ObservableProperty] private BasisChoice? _selectedInternalBasis;

    /// <summary>
    /// Has no backing field and rebuilds the fingerprint on every read, so Recalculate and
    /// CommitProcess raise its change by name.
    /// </summary>
    public bool HasUnsavedChanges => Fingerprint() != _cleanFingerprint;

    public bool HasCustomers => Customers.Count > 0;

    /// <summary>
    /// Holds a navigation away from an unsaved quote until the user keeps
    /// editing or throws the edits away.
    /// </summary>
    public void ArmLeave(Action leave) {
        // Stores the callback instead of running it; a second call replaces the first callback.
        _pendingLeave = leave;
        HasPendingLeave = true;
        SetStatus("This quote has unsaved edits.", false);
    }

    /// <summary>
    /// Pushes a QuotedOn value into the year, month and day fields, showing today for null. Each of
    /// those setters fires ApplyDateParts; without the guard, setting the year while month and day
    /// still hold old values would write a mixed date back into QuotedOn.
    /// </summary>
    private void ShowDate(DateTimeOffset? value) {
        if (_syncingDate) return;
        var date = (value ?? DateTimeOffset.Now).Date;
        _syncingDate = true;
        // Widens Years so a quote dated outside the default range still finds its year; an earlier
        // year is appended after the last entry, not sorted in.
        if (!Years.Contains(date.Year)) Years.Add(date.Year);
        SelectedYear = date.Year;
        SelectedMonthName = Months[date.Month - 1];
        SelectedDay = date.Day;
        _syncingDate = false;
    }

    /// <summary>
    /// Turns the picker fields back into QuotedOn. It does nothing while ShowDate is writing them,
    /// or until a month name and a positive year are present.
    /// </summary>
    private void ApplyDateParts() {
        if (_syncingDate || string.IsNullOrEmpty(SelectedMonthName) || SelectedYear < 1) return;
        // IndexOf gives -1 for a name not in Months, so month becomes 0 and the next check stops.
        var month = Array.IndexOf(Months.ToArray(), SelectedMonthName) + 1;
        if (month < 1) return;
        // Example: day 31 with April gives 30. Setting SelectedDay re-enters this method through
        // OnSelectedDayChanged with the valid day, and that call finishes the update, so this one
        // returns.
        var day = Math.Clamp(SelectedDay, 1, DateTime.DaysInMonth(SelectedYear, month));
        if (day != SelectedDay) {
            SelectedDay = day;
            return;
        }
        // Keeps the offset of the current date; with no date yet, the local offset of now is used.
        var current = QuotedOn ?? DateTimeOffset.Now;
        var picked = new DateTimeOffset(SelectedYear, month, day, 0, 0, 0, current.Offset);
        // Skips the write when the date is unchanged, so a picker refresh does not raise QuotedOn
        // again.
        if (QuotedOn?.Date == picked.Date) return;
        // Guard set so OnQuotedOnChanged does not push the same date back into the pickers.
        _syncingDate = true;
        QuotedOn = picked;
        _syncingDate = false;
    }

    /// <summary>
    /// Opens an empty composer for a new line item. ClearDraft empties _draftSteps, _editIndex -1
    /// makes CompletePart append, and _pickingProcess shows the process picker at once.
    /// </summary>
    [RelayCommand]
    private void BeginPart() {
        QuoteFinished = false;
        ShowFinishChoices = false;
        ShowAddPart = false;
        ShowComposer = true;
        _editIndex = -1;
        _editingStepIndex = -1;
        _pickingProcess = true;
        ClearDraft();
        CollapseHeaderIfReady();
        RefreshQuoteChrome();
    }

    [RelayCommand]
    private void ExpandHeader() {
        HeaderCollapsed = false;
    }

    /// <summary>
    /// Validates the open step fields and puts the step into the draft list. An edited row returns
    /// at the index it was lifted from; example: editing row 1 of 3 leaves 2 rows, and inserting at
    /// 1 restores the old order. A new row, or an index past the end, goes last.
    /// </summary>
    [RelayCommand]
    private void CommitProcess() {
        if (!TryTakeStep(out var step, out var error)) {
            SetStatus(error, true);
            return;
        }
        if (_editingStepIndex >= 0 && _editingStepIndex <= _draftSteps.Count)
            _draftSteps.Insert(_editingStepIndex, step);
        else
            _draftSteps.Add(step);
        _editingStepIndex = -1;
        _pickingProcess = false;
        ClearStepFields();
        RefreshDraftSteps();
        SetStatus("Process added to this line item.", false);
        // HasUnsavedChanges is computed, so its change is raised by name for the binding.
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// Closes the step fields without storing the step, then rebuilds the rows and chrome so the
    /// picker and add button show again.
    /// </summary>
    [RelayCommand]
    private void RemoveProcess() {
        // The open row, edited or new, is dropped: an edited row already left the list.
        _editingStepIndex = -1;
        _pickingProcess = false;
        ClearStepFields();
        RefreshDraftSteps();
        SetStatus("", false);
    }

    /// <summary>
    /// Only shows the process picker; ignored while a process is already open, so an open step is
    /// not replaced.
    /// </summary>
    [RelayCommand]
    private void StartAddProcess() {
        if (SelectedProcess is not null) return;
        _pickingProcess = true;
        RefreshQuoteChrome();
    }

    /// <summary>
    /// Saves the open line item. Any open step is validated first, then the part fields, and the
    /// step is inserted only after both pass, so a failed part check leaves _draftSteps as it was.
    /// A line item needs at least one step.
    /// </summary>
    [RelayCommand]
    private void CompletePart() {
        QuotePartStep? pendingStep = null;
        if (SelectedProcess is not null) {
            if (!TryTakeStep(out var step, out var stepError)) {
                SetStatus(stepError, true);
                return;
            }
            pendingStep = step;
        }
        if (!TryReadPartShell(out var part, out var error)) {
            SetStatus(error, true);
            return;
        }
        // A row opened for editing goes back at its old position, as SAVE PROCESS puts it.
        if (pendingStep is not null)
            _draftSteps.Insert(_editingStepIndex >= 0 && _editingStepIndex <= _draftSteps.Count
                ? _editingStepIndex : _draftSteps.Count, pendingStep);
        if (_draftSteps.Count == 0) {
            SetStatus("Add a process to this line item.", true);
            return;
        }
        // Cloned so the stored part holds its own step objects apart from the draft's.
        part.Steps = _draftSteps.Select(CloneStep).ToList();
        // Example: editing the second of three parts removed it at index 1; inserting at 1
        // restores the order. If parts were removed meanwhile and the index is past the end, the
        // part is appended.
        if (_editIndex >= 0 && _editIndex <= _parts.Count)
            _parts.Insert(_editIndex, part);
        else
            _parts.Add(part);
        _editIndex = -1;
        _editingStepIndex = -1;
        _pickingProcess = false;
        ShowComposer = false;
        ShowAddPart = false;
        ShowFinishChoices = false;
        ClearDraft();
        Recalculate();
        RefreshQuoteChrome();
        SetStatus("", false);
    }

    /// <summary>
    /// Switches from composing to the finished state by hiding the composer and add controls and
    /// setting QuoteFinished; no quote data changes.
    /// </summary>
    [RelayCommand]
    private void FinishQuote() {
        ShowFinishChoices = false;
        ShowAddPart = false;
        ShowComposer = false;
        QuoteFinished = true;
        CollapseHeaderIfReady();
        SetStatus("Quote finished. Save or export the PDF.", false);
    }

    /// <summary>
    /// Cancels a held navigation; the edits stay and the status clears.
    /// </summary>
    [RelayCommand]
    private void KeepEditing() {
        _pendingLeave = null;
        HasPendingLeave = false;
        SetStatus("", false);
    }

    /// <summary>
    /// Clears the held callback before invoking it, so it runs at most once per ArmLeave. Nothing
    /// is saved.
    /// </summary>
    [RelayCommand]
    private void DiscardAndLeave() {
        var leave = _pendingLeave;
        _pendingLeave = null;
        HasPendingLeave = false;
        leave?.Invoke();
    }

    /// <summary>
    /// Goes to the quote list without checking HasUnsavedChanges.
    /// </summary>
    [RelayCommand]
    private void Back() {
        _navigator.ShowQuotes();
    }

    /// <summary>
    /// CanChange and ShowViewOnly are opposites fixed for the life of the editor.
    /// </summary>
    public bool CanChange => _canChange;

    public bool ShowViewOnly => !_canChange;

    /// <summary>
    /// Builds a Quote from the editor state and stores it. The id returned by SaveQuote replaces
    /// QuoteId, so a new quote (id 0) becomes a stored one and Delete is enabled, and the baseline
    /// fingerprint is retaken so HasUnsavedChanges reads false. Database and invalid-operation
    /// errors become an error status; other exceptions propagate.
    /// </summary>
    [RelayCommand]
    private void Save() {
        if (!_canChange) {
            SetStatus("A license key is required to change this quote.", true);
            return;
        }
        if (!TryBuild(out var quote, out var error)) {
            SetStatus(error, true);
            return;
        }
        try {
            QuoteId = _database.SaveQuote(quote);
            Number = quote.Number;
            Heading = quote.Number;
            CanDelete = true;
            _cleanFingerprint = Fingerprint();
            CollapseHeaderIfReady();
            SetStatus("Saved " + quote.Number + ".", false);
        } catch (Exception ex) when (ex is ShopDataException or InvalidOperationException) {
            SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Stores the quote first and renders the PDF from that same built quote, so a quote with no
    /// parts is refused before anything is stored. The baseline is retaken after the file step
    /// returns, saved or cancelled, because the quote itself is stored either way.
    /// </summary>
    [RelayCommand]
    private async Task ExportPdfAsync() {
        if (!_canChange) {
            SetStatus("A license key is required to export a PDF.", true);
            return;
        }
        if (!TryBuild(out var quote, out var error)) {
            SetStatus(error, true);
            return;
        }
        if (quote.Parts.Count == 0) {
            SetStatus("Add a part before exporting.", true);
            return;
        }
        try {
            QuoteId = _database.SaveQuote(quote);
            Number = quote.Number;
            Heading = quote.Number;
            CanDelete = true;
            // Single throws InvalidOperationException when no customer or more than one matches
            // the id; the catch below turns that into a status message.
            var customer = _database.GetCustomers().Single(c => c.Id == quote.CustomerId);
            var company = _database.GetCompany();
            var pdf = PdfQuoteExporter.Render(CustomerPdf.Create(quote, customer, company, _database.GetLogo()));
            // A false result is reported as a cancelled export while the quote remains saved.
            var saved = await _files.SavePdfAsync(quote.Number + ".pdf", pdf, _database.GetPdfFolder());
            _cleanFingerprint = Fingerprint();
            SetStatus(saved
                ? "Saved " + quote.Number + " and exported the customer PDF."
                : "Saved " + quote.Number + ". PDF export was cancelled.", false);
        } catch (Exception ex) when (ex is ShopDataException or InvalidOperationException or UnauthorizedAccessException) {
            SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Two-step delete: the first press only sets ConfirmDelete and asks, the next press deletes. A
    /// quote with id 0 has nothing stored, so it just returns to the list.
    /// </summary>
    [RelayCommand]
    private void Delete() {
        if (!_canChange) {
            SetStatus("A license key is required to change this quote.", true);
            return;
        }
        if (QuoteId == 0) {
            _navigator.ShowQuotes();
            return;
        }
        if (!ConfirmDelete) {
            ConfirmDelete = true;
            SetStatus("Delete " + Number + "? This cannot be undone.", false);
            return;
        }
        try {
            _database.DeleteQuote(QuoteId);
            // Baseline retaken so the deleted quote does not read as having unsaved edits while
            // leaving.
            _cleanFingerprint = Fingerprint();
            _navigator.ShowQuotes();
        } catch (ShopDataException ex) {
            SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Called from a card's RemoveCommand with the part captured when the card was built;
    /// Recalculate then rebuilds every card and total.
    /// </summary>
    private void RemovePart(QuotePart part) {
        _parts.Remove(part);
        Recalculate();
    }

    /// <summary>
    /// Moves a saved part into the composer. The part leaves _parts while open, so totals exclude
    /// it until CompletePart puts it back at _editIndex. It refuses while an open draft has
    /// content, so that draft is not overwritten.
    /// </summary>
    private void EditPart(QuotePart part) {
        if (ShowComposer && DraftIsDirty()) {
            SetStatus("Finish the open part before editing another.", true);
            return;
        }
        // -1 means the part is no longer in the list, and nothing changes.
        _editIndex = _parts.IndexOf(part);
        if (_editIndex < 0) return;
        _parts.RemoveAt(_editIndex);
        LoadDraft(part);
        QuoteFinished = false;
        ShowFinishChoices = false;
        ShowAddPart = false;
        ShowComposer = true;
        _pickingProcess = false;
        _editingStepIndex = -1;
        Recalculate();
        RefreshQuoteChrome();
        SetStatus("Editing this line item. Press SAVE LINE ITEM when done.", false);
    }

    /// <summary>
    /// Only collapses, and only when customer, date and lead time are all set; ExpandHeader reopens
    /// it.
    /// </summary>
    private void CollapseHeaderIfReady() {
        if (SelectedCustomer is not null && QuotedOn.HasValue && LeadBusinessDays.HasValue)
            HeaderCollapsed = true;
    }

    /// <summary>
    /// Any step, open process, or non-blank part number or description makes the draft dirty;
    /// quantity, material and cost alone do not.
    /// </summary>
    private bool DraftIsDirty() =>
        _draftSteps.Count > 0 || SelectedProcess is not null ||
        !string.IsNullOrWhiteSpace(DraftPartNumber) || !string.IsNullOrWhiteSpace(DraftDescription);

    /// <summary>
    /// Validates the part fields without the steps, which CompletePart adds. On failure part is a
    /// blank placeholder and error holds the status message.
    /// </summary>
    private bool TryReadPartShell(out QuotePart part, out string error) {
        part = new QuotePart();
        if (string.IsNullOrWhiteSpace(DraftPartNumber)) {
            error = "Enter a part number.";
            return false;
        }
        // 2.5 fails the truncate check, 0 fails the lower bound, and 3.0 passes and becomes int 3.
        if (DraftQuantity is not { } quantity || quantity < 1 || quantity != decimal.Truncate(quantity)) {
            error = "Quantity must be at least 1.";
            return false;
        }
        if (SelectedMaterial is null) {
            error = "Pick a material.";
            return false;
        }
        // Zero is accepted; only a missing or negative cost is refused.
        if (DraftMaterialCost is not { } materialCost || materialCost < 0) {
            error = "Enter the material cost.";
            return false;
        }
        // With no basis chosen the material cost is taken per part.
        part = new QuotePart {
            PartNumber = DraftPartNumber.Trim(),
            Description = DraftDescription.Trim(),
            Quantity = (int)quantity,
            MaterialId = SelectedMaterial.Id,
            MaterialGrade = SelectedMaterial.Grade,
            MaterialCost = materialCost,
            MaterialCostBasis = SelectedMaterialBasis?.Basis ?? CostBasis.PerPart
        };
        error = "";
        return true;
    }

    /// <summary>
    /// Builds a step in one of three shapes chosen by the process: machine steps copy the machine's
    /// rate and identity plus setup, run and materials values; varying-price steps carry an entered
    /// internal cost and basis; other steps carry the process rate and run hours per piece. Fields
    /// of the other shapes stay at their defaults.
    /// </summary>
    private bool TryTakeStep(out QuotePartStep step, out string error) {
        step = new QuotePartStep();
        if (SelectedProcess is null) {
            error = "Choose a process.";
            return false;
        }
        if (SelectedProcess.UsesMachines) {
            if (SelectedMachine is null) {
                error = "Pick a machine.";
                return false;
            }
            // Comparisons with a null decimal? are false, so blank fields pass here and become 0
            // through GetValueOrDefault below; only an entered negative value fails.
            if (DraftSetupHours < 0 || DraftRunHours < 0 || DraftSetupMaterials < 0) {
                error = "Setup and run hours cannot be negative.";
                return false;
            }
            // The rate comes from the machine, not the process, so one process priced on different
            // machines gives different costs.
            var machine = SelectedMachine.Machine;
            step = new QuotePartStep {
                ProcessId = SelectedProcess.Id,
                ProcessName = SelectedProcess.Name,
                UsesMachines = true,
                ShopRate = machine.ShopRate,
                MachineId = machine.Id,
                MachineNickname = machine.Nickname,
                MachineBrand = machine.Brand,
                MachineModel = machine.Model,
                SetupHours = DraftSetupHours.GetValueOrDefault(),
                RunHoursPerPiece = DraftRunHours.GetValueOrDefault(),
                SetupMaterials = DraftSetupMaterials.GetValueOrDefault()
            };
            error = "";
            return true;
        }
        // UsesMachines is tested first, so a process with both flags is treated as machine-based.
        if (SelectedProcess.PricingVaries) {
            // Unlike the hours, a blank internal cost is refused; zero is allowed.
            if (DraftInternalCost is not { } internalCost || internalCost < 0) {
                error = "Enter the internal cost.";
                return false;
            }
            step = new QuotePartStep {
                ProcessId = SelectedProcess.Id,
                ProcessName = SelectedProcess.Name,
                PricingVaries = true,
                ShopRate = SelectedProcess.ShopRate,
                InternalCost = internalCost,
                InternalCostBasis = SelectedInternalBasis?.Basis ?? CostBasis.PerPart
            };
            error = "";
            return true;
        }
        if (DraftRunHours < 0) {
            error = "Run hours cannot be negative.";
            return false;
        }
        step = new QuotePartStep {
            ProcessId = SelectedProcess.Id,
            ProcessName = SelectedProcess.Name,
            ShopRate = SelectedProcess.ShopRate,
            RunHoursPerPiece = DraftRunHours.GetValueOrDefault()
        };
        error = "";
        return true;
    }

    /// <summary>
    /// Fills the composer from a saved part. The material is matched by id, then by grade; if
    /// neither matches it stays null and CompletePart asks for one. Steps are cloned in and the
    /// step fields cleared last, so no process is open when editing starts.
    /// </summary>
    private void LoadDraft(QuotePart part) {
        DraftPartNumber = part.PartNumber;
        DraftDescription = part.Description;
        DraftQuantity = part.Quantity;
        SelectedMaterial = Materials.FirstOrDefault(m => m.Id == part.MaterialId)
                           ?? Materials.FirstOrDefault(m => m.Grade == part.MaterialGrade);
        DraftMaterialCost = part.MaterialCost;
        // First throws when the stored basis matches neither CostBases entry.
        SelectedMaterialBasis = CostBases.First(b => b.Basis == part.MaterialCostBasis);
        _draftSteps.Clear();
        _draftSteps.AddRange(part.Steps.Select(CloneStep));
        RefreshDraftSteps();
        ClearStepFields();
    }

    /// <summary>
    /// Field-by-field copy used whenever steps move between a part and the draft; a step property
    /// not listed here is not carried across.
    /// </summary>
    private static QuotePartStep CloneStep(QuotePartStep step) => new() {
        ProcessId = step.ProcessId,
        ProcessName = step.ProcessName,
        UsesMachines = step.UsesMachines,
        PricingVaries = step.PricingVaries,
        ShopRate = step.ShopRate,
        MachineId = step.MachineId,
        MachineNickname = step.MachineNickname,
        MachineBrand = step.MachineBrand,
        MachineModel = step.MachineModel,
        SetupHours = step.SetupHours,
        RunHoursPerPiece = step.RunHoursPerPiece,
        SetupMaterials = step.SetupMaterials,
        InternalCost = step.InternalCost,
        InternalCostBasis = step.InternalCostBasis
    };

    /// <summary>
    /// Resets the composer to a new line item: quantity 1, cost 0, per-part basis, no steps and no
    /// open process.
    /// </summary>
    private void ClearDraft() {
        DraftPartNumber = "";
        DraftDescription = "";
        DraftQuantity = 1;
        SelectedMaterial = null;
        DraftMaterialCost = 0m;
        SelectedMaterialBasis = CostBases[0];
        _draftSteps.Clear();
        RefreshDraftSteps();
        ClearStepFields();
    }

    /// <summary>
    /// Setting SelectedProcess to null runs OnSelectedProcessChanged, which empties the machine
    /// list and hides the step sections. Internal cost resets to null rather than 0, so TryTakeStep
    /// asks for a new entry.
    /// </summary>
    private void ClearStepFields() {
        SelectedProcess = null;
        SelectedMachine = null;
        DraftSetupHours = 0m;
        DraftRunHours = 0m;
        DraftSetupMaterials = 0m;
        DraftInternalCost = null;
        SelectedInternalBasis = CostBases[0];
    }

    /// <summary>
    /// Prices every saved part through QuoteMath and rebuilds all cards and totals. Internal cost
    /// sums each part's Cost; the sell total adds each part's line total plus setup sell, e.g. 500
    /// and 75 add 575. With an invalid margin the cost still shows but the sell figures show a
    /// dash.
    /// </summary>
    private void Recalculate() {
        var marginValid = QuoteMath.IsMarginValid(MarginPercent);
        HasMarginWarning = !marginValid;
        MarginWarning = marginValid ? "" : "Margin must be under 100%. Sell price is undefined at 100% or more.";
        var internalCost = 0m;
        var sellTotal = 0m;
        Parts.Clear();
        foreach (var part in _parts) {
            var sell = QuoteMath.PricePart(OverheadPercent, MarginPercent, part);
            internalCost += sell.Cost;
            sellTotal += sell.LineTotal + sell.SetupSell;
            var card = new QuotePartCard {
                Part = part,
                Title = PartHeadline(part),
                PriceLabel = marginValid
                    ? "CUSTOMER PRICE/PART " + MoneyFormat.Dollars(sell.PricePer)
                    : "CUSTOMER PRICE/PART —",
                HasNre = sell.SetupSell != 0m,
                NreLabel = marginValid ? "CUSTOMER NRE/SETUP COST " + MoneyFormat.Dollars(sell.SetupSell) : "",
                CanMutate = _canChange
            };
            // Each card's commands capture its own part object, so they act on that part even
            // after the list changes order.
            card.EditCommand = new RelayCommand(() => EditPart(part));
            card.RemoveCommand = new RelayCommand(() => RemovePart(part));
            Parts.Add(card);
        }
        InternalCostLabel = MoneyFormat.Dollars(internalCost);
        SellTotalLabel = marginValid ? MoneyFormat.Dollars(sellTotal) : "—";
        CanDelete = QuoteId != 0 && _canChange;
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>
    /// Checks the whole quote and assembles it for saving. The first check matches DraftIsDirty but
    /// applies only while the composer is open. Lead days example: 0 and 10 pass, -1 and 7.5 fail.
    /// </summary>
    private bool TryBuild(out Quote quote, out string error) {
        quote = new Quote();
        if (ShowComposer && (_draftSteps.Count > 0 || SelectedProcess is not null ||
                             !string.IsNullOrWhiteSpace(DraftPartNumber) ||
                             !string.IsNullOrWhiteSpace(DraftDescription))) {
            error = "Press SAVE LINE ITEM before saving.";
            return false;
        }
        if (SelectedCustomer is null) {
            error = "Pick a customer. Guest quotes are not in this version.";
            return false;
        }
        if (!QuoteMath.IsMarginValid(MarginPercent)) {
            error = "Margin must be under 100%.";
            return false;
        }
        if (LeadBusinessDays is not { } leadDays || leadDays < 0 || leadDays != decimal.Truncate(leadDays)) {
            error = "Lead time is a whole number of business days.";
            return false;
        }
        quote = new Quote {
            Id = QuoteId,
            Number = Number,
            CustomerId = SelectedCustomer.Id,
            QuotedOn = DateOnly.FromDateTime((QuotedOn ?? DateTimeOffset.Now).Date),
            InternalNotes = InternalNotes,
            OverheadPercent = OverheadPercent,
            MarginPercent = MarginPercent,
            QuoteValidDays = QuoteValidDays,
            LeadBusinessDays = (int)decimal.Truncate(leadDays),
            CustomerNotes = CustomerNotes,
            Parts = _parts.Select((part, index) => {
                // Writes into the part objects held in _parts, so the on-screen order stays
                // stamped on them after this call.
                part.SortOrder = index;
                return part;
            }).ToList()
        };
        error = "";
        return true;
    }

    /// <summary>
    /// Flattens the saved fields, the composer's open state and the draft part number and
    /// description into one string; equal strings mean no unsaved change. A null customer, date or
    /// lead time appends nothing, leaving an empty field between separators. Parts enter by
    /// material grade, not material id.
    /// </summary>
    private string Fingerprint() {
        var builder = new StringBuilder();
        builder.Append(SelectedCustomer?.Id).Append('|');
        builder.Append(QuotedOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('|');
        builder.Append(InternalNotes.Trim()).Append('|');
        builder.Append(CustomerNotes.Trim()).Append('|');
        builder.Append(OverheadPercent.ToString(CultureInfo.InvariantCulture)).Append('|');
        builder.Append(MarginPercent.ToString(CultureInfo.InvariantCulture)).Append('|');
        builder.Append(QuoteValidDays.ToString(CultureInfo.InvariantCulture)).Append('|');
        builder.Append(LeadBusinessDays?.ToString(CultureInfo.InvariantCulture)).Append('|');
        // Including ShowComposer means opening even an empty composer counts as an unsaved change.
        builder.Append(ShowComposer).Append('|').Append(DraftPartNumber).Append('|').Append(DraftDescription).Append('|');
        foreach (var part in _parts) {
            builder.Append(part.PartNumber).Append(',').Append(part.Description).Append(',').Append(part.Quantity).Append(',');
            builder.Append(part.MaterialGrade).Append(',').Append(part.MaterialCost).Append(',').Append(part.MaterialCostBasis).Append(',');
            // Steps enter through their labels and priced values.
            foreach (var step in part.Steps) {
                builder.Append(StepLabel(step)).Append(',').Append(step.ShopRate).Append(',').Append(step.SetupHours).Append(',');
                builder.Append(step.RunHoursPerPiece).Append(',').Append(step.SetupMaterials).Append(',');
                builder.Append(step.InternalCost).Append(',').Append(step.InternalCostBasis).Append('/');
            }
            builder.Append(';');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Rebuilds the step rows from _draftSteps. stepIndex is copied on each pass because a lambda
    /// over the loop variable would see its final value, making every row edit the same position.
    /// </summary>
    private void RefreshDraftSteps() {
        HasDraftSteps = _draftSteps.Count > 0;
        DraftSteps.Clear();
        for (var i = 0; i < _draftSteps.Count; i++) {
            var stepIndex = i;
            var row = new DraftStepRow { Label = StepLabel(_draftSteps[i]) };
            row.EditCommand = new RelayCommand(() => EditDraftStep(stepIndex));
            DraftSteps.Add(row);
        }
        DraftStepsText = string.Join("\n", _draftSteps.Select(StepLabel));
        // Chrome is refreshed here because ShowSaveLineItem depends on the step count.
        RefreshQuoteChrome();
    }

    /// <summary>
    /// Lifts a saved process row into the step fields. The row leaves the list while it is open:
    /// SAVE PROCESS puts it back, REMOVE PROCESS drops it. Nothing happens while another process is
    /// already open.
    /// </summary>
    private void EditDraftStep(int index) {
        if (SelectedProcess is not null || index < 0 || index >= _draftSteps.Count) return;
        var step = CloneStep(_draftSteps[index]);
        _editingStepIndex = index;
        _draftSteps.RemoveAt(index);
        _pickingProcess = false;
        RefreshDraftSteps();
        LoadStep(step);
        // LoadStep found no process by id or name, so the row goes back where it was and the edit
        // is called off.
        if (SelectedProcess is null) {
            _draftSteps.Insert(Math.Clamp(_editingStepIndex, 0, _draftSteps.Count), step);
            _editingStepIndex = -1;
            RefreshDraftSteps();
            SetStatus("That process is no longer in the library.", true);
        }
    }

    /// <summary>
    /// Matches the process by id, then by case-insensitive name. SelectedProcess is set first
    /// because its change hook clears SelectedMachine and refills MachineOptions; the machine can
    /// only be picked after that. A machine the process no longer lists stays null, and TryTakeStep
    /// then asks for one.
    /// </summary>
    private void LoadStep(QuotePartStep step) {
        SelectedProcess = Processes.FirstOrDefault(p => p.Id == step.ProcessId)
                          ?? Processes.FirstOrDefault(p => string.Equals(p.Name, step.ProcessName,
                              StringComparison.OrdinalIgnoreCase));
        if (step.UsesMachines)
            SelectedMachine = MachineOptions.FirstOrDefault(m => m.Machine.Id == step.MachineId);
        DraftSetupHours = step.SetupHours;
        DraftRunHours = step.RunHoursPerPiece;
        DraftSetupMaterials = step.SetupMaterials;
        DraftInternalCost = step.InternalCost;
        // First throws when the stored basis matches neither CostBases entry.
        SelectedInternalBasis = CostBases.First(b => b.Basis == step.InternalCostBasis);
    }

    /// <summary>
    /// Derives the composer's controls from ShowComposer, whether a process is open, and
    /// _pickingProcess. Example: composer open, no process open, not picking, two steps: the add
    /// button, SAVE LINE ITEM and step edits show, while the picker and process dialog stay hidden.
    /// </summary>
    private void RefreshQuoteChrome() {
        var editingStep = ShowComposer && SelectedProcess is not null;
        ShowQuoteActions = !ShowComposer && _canChange;
        ShowProcessDialog = editingStep;
        ShowProcessPicker = ShowComposer && (_pickingProcess || editingStep);
        ShowAddProcessButton = ShowComposer && !editingStep && !_pickingProcess;
        ShowSaveLineItem = ShowComposer && !editingStep && _draftSteps.Count > 0;
        ShowStepEdits = ShowComposer && !editingStep;
        foreach (var row in DraftSteps) row.CanEdit = ShowStepEdits;
    }

    /// <summary>
    /// Joins number, trimmed description if any, quantity and process names with three spaces; e.g.
    /// A-100 with no description, qty 4, steps Mill and Anodize gives "A-100   qty 4   Mill,
    /// Anodize".
    /// </summary>
    private static string PartHeadline(QuotePart part) {
        var pieces = new List<string> { part.PartNumber };
        if (!string.IsNullOrWhiteSpace(part.Description)) pieces.Add(part.Description.Trim());
        pieces.Add($"qty {part.Quantity}");
        if (part.Steps.Count > 0) pieces.Add(string.Join(", ", part.Steps.Select(step => step.ProcessName)));
        return string.Join("   ", pieces);
    }

    /// <summary>
    /// Machine steps show the machine nickname, varying-price steps a fixed note, others the bare
    /// process name.
    /// </summary>
    private static string StepLabel(QuotePartStep step) {
        if (step.UsesMachines) return step.ProcessName + " · " + step.MachineNickname;
        if (step.PricingVaries) return step.ProcessName + " · internal cost";
        return step.ProcessName;
    }

    /// <summary>
    /// A blank message hides the status line; the error flag is stored either way.
    /// </summary>
    private void SetStatus(string message, bool isError) {
        StatusMessage = message;
        StatusIsError = isError;
        HasStatus = !string.IsNullOrWhiteSpace(message);
    }

    /// <summary>
    /// Keeps the collapsed header's customer text current; a null customer or blank name shows the
    /// placeholder.
    /// </summary>
    partial void OnSelectedCustomerChanged(Customer? value) {
        HeaderCustomerName = string.IsNullOrWhiteSpace(value?.Name) ? "No customer yet" : value!.Name;
    }

    /// <summary>
    /// These date hooks link QuotedOn and the three picker fields both ways; _syncingDate breaks
    /// the loop.
    /// </summary>
    partial void OnQuotedOnChanged(DateTimeOffset? value) => ShowDate(value);

    partial void OnSelectedMonthNameChanged(string value) => ApplyDateParts();

    partial void OnSelectedDayChanged(int value) => ApplyDateParts();

    partial void OnSelectedYearChanged(int value) => ApplyDateParts();

    /// <summary>
    /// Clears the machine choice and shows the one input section that fits the process: machine
    /// picker, run hours, or internal cost. MachineOptions gets the loaded machines whose ids the
    /// process lists, in the loaded list's order.
    /// </summary>
    partial void OnSelectedProcessChanged(PostProcess? value) {
        SelectedMachine = null;
        MachineOptions.Clear();
        ShowMachinePicker = value?.UsesMachines ?? false;
        ShowRunHours = value is not null && !value.UsesMachines && !value.PricingVaries;
        ShowInternalCost = value is not null && !value.UsesMachines && value.PricingVaries;
        ShowMachineFields = false;
        ShowStepActions = value is not null;
        if (value is not null && value.UsesMachines) {
            foreach (var machine in _machines.Where(m => value.MachineIds.Contains(m.Id)))
                MachineOptions.Add(MachineOption.From(machine));
        }
        RefreshQuoteChrome();
    }

    /// <summary>
    /// Machine fields appear only after a machine is chosen, and hide again when the process change
    /// clears it.
    /// </summary>
    partial void OnSelectedMachineChanged(MachineOption? value) {
        ShowMachineFields = value is not null;
    }
}

/// <summary>
/// Pairs a picker label with its cost basis; LoadDraft and LoadStep find entries by Basis.
/// </summary>
public sealed class BasisChoice(string label, CostBasis basis)
{
    public string Label { get; } = label;
    public CostBasis Basis { get; } = basis;
}

/// <summary>
/// A machine choice for the per-part picker. The label carries the shop rate
/// because the rate is what changes the cost math when the part is re-routed.
/// </summary>
public sealed class MachineOption
{
    public required Machine Machine { get; init; }
    public required string Label { get; init; }

    /// <summary>
    /// Builds the label from the nickname, then brand and model only when non-blank, then the
    /// formatted shop rate per hour.
    /// </summary>
    public static MachineOption From(Machine machine)
    {
        var name = string.IsNullOrWhiteSpace(machine.BrandAndModel)
            ? machine.Nickname
            : $"{machine.Nickname} · {machine.BrandAndModel}";
        return new MachineOption
        {
            Machine = machine,
            Label = $"{name} · {MoneyFormat.Dollars(machine.ShopRate)}/hr",
        };
    }
}

/// <summary>
/// One process step on the quote draft: a label plus the edit affordance, with
/// the availability decided by the draft.
/// </summary>
public partial class DraftStepRow : ObservableObject
{
    public required string Label { get; init; }
    public IRelayCommand? EditCommand { get; set; }
    /// <summary>
    /// RefreshQuoteChrome writes this for every row, so rows lock while a process is open.
    /// </summary>
    [ObservableProperty] private bool canEdit;
}

/// <summary>
/// One quote-part line on the quote draft: the headline, then the price and the
/// optional NRE on separate lines, then the edit affordance.
/// </summary>
public sealed class QuotePartCard
{
    /// <summary>
    /// Built fresh by Recalculate on each repricing; labels are fixed at build time and the
    /// commands are attached right after.
    /// </summary>
    public required QuotePart Part { get; init; }
    public required string Title { get; init; }
    public required string PriceLabel { get; init; }
    public required string NreLabel { get; init; }
    public required bool HasNre { get; init; }
    /// <summary>
    /// Copies the editor's change permission when the card is built.
    /// </summary>
    public bool CanMutate { get; init; }
    public IRelayCommand? EditCommand { get; set; }
    public IRelayCommand? RemoveCommand { get; set; }
}
