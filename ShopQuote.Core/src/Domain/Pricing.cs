using System;

namespace ShopQuote.Core.Domain;

// A line's price built up from its shop rate: the quote's overhead
// on top, and the line's own margin divided out.
public readonly record struct LinePrice(
    decimal Hourly,
    decimal SetupHoursCost,
    decimal SetupMaterialsCost,
    decimal SetupCost,
    decimal RunCost,
    decimal MaterialCost,
    decimal Cost,
    decimal SetupSell,
    decimal PricePerPart,
    decimal PartExtended,
    bool IsValid)
{
    // What the customer pays for the line: the parts plus the setup.
    public decimal Payable => PartExtended + SetupSell;
}

// One part's internal sell, priced off its own steps.
public readonly record struct QuoteSell(
    decimal PricePer,
    decimal LineTotal,
    decimal SetupSell,
    decimal Cost,
    bool IsValid);

public static class QuoteMath
{
    // Half-away-from-zero to cents.
    public static decimal Round(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// At 100 the factor 1 - margin/100 is zero, and the sell would divide by zero.
    /// </summary>
    public static bool IsMarginValid(decimal marginPercent) =>
        marginPercent >= 0 && marginPercent < 100;

    // Shop rate with overhead applied once.
    public static decimal HourlyRate(decimal shopRate, decimal overheadPercent) =>
        shopRate * (1 + overheadPercent / 100);

    public static LinePrice Price(
        decimal shopRate,
        decimal overheadPercent,
        decimal marginPercent,
        decimal setupHours,
        decimal runHoursPerPiece,
        int quantity,
        decimal materialUnitCost,
        decimal setupMaterials)
    {
        decimal hourly = HourlyRate(shopRate, overheadPercent);
        decimal setupH = Round(setupHours * hourly);
        decimal setupM = Round(setupMaterials);
        decimal setup = setupH + setupM;
        // Run and material are rounded on the order total, but the per-part price rounds each
        // piece first. PartExtended can therefore differ by a few cents from the marked-up run
        // plus material.
        decimal run = Round(quantity * runHoursPerPiece * hourly);
        decimal material = Round(quantity * materialUnitCost);
        // Every term is already rounded to cents, so Cost equals the sum of its parts exactly.
        decimal cost = setup + run + material;
        decimal hourlyR = Round(hourly);
        decimal runMat = Round(runHoursPerPiece * hourly) + Round(materialUnitCost);

        // An invalid margin still returns the full cost breakdown; only the sell fields are zero.
        if (!IsMarginValid(marginPercent))
        {
            return new LinePrice(hourlyR, setupH, setupM, setup, run, material,
                cost, 0, 0, 0, false);
        }

        decimal factor = 1 - marginPercent / 100;
        // Margin is divided out, not added: at 35% the factor is 0.65, so 65.00 of per-piece cost
        // sells at 100.00.
        decimal perPart = Round(runMat / factor);
        return new LinePrice(hourlyR, setupH, setupM, setup, run, material,
            cost,
            Round(setup / factor),
            perPart,
            Round(perPart * quantity),
            true);
    }

    // Every step runs at its own shop rate, and only steps that use
    // machines add setup; a step whose pricing varies and that uses
    // no machines adds its own internal cost instead.
    public static QuoteSell PricePart(
        decimal overheadPercent,
        decimal marginPercent,
        QuotePart part)
    {
        var invalid = new QuoteSell(0, 0, 0, 0, false);

        // Rejecting a quantity below 1 also keeps the Total-basis division in AddDollar off zero.
        if (part.Quantity < 1 || !IsMarginValid(marginPercent))
        {
            return invalid;
        }

        int quantity = part.Quantity;

        if (part.MaterialCost < 0)
        {
            return invalid;
        }

        decimal runPer = 0;
        decimal runExt = 0;
        AddDollar(part.MaterialCost, part.MaterialCostBasis, quantity,
            ref runPer, ref runExt);

        decimal setupCost = 0;

        foreach (var step in part.Steps)
        {
            if (step.ShopRate < 0 || step.SetupHours < 0 ||
                step.RunHoursPerPiece < 0 || step.SetupMaterials < 0)
            {
                return invalid;
            }

            // Such a step adds no hourly run time and no setup, only its internal cost.
            if (step.PricingVaries && !step.UsesMachines)
            {
                // The step's internal cost is charged per piece or for
                // the whole order, as its basis says.
                if (step.InternalCost is not decimal cost || cost < 0)
                {
                    return invalid;
                }

                AddDollar(cost, step.InternalCostBasis, quantity, ref runPer, ref runExt);
                continue;
            }

            decimal hourly = HourlyRate(step.ShopRate, overheadPercent);
            runPer += Round(step.RunHoursPerPiece * hourly);
            runExt += Round(quantity * step.RunHoursPerPiece * hourly);

            // A step without machines still adds run time at its rate, but no setup.
            if (step.UsesMachines)
            {
                setupCost += Round(step.SetupHours * hourly) + Round(step.SetupMaterials);
            }
        }

        decimal factor = 1 - marginPercent / 100;
        decimal perPart = Round(runPer / factor);
        return new QuoteSell(
            perPart,
            Round(perPart * quantity),
            Round(setupCost / factor),
            runExt + setupCost,
            true);
    }

    // A total-basis charge is dollars for the whole order: one piece
    // carries its per-piece share; the extended total is the amount
    // itself.
    private static void AddDollar(
        decimal amount, CostBasis basis, int quantity, ref decimal piece, ref decimal extended)
    {
        // Example: 100.00 total over 3 pieces adds 33.33 per piece and 100.00 extended. A
        // per-piece 2.50 on 4 pieces adds 2.50 and 10.00.
        if (basis == CostBasis.Total)
        {
            piece += Round(amount / quantity);
            extended += Round(amount);
            return;
        }

        piece += Round(amount);
        extended += Round(quantity * amount);
    }
}
