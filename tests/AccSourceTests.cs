/*
 * Tests the shared-memory readers for GameKind.Acc and GameKind.Acr. They read page files written
 * through GamePages rather than live memory. The constructor fills the physics, graphics and
 * static pages with known values, and each test writes them through WritePages, sometimes starts a
 * process under the game's name, and then checks each reader answer against those values. The Acc
 * reader reports Running only when PacketId has moved since its previous poll, so tests bump
 * PacketId and rewrite the pages before expecting Running. The shared collection keeps these tests
 * from running alongside the others that set the same environment variable.
 */
using Acc.Core.Models;
using Acc.Telemetry.Acquisition;
using Acc.Telemetry.Acquisition.Interop;
using Microsoft.Extensions.Logging.Abstractions;

namespace Acc.Tests;

[Collection("game pages")]
public sealed class AccSourceTests : IDisposable
{
    /// <summary>
    /// Created before any reader, because its constructor points GAME_SHARED_MEMORY_DIR at a fresh
    /// folder. xUnit builds a new instance per test, so every test starts with an empty folder.
    /// </summary>
    private readonly GamePages _pages = new();
    /// <summary>
    /// The pages are mutable fields because tests change single values and write again.
    /// GamePages.New sizes the fixed arrays, so indexed writes such as WheelsPressure[0] below have
    /// an array to land in.
    /// </summary>
    private SPageFilePhysics _physics = GamePages.New<SPageFilePhysics>();
    private SPageFileGraphics _graphics = GamePages.New<SPageFileGraphics>();
    private SPageFileStatic _static = GamePages.New<SPageFileStatic>();

    public AccSourceTests()
    {
        _physics.SpeedKmh = 212.5f;
        _physics.Gear = 5;
        _physics.Rpm = 7100;
        // Expected back in setup and sample as the whole percentage 56.
        _physics.BrakeBias = 0.562f;
        // Expected back as TyrePressureFL 27.6, kept to one decimal.
        _physics.WheelsPressure[0] = 27.64f;
        _physics.CarDamage[4] = 0.25f;
        _physics.IsEngineRunning = 1;
        _graphics.PacketId = 1;
        _graphics.Status = AcStatus.Live;
        _graphics.Session = AcSessionType.Race;
        // Three completed laps make the reader's current lap 4.
        _graphics.CompletedLaps = 3;
        _graphics.ILastTime = 101_234;
        _graphics.Flag = AcFlagType.Checkered;
        // Expected in FuelInfo as 600, the milliseconds divided by 1000.
        _graphics.SessionTimeLeft = 600_000;
        _graphics.NumberOfLaps = 20;
        _graphics.FuelEstimatedLaps = 6.5f;
        _graphics.Abs = 2;
        _graphics.TcCut = 4;
        _graphics.IsValidLap = 1;
        // The player's id sits in slot 2, so the reader should resolve slot 2 and take that slot's
        // coordinates, at three floats per slot: index 6 is x and index 8 is z.
        _graphics.PlayerCarId = 1007;
        _graphics.CarIdsBySlot[2] = 1007;
        _graphics.CarCoordinatesRaw[6] = -120.5f;
        _graphics.CarCoordinatesRaw[8] = 88f;
        _static.Track = "monza";
        _static.CarModel = "ferrari_296_gt3";
        _static.PlayerName = "Max";
        _static.PlayerSurname = "Verstappen";
        _static.MaxFuel = 120f;
        _static.AidFuelRate = 1f;
        _static.IsOnline = 1;
    }

    /// <summary>
    /// withStatic false leaves the static page unwritten, to check what the reader answers without
    /// it.
    /// </summary>
    private void WritePages(bool withStatic = true)
    {
        _pages.Write("acpmf_physics", _physics);
        _pages.Write("acpmf_graphics", _graphics);
        if (withStatic) _pages.Write("acpmf_static", _static);
    }

    public void Dispose() => _pages.Dispose();

    [Fact]
    public void SharedMemoryReaderReadsTheAccPages()
    {
        var game = _pages.StartGame("AC2-Win64-Shipping");
        WritePages();
        using var source = new SharedMemoryReader(NullLogger<SharedMemoryReader>.Instance);

        Assert.Equal(GameKind.Acc, source.Game);
        // The pages already exist, but the first poll has nothing to compare.
        Assert.Equal(ProcessState.NotRunning, source.GetProcessState()); // no earlier PacketId yet
        // Moving PacketId from 1 to 2 between polls is what turns the next answer into Running.
        _graphics.PacketId = 2;
        WritePages();
        Assert.Equal(ProcessState.Running, source.GetProcessState());
        Assert.Equal(ProcessState.NotRunning, source.GetProcessState()); // PacketId stood still

        Assert.Equal(PlayerContext.OnTrackRace, source.GetPlayerContext());
        Assert.Equal(4, source.GetCurrentLapNumber());
        Assert.Equal(TrackFlag.Checkered, source.GetCurrentFlag());
        Assert.Equal(("Max", "Verstappen"), source.GetPlayerName());
        // Holds MaxFuel 120, 600 seconds left, 20 laps, fuel rate 1 and 6.5 estimated laps, all
        // taken from the constructor values.
        Assert.Equal(new FuelInfo(120f, 600f, 20, 1f, 6.5f), source.GetFuelInfo());
        var metadata = source.GetLapMetadata()!;
        Assert.Equal((101_234, "monza", "ferrari_296_gt3", true), (metadata.LastLapTimeMs, metadata.TrackName, metadata.CarModel, metadata.IsOnline));
        // EngineMap is never set, so its raw zero is expected back as 1.
        Assert.Equal((2, 4, 1, 56, 27.6f), (metadata.Setup.Abs, metadata.Setup.TractionControl2, metadata.Setup.EngineMap, metadata.Setup.BrakeBias, metadata.Setup.TyrePressureFL));
        var sample = source.ReadCurrentSample();
        Assert.Equal((212.5f, 5, 7100f, -120.5f, 88f, true, 0.25f), (sample.SpeedKmh, sample.Gear, sample.Rpm, sample.WorldX, sample.WorldZ, sample.IsValidForLap, sample.DamageChassis));
        Assert.Equal((2, 4, 56, 3, 101_234, (int)AcFlagType.Checkered), (sample.AbsLevel, sample.Tc2Level, sample.BrakeBias, sample.RawCompletedLaps, sample.RawLastTimeMs, sample.RawFlag));
        Assert.Contains("ResolvedSlot=2", source.GetRawDiagnostics());
        Assert.Equal((false, 212.5f, 7100, true, false), source.ReadChatSafety());

        // After the process is gone the reader reports NotRunning, whatever the pages still hold.
        GamePages.Stop(game);
        Assert.Equal(ProcessState.NotRunning, source.GetProcessState());
    }

    [Fact]
    public void AccOffTrackHasNoLapAndMissingPagesGiveNoData()
    {
        // No process and no page files exist yet, so every answer is the empty default.
        using var source = new SharedMemoryReader(NullLogger<SharedMemoryReader>.Instance);
        Assert.Equal(PlayerContext.Unknown, source.GetPlayerContext());
        Assert.Null(source.GetLapMetadata());
        Assert.Equal(TrackFlag.None, source.GetCurrentFlag());

        // Status is still Live with a Race session, but the pit-lane flag wins and gives InGarage
        // with no lap number.
        _graphics.IsInPitLane = 1;
        WritePages(withStatic: false);
        Assert.Equal(PlayerContext.InGarage, source.GetPlayerContext());
        Assert.Null(source.GetCurrentLapNumber());
        var metadata = source.GetLapMetadata()!;
        // With the static page missing, track and car fall back to "Unknown" and the player name
        // to null.
        Assert.Equal(("Unknown", "Unknown"), (metadata.TrackName, metadata.CarModel));
        Assert.Null(source.GetPlayerName());
    }

    [Theory]
    [InlineData(AcStatus.Off, AcSessionType.Race, PlayerContext.MainMenu)]
    [InlineData(AcStatus.Replay, AcSessionType.Race, PlayerContext.Replay)]
    [InlineData(AcStatus.Pause, AcSessionType.Qualify, PlayerContext.OnTrackQualifying)]
    [InlineData(AcStatus.Live, AcSessionType.Hotlap, PlayerContext.OnTrackPractice)]
    [InlineData(AcStatus.Live, AcSessionType.Drift, PlayerContext.Unknown)]
    public void AccStatusAndSessionMapToPlayerContext(AcStatus status, AcSessionType session, PlayerContext expected)
    {
        _graphics.Status = status;
        _graphics.Session = session;
        // The mapping needs only the graphics page, so nothing is written to disk here.
        Assert.Equal(expected, AccStateMapper.ToPlayerContext(_graphics));
    }

    [Fact]
    public void AcRallyCountsAVirtualLapWhenTheStageTimerRestarts()
    {
        var game = _pages.StartGame("acr");
        using var source = new AcrTelemetrySource(NullLogger<AcrTelemetrySource>.Instance);
        // The Acr reader does not wait for PacketId to move before reporting Running.
        Assert.Equal(ProcessState.Running, source.GetProcessState()); // alive but no graphics page yet

        // The expected results below show that the drop from 3 s to 0.2 s starts no lap, while the
        // drop from 1:30.250 to 0.4 s starts lap 2.
        string[] timer = ["00:00.000", "00:03.000", "00:00.200", "01:30.250", "00:00.400"];
        var seen = new List<(PlayerContext, int?)>();
        foreach (var time in timer)
        {
            _graphics.CurrentTime = time;
            // ILastTime is zeroed so that the 90_250 ms last-lap time asserted below can only come
            // from the timer value before the restart.
            _graphics.ILastTime = 0;
            _graphics.PacketId++;
            WritePages();
            seen.Add((source.GetPlayerContext(), source.GetCurrentLapNumber()));
        }

        Assert.Equal(new (PlayerContext, int?)[]
        {
            (PlayerContext.OnTrackBeforeCrossing, 1), (PlayerContext.OnTrackActive, 1), (PlayerContext.OnTrackActive, 1),
            (PlayerContext.OnTrackActive, 1), (PlayerContext.OnTrackActive, 2),
        }, seen);
        Assert.Equal(GameKind.Acr, source.Game);
        var metadata = source.GetLapMetadata()!;
        Assert.Equal((90_250, "monza", "ferrari_296_gt3"), (metadata.LastLapTimeMs, metadata.TrackName, metadata.CarModel));
        Assert.Equal(-120.5f, source.ReadCurrentSample().WorldX);
        Assert.Equal(("Max", "Verstappen"), source.GetPlayerName());
        Assert.Equal(TrackFlag.Checkered, source.GetCurrentFlag());
        Assert.Equal(120f, source.GetFuelInfo()!.MaxLiters);
        Assert.Contains("Gear=5", source.GetRawDiagnostics());

        // In the pit the lap number becomes null, as for Acc in the pit lane.
        _graphics.IsInPit = 1;
        WritePages();
        Assert.Null(source.GetCurrentLapNumber());
        GamePages.Stop(game);
        Assert.Equal(ProcessState.NotRunning, source.GetProcessState());
    }

    [Fact]
    public void AcRallySampleWithoutGraphicsPageStillHasPhysics()
    {
        // Only the physics page exists and no process is started.
        _pages.Write("acpmf_physics", _physics);
        using var source = new AcrTelemetrySource(NullLogger<AcrTelemetrySource>.Instance);

        var sample = source.ReadCurrentSample();

        // Speed still comes from physics, while position stays 0 and the lap null without
        // graphics.
        Assert.Equal((212.5f, 0f), (sample.SpeedKmh, sample.WorldX));
        Assert.Null(source.GetCurrentLapNumber());
    }
}
