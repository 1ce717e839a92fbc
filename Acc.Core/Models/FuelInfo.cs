/*
 * Immutable positional record of fuel and session-length figures, compared by value.
 */
namespace Acc.Core.Models;

public sealed record FuelInfo(
    float MaxLiters,
    float SessionTimeLeftSeconds,
    int NumberOfLaps,
    float AidFuelRate,
    float AccEstimatedLapsRemaining);
