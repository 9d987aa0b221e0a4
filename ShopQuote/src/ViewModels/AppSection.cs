namespace ShopQuote.ViewModels;

/// <summary>The top-level areas of the application.</summary>
public enum AppSection
{
    /// <summary>
    /// Members are numbered implicitly from zero, so reordering or inserting renumbers them.
    /// </summary>
    Quotes, Customers, Materials, Machines, PostProcesses, Company, Setup, License, About, Help
}
