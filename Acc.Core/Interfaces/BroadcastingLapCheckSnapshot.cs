/*
 * Immutable snapshot of a lap check: connection, car-index resolution, requested lap and nullable
 * outcomes.
 */
namespace Acc.Core.Interfaces;

public sealed record BroadcastingLapCheckSnapshot(
    bool IsConnected,
    bool CarIndexResolved,
    int? BroadcastingLapsValue,
    int RequestedLapNumber,
    bool? ResolvedInvalid
);
