/*
 * Exercises the lap-processing builders on small synthetic laps: resampling onto an even
 * normalized-position grid, joining the fastest segment of each lap into a theoretical best, and
 * building a track corridor around a set of circular laps. The At and CircleLap helpers build
 * samples with only position, time, world coordinates and speed set, and every sample is marked
 * valid for the lap, so the results depend only on geometry and timing.
 */
using Acc.Core.Models;
using Acc.Telemetry.Processing;

namespace Acc.Tests;

public class ProcessingTests
{
    private static TelemetrySample At(float pos, long ms, float x = 0, float z = 0, float speed = 0) =>
        new() { NormalizedCarPosition = pos, TimestampMs = ms, WorldX = x, WorldZ = z, SpeedKmh = speed, IsValidForLap = true };

    [Fact]
    public void ResampleInterpolatesOnAnEvenGridWithElapsedTimestamps()
    {
        // The samples are given out of position order. The assertions show that the resampler
        // sorts them and rebases the timestamps so the first grid point reads 0 ms. The speed at
        // grid point 0.25 lies half-way between 100 and 200, which gives 150.
        var lap = new[] { At(1f, 3000, speed: 300), At(0f, 1000, speed: 100), At(0.5f, 2000, speed: 200) };

        var grid = LapResampler.ResampleByNormalizedPosition(lap, 5);

        Assert.Equal(new[] { 0f, 0.25f, 0.5f, 0.75f, 1f }, grid.Select(s => s.NormalizedCarPosition));
        Assert.Equal(new long[] { 0, 500, 1000, 1500, 2000 }, grid.Select(s => s.TimestampMs));
        Assert.Equal(150f, grid[1].SpeedKmh, 3);
        // A one-point grid returns an empty result, and so does a lap with no samples.
        Assert.Empty(LapResampler.ResampleByNormalizedPosition(lap, 1));
        Assert.Empty(LapResampler.ResampleByNormalizedPosition(Array.Empty<TelemetrySample>(), 5));
    }

    [Fact]
    public void TheoreticalBestJoinsTheFastestSegmentOfEachLap()
    {
        // Lap A is quicker to the half-way point, lap B after it: the best joins the two halves.
        var a = new[] { At(0f, 0, speed: 1), At(0.5f, 10_000, speed: 1), At(1f, 40_000, speed: 1) };
        var b = new[] { At(0f, 0, speed: 2), At(0.5f, 20_000, speed: 2), At(1f, 30_000, speed: 2) };

        // The null-forgiving operator is used because Build returns null for unusable input, as
        // the single-sample case at the end of this test shows.
        var best = TheoreticalBestBuilder.Build(new[] { a, b })!;

        Assert.Equal(TheoreticalBestBuilder.GridPoints, best.Count);
        Assert.Equal(1f, best[TheoreticalBestBuilder.GridPoints / 4].SpeedKmh);
        Assert.Equal(2f, best[^1].SpeedKmh);
        // Lap A reaches half-way in 10 s and lap B covers the second half in 10 s, so the joined
        // lap should end near 20 s. The 100 ms margin covers the grid step that crosses the join.
        Assert.InRange(best[^1].TimestampMs, 20_000, 20_100); // one grid step straddles the half-way point
        Assert.Null(TheoreticalBestBuilder.Build(new[] { new[] { At(0f, 0) } }));
    }

    /// <summary>
    /// CircleLap builds 101 positions from 0 to 1 in steps of 0.01, one full turn of the given
    /// radius, with time set to position × 60 s. A startPos above zero drops the earlier positions,
    /// so the lap begins past the line.
    /// </summary>
    private static TelemetrySample[] CircleLap(float radius, float startPos = 0f) =>
        Enumerable.Range(0, 101)
            .Select(i => i / 100f)
            .Where(p => p >= startPos)
            .Select(p => At(p, (long)(p * 60_000), radius * MathF.Cos(p * MathF.Tau), radius * MathF.Sin(p * MathF.Tau)))
            .ToArray();

    [Fact]
    public void CorridorCentresOnTheReferenceLapsAndNeedsThreeUsableOnes()
    {
        // The three circles are 2 m apart, so any centre line has to sit between radius 100 and
        // 104.
        var laps = new[] { CircleLap(100), CircleLap(102), CircleLap(104) };

        var corridor = TrackCorridorBuilder.Build("Spa", laps)!;

        Assert.Equal(3, corridor.ReferenceLapCount);
        Assert.Equal(1000, corridor.Points.Count);
        var mid = corridor.Points[500];
        // Point 500 of 1000 is half-way round the lap. Its distance from the origin must fall
        // between the innermost and outermost reference circles.
        Assert.InRange(MathF.Sqrt(mid.CenterX * mid.CenterX + mid.CenterZ * mid.CenterZ), 100f, 104f);
        // The allowed corridor radius works out to 3–4 m.
        Assert.InRange(mid.RadiusMeters, 2f + 1.5f - 0.5f, 2f + 1.5f + 0.5f);

        // A lap that starts past the line, or one that never moves, is not usable.
        var stationary = Enumerable.Range(0, 10).Select(i => At(i / 9f, i)).ToArray();
        Assert.Null(TrackCorridorBuilder.Build("Spa", new[] { laps[0], laps[1], CircleLap(103, 0.1f) }));
        Assert.Null(TrackCorridorBuilder.Build("Spa", new[] { laps[0], laps[1], stationary }));
    }
}
