using Acc.Core.Models;

namespace Acc.Core.Events;

/// <summary>
/// Raised when a track, car and game are detected ahead of the session's full
/// identification.
/// </summary>
public sealed record TrackPreDetected(string TrackName, string CarModel, GameKind Game);
