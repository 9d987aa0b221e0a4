namespace ShopQuote.ViewModels;

/// <summary>A choice in a picker: a <see cref="Key"/> and its display <see cref="Label"/>.</summary>
public sealed class LibraryChoice
{
    /// <summary>
    /// Both values are stored exactly as given; null or empty is not rejected here.
    /// </summary>
    public LibraryChoice(string key, string label)
    {
        Key = key;
        Label = label;
    }

    public string Key { get; }

    public string Label { get; }
}
