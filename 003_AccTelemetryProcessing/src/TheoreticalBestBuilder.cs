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

        if (resampled.Count == 0) return null;

        var result = new List<TelemetrySample>(GridPoints);
        for (int i = 0; i < GridPoints; i++)
        {
            var fastest = resampled[0][i];
            for (int j = 1; j < resampled.Count; j++)
            {
                if (resampled[j][i].TimestampMs < fastest.TimestampMs)
                {
                    fastest = resampled[j][i];
                }
            }
            result.Add(fastest);
        }

        return result;
    }
}
