/*
 * Mutable records for one quote: a Quote owns its list of parts and each part owns its list of
 * steps, the shapes QuoteMath.PricePart reads field by field to price a part. QuoteSummary is a
 * separate init-only row that carries one quote's totals without its parts.
 */
using System;
using System.Collections.Generic;

namespace ShopQuote.Core.Domain;

public sealed class Quote
{
    public long Id { get; set; }
    public string Number { get; set; } = "";
    public long CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public DateOnly QuotedOn { get; set; }
    public string? InternalNotes { get; set; }
    /// <summary>
    /// Both are whole percents (20 means 20%), the form QuoteMath takes; a margin below 0 or at 100
    /// or more makes pricing return an invalid, all-zero result.
    /// </summary>
    public decimal OverheadPercent { get; set; }
    public decimal MarginPercent { get; set; }
    public int LeadBusinessDays { get; set; }
    public int QuoteValidDays { get; set; }
    public string? CustomerNotes { get; set; }

    public List<QuotePart> Parts { get; set; } = new();
}

public sealed class QuotePart
{
    public long Id { get; set; }
    public int SortOrder { get; set; }
    public string PartNumber { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Defaults to 1 because PricePart rejects any quantity below 1, and a total-basis charge is
    /// divided by it to get a per-piece share.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public long? MaterialId { get; set; }
    public string MaterialGrade { get; set; } = "";
    /// <summary>
    /// Read per piece or as dollars for the whole order according to MaterialCostBasis; a negative
    /// cost makes PricePart invalid.
    /// </summary>
    public decimal MaterialCost { get; set; }
    public CostBasis MaterialCostBasis { get; set; }

    public List<QuotePartStep> Steps { get; set; } = new();
}

public sealed class QuotePartStep
{
    public long Id { get; set; }
    public int SortOrder { get; set; }
    public long? ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
    /// <summary>
    /// When PricingVaries is true and UsesMachines is false, PricePart skips the rate and hours and
    /// charges InternalCost, which must then be non-null and non-negative; only steps with
    /// UsesMachines add setup.
    /// </summary>
    public bool UsesMachines { get; set; }
    public bool PricingVaries { get; set; }
    public decimal ShopRate { get; set; }
    public long? MachineId { get; set; }
    public string MachineNickname { get; set; } = "";
    public string MachineBrand { get; set; } = "";
    public string MachineModel { get; set; } = "";
    public decimal SetupHours { get; set; }
    public decimal RunHoursPerPiece { get; set; }
    public decimal SetupMaterials { get; set; }
    public decimal? InternalCost { get; set; }
    public CostBasis InternalCostBasis { get; set; }
}

public sealed class QuoteSummary
{
    public long Id { get; init; }
    public required string Number { get; init; }
    public required string CustomerName { get; init; }
    public long CustomerId { get; init; }
    public DateOnly QuotedOn { get; init; }
    public int LineCount { get; init; }
    public decimal SellTotal { get; init; }
    public decimal InternalCost { get; init; }
    public bool MarginValid { get; init; }
}
