/*
 * Builds a composite lap by resampling each recorded lap onto 200 positions and, at every grid
 * point, taking the sample from whichever lap covered the segment ending there fastest. The chosen
 * segment times are summed, so the result's timestamps run as if one lap had driven every best
 * segment.
 */
using System.Collections.Generic;
using System.Linq;
using Acc.Core.Models;

namespace Acc.Telemetry.Processing;

public static class TheoreticalBestBuilder
{
    public const int GridPoints = 200;

    public static IReadOnlyList<TelemetrySample>? Build(
        IEnumerable<IReadOnlyList<TelemetrySample>> laps)
    {
        var resampled = laps
            .Where(l => l.Count >= 2)
            .Select(l => LapResampler.ResampleByNormalizedPosition(l, GridPoints))
            .Where(r => r.Count == GridPoints)
            .ToList();

        // Null when no lap has at least two samples.
        if (resampled.Count == 0) return null;

        var result = new List<TelemetrySample>(GridPoints);
        long elapsedMs = 0;
        for (int i = 0; i < GridPoints; i++)
        {
            var fastest = resampled[0];
            for (int j = 1; j < resampled.Count; j++)
            {
                // The strict less-than keeps the earlier lap on a tie; at i 0 every segment is 0,
                // so the first lap wins.
                if (SegmentMs(resampled[j], i) < SegmentMs(fastest, i))
                {
                    fastest = resampled[j];
                }
            }
            elapsedMs += SegmentMs(fastest, i);
            // The offset fastest[i].TimestampMs - elapsedMs makes the copied timestamp equal
            // elapsedMs; after picking segments of 40 and 35 ms, the point reads 75.
            result.Add(LapResampler.WithElapsedTimestamp(fastest[i], fastest[i].TimestampMs - elapsedMs));
        }

        return result;
    }

    // Time a lap took from grid point i - 1 to grid point i; the first point is the line itself.
    private static long SegmentMs(IReadOnlyList<TelemetrySample> lap, int i) =>
        i == 0 ? 0 : lap[i].TimestampMs - lap[i - 1].TimestampMs;
}
