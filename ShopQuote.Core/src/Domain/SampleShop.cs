/*
 * Each method builds new objects on every call, so a caller can change or keep what it gets
 * without affecting later calls.
 */
using System.Collections.Generic;

namespace ShopQuote.Core.Domain;

// Starter reference data seeded into a brand-new shop file: two
// machines, two post-processes, one material grade, a company
// identity, and a first customer.
public static class SampleShop
{
    /// <summary>
    /// Overhead and margin are whole percents: through QuoteMath.HourlyRate a 95 shop rate becomes
    /// 95 × 1.2 = 114 an hour, and a 35 margin divides costs by 0.65.
    /// </summary>
    public static CompanySettings Company() => new()
    {
        ShopName = "Benchworks Machine",
        OverheadPercent = 20,
        DefaultMarginPercent = 35,
        QuoteValidDays = 30,
    };

    public static IReadOnlyList<Machine> Machines() =>
    [
        new()
        {
            Brand = "Haas",
            Model = "VF-2",
            Nickname = "Mill 1",
            ShopRate = 95,
        },
        new()
        {
            Brand = "Doosan",
            Model = "Lynx 2100",
            Nickname = "Lathe 1",
            ShopRate = 85,
        },
    ];

    public static IReadOnlyList<PostProcess> PostProcesses() =>
    [
        new() { Name = "Deburr", ShopRate = 55, PricingVaries = false },
        new() { Name = "Powder Coat", ShopRate = 75, PricingVaries = true },
    ];

    public static IReadOnlyList<Material> Materials() =>
    [
        new() { Grade = "T6061" },
    ];

    public static Customer Customer() => new()
    {
        Name = "Redwood Fabrication",
        Email = "estimating@redwood.example",
        Address = "400 Harbor Ave\nOakland, CA 94607",
    };
}
