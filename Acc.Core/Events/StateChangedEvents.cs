/*
 * Immutable event records announcing changes to process state and game, player context, or a
 * nullable lap number.
 */
using Acc.Core.Models;

namespace Acc.Core.Events;

public sealed record ProcessStateChanged(
    ProcessState State,
    GameKind Game
);

public sealed record PlayerContextChanged(PlayerContext Context);

public sealed record LapNumberChanged(int? LapNumber);
