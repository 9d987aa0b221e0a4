/*
 * A shop process for part steps; UsesMachines limits machines to MachineIds, otherwise
 * PricingVaries chooses internal cost over run hours.
 */
namespace ShopQuote.Core.Domain;

public sealed class PostProcess
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public decimal ShopRate { get; set; }
    public bool PricingVaries { get; set; }
    public bool UsesMachines { get; set; }
    public List<long> MachineIds { get; set; } = [];
}
