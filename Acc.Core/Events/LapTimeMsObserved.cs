namespace Acc.Core.Events;

/// <summary>
/// Emitted when a lap time, in milliseconds, is observed for the lap with the
/// given id.
/// </summary>
public sealed record LapTimeMsObserved(Guid LapId, int LapTimeMs);
