/*
 * Edits a list of material grades kept in a ShopDatabase. Rows are loaded into Materials,
 * selecting a row copies its grade into the editable Grade field, and Save or Delete write back to
 * the database and reload the list. A _loading flag makes OnSelectedChanged ignore changes to
 * Selected made in code, so reloads leave the form and status as they are. Delete must be invoked
 * twice: the first call only asks for confirmation. A ShopDataException is shown as an error
 * status.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ShopQuote.Core.Data;
using ShopQuote.Core.Domain;

namespace ShopQuote.ViewModels;

/// <summary>
/// Maintains the grade catalog, merely its name. The cost per part is entered on each machining line of a quote.
/// </summary>
public partial class MaterialsViewModel : ViewModelBase
{
    private readonly ShopDatabase _database;
    /// <summary>
    /// While true, OnSelectedChanged returns at once, so code-driven changes to Selected keep the
    /// current fields and status.
    /// </summary>
    private bool _loading;

    public ObservableCollection<MaterialRow> Materials { get; } = new();

    [ObservableProperty]
    private MaterialRow? _selected;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _grade = "";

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

    public MaterialsViewModel(ShopDatabase database)
    {
        _database = database;
        Reload();
    }

    [RelayCommand]
    private void NewMaterial()
    {
        // Clearing Selected under _loading skips OnSelectedChanged, which would set IsEditing to
        // false; the fields are set directly below instead.
        _loading = true;
        Selected = null;
        _loading = false;
        IsEditing = true;
        CanDelete = false;
        Grade = "";
        ConfirmDelete = false;
        SetStatus("", false);
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            // With no selection the id is 0. The id SaveMaterial returns is used after Reload to
            // find the saved row.
            var id = _database.SaveMaterial(new Material
            {
                Id = Selected?.Material.Id ?? 0,
                Grade = Grade
            });
            Reload();
            // May run OnSelectedChanged, which clears the status, so the saved message must be set
            // after this. For a saved grade, Reload has already selected the same row quietly, so
            // an armed delete is disarmed here.
            Selected = Materials.FirstOrDefault(row => row.Material.Id == id);
            ConfirmDelete = false;
            SetStatus(
                "Saved. The cost per part is entered on each machining line.",
                false);
        }
        catch (ShopDataException error)
        {
            SetStatus(error.Message, true);
        }
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected is null)
        {
            return;
        }

        // The first call only sets ConfirmDelete and shows the prompt. A selection change, a save
        // or a failed delete turns it off again.
        if (!ConfirmDelete)
        {
            ConfirmDelete = true;
            SetStatus(
                $"Delete {Selected.Title}? Saved quotes keep the name and cost they already stored.",
                false);
            return;
        }

        try
        {
            _database.DeleteMaterial(Selected.Material.Id);
            Reload();
            // The deleted id is gone, so Reload has already set Selected to null quietly; the form
            // fields are cleared here by hand.
            _loading = true;
            Selected = null;
            _loading = false;
            IsEditing = false;
            CanDelete = false;
            Grade = "";
            ConfirmDelete = false;
            SetStatus("Material deleted.", false);
        }
        catch (ShopDataException error)
        {
            ConfirmDelete = false;
            SetStatus(error.Message, true);
        }
    }

    private void Reload()
    {
        // Clear drops the row objects, so the id is kept and the new row with that id is
        // reselected, or null if it is missing, without running OnSelectedChanged.
        var selectedId = Selected?.Material.Id;
        _loading = true;
        Materials.Clear();
        foreach (var material in _database.GetMaterials())
        {
            Materials.Add(new MaterialRow(material));
        }
        Selected = selectedId is { } id
            ? Materials.FirstOrDefault(row => row.Material.Id == id)
            : null;
        _loading = false;
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        // An empty or whitespace-only message hides the status area; for example, SetStatus("",
        // false) clears it.
        HasStatus = !string.IsNullOrWhiteSpace(message);
    }

    partial void OnSelectedChanged(MaterialRow? value)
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
            Grade = "";
            return;
        }

        IsEditing = true;
        // Only a row with a positive id can be deleted.
        CanDelete = value.Material.Id > 0;
        Grade = value.Material.Grade;
        SetStatus("", false);
    }
}

/// <summary>
/// Wraps a Material for the list and shows its grade as Title.
/// </summary>
public sealed class MaterialRow
{
    public MaterialRow(Material material)
    {
        Material = material;
    }

    public Material Material { get; }

    public string Title => Material.Grade;
}
