/*
 * Round-trips sessions, laps and per-lap sample files through SqliteTelemetryRepository backed by
 * a BinaryTelemetryStore, inside a fresh temporary directory for each test. The Session and
 * SaveLap helpers fill in defaults (Practice phase, GameKind.Acc, time T0 and a fixed setup).
 * Individual tests override those defaults to check filtering by validity, phase, car and game, as
 * well as corrections, cascading deletion and the statistics queries.
 */
using Acc.Core.Models;
using Acc.Telemetry.Storage;
using Microsoft.Data.Sqlite;

namespace Acc.Tests;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory, database
    /// and lap-file folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("acc-storage-").FullName;
    private readonly BinaryTelemetryStore _store;
    private readonly SqliteTelemetryRepository _repo;
    /// <summary>
    /// The kind is set to Utc because the round-trip test checks that the kind survives storage as
    /// well as the value.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    public StorageTests()
    {
        _store = new BinaryTelemetryStore(Path.Combine(_dir, "laps"));
        _repo = new SqliteTelemetryRepository(Path.Combine(_dir, "t.db"), _store);
    }

    /// <summary>
    /// The repository is disposed and the connection pools are cleared before the directory is
    /// deleted, so no pooled connection still holds the database file open.
    /// </summary>
    public void Dispose()
    {
        _repo.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private async Task<Guid> Session(string track, string car = "ferrari", GameKind game = GameKind.Acc, DateTime? at = null) =>
        await _repo.StartSessionAsync(new Session { Id = Guid.NewGuid(), TrackName = track, CarModel = car, StartedAtUtc = at ?? T0, GameSource = game });

    /// <summary>
    /// The samples parameter is a params array and comes last, so callers name the optional
    /// arguments they need and then pass samples directly.
    /// </summary>
    private async Task<Lap> SaveLap(Guid session, string track, int ms, bool valid = true, string car = "ferrari",
        GameKind game = GameKind.Acc, DateTime? at = null, SessionPhaseType phase = SessionPhaseType.Practice, params TelemetrySample[] samples)
    {
        var lap = new Lap
        {
            Id = Guid.NewGuid(), SessionId = session, LapNumber = 1, LapTime = TimeSpan.FromMilliseconds(ms), IsValid = valid,
            TrackName = track, CarModel = car, RecordedAtUtc = at ?? T0, GameSource = game, PhaseType = phase,
            Setup = new CarSetup { Abs = 3, TyrePressureFL = 26.5f, MguKRecovery = 7 },
        };
        await _repo.SaveLapAsync(lap, samples);
        return lap;
    }

    /// <summary>
    /// Every field here has a non-default value, and the timestamp is beyond the int range. A field
    /// dropped or narrowed by storage would therefore make the reflection comparison below fail.
    /// </summary>
    private static TelemetrySample FullSample() => new()
    {
        TimestampMs = 123456789012, NormalizedCarPosition = 0.25f, WorldX = 1.5f, SpeedKmh = 210f, Gear = 4, Rpm = 7000f,
        IsValidForLap = true, TyrePressureRR = 27.1f, DamageChassis = 0.1f, WindDirection = 90f, NumberOfTyresOut = 2,
        RawPenalty = 3, RawPenaltyTime = 5.5f, RawLastTimeMs = 101_000, TyreTempFL = 85f, BrakeTempRR = 400f, Heading = -1.2f,
    };

    [Fact]
    public async Task SessionsAndLapsRoundTrip()
    {
        var id = await Session("monza");
        var sample = FullSample();
        var lap = await SaveLap(id, "monza", 101_000, samples: sample);

        var stored = Assert.Single(await _repo.GetLapsForSessionAsync(id));
        // Tuple equality checks several stored properties in one assertion. The lap time is
        // compared as double milliseconds.
        Assert.Equal((lap.Id, 101_000d, true, "monza", GameKind.Acc), (stored.Id, stored.LapTime.TotalMilliseconds, stored.IsValid, stored.TrackName, stored.GameSource));
        Assert.Equal((3, 26.5f, 7), (stored.Setup.Abs, stored.Setup.TyrePressureFL, stored.Setup.MguKRecovery));
        Assert.Equal((T0, DateTimeKind.Utc), (stored.RecordedAtUtc, stored.RecordedAtUtc.Kind));
        var back = Assert.Single(await _repo.GetSamplesForLapAsync(lap.Id));
        // Comparing every public property by reflection means new TelemetrySample properties are
        // covered without changing this test.
        foreach (var property in typeof(TelemetrySample).GetProperties())
            Assert.Equal(property.GetValue(sample), property.GetValue(back));

        // Track and car are changed after the laps were saved. GetLastSessionAsync must return the
        // updated values, along with the Ended phase and the end time set by EndSessionAsync.
        await _repo.UpdateSessionTrackAndCarAsync(id, "spa", "bmw");
        await _repo.EndSessionAsync(id, T0.AddHours(1));
        var last = (await _repo.GetLastSessionAsync())!;
        Assert.Equal((id, "spa", "bmw", SessionPhase.Ended, GameKind.Acc), (last.Id, last.TrackName, last.CarModel, last.Phase, last.GameSource));
        Assert.Equal((T0, T0.AddHours(1), DateTimeKind.Utc), (last.StartedAtUtc, last.EndedAtUtc!.Value, last.EndedAtUtc.Value.Kind));
        Assert.Equal(id, Assert.Single(await _repo.GetAllSessionsAsync()).Id);
    }

    [Fact]
    public async Task EmptyRepositoryHasNoLastSession() => Assert.Null(await _repo.GetLastSessionAsync());

    [Fact]
    public async Task LapCorrectionsAndTrackQueriesFilterByValidityPhaseAndGame()
    {
        // Six laps are saved. Only the first is a valid Practice lap on the default car and game;
        // the others vary validity, phase, car and game one at a time.
        var id = await Session("monza");
        var valid = await SaveLap(id, "monza", 100_000);
        var invalid = await SaveLap(id, "monza", 99_000, valid: false);
        await SaveLap(id, "monza", 98_000, phase: SessionPhaseType.Qualifying);
        await SaveLap(id, "monza", 94_000, phase: SessionPhaseType.Race);
        await SaveLap(id, "monza", 97_000, car: "bmw");
        await SaveLap(id, "monza", 96_000, game: GameKind.Ams2);

        // Without a game filter, the valid laps of the default car are 100 s, 98 s (Qualifying)
        // and 96 s (Ams2). The invalid 99 s lap and the 94 s Race lap are left out.
        Assert.Equal(3, (await _repo.GetValidLapsForTrackAndCarAsync("monza", "ferrari")).Count);
        Assert.Equal(new[] { 98_000d, 100_000d }, (await _repo.GetValidLapsForTrackAndCarAsync("monza", "ferrari", GameKind.Acc)).Select(l => l.LapTime.TotalMilliseconds).Order());
        // The "all laps" query keeps the invalid and Race laps: 100, 99, 98 and 94 s. It still
        // drops the other car and the other game.
        Assert.Equal(4, (await _repo.GetAllLapsForTrackAndCarAsync("monza", "ferrari", GameKind.Acc)).Count);
        // The track-wide query spans cars and games but still leaves out invalid and Race laps.
        Assert.Equal(new[] { 96_000d, 97_000d, 98_000d, 100_000d }, (await _repo.GetValidLapsForTrackAsync("monza")).Select(l => l.LapTime.TotalMilliseconds).Order());
        Assert.Equal(96_000, Assert.Single(await _repo.GetValidLapsForTrackAsync("monza", GameKind.Ams2)).LapTime.TotalMilliseconds);

        // The corrections are read back through the session query. Marking a lap as a reference
        // makes it the only result of GetReferenceLapsAsync, and the label is returned with it.
        await _repo.UpdateLapValidityAsync(invalid.Id, true);
        await _repo.UpdateLapTimeAsync(invalid.Id, 95_500);
        await _repo.SetLapReferenceAsync(valid.Id, true, "PB");
        var corrected = (await _repo.GetLapsForSessionAsync(id)).Single(l => l.Id == invalid.Id);
        Assert.Equal((true, 95_500d), (corrected.IsValid, corrected.LapTime.TotalMilliseconds));
        var reference = Assert.Single(await _repo.GetReferenceLapsAsync("monza", "ferrari"));
        Assert.Equal((valid.Id, "PB"), (reference.Id, reference.ReferenceLabel));
        // Filtering the reference query by a game the lap was not recorded in returns nothing.
        Assert.Empty(await _repo.GetReferenceLapsAsync("monza", "ferrari", GameKind.Ace));
    }

    [Fact]
    public async Task DeletingLapsAndSessionsRemovesTheirSampleFiles()
    {
        // Both laps get a sample file, so deletion can be checked against the file paths the store
        // reports.
        var id = await Session("monza");
        var first = await SaveLap(id, "monza", 100_000, samples: FullSample());
        var second = await SaveLap(id, "monza", 100_000, samples: FullSample());

        await _repo.DeleteLapAsync(first.Id);
        Assert.False(File.Exists(_store.GetPathForLap(first.Id)));
        Assert.Equal(second.Id, Assert.Single(await _repo.GetLapsForSessionAsync(id)).Id);

        // Deleting the session removes the remaining lap's file as well as the session and lap
        // rows.
        await _repo.DeleteSessionAsync(id);
        Assert.False(File.Exists(_store.GetPathForLap(second.Id)));
        Assert.Empty(await _repo.GetAllSessionsAsync());
        Assert.Empty(await _repo.GetLapsForSessionAsync(id));
    }

    [Fact]
    public async Task StatisticsCountAndSumLapsLeavingOutImplausibleTimes()
    {
        // Four laps: the default car at 100 s two days before T0, an invalid 110 s lap, a
        // 31-minute lap on another car, and a 140 s lap in GameKind.Ace.
        var monza = await Session("monza");
        var spa = await Session("spa", game: GameKind.Ace);
        await SaveLap(monza, "monza", 100_000, at: T0.AddDays(-2));
        await SaveLap(monza, "monza", 110_000, valid: false);
        await SaveLap(monza, "monza", 31 * 60_000, car: "bmw");
        await SaveLap(spa, "spa", 140_000, game: GameKind.Ace, car: "bmw");

        // The counts include the invalid lap and the 31-minute lap, so the first track has 3 laps.
        // The results come ordered by track name.
        Assert.Equal(new[] { new TrackLapCount("monza", 3, GameKind.Acc), new TrackLapCount("spa", 1, GameKind.Ace) }, await _repo.GetLapCountsByTrackAsync());
        // Since one day before T0 the first track counts 2, because the lap recorded two days
        // earlier is excluded.
        Assert.Equal(2, (await _repo.GetLapCountsByTrackSinceAsync(T0.AddDays(-1))).Single(c => c.TrackName == "monza").LapCount);
        Assert.Equal(new Dictionary<Guid, int> { [monza] = 3, [spa] = 1 }, await _repo.GetLapCountsBySessionAsync());
        Assert.Equal(new[] { new CarLapCount("ferrari", 2), new CarLapCount("bmw", 2) }.OrderBy(c => c.CarModel), (await _repo.GetLapCountsByCarAsync()).OrderBy(c => c.CarModel));
        // Per-day counts start from the cutoff date. Only days that have laps appear, in date
        // order.
        Assert.Equal(new[] { new DailyLapCount(DateOnly.FromDateTime(T0.AddDays(-2)), 1), new DailyLapCount(DateOnly.FromDateTime(T0), 3) },
            await _repo.GetLapCountsByDayAsync(T0.AddDays(-7)));

        // The total for the first track is 100 s + 110 s = 210 s. The invalid lap is included, but
        // the 31-minute lap is left out as implausible. For the same reason the other car totals
        // only its 140 s lap.
        Assert.Equal(new[] { new TrackLapTime("monza", TimeSpan.FromSeconds(210), GameKind.Acc), new TrackLapTime("spa", TimeSpan.FromSeconds(140), GameKind.Ace) },
            await _repo.GetLapTimeByTrackAsync());
        Assert.Equal(TimeSpan.FromSeconds(110), (await _repo.GetLapTimeByTrackSinceAsync(T0.AddDays(-1))).Single(t => t.TrackName == "monza").TotalTime);
        Assert.Equal(TimeSpan.FromSeconds(140), (await _repo.GetLapTimeByCarAsync()).Single(t => t.CarModel == "bmw").TotalTime);
    }

    [Fact]
    public async Task BestLapPerSessionUsesValidLapsLeavingOutRaceLaps()
    {
        // The first session's best valid lap is 101 s, since the 90 s lap is invalid. In the
        // second session the 99 s Race lap is ignored, so its best is the 80 s Qualifying lap.
        var first = await Session("monza");
        await SaveLap(first, "monza", 105_000, at: T0);
        await SaveLap(first, "monza", 101_000, at: T0.AddMinutes(2));
        await SaveLap(first, "monza", 90_000, valid: false);
        var second = await Session("monza", at: T0.AddDays(1));
        await SaveLap(second, "monza", 99_000, at: T0.AddDays(1), phase: SessionPhaseType.Race);
        await SaveLap(second, "monza", 80_000, at: T0.AddDays(1), phase: SessionPhaseType.Qualifying);

        var points = await _repo.GetBestLapTimePerSessionForTrackAsync("monza");

        // One point is returned per session, in session order.
        Assert.Equal(new[] { 101_000d, 80_000d }, points.Select(p => p.LapTime.TotalMilliseconds));
        // The first point's time is T0, not the T0 + 2 min of its best lap. The value is converted
        // to UTC because it may not come back with a Utc kind.
        Assert.Equal(T0, points[0].RecordedAtUtc.ToUniversalTime());
        Assert.Empty(await _repo.GetBestLapTimePerSessionForTrackAsync("monza", GameKind.Ams2));
    }
}
