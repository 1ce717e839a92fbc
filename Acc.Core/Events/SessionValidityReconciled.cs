namespace Acc.Core.Events;

/// <summary>
/// Raised when the validity of the recorded laps has been reconciled for a
/// track and car.
/// </summary>
public sealed record SessionValidityReconciled(string TrackName, string CarModel);
