namespace ShopQuote.Services;

/// <summary>
/// User-facing local file dialogs.
/// </summary>
public interface IUserFiles
{
    /// <summary>Save a PDF into a folder. False if declined.</summary>
    Task<bool> SavePdfAsync(string suggestedFileName, byte[] pdf, string folder);

    /// <summary>A single folder chooser — for where you export PDFs.</summary>
    Task<string?> PickFolderAsync();

    /// <summary>
    /// A single save-file dialog returning one full path.
    /// Unlike SavePdfAsync there's no separate name and folder to juggle.
    /// </summary>
    Task<string?> PickSavePathAsync(string title, string suggestedName, string extension, string typeName);

    /// <summary>A single existing-file chooser returning one path.</summary>
    Task<string?> PickOpenPathAsync(string title, string extension, string typeName);

    /// <summary>
    /// Choose a local image and return its bytes, or null if cancelled.
    /// </summary>
    Task<byte[]?> PickImageAsync();
}
