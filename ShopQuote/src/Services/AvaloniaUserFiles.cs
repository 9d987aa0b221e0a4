/*
 * Wraps the main window's storage provider so the user can choose where to save or what to open,
 * and returns local paths or file bytes. Every picker first looks up the main window from the
 * classic desktop lifetime. When there is no such window, each method returns null or false
 * without showing a dialog. Saving a PDF skips the dialog whenever a folder is set. Extensions are
 * accepted with or without a leading dot, so "pdf" and ".pdf" both give the "*.pdf" pattern.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace ShopQuote.Services;

/// <summary>The desktop's file pickers behind <see cref="IUserFiles"/>: a PDF save, a folder
/// pick, a save and open path pick, and an image pick.</summary>
public sealed class AvaloniaUserFiles : IUserFiles
{
    public async Task<bool> SavePdfAsync(string suggestedFileName, byte[] pdf, string folder)
    {
        if (!string.IsNullOrWhiteSpace(folder)) // a folder is set: write straight into it
        {
            // CreateDirectory does nothing if the folder already exists, and an existing file with
            // the suggested name is overwritten without asking.
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(Path.Combine(folder, suggestedFileName), pdf);
            return true;
        }

        var target = await PickSaveFileAsync(new FilePickerSaveOptions
        {
            Title = "Export customer PDF",
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "pdf",
            FileTypeChoices = [FileType("PDF", "*.pdf")]
        });
        // False means the user cancelled the dialog or no main window was found, so the caller can
        // tell this apart from a completed write.
        if (target is null) return false;
        await using var stream = await target.OpenWriteAsync();
        await stream.WriteAsync(pdf);
        return true;
    }

    public async Task<string?> PickFolderAsync()
    {
        var window = MainWindow();
        if (window is null) return null;
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Folder for PDF quotes",
            AllowMultiple = false
        });
        // TryGetLocalPath can return null for a folder with no local file system path, so a
        // completed pick can still give null.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }

    public async Task<string?> PickSavePathAsync(string title, string suggestedName, string extension,
                                                   string typeName)
    {
        var target = await PickSaveFileAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension.TrimStart('.'),
            FileTypeChoices = [FileType(typeName, "*." + extension.TrimStart('.'))]
        });
        return target?.TryGetLocalPath();
    }

    public async Task<string?> PickOpenPathAsync(string title, string extension, string typeName)
    {
        var window = MainWindow();
        if (window is null) return null;
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [FileType(typeName, "*." + extension.TrimStart('.'))]
        });
        return files.Count == 0 ? null : files[0].TryGetLocalPath();
    }

    public async Task<byte[]?> PickImageAsync()
    {
        var window = MainWindow();
        if (window is null) return null;
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Company logo",
            AllowMultiple = false,
            FileTypeFilter = [FileType("Image", "*.png", "*.jpg", "*.jpeg")]
        });
        if (files.Count == 0) return null;
        // The whole image is read into memory, and the file stream is disposed once the copy
        // finishes.
        await using var stream = await files[0].OpenReadAsync();
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    private async Task<IStorageFile?> PickSaveFileAsync(FilePickerSaveOptions options)
    {
        var window = MainWindow();
        // Returns null both when there is no window and when the user cancels the save dialog.
        return window is null ? null : await window.StorageProvider.SaveFilePickerAsync(options);
    }

    private static Window? MainWindow() =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life
            ? life.MainWindow
            : null;

    /// <summary>
    /// Patterns take glob forms such as "*.png", and the name labels that choice in the dialog.
    /// </summary>
    private static FilePickerFileType FileType(string name, params string[] patterns) => new(name)
    {
        Patterns = patterns
    };
}
