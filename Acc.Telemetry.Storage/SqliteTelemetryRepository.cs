/*
 * Stores racing sessions and laps as rows in a SQLite file, while each lap's telemetry samples go
 * to a separate binary store keyed by the lap id. One connection is opened in the constructor and
 * shared by every query. Guids are stored as strings, timestamps as ISO 8601 round-trip text, and
 * game kinds as upper-case enum names. Every lookup method builds on these same formats to filter
 * and sort the stored rows. Laps become reachable through the per-session, per-track and reference
 * queries as soon as SaveLapAsync has written both the sample file and the row.
 */
using System.Data;
using System.Globalization;
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Acc.Telemetry.Storage;

/// <summary>
/// SQLite-Implementierung von ITelemetryRepository.
/// Persistiert Sessions und Laps in einer SQLite-Datei
/// (siehe <see cref="BinaryTelemetryStore"/> fuer Telemetrie-Samples).
/// </summary>
public sealed partial class SqliteTelemetryRepository : ITelemetryRepository, IDisposable
{
    // Begrenzt auf plausible Rundenzeiten — 30 Minuten.
    private const long MaxPlausibleLapTimeMs = 30L * 60L * 1000L;
    /// <summary>
    /// A single connection, opened once and kept open, serves every call, so the async methods here
    /// all run their statements on the same connection.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Holds the sample files; each lap row stores the path this store reports for the lap id.
    /// </summary>
    private readonly BinaryTelemetryStore _binaryStore;

    /// <summary>
    /// Anzahl der beim Start reparierten Sessions, die Runden einer fremden Strecke enthielten.
    /// </summary>
    public int RepairedForeignTrackSessionCount { get; }

    /// <summary>
    /// The schema must exist before the repair step runs, because the repair queries those tables;
    /// the number of repaired sessions is kept for callers to read.
    /// </summary>
    public SqliteTelemetryRepository(string sqliteFilePath, BinaryTelemetryStore binaryStore)
    {
        _connection = new SqliteConnection($"Data Source={sqliteFilePath}");
        _connection.Open();
        SqliteSchema.EnsureCreated(_connection);
        RepairedForeignTrackSessionCount = SqliteSchema.RepairSessionsWithForeignTrackLaps(_connection);
        _binaryStore = binaryStore;
    }

    /// <summary>
    /// The new session row starts with no end time; EndSessionAsync fills it in later, and the
    /// caller-supplied id is returned unchanged.
    /// </summary>
    public async Task<Guid> StartSessionAsync(Session session)
    {
        await _connection.ExecuteAsync("""
            INSERT INTO Sessions (Id, TrackName, CarModel, StartedAtUtc, EndedAtUtc, Phase, GameSource)
            VALUES (@Id, @TrackName, @CarModel, @StartedAtUtc, @EndedAtUtc, @Phase, @GameSource);
            """,
            new
            {
                Id = session.Id.ToString(),
                session.TrackName,
                session.CarModel,
                StartedAtUtc = session.StartedAtUtc.ToString("O"),
                EndedAtUtc = (string?)null,
                Phase = (int)session.Phase,
                GameSource = session.GameSource.ToString().ToUpperInvariant()
            });

        return session.Id;
    }

    /// <summary>
    /// Sets the end time and forces Phase to Ended in one statement, whatever phase the row had
    /// before.
    /// </summary>
    public async Task EndSessionAsync(Guid sessionId, DateTime endedAtUtc)
    {
        await _connection.ExecuteAsync("UPDATE Sessions SET EndedAtUtc = @EndedAtUtc, Phase = @Phase WHERE Id = @Id;",
            new { Id = sessionId.ToString(), EndedAtUtc = endedAtUtc.ToString("O"), Phase = (int)SessionPhase.Ended });
    }

    /// <summary>
    /// File paths are read before any row is deleted, because the paths live only in the lap rows.
    /// A file that cannot be deleted is ignored, so the rows are still removed. Laps are deleted
    /// before their session.
    /// </summary>
    public async Task DeleteSessionAsync(Guid sessionId)
    {
        var filePaths = (await _connection.QueryAsync<string>("SELECT SamplesFilePath FROM Laps WHERE SessionId = @SessionId;",
            new { SessionId = sessionId.ToString() })).ToList();
        foreach (var filePath in filePaths)
        {
            try { File.Delete(filePath); } catch { }
        }

        await _connection.ExecuteAsync("DELETE FROM Laps WHERE SessionId = @SessionId;", new { SessionId = sessionId.ToString() });
        await _connection.ExecuteAsync("DELETE FROM Sessions WHERE Id = @SessionId;", new { SessionId = sessionId.ToString() });
    }

    /// <summary>
    /// QuerySingleOrDefault yields null when no lap has this id, which skips the file step; the
    /// following DELETE then matches nothing.
    /// </summary>
    public async Task DeleteLapAsync(Guid lapId)
    {
        var filePath = await _connection.QuerySingleOrDefaultAsync<string>("SELECT SamplesFilePath FROM Laps WHERE Id = @LapId;", new { LapId = lapId.ToString() });
        if (filePath is not null)
        {
            try { File.Delete(filePath); } catch { }
        }
        await _connection.ExecuteAsync("DELETE FROM Laps WHERE Id = @LapId;", new { LapId = lapId.ToString() });
    }

    /// <summary>
    /// Only the session row changes; each lap row keeps its own TrackName and CarModel, and those
    /// lap columns are what the track queries filter on.
    /// </summary>
    public async Task UpdateSessionTrackAndCarAsync(Guid sessionId, string trackName, string carModel)
    {
        await _connection.ExecuteAsync("UPDATE Sessions SET TrackName = @TrackName, CarModel = @CarModel WHERE Id = @Id;",
            new { Id = sessionId.ToString(), TrackName = trackName, CarModel = carModel });
    }

    /// <summary>
    /// Samples are written before the row is inserted, so a failed write leaves no row pointing at
    /// a missing file. The stored path comes from GetPathForLap with the same lap id. The cast to
    /// long drops fractions of a millisecond: 92.3456 s becomes 92345.
    /// </summary>
    public async Task SaveLapAsync(Lap lap, IReadOnlyList<TelemetrySample> samples)
    {
        await _binaryStore.WriteAsync(lap.Id, samples);

        await _connection.ExecuteAsync("""
            INSERT INTO Laps (
                Id, SessionId, LapNumber, LapTimeMs, IsValid, IsPersonalBestCandidate,
                IsReference, ReferenceLabel, TrackName, CarModel, RecordedAtUtc, SamplesFilePath,
                Setup_Abs, Setup_Tc, Setup_Tc2, Setup_EngineMap, Setup_BrakeBias,
                Setup_TurboBoost, Setup_TyrePressureFL, Setup_TyrePressureFR,
                Setup_TyrePressureRL, Setup_TyrePressureRR, Setup_WingFront, Setup_WingRear,
                Setup_MguKDelivery, Setup_MguKRecovery, PhaseType, PhaseNumber, IsOnline, GameSource
            ) VALUES (
                @Id, @SessionId, @LapNumber, @LapTimeMs, @IsValid, @IsPersonalBestCandidate,
                @IsReference, @ReferenceLabel, @TrackName, @CarModel, @RecordedAtUtc, @SamplesFilePath,
                @Setup_Abs, @Setup_Tc, @Setup_Tc2, @Setup_EngineMap, @Setup_BrakeBias,
                @Setup_TurboBoost, @Setup_TyrePressureFL, @Setup_TyrePressureFR,
                @Setup_TyrePressureRL, @Setup_TyrePressureRR, @Setup_WingFront, @Setup_WingRear,
                @Setup_MguKDelivery, @Setup_MguKRecovery, @PhaseType, @PhaseNumber, @IsOnline, @GameSource
            );
            """,
            new
            {
                Id = lap.Id.ToString(),
                SessionId = lap.SessionId.ToString(),
                lap.LapNumber,
                LapTimeMs = (long)lap.LapTime.TotalMilliseconds,
                lap.IsValid,
                lap.IsPersonalBestCandidate,
                lap.IsReference,
                lap.ReferenceLabel,
                lap.TrackName,
                lap.CarModel,
                RecordedAtUtc = lap.RecordedAtUtc.ToString("O"),
                SamplesFilePath = _binaryStore.GetPathForLap(lap.Id),
                Setup_Abs = lap.Setup.Abs,
                Setup_Tc = lap.Setup.TractionControl,
                Setup_Tc2 = lap.Setup.TractionControl2,
                Setup_EngineMap = lap.Setup.EngineMap,
                Setup_BrakeBias = lap.Setup.BrakeBias,
                Setup_TurboBoost = lap.Setup.TurboBoost,
                Setup_TyrePressureFL = lap.Setup.TyrePressureFL,
                Setup_TyrePressureFR = lap.Setup.TyrePressureFR,
                Setup_TyrePressureRL = lap.Setup.TyrePressureRL,
                Setup_TyrePressureRR = lap.Setup.TyrePressureRR,
                Setup_WingFront = lap.Setup.WingFront,
                Setup_WingRear = lap.Setup.WingRear,
                Setup_MguKDelivery = lap.Setup.MguKDelivery,
                Setup_MguKRecovery = lap.Setup.MguKRecovery,
                PhaseType = (int)lap.PhaseType,
                lap.PhaseNumber,
                lap.IsOnline,
                GameSource = lap.GameSource.ToString().ToUpperInvariant()
            });
    }

    /// <summary>
    /// Laps come back in LapNumber order, not in recording order.
    /// </summary>
    public async Task<IReadOnlyList<Lap>> GetLapsForSessionAsync(Guid sessionId)
    {
        var rows = await _connection.QueryAsync("SELECT * FROM Laps WHERE SessionId = @SessionId ORDER BY LapNumber;",
            new { SessionId = sessionId.ToString() });
        return rows.Select(MapRowToLap).ToList();
    }

    /// <summary>
    /// Reads by lap id through the binary store instead of using the SamplesFilePath column.
    /// </summary>
    public async Task<IReadOnlyList<TelemetrySample>> GetSamplesForLapAsync(Guid lapId) =>
        await _binaryStore.ReadAsync(lapId);

    public async Task<IReadOnlyList<Session>> GetAllSessionsAsync()
    {
        // Newest first; the ISO 8601 strings sort as text, which follows time order as long as
        // every value is written in the same form.
        var rows = await _connection.QueryAsync("SELECT * FROM Sessions ORDER BY StartedAtUtc DESC;");
        return rows.Select(row => (Session)MapSession(row)).ToList();
    }

    public async Task<IReadOnlyList<Lap>> GetValidLapsForTrackAndCarAsync(string trackName, string carModel, GameKind? gameSource = null)
    {
        // PhaseType <> Quali: Quali-Runden zaehlen nicht fuer KI/Reifenabbau/Benchmark.
        var sql = "SELECT * FROM Laps WHERE TrackName = @TrackName AND CarModel = @CarModel AND IsValid = 1 " +
                  "AND PhaseType <> 2" + GameSourceFilterSql(gameSource) + " ORDER BY RecordedAtUtc;";
        // When gameSource is null the filter clause is left out, so the empty parameter value is
        // passed but never used.
        var rows = await _connection.QueryAsync(sql, new { TrackName = trackName, CarModel = carModel, GameSource = GameSourceParam(gameSource) });
        return rows.Select(MapRowToLap).ToList();
    }

    public async Task<IReadOnlyList<Lap>> GetAllLapsForTrackAndCarAsync(string trackName, string carModel, GameKind? gameSource = null)
    {
        // Unlike the valid-lap query, this one includes invalid laps and qualifying laps.
        var sql = "SELECT * FROM Laps WHERE TrackName = @TrackName AND CarModel = @CarModel" + GameSourceFilterSql(gameSource) + " ORDER BY RecordedAtUtc;";
        var rows = await _connection.QueryAsync(sql, new { TrackName = trackName, CarModel = carModel, GameSource = GameSourceParam(gameSource) });
        return rows.Select(MapRowToLap).ToList();
    }

    public async Task<IReadOnlyList<Lap>> GetValidLapsForTrackAsync(string trackName, GameKind? gameSource = null)
    {
        // PhaseType <> Quali: Quali-Runden zaehlen nicht fuer KI/Reifenabbau/Benchmark.
        var sql = "SELECT * FROM Laps WHERE TrackName = @TrackName AND IsValid = 1 " +
                  "AND PhaseType <> 2" + GameSourceFilterSql(gameSource) + " ORDER BY RecordedAtUtc;";
        var rows = await _connection.QueryAsync(sql, new { TrackName = trackName, GameSource = GameSourceParam(gameSource) });
        return rows.Select(MapRowToLap).ToList();
    }

    public async Task<IReadOnlyList<SessionBestLapPoint>> GetBestLapTimePerSessionForTrackAsync(string trackName, GameKind? gameSource = null)
    {
        // MIN(LapTimeMs) and MIN(RecordedAtUtc) are computed independently per session. A session
        // with 95000 ms at 10:00 and 93000 ms at 10:05 yields the point (10:00, 93 s), dated by
        // its first qualifying lap rather than by its best one.
        var sql = "SELECT SessionId, MIN(LapTimeMs) AS BestLapTimeMs, MIN(RecordedAtUtc) AS SessionRecordedAtUtc " +
                  "FROM Laps WHERE TrackName = @TrackName AND IsValid = 1 " +
                  "AND PhaseType <> 2" + GameSourceFilterSql(gameSource) + " GROUP BY SessionId ORDER BY SessionRecordedAtUtc ASC;";
        var rows = await _connection.QueryAsync(sql, new { TrackName = trackName, GameSource = GameSourceParam(gameSource) });
        // RoundtripKind keeps the UTC kind carried by the stored "O" string; SQLite returns
        // integers as Int64, hence the long cast.
        return rows.Select(row => new SessionBestLapPoint(
            RecordedAtUtc: DateTime.Parse((string)row.SessionRecordedAtUtc, null, DateTimeStyles.RoundtripKind),
            LapTime: TimeSpan.FromMilliseconds((long)row.BestLapTimeMs))).ToList();
    }

    /// <summary>
    /// The clause starts with a space and AND so it can be appended directly after any existing
    /// WHERE condition.
    /// </summary>
    private static string GameSourceFilterSql(GameKind? gameSource) => gameSource is null ? "" : " AND GameSource = @GameSource";
    /// <summary>
    /// Produces the same upper-case enum name that StartSessionAsync and SaveLapAsync store, so
    /// equality in SQL matches.
    /// </summary>
    private static string GameSourceParam(GameKind? gameSource) => gameSource?.ToString().ToUpperInvariant() ?? "";

    /// <summary>
    /// The label is written even when isReference is false, so callers pass null to clear it.
    /// </summary>
    public async Task SetLapReferenceAsync(Guid lapId, bool isReference, string? label)
    {
        await _connection.ExecuteAsync("UPDATE Laps SET IsReference = @IsReference, ReferenceLabel = @ReferenceLabel WHERE Id = @Id;",
            new { Id = lapId.ToString(), IsReference = isReference, ReferenceLabel = label });
    }

    public async Task UpdateLapValidityAsync(Guid lapId, bool isValid)
    {
        await _connection.ExecuteAsync("UPDATE Laps SET IsValid = @IsValid WHERE Id = @Id;",
            new { Id = lapId.ToString(), IsValid = isValid });
    }

    /// <summary>
    /// Overwrites only the stored time; the sample file and the validity flag stay as they were.
    /// </summary>
    public async Task UpdateLapTimeAsync(Guid lapId, int lapTimeMs)
    {
        await _connection.ExecuteAsync("UPDATE Laps SET LapTimeMs = @LapTimeMs WHERE Id = @Id;",
            new { Id = lapId.ToString(), LapTimeMs = lapTimeMs });
    }

    /// <summary>
    /// Reference laps are returned whether valid or not, newest first.
    /// </summary>
    public async Task<IReadOnlyList<Lap>> GetReferenceLapsAsync(string trackName, string carModel, GameKind? gameSource = null)
    {
        var sql = "SELECT * FROM Laps WHERE TrackName = @TrackName AND CarModel = @CarModel AND IsReference = 1" +
                  GameSourceFilterSql(gameSource) + " ORDER BY RecordedAtUtc DESC;";
        var rows = await _connection.QueryAsync(sql, new { TrackName = trackName, CarModel = carModel, GameSource = GameSourceParam(gameSource) });
        return rows.Select(MapRowToLap).ToList();
    }

    /// <summary>
    /// Anzahl gespeicherter Runden je Strecke und Spieltyp — fuer den Streckenkatalog.
    /// </summary>
    public async Task<IReadOnlyList<TrackLapCount>> GetLapCountsByTrackAsync()
    {
        // Grouping by both columns lists a track once per game source, so a track recorded in two
        // games appears twice.
        const string sql = """
            SELECT TrackName, GameSource, COUNT(*) as LapCount
            FROM Laps
            GROUP BY TrackName, GameSource
            ORDER BY LapCount DESC;
            """;
        var rows = await _connection.QueryAsync(sql);
        // COUNT comes back boxed as Int64, so it is unboxed to long before narrowing; a direct int
        // cast of the boxed value would throw InvalidCastException.
        return rows.Select(row => new TrackLapCount(
            TrackName: (string)row.TrackName,
            LapCount: (int)(long)row.LapCount,
            GameSource: ParseGameSource(row.GameSource))).ToList();
    }
}
