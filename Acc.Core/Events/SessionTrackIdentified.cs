using Acc.Core.Models;

namespace Acc.Core.Events;

/// <summary>
/// Raised when the track and car of a session are identified.
/// </summary>
public sealed record SessionTrackIdentified(Guid SessionId, string TrackName, string CarModel);
