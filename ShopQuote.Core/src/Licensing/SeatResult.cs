/*
 * Carries the outcome of a seat request. Through the factories, only Ok sets an instance id and
 * activation file, and only Rejected or Unreachable set an error.
 */
namespace ShopQuote.Core.Licensing;

public sealed record SeatResult(
    SeatOutcome Outcome, string? InstanceId, string? Error, string? ActivationFile = null)
{
    public static SeatResult Ok(string instanceId, string? activationFile = null) =>
        new(SeatOutcome.Ok, instanceId, null, activationFile);

    public static SeatResult Rejected(string error) =>
        new(SeatOutcome.Rejected, null, error);

    public static SeatResult Unreachable(string error) =>
        new(SeatOutcome.Unreachable, null, error);
}
