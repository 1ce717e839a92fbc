/*
 * Resamples a lap of telemetry onto evenly spaced track positions, so that laps recorded at
 * different sample rates can be compared point by point. ResampleByNormalizedPosition sorts the
 * samples by normalized position and calls InterpolateAt once per target. InterpolateAt either
 * clamps to an end sample through WithElapsedTimestamp, or binary-searches the two samples around
 * the target and blends their channels. Every returned timestamp is measured from the sample with
 * the smallest position, not from the earliest sample in time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acc.Core.Models;

namespace Acc.Telemetry.Processing;

public static class LapResampler
{
    /// <summary>
    /// Returns exactly pointCount samples at positions i / (pointCount - 1), so both 0 and 1 are
    /// included; with pointCount 5 the targets are 0, 0.25, 0.5, 0.75 and 1. An empty input or a
    /// pointCount below 2 yields an empty list, which also keeps the divisor pointCount - 1 above
    /// zero.
    /// </summary>
    public static IReadOnlyList<TelemetrySample> ResampleByNormalizedPosition(
        IReadOnlyList<TelemetrySample> samples,
        int pointCount)
    {
        if (samples.Count == 0 || pointCount < 2)
        {
            return Array.Empty<TelemetrySample>();
        }

        // OrderBy is stable, so samples that share a position keep their input order;
        // InterpolateAt searches this sorted copy.
        var sorted    = samples.OrderBy(s => s.NormalizedCarPosition).ToList();
        var startTimestamp = sorted[0].TimestampMs;
        var result    = new List<TelemetrySample>(pointCount);

        for (int i = 0; i < pointCount; i++)
        {
            float targetPos = (float)i / (pointCount - 1);
            result.Add(InterpolateAt(sorted, targetPos, startTimestamp));
        }

        return result;
    }

    /// <summary>
    /// A target at or beyond either end of the sorted range returns a copy of that end sample
    /// instead of extrapolating. The copy keeps the end sample's own position rather than
    /// targetPos: a target of 0 with a first sample at 0.003 yields a point at 0.003.
    /// </summary>
    private static TelemetrySample InterpolateAt(
        List<TelemetrySample> sorted,
        float targetPos,
        long startTimestamp)
    {
        if (targetPos <= sorted[0].NormalizedCarPosition)
        {
            return WithElapsedTimestamp(sorted[0], startTimestamp);
        }

        if (targetPos >= sorted[^1].NormalizedCarPosition)
        {
            return WithElapsedTimestamp(sorted[^1], startTimestamp);
        }

        // After the two clamps, sorted[lo] is at or before targetPos and sorted[hi] is after it.
        // Halving keeps that true until the two are neighbours, so each point costs O(log n).
        int lo = 0, hi = sorted.Count - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (sorted[mid].NormalizedCarPosition <= targetPos)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        var low  = sorted[lo];
        var high = sorted[hi];
        float span = high.NormalizedCarPosition - low.NormalizedCarPosition;
        // t is the fraction of the way from low to high; with low at 0.40, high at 0.50 and target
        // 0.42, t is 0.2.
        float t    = span > 0f
            ? (targetPos - low.NormalizedCarPosition) / span
            : 0f;

        // Continuous channels are blended with t, the gear is taken from the nearer sample, and
        // car settings come from low. The point is valid only when both neighbours are, and
        // timestamps are made relative before blending.
        return new TelemetrySample
        {
            TimestampMs                  = Lerp(low.TimestampMs - startTimestamp,
                                                high.TimestampMs - startTimestamp, t),
            NormalizedCarPosition        = targetPos,
            DistanceMeters               = Lerp(low.DistanceMeters,               high.DistanceMeters,               t),
            WorldX                       = Lerp(low.WorldX,                        high.WorldX,                       t),
            WorldY                       = Lerp(low.WorldY,                        high.WorldY,                       t),
            WorldZ                       = Lerp(low.WorldZ,                        high.WorldZ,                       t),
            SpeedKmh                     = Lerp(low.SpeedKmh,                      high.SpeedKmh,                     t),
            Gear                         = t < 0.5f ? low.Gear : high.Gear,
            Rpm                          = Lerp(low.Rpm,                           high.Rpm,                          t),
            Throttle                     = Lerp(low.Throttle,                      high.Throttle,                     t),
            Brake                        = Lerp(low.Brake,                         high.Brake,                        t),
            SteerAngle                   = Lerp(low.SteerAngle,                    high.SteerAngle,                   t),
            AccelerationLongitudinal     = Lerp(low.AccelerationLongitudinal,      high.AccelerationLongitudinal,     t),
            AccelerationLateral          = Lerp(low.AccelerationLateral,           high.AccelerationLateral,          t),
            BrakePressureFrontLeft       = Lerp(low.BrakePressureFrontLeft,        high.BrakePressureFrontLeft,       t),
            BrakePressureFrontRight      = Lerp(low.BrakePressureFrontRight,       high.BrakePressureFrontRight,      t),
            BrakePressureRearLeft        = Lerp(low.BrakePressureRearLeft,         high.BrakePressureRearLeft,        t),
            BrakePressureRearRight       = Lerp(low.BrakePressureRearRight,        high.BrakePressureRearRight,       t),
            AbsLevel                     = low.AbsLevel,
            TcLevel                      = low.TcLevel,
            Tc2Level                     = low.Tc2Level,
            BrakeBias                    = low.BrakeBias,
            EngineMap                    = low.EngineMap,
            Fuel                         = Lerp(low.Fuel, high.Fuel, t),
            IsValidForLap                = low.IsValidForLap && high.IsValidForLap
        };
    }

    /// <summary>
    /// Copies every field of s and subtracts startTimestamp from its timestamp; passing
    /// s.TimestampMs - x as the offset sets the copy's timestamp to x.
    /// </summary>
    internal static TelemetrySample WithElapsedTimestamp(TelemetrySample s, long startTimestamp) =>
        new()
        {
            TimestampMs                  = s.TimestampMs - startTimestamp,
            NormalizedCarPosition        = s.NormalizedCarPosition,
            DistanceMeters               = s.DistanceMeters,
            WorldX                       = s.WorldX,
            WorldY                       = s.WorldY,
            WorldZ                       = s.WorldZ,
            SpeedKmh                     = s.SpeedKmh,
            Gear                         = s.Gear,
            Rpm                          = s.Rpm,
            Throttle                     = s.Throttle,
            Brake                        = s.Brake,
            SteerAngle                   = s.SteerAngle,
            AccelerationLongitudinal     = s.AccelerationLongitudinal,
            AccelerationLateral          = s.AccelerationLateral,
            BrakePressureFrontLeft       = s.BrakePressureFrontLeft,
            BrakePressureFrontRight      = s.BrakePressureFrontRight,
            BrakePressureRearLeft        = s.BrakePressureRearLeft,
            BrakePressureRearRight       = s.BrakePressureRearRight,
            AbsLevel                     = s.AbsLevel,
            TcLevel                      = s.TcLevel,
            Tc2Level                     = s.Tc2Level,
            BrakeBias                    = s.BrakeBias,
            EngineMap                    = s.EngineMap,
            Fuel                         = s.Fuel,
            IsValidForLap                = s.IsValidForLap
        };

    /// <summary>
    /// The blended difference is truncated toward zero: from 1000 to 1033 at t 0.5 this gives 1000
    /// + 16 = 1016.
    /// </summary>
    private static long Lerp(long a, long b, float t) => a + (long)((b - a) * t);
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
