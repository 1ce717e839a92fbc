using Acc.Core.Models;

namespace Acc.Core.Events;

/// <summary>
/// Raised when the current track flag changes.
/// </summary>
public sealed record TrackFlagChanged(TrackFlag Flag);
