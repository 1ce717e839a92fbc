using Acc.Core.Models;

namespace Acc.Core.Events;

/// <summary>
/// Emitted for a completed lap, carrying the lap and the telemetry samples
/// recorded for it.
/// </summary>
public sealed record LapCompleted(Lap Lap, IReadOnlyList<TelemetrySample> Samples);
