/*
 * Derives a driving corridor from several reference laps. Each lap is filtered, trimmed to forward
 * progress and resampled onto 1000 positions. At every position the center is the mean X/Z of all
 * laps, and the radius is the farthest lap's distance from it plus a margin. The ring of points is
 * then smoothed with a wrap-around moving average and wrapped in a TrackCorridor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acc.Core.Models;

namespace Acc.Telemetry.Processing;

public static class TrackCorridorBuilder
{
    private const int GridSize = 1000;
    public const int MinimumReferenceLaps = 3;
    private const int SmoothingHalfWindow = 10;

    public static TrackCorridor? Build(
        string trackName,
        IReadOnlyList<IReadOnlyList<TelemetrySample>> referenceLaps,
        float marginMeters = 1.5f)
    {
        var usableLaps = new List<IReadOnlyList<TelemetrySample>>();
        foreach (var lap in referenceLaps)
        {
            // Checking the count first keeps Min and Max in HasUsableCoordinates from running on
            // an empty lap.
            if (lap.Count < 2 || !HasUsableCoordinates(lap)) continue;

            var progressLap = KeepOnlyForwardProgress(lap);
            // A lap whose first forward sample lies beyond 0.02 of the lap is skipped, so every
            // kept lap starts near the line.
            if (progressLap.Count < 2 || progressLap[0].NormalizedCarPosition > 0.02f) continue;

            usableLaps.Add(LapResampler.ResampleByNormalizedPosition(progressLap, GridSize));
        }

        // Fewer than three usable laps gives null instead of a corridor.
        if (usableLaps.Count < MinimumReferenceLaps) return null;

        var points = new List<TrackCorridorPoint>(GridSize);
        for (int i = 0; i < GridSize; i++)
        {
            float centerX = 0f;
            float centerZ = 0f;
            foreach (var lap in usableLaps)
            {
                centerX += lap[i].WorldX;
                centerZ += lap[i].WorldZ;
            }
            centerX /= usableLaps.Count;
            centerZ /= usableLaps.Count;

            float radius = 0f;
            foreach (var lap in usableLaps)
            {
                float dx = lap[i].WorldX - centerX;
                float dz = lap[i].WorldZ - centerZ;
                float distance = MathF.Sqrt(dx * dx + dz * dz);
                // The radius is the largest spread among the laps, so every lap's point lies
                // inside it before the margin is added.
                if (distance > radius) radius = distance;
            }

            float progress = i / (float)(GridSize - 1);
            points.Add(new TrackCorridorPoint(
                progress, centerX, centerZ, radius + marginMeters));
        }

        return new TrackCorridor(trackName, usableLaps.Count, Smooth(points));
    }

    private static List<TrackCorridorPoint> Smooth(List<TrackCorridorPoint> points)
    {
        int count = points.Count;
        var smoothed = new List<TrackCorridorPoint>(count);
        for (int i = 0; i < count; i++)
        {
            float centerX = 0f;
            float centerZ = 0f;
            float radius = 0f;
            for (int offset = -SmoothingHalfWindow; offset <= SmoothingHalfWindow; offset++)
            {
                // C# % keeps the sign, so the next line folds negatives back. For i 0 and offset
                // -10 this gives -10, then 990, which lets the 21-point window wrap across the
                // start line.
                int index = (i + offset) % count;
                index = (index + count) % count;
                centerX += points[index].CenterX;
                centerZ += points[index].CenterZ;
                radius += points[index].RadiusMeters;
            }

            int width = SmoothingHalfWindow * 2 + 1;
            // with keeps each point's own progress and replaces its center and radius with the
            // window means.
            smoothed.Add(points[i] with
            {
                CenterX = centerX / width,
                CenterZ = centerZ / width,
                RadiusMeters = radius / width
            });
        }

        return smoothed;
    }

    /// <summary>
    /// Rejects a lap whose X and Z each span 1 unit or less, such as one whose coordinates are all
    /// equal.
    /// </summary>
    private static bool HasUsableCoordinates(IReadOnlyList<TelemetrySample> lap)
    {
        float minX = lap.Min(s => s.WorldX);
        float maxX = lap.Max(s => s.WorldX);
        float minZ = lap.Min(s => s.WorldZ);
        float maxZ = lap.Max(s => s.WorldZ);
        return maxX - minX > 1f || maxZ - minZ > 1f;
    }

    private static IReadOnlyList<TelemetrySample> KeepOnlyForwardProgress(IReadOnlyList<TelemetrySample> lap)
    {
        var result = new List<TelemetrySample>(lap.Count);
        float maximum = float.MinValue;
        foreach (var sample in lap)
        {
            // Keep backward excursion samples out, allowing tiny wobble.
            if (sample.NormalizedCarPosition + 0.001f < maximum) continue;
            // The maximum only rises, so a sample kept inside the tolerance never lowers it: with
            // a maximum of 0.500, 0.4995 is kept and 0.498 is dropped.
            if (sample.NormalizedCarPosition > maximum) maximum = sample.NormalizedCarPosition;
            result.Add(sample);
        }
        return result;
    }
}
