/*
 * Creates and upgrades the SQLite tables that hold sessions and laps, and splits out laps recorded
 * on a different track from their session. EnsureCreated runs the CREATE statements, then adds any
 * column an older database lacks through EnsureColumnExists, which needs the tables to exist
 * first. RepairSessionsWithForeignTrackLaps reads every affected session and track pair up front,
 * then in one transaction inserts a session per pair, moves that pair's laps into it and trims the
 * old session's end.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Acc.Telemetry.Storage;

public static class SqliteSchema
{
    public const string CurrentVersion = "1";

    /// <summary>
    /// Can run on every open: each statement is IF NOT EXISTS and each column check skips columns
    /// already present, so a second call changes nothing.
    /// </summary>
    public static void EnsureCreated(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS Sessions (
                Id TEXT PRIMARY KEY,
                TrackName TEXT NOT NULL,
                CarModel TEXT NOT NULL,
                StartedAtUtc TEXT NOT NULL,
                EndedAtUtc TEXT NULL,
                Phase INTEGER NOT NULL
            );

            CREATE TABLE IF NOT EXISTS Laps (
                Id TEXT PRIMARY KEY,
                SessionId TEXT NOT NULL REFERENCES Sessions(Id),
                LapNumber INTEGER NOT NULL,
                LapTimeMs INTEGER NOT NULL,
                IsValid INTEGER NOT NULL,
                IsPersonalBestCandidate INTEGER NOT NULL,
                IsReference INTEGER NOT NULL,
                ReferenceLabel TEXT NULL,
                TrackName TEXT NOT NULL,
                CarModel TEXT NOT NULL,
                RecordedAtUtc TEXT NOT NULL,
                SamplesFilePath TEXT NOT NULL,

                -- Setup snapshot, flattened rather than a child table: it's a
                -- fixed small set of fields read constantly with every lap row,
                -- a join would just add cost for no benefit here.
                Setup_Abs INTEGER NOT NULL,
                Setup_Tc INTEGER NOT NULL,
                Setup_Tc2 INTEGER NOT NULL,
                Setup_EngineMap INTEGER NOT NULL,
                Setup_BrakeBias INTEGER NOT NULL,
                Setup_TurboBoost INTEGER NOT NULL,
                Setup_TyrePressureFL REAL NOT NULL,
                Setup_TyrePressureFR REAL NOT NULL,
                Setup_TyrePressureRL REAL NOT NULL,
                Setup_TyrePressureRR REAL NOT NULL,
                Setup_WingFront INTEGER NOT NULL,
                Setup_WingRear INTEGER NOT NULL,
                Setup_MguKDelivery INTEGER NOT NULL,
                Setup_MguKRecovery INTEGER NOT NULL,

                PhaseType INTEGER NOT NULL DEFAULT 0,
                PhaseNumber INTEGER NOT NULL DEFAULT 1,
                IsOnline INTEGER NOT NULL DEFAULT 0
            );

            CREATE INDEX IF NOT EXISTS IX_Laps_SessionId ON Laps(SessionId);
            CREATE INDEX IF NOT EXISTS IX_Laps_TrackName_CarModel ON Laps(TrackName, CarModel);
            CREATE INDEX IF NOT EXISTS IX_Laps_IsReference ON Laps(IsReference);
            """;
        // Microsoft.Data.Sqlite executes each statement in the text in turn, so both tables and
        // all three indexes come from this one call.
        command.ExecuteNonQuery();

        // These columns were added after the initial schema — CREATE TABLE IF NOT EXISTS
        // never alters an already-created table, so bring old user databases up to date.
        EnsureColumnExists(connection, "Laps", "PhaseType", "INTEGER NOT NULL DEFAULT 0");
        // On a freshly created Laps table these columns already exist from the CREATE above, so
        // the checks find them and add nothing; only older tables get the ALTER.
        EnsureColumnExists(connection, "Laps", "PhaseNumber", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(connection, "Laps", "IsOnline", "INTEGER NOT NULL DEFAULT 0");

        // Same for the game-source columns; rows recorded before they existed are ACC data,
        // so 'ACC' is the backfill.
        EnsureColumnExists(connection, "Sessions", "GameSource", "TEXT NOT NULL DEFAULT 'ACC'");
        // GameSource appears in neither CREATE statement, so even a brand-new database receives it
        // through these two ALTERs.
        EnsureColumnExists(connection, "Laps", "GameSource", "TEXT NOT NULL DEFAULT 'ACC'");
    }

    /// <summary>
    /// Moves laps whose track differs from their session's track (neither being 'Unknown')
    /// into a new session of their own, one per old session and foreign track.
    ///
    /// The new session starts at the first such lap's RecordedAtUtc minus its lap time
    /// (capped at 30 minutes) and ends at the last one's RecordedAtUtc. The old session's
    /// end is pulled back to its last remaining lap where it lay later than that.
    /// Returns the number of sessions created.
    /// </summary>
    public static int RepairSessionsWithForeignTrackLaps(SqliteConnection connection)
    {
        // All pairs are read into memory, and the reader is closed, before the transaction below
        // begins writing to the same tables.
        var pairs = new List<(string OldSessionId, string ForeignTrack, string Car, string GameSource, string OldEndedAt, long FirstLapTimeMs, string FirstRecordedAt)>();

        using (var command = connection.CreateCommand())
        {
            // Yields one row per old session and foreign track; FirstCar and FirstLapTimeMs come
            // from that pair's earliest lap. MIN, MAX and ORDER BY compare the timestamps as text,
            // which follows time order as long as they share one ISO 8601 layout.
            command.CommandText = """
                SELECT l.SessionId, l.TrackName, s.GameSource,
                       MIN(l.RecordedAtUtc) AS FirstAt, MAX(l.RecordedAtUtc) AS LastAt,
                       (SELECT f.CarModel FROM Laps f WHERE f.SessionId = l.SessionId AND f.TrackName = l.TrackName ORDER BY f.RecordedAtUtc LIMIT 1) AS FirstCar,
                       (SELECT f.LapTimeMs FROM Laps f WHERE f.SessionId = l.SessionId AND f.TrackName = l.TrackName ORDER BY f.RecordedAtUtc LIMIT 1) AS FirstLapTimeMs
                FROM Laps l
                JOIN Sessions s ON s.Id = l.SessionId
                WHERE l.TrackName <> s.TrackName AND l.TrackName <> 'Unknown' AND s.TrackName <> 'Unknown'
                GROUP BY l.SessionId, l.TrackName;
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Column indices follow the SELECT: 0 SessionId, 1 TrackName, 2 GameSource, 3
                // FirstAt, 4 LastAt, 5 FirstCar, 6 FirstLapTimeMs. OldEndedAt therefore holds
                // LastAt, the latest foreign lap's time, which becomes the new session's end.
                pairs.Add((
                    OldSessionId: reader.GetString(0),
                    ForeignTrack: reader.GetString(1),
                    Car: reader.GetString(5),
                    GameSource: reader.GetString(2),
                    OldEndedAt: reader.GetString(4),
                    FirstLapTimeMs: reader.GetInt64(6),
                    FirstRecordedAt: reader.GetString(3)));
            }
        }

        // Nothing to repair, so the method returns without opening a transaction.
        if (pairs.Count == 0)
        {
            return 0;
        }

        using var transaction = connection.BeginTransaction();
        foreach (var pair in pairs)
        {
            var newSessionId = Guid.NewGuid().ToString();
            // RoundtripKind keeps a trailing Z as UTC, so the start written below with the O
            // format keeps the same ISO layout as the stored timestamps.
            var firstRecordedAt = DateTime.Parse(pair.FirstRecordedAt, null, DateTimeStyles.RoundtripKind);
            // The clamp limits the look-back to 0 to 1,800,000 ms. A first lap at 14:10:00Z with
            // 105,000 ms starts at 14:08:15Z, a 2,400,000 ms lap starts at 13:40:00Z, and a
            // negative time starts at 14:10:00Z itself.
            var startedAt = firstRecordedAt - TimeSpan.FromMilliseconds(Math.Clamp(pair.FirstLapTimeMs, 0, TimeSpan.FromMinutes(30).TotalMilliseconds));

            using (var command = connection.CreateCommand())
            {
                // Each command is enlisted in the open transaction; Microsoft.Data.Sqlite rejects
                // commands that run without it while a transaction is active.
                command.Transaction = transaction;
                command.CommandText = """
                    INSERT INTO Sessions (Id, TrackName, CarModel, StartedAtUtc, EndedAtUtc, Phase, GameSource)
                    VALUES ($id, $track, $car, $started, $ended, 2, $game);
                    """;
                command.Parameters.AddWithValue("$id", newSessionId);
                command.Parameters.AddWithValue("$track", pair.ForeignTrack);
                command.Parameters.AddWithValue("$car", pair.Car);
                command.Parameters.AddWithValue("$started", startedAt.ToString("O"));
                command.Parameters.AddWithValue("$ended", pair.OldEndedAt);
                command.Parameters.AddWithValue("$game", pair.GameSource);
                command.ExecuteNonQuery();
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Moves every lap of the old session on that track, which is exactly the set the
                // SELECT grouped, so the new session receives all of them.
                command.CommandText = "UPDATE Laps SET SessionId = $newId WHERE SessionId = $oldId AND TrackName = $track;";
                command.Parameters.AddWithValue("$newId", newSessionId);
                command.Parameters.AddWithValue("$oldId", pair.OldSessionId);
                command.Parameters.AddWithValue("$track", pair.ForeignTrack);
                command.ExecuteNonQuery();
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Only ever shortens the end. An open session with a null EndedAtUtc stays open,
                // and a session left with no laps keeps its end; an end of 15:00 with the last
                // remaining lap at 14:20 becomes 14:20. This runs once per pair, so a session with
                // two foreign tracks has its end recomputed after each move.
                command.CommandText = """
                    UPDATE Sessions
                    SET EndedAtUtc = (SELECT MAX(RecordedAtUtc) FROM Laps WHERE SessionId = $oldId)
                    WHERE Id = $oldId
                      AND EndedAtUtc IS NOT NULL
                      AND EXISTS (SELECT 1 FROM Laps WHERE SessionId = $oldId)
                      AND EndedAtUtc > (SELECT MAX(RecordedAtUtc) FROM Laps WHERE SessionId = $oldId);
                    """;
                command.Parameters.AddWithValue("$oldId", pair.OldSessionId);
                command.ExecuteNonQuery();
            }
        }

        // If any statement throws before this point, disposing the uncommitted transaction rolls
        // back every insert and move made by this call.
        transaction.Commit();
        return pairs.Count;
    }

    private static void EnsureColumnExists(SqliteConnection connection, string table, string column, string columnDefinitionSql)
    {
        var exists = false;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = $"PRAGMA table_info({table});";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // table_info returns one row per column, with its name in the name column. The
                // match ignores case because SQLite identifiers are case-insensitive, so a column
                // named phasetype counts as PhaseType.
                var name = reader.GetString(reader.GetOrdinal("name"));
                if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
        }

        if (!exists)
        {
            using var alter = connection.CreateCommand();
            // SQLite only allows ADD COLUMN with NOT NULL when a non-null default is given, which
            // is why each definition passed in carries a DEFAULT. Existing rows take that default;
            // for example, PhaseNumber becomes 1 on every old lap.
            alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {columnDefinitionSql};";
            alter.ExecuteNonQuery();
        }
    }
}
