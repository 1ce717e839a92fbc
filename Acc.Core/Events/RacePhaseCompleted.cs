using Acc.Core.Models;

namespace Acc.Core.Events;

/// <summary>
/// Emitted when a race phase completes, carrying the track, the car and the ids
/// of the laps driven in that phase.
/// </summary>
public sealed record RacePhaseCompleted(
    string TrackName,
    string CarModel,
    IReadOnlyList<Guid> LapIds);
