using System.Collections.Concurrent;

namespace Acc.Core.Events;

public sealed record ProcessStateChanged(
    Acc.Core.Models.ProcessState State,
    Acc.Core.Models.GameKind Game
);

public sealed record PlayerContextChanged(Acc.Core.Models.PlayerContext Context);

/// <summary>
/// A null lap number is a valid payload, distinct from lap 0.
/// </summary>
public sealed record LapNumberChanged(int? LapNumber);
