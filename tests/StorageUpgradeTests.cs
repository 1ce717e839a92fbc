/*
 * Checks that SqliteTelemetryRepository upgrades a hand-built database in an older schema. It adds
 * columns with default values and moves a lap whose track differs from its session's into a new
 * session. The BinaryTelemetryStore tests write sample files by hand in each older format version
 * and check that reading fills missing fields with zero. They also check that the store writes
 * version 5 and rejects an unknown magic value or a newer version.
 */
using Acc.Core.Models;
using Acc.Telemetry.Storage;
using Microsoft.Data.Sqlite;

namespace Acc.Tests;

public class StorageUpgradeTests
{
    [Fact]
    public async Task OldDatabaseGetsNewColumnsAndForeignTrackLapsMoveToTheirOwnSession()
    {
        // The old schema has no game source, phase type, phase number or online columns. These are
        // the values the upgrade must supply.
        var dir = Directory.CreateTempSubdirectory("acc-old-").FullName;
        var db = Path.Combine(dir, "old.db");
        using (var connection = new SqliteConnection($"Data Source={db}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            var setupColumns = string.Join(", ", new[] { "Abs", "Tc", "Tc2", "EngineMap", "BrakeBias", "TurboBoost", "TyrePressureFL", "TyrePressureFR",
                "TyrePressureRL", "TyrePressureRR", "WingFront", "WingRear", "MguKDelivery", "MguKRecovery" }.Select(c => $"Setup_{c}"));
            var lapInsert = $"INSERT INTO Laps (Id, SessionId, LapNumber, LapTimeMs, IsValid, IsPersonalBestCandidate, IsReference, TrackName, CarModel, RecordedAtUtc, SamplesFilePath, {setupColumns}) VALUES ";
            // One zero for each of the 14 setup columns listed above.
            var zeros = string.Join(", ", Enumerable.Repeat("0", 14));
            // The session is stored with the empty Guid and a three-hour span. Its first lap
            // matches its track and car; the second is on a different track and car.
            command.CommandText = $"""
                CREATE TABLE Sessions (Id TEXT PRIMARY KEY, TrackName TEXT NOT NULL, CarModel TEXT NOT NULL, StartedAtUtc TEXT NOT NULL, EndedAtUtc TEXT NULL, Phase INTEGER NOT NULL);
                CREATE TABLE Laps (Id TEXT PRIMARY KEY, SessionId TEXT NOT NULL, LapNumber INTEGER NOT NULL, LapTimeMs INTEGER NOT NULL, IsValid INTEGER NOT NULL,
                    IsPersonalBestCandidate INTEGER NOT NULL, IsReference INTEGER NOT NULL, ReferenceLabel TEXT NULL, TrackName TEXT NOT NULL, CarModel TEXT NOT NULL,
                    RecordedAtUtc TEXT NOT NULL, SamplesFilePath TEXT NOT NULL, {string.Join(", ", setupColumns.Split(", ").Select(c => c + " INTEGER NOT NULL"))});
                INSERT INTO Sessions VALUES ('{Guid.Empty}', 'monza', 'ferrari', '2026-05-01T12:00:00.0000000Z', '2026-05-01T15:00:00.0000000Z', 2);
                {lapInsert} ('{Guid.NewGuid()}', '{Guid.Empty}', 1, 100000, 1, 0, 0, 'monza', 'ferrari', '2026-05-01T12:05:00.0000000Z', 'a', {zeros});
                {lapInsert} ('{Guid.NewGuid()}', '{Guid.Empty}', 2, 120000, 1, 0, 0, 'spa', 'bmw', '2026-05-01T13:00:00.0000000Z', 'b', {zeros});
                """;
            command.ExecuteNonQuery();
        }

        // Opening the repository on the old file performs the upgrade.
        using var repo = new SqliteTelemetryRepository(db, new BinaryTelemetryStore(Path.Combine(dir, "laps")));

        // Exactly one foreign-track session is created, for the single mismatched lap.
        Assert.Equal(1, repo.RepairedForeignTrackSessionCount);
        var sessions = await repo.GetAllSessionsAsync();
        Assert.All(sessions, s => Assert.Equal(GameKind.Acc, s.GameSource));
        var moved = sessions.Single(s => s.TrackName == "spa");
        // The new session takes the moved lap's car and starts two minutes before that lap's
        // recorded time.
        Assert.Equal(("bmw", new DateTime(2026, 5, 1, 12, 58, 0, DateTimeKind.Utc)), (moved.CarModel, moved.StartedAtUtc.ToUniversalTime()));
        var lap = Assert.Single(await repo.GetLapsForSessionAsync(moved.Id));
        // The upgraded lap gets the defaults for the new columns: Practice phase, phase number 1,
        // not online, GameKind.Acc.
        Assert.Equal((SessionPhaseType.Practice, 1, false, GameKind.Acc), (lap.PhaseType, lap.PhaseNumber, lap.IsOnline, lap.GameSource));
        Assert.Equal("monza", Assert.Single(await repo.GetLapsForSessionAsync(Guid.Empty)).TrackName);
        // The original session's end time is moved back to its last remaining lap's recorded time
        // (12:05), replacing the stored end three hours after its start.
        Assert.Equal(new DateTime(2026, 5, 1, 12, 5, 0, DateTimeKind.Utc), sessions.Single(s => s.Id == Guid.Empty).EndedAtUtc!.Value.ToUniversalTime());
        SqliteConnection.ClearAllPools();
    }
}

/// <summary>
/// Creates one store per test instance in its own temporary directory, so hand-written files do not
/// collide between tests.
/// </summary>
public class BinaryTelemetryStoreTests
{
    private readonly BinaryTelemetryStore _store = new(Directory.CreateTempSubdirectory("acc-bin-").FullName);

    /// <summary>
    /// Writes a header of magic value, version and record count, then the optional single record.
    /// With no record the count is 0. File.Create truncates any existing file, so the same lap id
    /// can be rewritten with a bad header.
    /// </summary>
    private void WriteFile(Guid id, int magic, int version, Action<BinaryWriter>? record = null)
    {
        using var writer = new BinaryWriter(File.Create(_store.GetPathForLap(id)));
        writer.Write(magic);
        writer.Write(version);
        writer.Write(record is null ? 0 : 1);
        record?.Invoke(writer);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public async Task ReadsOlderFormats(int version)
    {
        // Each version appends a block to the one before: 16 floats after the timestamp, 6 ints
        // and a bool; then 9, 4 and 8 more fields.
        var id = Guid.NewGuid();
        WriteFile(id, 0x41434C50, version, w =>
        {
            w.Write(42L);
            for (var i = 1; i <= 16; i++) w.Write((float)i);
            for (var i = 1; i <= 6; i++) w.Write(i);
            w.Write(true);
            // The assertions read the last value of each block, 29 for version 2 and 34 for
            // version 3. For version 4 they read the first (2) and last (90 000) values, so a
            // misaligned read would show up as a wrong number.
            if (version >= 2) for (var i = 1; i <= 9; i++) w.Write(20f + i);
            if (version >= 3) for (var i = 1; i <= 4; i++) w.Write(30f + i);
            if (version >= 4) { w.Write(2); w.Write(3); w.Write(4.5f); w.Write(5); w.Write(6); w.Write(1); w.Write(60_000); w.Write(90_000); }
        });

        var sample = Assert.Single(await _store.ReadAsync(id));

        Assert.Equal((42L, 1f, 16f, 1, 6, true), (sample.TimestampMs, sample.NormalizedCarPosition, sample.BrakePressureRearRight, sample.Gear, sample.EngineMap, sample.IsValidForLap));
        // Fields from blocks a version does not contain read back as zero.
        Assert.Equal(version >= 2 ? 29f : 0f, sample.DamageChassis);
        Assert.Equal(version >= 3 ? 34f : 0f, sample.WindDirection);
        Assert.Equal(version >= 4 ? (2, 90_000) : (0, 0), (sample.NumberOfTyresOut, sample.RawLastTimeMs));
    }

    [Fact]
    public async Task WritesFormatFiveAndRejectsBadHeaders()
    {
        var id = Guid.NewGuid();
        // WriteAsync produces the current format, so the raw header must show version 5 and a
        // record count of 1.
        await _store.WriteAsync(id, new[] { new TelemetrySample { Heading = 1.25f } });
        using (var reader = new BinaryReader(File.OpenRead(_store.GetPathForLap(id))))
            Assert.Equal((0x41434C50, 5, 1), (reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32()));
        Assert.Equal(1.25f, Assert.Single(await _store.ReadAsync(id)).Heading);

        // A wrong magic value and a version above 5 both make ReadAsync throw
        // InvalidDataException.
        WriteFile(id, 0x12345678, 5);
        await Assert.ThrowsAsync<InvalidDataException>(() => _store.ReadAsync(id));
        WriteFile(id, 0x41434C50, 6);
        await Assert.ThrowsAsync<InvalidDataException>(() => _store.ReadAsync(id));
    }
}
