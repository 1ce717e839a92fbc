/*
 * Aggregates lap counts from the Laps table with Dapper's dynamic rows: by track and game source
 * since a time, by session, by car, and by day. The since filters compare RecordedAtUtc as text
 * against a round-trip ("O") string, which keeps chronological order only when stored values use
 * that same format.
 */
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Acc.Telemetry.Storage;

/// <summary>
/// SQLite-backed telemetry repository.
/// </summary>
public sealed partial class SqliteTelemetryRepository : ITelemetryRepository, IDisposable
{
    public async Task<IReadOnlyList<TrackLapCount>> GetLapCountsByTrackSinceAsync(DateTime sinceUtc)
    {
        var rows = await _connection.QueryAsync(
            "SELECT TrackName, GameSource, COUNT(*) as LapCount FROM Laps WHERE RecordedAtUtc >= @SinceUtc " +
            "GROUP BY TrackName, GameSource ORDER BY LapCount DESC;",
            new { SinceUtc = sinceUtc.ToString("O") });
        // SQLite returns COUNT(*) as a 64-bit integer, so the dynamic value is unboxed as long
        // before narrowing to int.
        return rows.Select(row => new TrackLapCount((string)row.TrackName, (int)(long)row.LapCount, ParseGameSource(row.GameSource))).ToList();
    }

    public async Task<IReadOnlyDictionary<Guid, int>> GetLapCountsBySessionAsync() =>
        (await _connection.QueryAsync("SELECT SessionId, COUNT(*) as LapCount FROM Laps GROUP BY SessionId;"))
            .ToDictionary(row => Guid.Parse((string)row.SessionId), row => (int)(long)row.LapCount);

    public async Task<IReadOnlyList<CarLapCount>> GetLapCountsByCarAsync()
    {
        var rows = await _connection.QueryAsync(
            "SELECT CarModel, COUNT(*) as LapCount FROM Laps GROUP BY CarModel ORDER BY LapCount DESC;");
        return rows.Select(row => new CarLapCount((string)row.CarModel, (int)(long)row.LapCount)).ToList();
    }

    /// <summary>
    /// Counts laps per calendar day in UTC, ordered chronologically.
    /// </summary>
    public async Task<IReadOnlyList<DailyLapCount>> GetLapCountsByDayAsync(DateTime sinceUtc)
    {
        var rows = await _connection.QueryAsync(
            "SELECT substr(RecordedAtUtc, 1, 10) as Day, COUNT(*) as LapCount\n" +
            "FROM Laps\n" +
            "WHERE RecordedAtUtc >= @SinceUtc\n" +
            "GROUP BY Day\n" +
            "ORDER BY Day ASC;",
            new { SinceUtc = sinceUtc.ToString("O") });
        return rows.Select(row => new DailyLapCount(DateOnly.Parse((string)row.Day), (int)(long)row.LapCount)).ToList();
    }
}
