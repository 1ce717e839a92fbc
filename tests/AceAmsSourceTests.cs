/*
 * Tests the readers for GameKind.Ace and the Ams source against page files written through
 * GamePages. AcePages builds a matching physics, graphics and static set that each test adjusts
 * and writes through Write. AmsPage builds a single block whose SequenceNumber lets the reader
 * spot a snapshot caught mid-write. Both readers are expected to report Running only after their
 * counter moves between two polls while the named process runs. The lock-on test drives car
 * coordinates in real time to check which car the Ace reader adopts when more than one is present.
 */
using System.Diagnostics;
using Acc.Core.Models;
using Acc.Telemetry.Acquisition;
using Acc.Telemetry.Acquisition.Interop;
using Microsoft.Extensions.Logging.Abstractions;

namespace Acc.Tests;

[Collection("game pages")]
public sealed class AceAmsSourceTests : IDisposable
{
    private readonly GamePages _pages = new();

    public void Dispose() => _pages.Dispose();

    /// <summary>
    /// Values are chosen so that derived answers are easy to trace. TotalLapCount 2 gives lap 3,
    /// Npos 0.5 of the 4900 m track gives 2450 m, Abs 2.4 gives setup ABS 2, and BrakeBias 0.58
    /// gives 58.
    /// </summary>
    private (SMEvoPhysics, SMEvoGraphics, SMEvoStatic) AcePages()
    {
        var physics = GamePages.New<SMEvoPhysics>();
        physics.SpeedKmh = 36f;
        physics.Gear = 3;
        physics.Abs = 2.4f;
        physics.BrakeBias = 0.58f;
        var graphics = GamePages.New<SMEvoGraphics>();
        graphics.Status = (int)AcEvoStatus.Live;
        graphics.Flag = (int)AcEvoFlagType.Blue;
        graphics.TotalLapCount = 2;
        graphics.Npos = 0.5f;
        graphics.LastLaptimeMs = 99_500;
        graphics.CarModel = "bmw_m4_gt3";
        graphics.MaxFuel = 110f;
        graphics.DriverName = "Lando";
        graphics.DriverSurname = "Norris";
        // Expected back as the sample's front-left brake pressure.
        graphics.TyreLf.BrakePressure = 0.8f;
        // With a single driver the reader is expected to take that car's position at once; the
        // test below expects CarCoordinates[3] and [5] as its x and z.
        graphics.TotalDrivers = 1;
        graphics.CarCoordinates[3] = 50f;
        graphics.CarCoordinates[5] = -20f;
        var statics = GamePages.New<SMEvoStatic>();
        // For Ace, the session type is read from the static page rather than from graphics.
        statics.Session = (int)AcEvoSessionType.Qualify;
        statics.Track = "imola";
        statics.TrackLengthM = 4900f;
        statics.IsOnline = true;
        return (physics, graphics, statics);
    }

    private void Write(SMEvoPhysics physics, SMEvoGraphics graphics, SMEvoStatic statics)
    {
        _pages.Write("acevo_pmf_physics", physics);
        _pages.Write("acevo_pmf_graphics", graphics);
        _pages.Write("acevo_pmf_static", statics);
    }

    [Fact]
    public void AceSourceReadsTheEvoPagesAndAdoptsALoneCar()
    {
        var game = _pages.StartGame("AssettoCorsaEVO");
        var (physics, graphics, statics) = AcePages();
        Write(physics, graphics, statics);
        using var source = new AceTelemetrySource(NullLogger<AceTelemetrySource>.Instance);

        // Pages already hold PacketId 0, so Running is expected only after the increment below and
        // a rewrite.
        Assert.Equal(ProcessState.NotRunning, source.GetProcessState());
        graphics.PacketId++;
        Write(physics, graphics, statics);
        Assert.Equal(ProcessState.Running, source.GetProcessState());
        Assert.Equal(PlayerContext.OnTrackQualifying, source.GetPlayerContext());
        Assert.Equal(3, source.GetCurrentLapNumber());
        Assert.Equal(TrackFlag.Blue, source.GetCurrentFlag());
        Assert.Equal(("Lando", "Norris"), source.GetPlayerName());
        Assert.Equal(110f, source.GetFuelInfo()!.MaxLiters);
        var metadata = source.GetLapMetadata()!;
        Assert.Equal((99_500, "imola", "bmw_m4_gt3", true, 2, 58), (metadata.LastLapTimeMs, metadata.TrackName, metadata.CarModel, metadata.IsOnline, metadata.Setup.Abs, metadata.Setup.BrakeBias));
        var sample = source.ReadCurrentSample();
        // DistanceMeters is Npos times TrackLengthM: 0.5 × 4900 = 2450.
        Assert.Equal((50f, -20f, 2450f, 36f, 0.8f), (sample.WorldX, sample.WorldZ, sample.DistanceMeters, sample.SpeedKmh, sample.BrakePressureFrontLeft));
        // The locked position prints y as 0.0 because only x and z are set.
        Assert.Contains("ResolvedPlayerPosition(locked)=(50.0, 0.0, -20.0)", source.GetRawDiagnostics());

        // As with Acc, the pit lane gives InGarage and a null lap.
        graphics.IsInPitLane = true;
        Write(physics, graphics, statics);
        Assert.Equal(PlayerContext.InGarage, source.GetPlayerContext());
        Assert.Null(source.GetCurrentLapNumber());
        GamePages.Stop(game);
        Assert.Equal(ProcessState.NotRunning, source.GetProcessState());
    }

    [Fact]
    public void AceLocksOnTheCarWhoseMovementAgreesWithThePlayersSpeed()
    {
        var (physics, graphics, statics) = AcePages();
        // Two drivers mean the reader cannot adopt a lone car and must choose by movement.
        graphics.TotalDrivers = 2;
        using var source = new AceTelemetrySource(NullLogger<AceTelemetrySource>.Instance);
        // Real elapsed time drives the positions, so the cars move at their stated speeds in
        // wall-clock time, which the reader compares against the physics speed.
        var clock = Stopwatch.StartNew();
        var metres = 0f;
        var samples = new List<TelemetrySample>();
        // Until it locks on: timing jitter on a busy machine can hold the lock back past 20 samples.
        for (var i = 0; i < 200 && (i == 0 || samples[^1].WorldX == 0f); i++)
        {
            // Slot 0 moves at the player's 36 km/h (10 m/s) along x; slot 1 at twice that along z.
            metres += 10f * (float)clock.Elapsed.TotalSeconds;
            clock.Restart();
            // Slot 0 moves along x from 100; slot 1 stays at x 500.
            graphics.CarCoordinates[0] = 100f + metres;
            graphics.CarCoordinates[3] = 500f;
            graphics.CarCoordinates[5] = 2 * metres;
            graphics.Npos = i / 400f;
            Write(physics, graphics, statics);
            samples.Add(source.ReadCurrentSample());
            // The 50 ms gaps give each frame measurable movement.
            Thread.Sleep(50);
        }

        Assert.Equal((0f, 0f), (samples[0].WorldX, samples[0].WorldZ)); // not locked on yet
        // Compared to three decimals because the float sums of elapsed time are not exact.
        Assert.Equal(100f + metres, samples[^1].WorldX, 3);
        Assert.Equal(0f, samples[^1].WorldZ);
        // The diagnostics text must no longer contain "bootstrapping" once the reader has locked
        // on.
        Assert.DoesNotContain("bootstrapping", source.GetRawDiagnostics());
    }

    /// <summary>
    /// Values are chosen so that conversions show in the results. Speed 50 m/s gives 180 km/h,
    /// FuelLevel 0.5 of a 100 capacity gives 50, lap distance 1000 of a 4000 m track gives 0.25,
    /// and LastLapTime 72.5 s gives 72_500 ms.
    /// </summary>
    private static AmsSharedMemory AmsPage(uint sequence, float lapDistance)
    {
        var data = GamePages.New<AmsSharedMemory>();
        data.SequenceNumber = sequence;
        data.GameState = (uint)AmsGameState.InGamePlaying;
        data.SessionState = (uint)AmsSessionState.Race;
        data.HighestFlagColour = (uint)AmsFlagColour.BlackOrangeCircle;
        data.NumParticipants = 2;
        // The viewed participant's entry supplies the name, lap, lap distance and position.
        data.ViewedParticipantIndex = 1;
        // Expected to be split at the first space, with the rest kept as the surname.
        data.ParticipantInfo[1].Name = "Nelson Piquet Jr";
        // Used directly as the current lap, with no +1.
        data.ParticipantInfo[1].CurrentLap = 4;
        data.ParticipantInfo[1].CurrentLapDistance = lapDistance;
        data.ParticipantInfo[1].WorldPosition[0] = 12f;
        data.TrackLength = 4000f;
        data.TrackLocation = "interlagos";
        data.CarName = "stock_car";
        data.LastLapTime = 72.5f;
        data.Speed = 50f;
        data.FuelCapacity = 100f;
        data.FuelLevel = 0.5f;
        return data;
    }

    [Fact]
    public void AmsSourceReadsConsistentSnapshots()
    {
        var game = _pages.StartGame("AMS2");
        // Even sequence numbers mark complete blocks; this first one only seeds the comparison.
        _pages.Write("$pcars2$", AmsPage(2, 1000f));
        using var source = new AmsTelemetrySource(NullLogger<AmsTelemetrySource>.Instance);

        Assert.Equal(ProcessState.NotRunning, source.GetProcessState());
        _pages.Write("$pcars2$", AmsPage(4, 1000f));
        // The sequence moved from 2 to 4, so the second poll reports Running.
        Assert.Equal(ProcessState.Running, source.GetProcessState());
        Assert.Equal(PlayerContext.OnTrackRace, source.GetPlayerContext());
        Assert.Equal(4, source.GetCurrentLapNumber());
        Assert.Equal(TrackFlag.Orange, source.GetCurrentFlag());
        Assert.Equal(("Nelson", "Piquet Jr"), source.GetPlayerName());
        Assert.Equal(100f, source.GetFuelInfo()!.MaxLiters);
        var metadata = source.GetLapMetadata()!;
        Assert.Equal((72_500, "interlagos", "stock_car", false), (metadata.LastLapTimeMs, metadata.TrackName, metadata.CarModel, metadata.IsOnline));
        var sample = source.ReadCurrentSample();
        Assert.Equal((0.25f, 1000f, 12f, 180f, 50f), (sample.NormalizedCarPosition, sample.DistanceMeters, sample.WorldX, sample.SpeedKmh, sample.Fuel));
        Assert.Contains("SequenceNumber=4", source.GetRawDiagnostics());

        // A block mid-write (odd SequenceNumber) gives the last good sample.
        _pages.Write("$pcars2$", AmsPage(5, 2000f));
        // Same checks identity: the cached sample object itself is handed back.
        Assert.Same(sample, source.ReadCurrentSample());
        Assert.Null(source.GetLapMetadata());
        // The move from 4 to 5 still counts as progress, even though the block is mid-write.
        Assert.Equal(ProcessState.Running, source.GetProcessState());

        // A one-frame zero lap distance is patched with the last good one.
        _pages.Write("$pcars2$", AmsPage(6, 0f));
        // The zero lap distance at sequence 6 is replaced by the previous good 1000 m.
        Assert.Equal(1000f, source.ReadCurrentSample().DistanceMeters);
        _pages.Write("$pcars2$", AmsPage(8, 5f));
        // A small nonzero distance such as 5 m is taken as given.
        Assert.Equal(5f, source.ReadCurrentSample().DistanceMeters);

        GamePages.Stop(game);
        Assert.Equal(ProcessState.NotRunning, source.GetProcessState());
    }

    [Theory]
    [InlineData(AmsGameState.FrontEnd, AmsSessionState.Race, 0u, PlayerContext.MainMenu)]
    [InlineData(AmsGameState.InGameReplay, AmsSessionState.Race, 0u, PlayerContext.Replay)]
    [InlineData(AmsGameState.InGamePaused, AmsSessionState.Qualify, 0u, PlayerContext.OnTrackQualifying)]
    [InlineData(AmsGameState.InGamePlaying, AmsSessionState.Test, 0u, PlayerContext.OnTrackPractice)]
    [InlineData(AmsGameState.InGamePlaying, AmsSessionState.Race, 2u, PlayerContext.InGarage)]
    [InlineData(AmsGameState.InGamePlaying, AmsSessionState.Invalid, 0u, PlayerContext.Unknown)]
    public void AmsGameStateSessionAndPitModeMapToPlayerContext(AmsGameState game, AmsSessionState session, uint pitMode, PlayerContext expected)
    {
        var data = AmsPage(2, 0f);
        data.GameState = (uint)game;
        data.SessionState = (uint)session;
        data.PitMode = pitMode;
        // The mapper takes only the block, so nothing is written to disk here.
        Assert.Equal(expected, AmsStateMapper.ToPlayerContext(data));
    }
}
