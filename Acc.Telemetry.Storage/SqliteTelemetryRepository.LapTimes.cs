/*
 * Reports total driving time from the Laps table, summed per track and game, per track and game
 * since a UTC cutoff, or per car. Each query drops laps longer than MaxPlausibleLapTimeMs before
 * summing, and sorts groups by total time with the largest first. Dapper returns dynamic rows,
 * which are projected into TrackLapTime or CarLapTime records. Millisecond sums become TimeSpan
 * values, and game-source text becomes GameKind through ParseGameSource.
 */
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Acc.Telemetry.Storage;

public sealed partial class SqliteTelemetryRepository : ITelemetryRepository, IDisposable
{
    public async Task<IReadOnlyList<TrackLapTime>> GetLapTimeByTrackAsync()
    {
        const string sql = """
            SELECT TrackName, GameSource, SUM(LapTimeMs) as TotalMs 
            FROM Laps 
            WHERE LapTimeMs <= @MaxPlausibleLapTimeMs
            GROUP BY TrackName, GameSource 
            ORDER BY TotalMs DESC;
            """;

        // With no qualifying laps, GROUP BY yields no rows, so the result is an empty list rather
        // than a zero total.
        var results = await _connection.QueryAsync(sql, new { MaxPlausibleLapTimeMs });
        return results.Select(row => new TrackLapTime((string)row.TrackName, TimeSpan.FromMilliseconds((long)row.TotalMs), ParseGameSource(row.GameSource))).ToList();
    }

    public async Task<IReadOnlyList<TrackLapTime>> GetLapTimeByTrackSinceAsync(DateTime sinceUtc)
    {
        const string sql = """
            SELECT TrackName, GameSource, SUM(LapTimeMs) as TotalMs
            FROM Laps
            WHERE RecordedAtUtc >= @SinceUtc
              AND LapTimeMs <= @MaxPlausibleLapTimeMs
            GROUP BY TrackName, GameSource
            ORDER BY TotalMs DESC;
            """;

        // The cutoff is bound as round-trip ("O") text, so RecordedAtUtc is compared against that
        // string rather than a DateTime value.
        var results = await _connection.QueryAsync(sql, new { SinceUtc = sinceUtc.ToString("O"), MaxPlausibleLapTimeMs });
        return results.Select(row => new TrackLapTime((string)row.TrackName, TimeSpan.FromMilliseconds((long)row.TotalMs), ParseGameSource(row.GameSource))).ToList();
    }

    public async Task<IReadOnlyList<CarLapTime>> GetLapTimeByCarAsync()
    {
        const string sql = """
            SELECT CarModel, SUM(LapTimeMs) as TotalMs 
            FROM Laps 
            WHERE LapTimeMs <= @MaxPlausibleLapTimeMs
            GROUP BY CarModel 
            ORDER BY TotalMs DESC;
            """;

        var results = await _connection.QueryAsync(sql, new { MaxPlausibleLapTimeMs });
        // Laps are grouped by car only, so a car's time across every track and game forms a single
        // total.
        return results.Select(row => new CarLapTime((string)row.CarModel, TimeSpan.FromMilliseconds((long)row.TotalMs))).ToList();
    }

    private static float ToFloat(object value) => Convert.ToSingle(value);

    private static GameKind ParseGameSource(object value)
    {
        // Matching ignores case, so "ams2" maps to Ams2, and any unrecognised text, such as "XYZ",
        // falls back to Acc.
        var source = ((string)value).ToUpperInvariant();
        return source switch
        {
            "ACE" => GameKind.Ace,
            "AMS2" => GameKind.Ams2,
            "ACR" => GameKind.Acr,
            _ => GameKind.Acc,
        };
    }
}
