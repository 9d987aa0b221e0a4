/*
 * Holds the trial start only in memory; Read returns null until Write is called.
 */
namespace ShopQuote.Core.Licensing;

/// <summary>
/// In-memory trial anchor.
/// </summary>
public sealed class MemoryTrialAnchor : ITrialAnchor
{
    public DateTimeOffset? Value { get; private set; }

    public DateTimeOffset? Read() => Value;

    public void Write(DateTimeOffset startedUtc) => Value = startedUtc;
}
